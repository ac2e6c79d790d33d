/*
 * A delegating HTTP handler that wraps only two device-token endpoints in a telemetry trace and
 * passes every other request through untouched. For a traced call it adds a traceparent header,
 * records the HTTP status and elapsed milliseconds, and marks the trace failed or cancelled on
 * errors.
 */
namespace ZenroRex.Services;

using System.Diagnostics;
using System.Globalization;

public sealed class DeviceAuthTelemetryHandler(ClientTelemetryQueue telemetry, HttpMessageHandler innerHandler): DelegatingHandler(innerHandler) {
    private readonly ClientTelemetryQueue queue = telemetry;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) {
        // The match is exact on the path, so a query string is ignored but a trailing slash or
        // different casing would not be traced.
        var traceName = request.RequestUri?.AbsolutePath switch {
            "/public/device_tokens" => "bridge.auth.challenge",
            "/public/device_token_verifications" => "bridge.auth.verify_challenge",
            _ => null
        };
        if (traceName == null) return await base.SendAsync(request, ct);
        using var trace = this.queue.StartTrace(traceName);
        var started = Stopwatch.GetTimestamp();
        // The trace's traceparent goes on the outgoing request, so server-side work can join the
        // same trace.
        request.Headers.TryAddWithoutValidation("traceparent", trace.Traceparent);
        try {
            var response = await base.SendAsync(request, ct);
            trace.SetAttribute("http_status", ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture));
            // A rejected response is marked failed but still returned to the caller.
            if (!response.IsSuccessStatusCode) trace.Fail("http_rejected");
            return response;
        } catch (OperationCanceledException) {
            trace.Cancel();
            throw;
        } catch (Exception error) {
            trace.Fail(error);
            throw;
        } finally {
            // Duration is recorded in finally, so it appears on success, rejection, failure and
            // cancellation alike.
            trace.SetAttribute("duration_ms", ((long)Stopwatch.GetElapsedTime(started).TotalMilliseconds).ToString(CultureInfo.InvariantCulture));
        }
    }
}
