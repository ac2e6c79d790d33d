/*
 * Forwards selected application log entries to the telemetry queue as "bridge.log" events.
 * IsEnabled accepts only categories under the ZenroRex namespace, excludes the telemetry
 * reporter's own category, and lets through warnings and above plus information from two named
 * sources. Log drops known stream and reconciliation failure messages, scrubs URLs and bearer
 * tokens from the message, structured values and exception text, caps their lengths and queues the
 * event. A failure while recording writes a fixed line to standard error instead of throwing.
 */
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace ZenroRex.Services;

/// <summary>Selectively converts bridge log messages into bounded cloud events.</summary>
public sealed class BridgeMessageLoggerProvider(ClientTelemetryQueue telemetry)
    : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName)
        => new BridgeLogger(telemetry, categoryName);

    public void Dispose() { }

    private sealed class BridgeLogger(
        ClientTelemetryQueue telemetry, string category) : ILogger
    {
        private static string SafeTelemetryText(string value, int maxLength)
        {
            string safe = Regex.Replace(value, @"https?://\S+", "[url]", RegexOptions.IgnoreCase);
            safe = Regex.Replace(safe, @"\bBearer\s+[^\s;]+", "Bearer [redacted]",
                RegexOptions.IgnoreCase);
            return safe[..Math.Min(safe.Length, maxLength)];
        }

        /// <summary>
        /// Scopes are not captured; only the message and its state values are sent.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel)
            => logLevel != LogLevel.None && category.StartsWith(
                nameof(ZenroRex) + ".", StringComparison.Ordinal) &&
                category != typeof(ClientTelemetryReporter).FullName &&
                (logLevel >= LogLevel.Warning ||
                 (logLevel >= LogLevel.Information &&
                  category.Split('.').Last() is "ReadyPrintJobPrinter" or "PrintJobRunner"));

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) { return; }
            try
            {
                string source = category.Split('.').Last();
                string severity = logLevel >= LogLevel.Error ? "ERROR" :
                    logLevel == LogLevel.Warning ? "WARNING" : "INFO";
                // The formatter gets a null exception, so the exception travels only in its own
                // event fields.
                string message = formatter(state, null);
                if (source == "NorverioSseListener" &&
                    (message.StartsWith("Norverio print job stream error", StringComparison.Ordinal) ||
                     message.StartsWith("Norverio print job stream connection failed", StringComparison.Ordinal)) ||
                    source == "ReadyPrintJobPrinter" &&
                    message.StartsWith("Ready print job reconciliation failed",
                        StringComparison.Ordinal))
                { return; }
                // Repeats the IsEnabled source filter, so information-level entries pass only from
                // the two named sources.
                if (logLevel < LogLevel.Warning &&
                    source is not ("ReadyPrintJobPrinter" or "PrintJobRunner")) { return; }
                Dictionary<string, string> attributes = new()
                {
                    ["source"] = source,
                    ["message"] = SafeTelemetryText(message, 500),
                };
                // Structured state exposes each template placeholder as a key-value pair; the
                // template itself, under "{OriginalFormat}", is skipped.
                if (state is IEnumerable<KeyValuePair<string, object>> values)
                {
                    foreach ((string key, object? value) in values)
                    {
                        // Because source and message are already in the dictionary, the limit
                        // allows 18 more keys, for at most 20 entries in total.
                        if (key != "{OriginalFormat}" && value is not null &&
                            attributes.Count < 20)
                        { attributes[key] = SafeTelemetryText(value.ToString()!, 500); }
                    }
                }
                // The exception message is capped at 2000 characters and its full ToString text at
                // 4000.
                telemetry.Add(new ClientTelemetryEvent("bridge.log", severity, attributes,
                    exception?.GetType().FullName,
                    exception?.Message is { } exceptionMessage
                        ? SafeTelemetryText(exceptionMessage, 2000) : null,
                    exception?.ToString() is { } stack ? SafeTelemetryText(stack, 4000) : null));
            }
            catch (Exception)
            {
                // Catching here means a failure to record a log entry never throws back into the
                // code that logged it.
                Console.Error.WriteLine("A bridge diagnostic message could not be recorded.");
            }
        }
    }
}
