using System.Text.Json;
using System.Net.Sockets;
using LaunchDarkly.EventSource;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ZenroRex.Services;

public record PrinterSyncStatus(string[] ReportedPrinters, DateTimeOffset? LastReportedAt, string? Error);
