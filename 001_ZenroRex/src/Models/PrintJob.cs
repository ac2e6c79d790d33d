/*
 * Holds one print job's state: identity, target printer, file name, status, timestamps, error text
 * and an optional expiry.
 */
namespace ZenroRex.Models;

public class PrintJob
{
    public required Guid Id { get; init; }
    public required string PrinterName { get; set; }
    public required string FileName { get; set; }
    public PrintJobStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? CompletedAt { get; set; }
    public string? Error { get; set; }
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// Volatile, so a write on one thread is visible to reads on others; internal, so only this
    /// assembly can set it.
    /// </summary>
    internal volatile bool HasExecutionOwner;
}
