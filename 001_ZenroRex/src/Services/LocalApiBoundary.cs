using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace ZenroRex.Services;

/// <summary>Keeps the loopback API usable only from this installed UI.</summary>
public sealed class LocalApiBoundary
{
    public const string MutationHeader = "X-NorveRio-Local-Request";
    private readonly RequestDelegate _next;
    private readonly int _port;
    private readonly HashSet<string> _origins;

    public LocalApiBoundary(RequestDelegate next, int port, string[] allowedOrigins)
    {
        _next = next;
        _port = port;
        _origins = new HashSet<string>(allowedOrigins, StringComparer.Ordinal);
        // The two loopback origins for the configured port are always accepted beyond the caller's
        // list; matching is ordinal, so scheme, host case and port must match exactly.
        _origins.Add($"http://127.0.0.1:{port}");
        _origins.Add($"http://localhost:{port}");
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var request = context.Request;
        var remote = context.Connection.RemoteIpAddress;
        var host = request.Host;
        var validRemote = remote is not null && IPAddress.IsLoopback(remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote);
        var validHost = host.Port == _port && (host.Host == "127.0.0.1" || host.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));
        if (!validRemote || !validHost)
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        // A missing Origin header is let through, but a present one must be exactly one value
        // found in the set.
        if (request.Headers.TryGetValue("Origin", out var origins) &&
            (origins.Count != 1 || !_origins.Contains(origins[0]!)))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        if (request.Path.StartsWithSegments("/api") &&
            !HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method) &&
            !HttpMethods.IsOptions(request.Method) &&
            request.Headers[MutationHeader] != "1")
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        // Only requests that passed every check reach this point and the next delegate.
        context.Response.Headers["X-Frame-Options"] = "DENY";
        await _next(context);
    }
}
