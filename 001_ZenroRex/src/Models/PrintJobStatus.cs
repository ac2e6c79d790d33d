/*
 * Names four print job states: queued, printing, completed and failed.
 */
namespace ZenroRex.Models;

public enum PrintJobStatus
{
    Queued,
    Printing,
    Completed,
    Failed,
}
