using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ZenroRex.Models;

public enum PrintJobStatus
{
    Queued,
    Printing,
    Completed,
    Failed,
}
