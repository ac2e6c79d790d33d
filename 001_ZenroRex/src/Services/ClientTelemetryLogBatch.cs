/*
 * Records for a named telemetry log batch with its traceparent, attributes and lines, each line
 * carrying part-count fields.
 */
namespace ZenroRex.Services;

public sealed record ClientTelemetryLogLine(int LineNumber, int Part, int Parts, string Message);

public sealed record ClientTelemetryLogBatch(string Name, string Traceparent, Dictionary<string, string> Attributes, List<ClientTelemetryLogLine> Lines);
