/*
 * Builds client telemetry traces made of timed phases and hands them to a bounded in-memory
 * channel, or keeps them as JSON files so they survive a restart. BridgeTrace guards its state
 * with a lock and merges in the queue's process-wide attributes. Each Phase gathers its own span
 * data and appends it to the owning trace under that lock when disposed. Non-durable traces reach
 * the channel only on Dispose; durable ones are rewritten to disk as they change and deleted
 * through Acknowledge. After a restart, RecoverInterruptedTraces closes unfinished files and
 * ReadyDurableTraces returns the finished ones.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace ZenroRex.Services;

public sealed record ClientTelemetrySpan(string Name, DateTimeOffset StartedAt, DateTimeOffset EndedAt,
    string Status, Dictionary<string, string> Attributes, string? ExceptionType = null, string? ExceptionMessage = null);

public sealed record ClientTelemetryTrace(string Name, string Traceparent, DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt, string Status, Dictionary<string, string> Attributes, List<ClientTelemetrySpan> Spans,
    string? DurableId = null);

public sealed class BridgeTrace : IDisposable
{
    private readonly ClientTelemetryQueue _queue;
    private readonly object _gate = new();
    private bool _durable;
    private bool _finished;
    private bool _discarded;
    private bool _abandonedForRestart;
    private ClientTelemetryTrace _trace;

    internal BridgeTrace(ClientTelemetryQueue queue, string name, Dictionary<string, string>? attributes,
        bool durable, string? parentTraceparent)
    {
        _queue = queue;
        _durable = durable;
        // The parent is accepted only in the lowercase W3C traceparent form
        // version-traceid-spanid-flags, so uppercase hex or extra text fails the match.
        var parent = parentTraceparent is null ? null
            : Regex.Match(parentTraceparent, "^00-([0-9a-f]{32})-([0-9a-f]{16})-([0-9a-f]{2})$");
        // A valid parent keeps its 32-hex trace id, and this trace gets a fresh span id; a
        // missing, malformed or all-zero parent starts a new random trace id instead.
        var traceId = parent?.Success == true && parent.Groups[1].Value != new string('0', 32)
            && parent.Groups[2].Value != new string('0', 16) ? parent.Groups[1].Value
            : Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var spanId = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        // Caller attributes get only the slots the process attributes leave free: with 8 process
        // attributes, 12 caller entries are kept. The process attributes are then written over any
        // same-named keys, so the total stays at most 20.
        var combinedAttributes = (attributes ?? []).Take(20 - queue.ProcessAttributes.Count)
            .ToDictionary(item => item.Key, item => Limit(item.Value, 500));
        foreach (var (key, value) in queue.ProcessAttributes)
            combinedAttributes[key] = Limit(value, 500);
        // The trailing flags are always 01. The durable id is a 32-hex-digit GUID that also serves
        // as the file name.
        _trace = new ClientTelemetryTrace(name, $"00-{traceId}-{spanId}-01", DateTimeOffset.UtcNow, null, "OK",
            combinedAttributes, [], durable ? Guid.NewGuid().ToString("N") : null);
        // Writing at once leaves an unfinished file on disk if the process dies before Dispose.
        if (durable) _queue.Persist(_trace);
    }

    public string Traceparent => _trace.Traceparent;

    public void SetAttribute(string name, string value)
    {
        lock (_gate)
        {
            if (_finished) return;
            // Once 20 attributes exist, every call is ignored, even for a key that is already
            // present.
            if (_trace.Attributes.Count < 20) _trace.Attributes[name] = Limit(value, 500);
            // The file is rewritten even when the attribute was dropped.
            if (_durable) _queue.Persist(_trace);
        }
    }

    public Phase Begin(string name, Dictionary<string, string>? attributes = null) => new(this, name, attributes);

    public void MakeDurable()
    {
        lock (_gate)
        {
            if (_finished || _durable) return;
            _durable = true;
            // The record copy gets a new id but still shares the same attribute dictionary and
            // span list.
            _trace = _trace with { DurableId = Guid.NewGuid().ToString("N") };
            _queue.Persist(_trace);
        }
    }

    /// <summary>
    /// A discarded trace is not queued on Dispose, and its durable file is deleted.
    /// </summary>
    public void Discard() { lock (_gate) _discarded = true; }

    /// <summary>
    /// After this, Dispose and Cancel do nothing, so a durable file stays unfinished for
    /// RecoverInterruptedTraces on the next start.
    /// </summary>
    public void AbandonForRestart() { lock (_gate) _abandonedForRestart = true; }

    public void Fail(Exception exception)
    {
        SetAttribute("exception_type", exception.GetType().Name);
        // HResult is printed as eight uppercase hex digits in two's complement, e.g. -2146233088
        // becomes 0x80131500.
        SetAttribute("error_code", $"0x{exception.HResult:X8}");
        // Only the attribute calls persist; the ERROR status reaches disk on a later Persist such
        // as the one in Dispose.
        lock (_gate) if (!_finished) _trace = _trace with { Status = "ERROR" };
    }

    public void Fail(string outcome)
    {
        SetAttribute("outcome", outcome);
        lock (_gate) if (!_finished) _trace = _trace with { Status = "ERROR" };
    }

    /// <summary>
    /// This replaces an ERROR status too, unless the trace has finished or was abandoned.
    /// </summary>
    public void Cancel() { lock (_gate) if (!_finished && !_abandonedForRestart) _trace = _trace with { Status = "CANCELLED" }; }

    public void Dispose()
    {
        lock (_gate)
        {
            // Repeated Dispose calls do nothing, which keeps a trace from being queued or written
            // twice.
            if (_finished || _abandonedForRestart) return;
            _finished = true;
            if (_discarded) { if (_durable) _queue.Acknowledge(_trace); return; }
            _trace = _trace with { EndedAt = DateTimeOffset.UtcNow };
            // Durable traces never enter the channel; the finished file is picked up by
            // ReadyDurableTraces.
            if (_durable) _queue.Persist(_trace);
            else _queue.Add(_trace);
        }
    }

    private static string Limit(string value, int limit) => value[..Math.Min(value.Length, limit)];

    /// <summary>
    /// Holds its fields without locking and touches the owner only in Fail and Dispose.
    /// </summary>
    public sealed class Phase : IDisposable
    {
        private readonly BridgeTrace _owner;
        private readonly string _name;
        private readonly Dictionary<string, string> _attributes;
        private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
        private string _status = "OK";
        private string? _exceptionType;
        private string? _exceptionMessage;
        private bool _finished;

        internal Phase(BridgeTrace owner, string name, Dictionary<string, string>? attributes)
        {
            _owner = owner;
            _name = name;
            // Phases have their own cap of 20 attributes and get no process attributes.
            _attributes = (attributes ?? []).Take(20).ToDictionary(item => item.Key, item => Limit(item.Value, 500));
        }

        public void SetAttribute(string name, string value) { if (_attributes.Count < 20) _attributes[name] = Limit(value, 500); }

        public void Fail(Exception exception)
        {
            _status = "ERROR";
            _exceptionType = Limit(exception.GetType().FullName ?? exception.GetType().Name, 200);
            _exceptionMessage = Limit(Regex.Replace(exception.Message, @"https?://\S+", "[url]"), 2000);
            // A failed phase also marks the whole trace as ERROR.
            _owner.Fail(exception);
        }

        public void Fail(string outcome)
        {
            _status = "ERROR";
            SetAttribute("outcome", outcome);
            _owner.Fail(outcome);
        }

        public void Dispose()
        {
            if (_finished) return;
            _finished = true;
            lock (_owner._gate)
            {
                // A trace keeps at most 30 spans; later phases are dropped, though their failures
                // have already changed the trace status.
                if (_owner._trace.Spans.Count >= 30) return;
                _owner._trace.Spans.Add(new ClientTelemetrySpan(_name, _startedAt, DateTimeOffset.UtcNow, _status,
                    _attributes, _exceptionType, _exceptionMessage));
                if (_owner._durable) _owner._queue.Persist(_owner._trace);
            }
        }
    }
}

/// <summary>Bounded, non-blocking queue.</summary>
public sealed class ClientTelemetryQueue
{
    /// <summary>
    /// The channel carries both ClientTelemetryEvent and ClientTelemetryTrace items, so the reader
    /// has to check each item's type.
    /// </summary>
    private readonly Channel<object> _items;
    private readonly string _durableDirectory;

    public string Version { get; }

    public IReadOnlyDictionary<string, string> ProcessAttributes { get; }

    public ClientTelemetryQueue(BridgePaths paths)
    {
        // With DropOldest, a write to a full 256-item channel evicts the oldest item instead of
        // waiting or failing.
        _items = Channel.CreateBounded<object>(new BoundedChannelOptions(256)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true
        });
        // Build metadata after '+' is cut, so "1.4.2+abc" becomes "1.4.2"; with no attribute the
        // version is "unknown".
        Version = Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion?.Split('+')[0] ?? "unknown";
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        // These 8 entries use up part of the 20-attribute budget of every trace and event.
        // instance_id is new for each queue instance.
        ProcessAttributes = new Dictionary<string, string>
        {
            ["bridge_version"] = Version,
            ["machine_name"] = Environment.MachineName,
            ["process_id"] = Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["process_started_at"] = process.StartTime.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            ["executable_path"] = Environment.ProcessPath ?? "unknown",
            ["instance_id"] = Guid.NewGuid().ToString("N"),
            ["session_id"] = OperatingSystem.IsWindows() ? process.SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture) : "none",
            ["service_context"] = Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService().ToString()
        };
        _durableDirectory = Path.Combine(paths.DataDirectory, "telemetry");
        // Any failure here propagates out of the constructor.
        Directory.CreateDirectory(_durableDirectory);
    }

    public BridgeTrace StartTrace(string name, Dictionary<string, string>? attributes = null,
        bool durable = false, string? parentTraceparent = null)
        => new(this, name, attributes, durable, parentTraceparent);

    public void Add(ClientTelemetryEvent diagnostic)
    {
        // This uses the same budget rule as BridgeTrace: caller attributes fill the free slots
        // first, then the process values overwrite them.
        var attributes = diagnostic.Attributes.Take(20 - ProcessAttributes.Count)
            .ToDictionary(item => item.Key, item => item.Value[..Math.Min(item.Value.Length, 500)]);
        foreach (var (key, value) in ProcessAttributes)
            attributes[key] = value[..Math.Min(value.Length, 500)];
        _items.Writer.TryWrite(diagnostic with { Attributes = attributes });
    }

    /// <summary>
    /// Traces skip the merge because their constructor has already done it.
    /// </summary>
    internal void Add(ClientTelemetryTrace trace) => _items.Writer.TryWrite(trace);

    public ChannelReader<object> Reader => _items.Reader;

    internal void Persist(ClientTelemetryTrace trace)
    {
        try
        {
            // The JSON goes to a .tmp file and is then moved over the target, so the target is
            // replaced in one step rather than left half-written.
            var path = Path.Combine(_durableDirectory, trace.DurableId + ".json");
            var staging = path + ".tmp";
            File.WriteAllText(staging, System.Text.Json.JsonSerializer.Serialize(trace));
            File.Move(staging, path, overwrite: true);
        }
        catch (Exception exception)
        {
            // Failures are reported by exception type name only and never reach the caller.
            Console.Error.WriteLine("Could not persist bridge telemetry: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Only traces with an end time are returned; unfinished and unreadable files stay on disk.
    /// </summary>
    public IReadOnlyList<ClientTelemetryTrace> ReadyDurableTraces()
    {
        var traces = new List<ClientTelemetryTrace>();
        foreach (var path in DurableFiles())
        {
            try
            {
                var trace = System.Text.Json.JsonSerializer.Deserialize<ClientTelemetryTrace>(File.ReadAllText(path));
                if (trace?.EndedAt is not null) traces.Add(trace);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("Could not read bridge telemetry: " + exception.GetType().Name);
            }
        }
        return traces;
    }

    /// <summary>
    /// Gives each unfinished file a closing span and an end time. An update-check trace whose
    /// target_version equals the installed version counts as OK, e.g. target "2.1.0" with installed
    /// "2.1.0"; any other trace is marked ERROR.
    /// </summary>
    public void RecoverInterruptedTraces(string installedVersion)
    {
        foreach (var path in DurableFiles())
        {
            try
            {
                var trace = System.Text.Json.JsonSerializer.Deserialize<ClientTelemetryTrace>(File.ReadAllText(path));
                if (trace is null || trace.EndedAt is not null) continue;
                var updated = trace.Name == "bridge.update.check"
                    && trace.Attributes.GetValueOrDefault("target_version") == installedVersion;
                var now = DateTimeOffset.UtcNow;
                if (trace.Spans.Count < 30)
                    trace.Spans.Add(new ClientTelemetrySpan("bridge.operation.service_restarted", now, now,
                        updated ? "OK" : "ERROR",
                        new Dictionary<string, string> { ["installed_version"] = installedVersion }));
                // The end time is set only here, so ReadyDurableTraces sees the trace afterwards.
                Persist(trace with { EndedAt = now, Status = updated ? "OK" : "ERROR" });
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("Could not recover bridge telemetry: " + exception.GetType().Name);
            }
        }
    }

    public void Acknowledge(ClientTelemetryTrace trace)
    {
        // Requiring the 32-hex GUID form keeps the deleted path to a GUID-named file inside the
        // telemetry directory; non-durable traces return at once.
        if (trace.DurableId is null || !Guid.TryParseExact(trace.DurableId, "N", out _)) return;
        try { File.Delete(Path.Combine(_durableDirectory, trace.DurableId + ".json")); }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Could not acknowledge bridge telemetry: " + exception.GetType().Name);
        }
    }

    private string[] DurableFiles()
    {
        // A missing directory or an I/O error yields an empty list, so callers just skip their
        // loops.
        try { return Directory.GetFiles(_durableDirectory, "*.json"); }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Could not list bridge telemetry: " + exception.GetType().Name);
            return [];
        }
    }
}
