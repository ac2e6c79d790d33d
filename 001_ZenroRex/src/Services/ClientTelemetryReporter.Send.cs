/*
 * Runs a background loop that records a heartbeat trace every five minutes, moves queued telemetry
 * into a bounded in-memory list, and, when a valid access token is available, posts that telemetry
 * with any ready durable traces and then installer log batches. Items in the list survive refused
 * or failed sends and are retried on the next pass, while durable traces and log batches are
 * acknowledged only after a successful response.
 */
namespace ZenroRex.Services;

using System.Net.Http.Headers;
using System.Net.Http.Json;

public sealed partial class ClientTelemetryReporter {
    private const int MaximumUnsentItems = 256;
    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(5);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        try {
            queue.RecoverInterruptedTraces(queue.Version);
            var unsent = new List<object>();
            // Starting at the current time makes the first pass record a heartbeat at once.
            var nextHeartbeat = DateTimeOffset.UtcNow;
            while (!stoppingToken.IsCancellationRequested) {
                if (DateTimeOffset.UtcNow >= nextHeartbeat) {
                    using (var heartbeat = queue.StartTrace("bridge.heartbeat")) {
                        AddResourceAttributes(heartbeat, logger);
                    }
                    nextHeartbeat = DateTimeOffset.UtcNow + HeartbeatInterval;
                }
                await WaitForTelemetryAsync(queue.Reader, FlushInterval, stoppingToken);
                while (queue.Reader.TryRead(out var item)) {
                    // The queue drops its oldest items when full; what waits here is bounded the same way.
                    if (unsent.Count >= MaximumUnsentItems) unsent.RemoveAt(0);
                    unsent.Add(item);
                }
                try {
                    // Without a valid token the pass sends nothing, keeps the collected items and
                    // goes back to waiting.
                    if (auth.GetValidAccessToken() is not var (accessToken, _, _)) continue;
                    // The list is cleared only on success, so a refusal or an exception leaves
                    // every item for the next attempt.
                    if (await SendTelemetryAsync(accessToken, unsent, stoppingToken)) unsent.Clear();
                    await SendInstallerLogsAsync(accessToken, stoppingToken);
                } catch (Exception error) when (!stoppingToken.IsCancellationRequested) {
                    logger.LogWarning(error, "Sending bridge telemetry failed; it is kept for the next attempt");
                }
            }
        } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
        }
    }

    private async Task<bool> SendTelemetryAsync(string accessToken, List<object> unsent, CancellationToken stoppingToken) {
        var durable = queue.ReadyDurableTraces();
        // With nothing to send, success is reported, so the caller's clear of an empty list
        // changes nothing.
        if (unsent.Count == 0 && durable.Count == 0) return true;
        var traces = unsent.OfType<ClientTelemetryTrace>().Concat(durable).ToList();
        var events = unsent.OfType<ClientTelemetryEvent>().ToList();
        using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/device/telemetry") {
            Content = JsonContent.Create(new { traces, events })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(request, stoppingToken);
        if (!response.IsSuccessStatusCode) {
            logger.LogWarning("NorveRio refused bridge telemetry: {Status}", (int)response.StatusCode);
            return false;
        }
        // Acknowledging only after a success status means refused durable traces are returned
        // again by the next read.
        foreach (var trace in durable) queue.Acknowledge(trace);
        return true;
    }

    private async Task SendInstallerLogsAsync(string accessToken, CancellationToken stoppingToken) {
        // Batches go one at a time until none remain, and the first refusal stops the loop, so
        // that batch and later ones wait for the next pass.
        while (installerLogs.NextBatch() is { } batch) {
            using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/device/telemetry/logs") {
                Content = JsonContent.Create(batch.Payload)
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await _http.SendAsync(request, stoppingToken);
            if (!response.IsSuccessStatusCode) {
                logger.LogWarning("NorveRio refused installer log telemetry: {Status}", (int)response.StatusCode);
                return;
            }
            installerLogs.Acknowledge(batch);
        }
    }
}
