namespace ZenroRex.Services;

using System.Linq;
using NorveRio.CrashReporting;

using Microsoft.Extensions.Logging;

// Microsoft.Extensions.Hosting catches a fatal service's exception, logs it
// as BackgroundServiceStoppingHost, then deliberately omits the exception from
// the rethrown aggregate so unobserved-task handlers cannot double-report.
// The host logger provider is the only production signal with the original
// stack, service type, and stable BackgroundServiceStoppingHost event ID.
public sealed class FatalHostCrashLoggerProvider(CrashReporter crashes): ILoggerProvider {
    private readonly CrashReporter crashes = crashes;

    public ILogger CreateLogger(string categoryName) {
        return new HostLogger(crashes, categoryName);
    }

    /// <summary>
    /// The crash reporter is injected, not owned, so there is nothing to release.
    /// </summary>
    public void Dispose() {
    }

    private sealed class HostLogger(CrashReporter crashes, string category): ILogger {
        private readonly CrashReporter crashes = crashes;
        private readonly string category = category;

        public IDisposable? BeginScope<TState>(TState state) where TState: notnull {
            // Scopes are ignored; null is a permitted result.
            return null;
        }

        public bool IsEnabled(LogLevel logLevel) {
            // Only Critical entries from the host category pass.
            return logLevel == LogLevel.Critical && category == "Microsoft.Extensions.Hosting.Internal.Host";
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            where TState: notnull {
            // Both the event name and an exception are required; other critical host messages are
            // dropped.
            if (IsEnabled(logLevel) && exception != null && eventId.Name == "BackgroundServiceStoppingHost") {
                crashes.Capture(exception, "host.background_service", isTerminating: true);
            }
        }
    }
}
