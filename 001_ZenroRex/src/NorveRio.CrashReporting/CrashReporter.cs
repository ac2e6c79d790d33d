namespace NorveRio.CrashReporting;

using System.Text.Json;

/// <summary>
/// Records each captured failure as one JSON file under the data directory's crashes folder,
/// stamped with the application, its version and the last identity set.
/// </summary>
public sealed class CrashReporter: IDisposable {
    /// <summary>
    /// One JSON file per capture goes here; nothing is kept in memory between captures.
    /// </summary>
    private readonly string directory;
    private readonly string applicationName;
    private readonly string version;
    private readonly object gate = new();
    private string? clientId;
    private bool authenticated;
    private bool disposed;

    private CrashReporter(string directory, string applicationName, string version) {
        this.directory = directory;
        this.applicationName = applicationName;
        this.version = version;
    }

    /// <summary>
    /// Returns null rather than throwing when the crashes folder cannot be created, so callers must
    /// treat the reporter as optional.
    /// </summary>
    public static CrashReporter? Start(string dataDirectory, string applicationName, string version) {
        try {
            var directory = Path.Combine(dataDirectory, "crashes");
            Directory.CreateDirectory(directory);
            return new CrashReporter(directory, applicationName, version);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            Console.Error.WriteLine("Crash reporting is unavailable: " + exception.GetType().Name);
            return null;
        }
    }

    public void SetIdentity(string? accessToken, string? clientId) {
        lock (gate) {
            this.clientId = clientId;
            // Only whether a token is present is recorded; the token itself never goes into a
            // report.
            authenticated = accessToken is not null;
        }
    }

    public void Capture(Exception exception, string mechanism, bool isTerminating) {
        lock (gate) {
            // Captures after Dispose are dropped silently.
            if (disposed) return;
            var capturedAt = DateTimeOffset.UtcNow;
            // The millisecond UTC stamp keeps files in time order, and the GUID keeps two captures
            // in the same millisecond from colliding.
            var path = Path.Combine(directory, $"{capturedAt:yyyyMMddTHHmmssfff}-{Guid.NewGuid():N}.json");
            // Write failures go to stderr and are swallowed, so Capture never throws from a crash
            // path.
            try {
                File.WriteAllText(path, JsonSerializer.Serialize(new {
                    application = applicationName,
                    version,
                    capturedAt,
                    mechanism,
                    isTerminating,
                    clientId,
                    authenticated,
                    exceptionType = exception.GetType().FullName,
                    message = exception.Message,
                    stackTrace = exception.ToString()
                }));
            } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
                Console.Error.WriteLine("Could not record a crash: " + error.GetType().Name);
            }
        }
    }

    public void Dispose() {
        lock (gate) disposed = true;
    }
}
