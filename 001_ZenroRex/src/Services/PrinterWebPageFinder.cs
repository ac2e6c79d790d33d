/*
 * Finds which printers serve a web page by resolving their hosts through PrinterCatalog and
 * probing each host over HTTPS, then HTTP. The host map is cached for 30 minutes per set of
 * requested printer names. Each host's probe result, a miss included, is cached for 30 minutes,
 * with host names compared case-insensitively. Probes run at most four at a time, each limited to
 * three seconds, and any HTTP response counts as a page. Failing to read hosts returns null rather
 * than an empty list.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ZenroRex.Services;

public sealed record PrinterWebPage(string Printer, string Url);

public sealed class PrinterWebPageFinder
{
    public PrinterWebPageFinder(PrinterCatalog catalog, ILogger<PrinterWebPageFinder> logger)
    {
        _catalog = catalog; _logger = logger;
        // Redirects aren't followed and every server certificate is accepted, so a redirect or a
        // self-signed printer still answers the first request.
        _http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false, UseCookies = false, UseProxy = false,
            ConnectTimeout = ProbeTimeout,
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = delegate { return true; }
            }
        }) { Timeout = ProbeTimeout };
    }

    public async Task<IReadOnlyList<PrinterWebPage>?> FindAsync(IReadOnlyCollection<string> printers,
        CancellationToken cancellationToken)
    {
        var printerList = printers.Order(StringComparer.Ordinal).ToArray();
        IReadOnlyDictionary<string, string> hosts;
        // The cache key is the sorted name array, so the same printers given in any order hit the
        // cache.
        if (_hosts is var (cachedKey, cachedHosts, cachedAt) &&
            cachedKey.SequenceEqual(printerList) && DateTimeOffset.UtcNow - cachedAt < ResultLifetime)
            hosts = cachedHosts;
        else
        {
            try
            {
                hosts = await Task.Run(_catalog.GetPrinterHosts, cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Could not read printer addresses");
                return null;
            }
            _hosts = (printerList, hosts, DateTimeOffset.UtcNow);
        }

        using var gate = new SemaphoreSlim(ParallelProbes);
        return (await Task.WhenAll(
                hosts.Where(pair => printers.Contains(pair.Key)).Select(async pair =>
                {
                    var url = await ProbeAsync(pair.Value, gate, cancellationToken);
                    return url is null ? null : new PrinterWebPage(pair.Key, url);
                })))
            .OfType<PrinterWebPage>().OrderBy(page => page.Printer, StringComparer.Ordinal).ToList();
    }

    private async Task<string?> ProbeAsync(string host, SemaphoreSlim gate, CancellationToken cancellationToken)
    {
        // The cache is checked before waiting on the gate, so cached hosts don't take a probe
        // slot.
        if (_probed.TryGetValue(host, out var cached) && DateTimeOffset.UtcNow - cached.ProbedAt < ResultLifetime)
            return cached.Url;

        await gate.WaitAsync(cancellationToken);
        try
        {
            string? url = null;
            foreach (var scheme in new[] { Uri.UriSchemeHttps, Uri.UriSchemeHttp })
            {
                // A host containing a colon is treated as IPv6 and bracketed. An unparsable URI
                // stops both attempts.
                if (!Uri.TryCreate(scheme + "://" + (host.Contains(':') ? "[" + host + "]" : host) + "/",
                        UriKind.Absolute, out var candidate)) break;
                try
                {
                    using var response = await _http.GetAsync(candidate, HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken);
                    url = candidate.ToString();
                    break;
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested) { }
            }
            _probed[host] = (url, DateTimeOffset.UtcNow);
            return url;
        }
        finally { gate.Release(); }
    }

    private static readonly TimeSpan ResultLifetime = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);
    private const int ParallelProbes = 4;
    private readonly PrinterCatalog _catalog;
    private readonly ILogger<PrinterWebPageFinder> _logger;
    private (string[] Printers, IReadOnlyDictionary<string, string> Hosts, DateTimeOffset ReadAt)? _hosts;
    private readonly ConcurrentDictionary<string, (string? Url, DateTimeOffset ProbedAt)> _probed =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly HttpClient _http;
}
