/*
 * Starts the on-prem print bridge. Two argument switches run either the dashboard opener or the
 * native print worker and then exit; otherwise a machine-wide named mutex lets only one bridge
 * process continue, and that process hosts the local web API and dashboard. Crash reporting wraps
 * the whole run: it captures unhandled and unobserved exceptions, host startup and shutdown
 * failures, and fatal host log entries, and its identity follows the pairing session. The host
 * registers singleton services, several of which also run as hosted background services, then
 * binds the dashboard port and publishes it once listening. A print request passes pairing,
 * duplicate, busy, capacity and base64 checks before it is recorded and handed to the accepted-job
 * worker.
 */
using System.Reflection;
using ZenroRex.Models;
using ZenroRex.Services;
using NorveRio.CrashReporting;
using NorveRio.DeviceAuth;

// The dashboard switch is matched only as the sole argument, and case-insensitively; the
// print-worker switch below is matched exactly, and it may be followed by further arguments.
if (args.Length == 1 && string.Equals(args[0], "--open-dashboard", StringComparison.OrdinalIgnoreCase))
{
    await DashboardEndpoint.OpenDashboardAsync();
    return;
}

if (args.Length > 0 && args[0] == "--native-print-worker")
{
    Environment.ExitCode = await NativePrintWorker.RunAsync(args);
    return;
}

// The mutex name carries the Global prefix, so it is shared across sessions. The out flag is false
// when a mutex with this name already exists. The using declaration keeps the handle open until
// the process leaves this scope.
using var instanceLock = new Mutex(
    false,
    @"Global\NorveRio.OnPremBridge.SingleInstance",
    out var ownsInstance);
if (!ownsInstance)
{
    Console.Error.WriteLine("NorveRio On-prem Bridge is already running; refusing to start another worker.");
    return;
}

var bridgePaths = new BridgePaths();
// Everything from the first '+' onward is dropped, which strips build metadata from the
// informational version. A missing entry assembly or attribute yields "unknown".
var productVersion = (Assembly.GetEntryAssembly()?
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
        ?.InformationalVersion)
    ?.Split('+')[0]
    ?? "unknown";
var crashes = CrashReporter.Start(
    bridgePaths.DataDirectory,
    "norverio-onprem-bridge",
    productVersion);
try
{
    // The catch below sets this flag before rethrowing, so the AppDomain handler does not capture
    // the same host failure a second time.
    var topLevelFailureRecorded = false;
    AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
    {
        if (!topLevelFailureRecorded &&
            eventArgs.ExceptionObject is Exception exception)
            crashes?.Capture(
                exception,
                "appdomain.unhandled_exception",
                eventArgs.IsTerminating);
    };
    TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
    {
        crashes?.Capture(
            eventArgs.Exception,
            "task.unobserved_exception",
            false);
    };

// Any exception thrown inside this block, including configuration errors, is recorded as a
// terminating crash and then rethrown.
try
{
    // Keep the host aligned with AppContext.BaseDirectory. Hosting derives its default content
    // root from that same directory, whereas the Windows Service start path is not necessarily the
    // executable directory.
    var contentRoot = AppContext.BaseDirectory;
    var packagedWebRoot = Path.Combine(contentRoot, "wwwroot");
    var buildWebRoot = Path.Combine(contentRoot, "client", "out");
    // The packaged wwwroot wins whenever it exists. client/out is used only when wwwroot is
    // missing and client/out exists. When neither exists, wwwroot is still chosen.
    var webRoot = Directory.Exists(packagedWebRoot) || !Directory.Exists(buildWebRoot)
        ? packagedWebRoot
        : buildWebRoot;
    // --skip-update is stripped from the host arguments and turned into the SkipUpdates
    // configuration value instead, so the host's command-line configuration never sees it.
    var skipStartupUpdateCheck = args.Contains("--skip-update", StringComparer.Ordinal);
    var hostArgs = args.Where(argument => argument != "--skip-update").ToArray();
    var builder = WebApplication.CreateBuilder(new WebApplicationOptions
    {
        Args = hostArgs,
        ContentRootPath = contentRoot,
        WebRootPath = webRoot
    });
    if (skipStartupUpdateCheck)
        builder.Configuration["SkipUpdates"] = "true";
    if (crashes is not null)
        builder.Logging.AddProvider(new FatalHostCrashLoggerProvider(crashes));

    // Running as a Windows Service: the host shuts down on a service stop
    // the same way as on an interactive Ctrl+C.
    builder.Host.UseWindowsService();
    const string clientOriginsKey = "AllowedClientOrigins";
    int dashboardPort;
    if (builder.Environment.IsDevelopment())
    {
        // Development uses a configurable port. Production selects its port
        // at startup — see SelectProductionPort.
        dashboardPort = builder.Configuration.GetValue<int?>("DevelopmentDashboardPort") ?? DashboardEndpoint.DevelopmentPort;
    }
    else
    {
        dashboardPort = DashboardEndpoint.SelectProductionPort();
    }
    // This check applies to whichever branch chose the port. An out-of-range value throws, which
    // stops startup through the catch below.
    if (dashboardPort is < 1 or > 65535)
    {
        throw new InvalidOperationException(
            "DevelopmentDashboardPort must be between 1 and 65535.");
    }
    var url = DashboardEndpoint.GetUrl(dashboardPort);
    // The same URL is set on the web host and written to configuration, and the port is stored as
    // an invariant-culture string, so services that read configuration see the values actually
    // bound.
    builder.WebHost.UseUrls(url);
    builder.Configuration["Urls"] = url;
    builder.Configuration["DashboardPort"] = dashboardPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
    // A missing AllowedClientOrigins section aborts startup. The same array feeds both the CORS
    // policy and LocalApiBoundary.
    var allowedClientOrigins =
        builder.Configuration.GetSection(clientOriginsKey).Get<string[]>()
        ?? throw new InvalidOperationException($"{clientOriginsKey} is not configured.");
    builder.Services.ConfigureHttpJsonOptions(options =>
    {
        // Enums are serialized as names rather than numbers in minimal-API JSON, for example job
        // statuses in the print-jobs responses.
        options.SerializerOptions.Converters.Add(
            new System.Text.Json.Serialization.JsonStringEnumConverter());
    });
    builder.Services.AddSingleton<PrinterCatalog>();
    builder.Services.AddSingleton<PrinterWebPageFinder>();
    builder.Services.AddSingleton<PrintJobStore>();
    builder.Services.AddSingleton<PrintJobRunner>();
    builder.Services.AddSingleton<PrintJobExecutor>();
    builder.Services.AddSingleton(bridgePaths);
    builder.Services.AddSingleton<ClientTelemetryQueue>();
    builder.Services.AddSingleton<InstallerLogTelemetry>();
    builder.Services.AddSingleton<ILoggerProvider, BridgeMessageLoggerProvider>();
    builder.Services.AddSingleton<SettingsStore>();
    builder.Services.AddSingleton<IDeviceKeyStore>(
        sp => new WindowsDeviceKeyStore(
            sp.GetRequiredService<BridgePaths>().DataDirectory,
            "NorveRio.OnPremBridge.DeviceIdentity",
            true));
    builder.Services.AddSingleton<UpdateService>();
    // A service is registered as a singleton and then as a hosted service resolved from that
    // singleton, so the background loop and the endpoints that inject the type share one instance.
    // A plain AddHostedService<T> would build a separate one. The same pattern repeats below.
    builder.Services.AddHostedService(sp => sp.GetRequiredService<UpdateService>());
    builder.Services.AddSingleton<PrintAgentAuthService>();
    builder.Services.AddHostedService(sp => sp.GetRequiredService<PrintAgentAuthService>());
    builder.Services.AddHostedService<WindowsPrinterChangeWatcher>();
    builder.Services.AddSingleton<TunnelService>();
    builder.Services.AddHostedService(sp => sp.GetRequiredService<TunnelService>());
    builder.Services.AddSingleton<NorverioSseListener>();
    builder.Services.AddHostedService(sp => sp.GetRequiredService<NorverioSseListener>());
    builder.Services.AddSingleton<PrintJobStatusReporter>();
    builder.Services.AddHostedService(sp => sp.GetRequiredService<PrintJobStatusReporter>());
    builder.Services.AddSingleton<AcceptedPrintJobWorker>();
    builder.Services.AddHostedService(sp => sp.GetRequiredService<AcceptedPrintJobWorker>());
    builder.Services.AddSingleton<NetworkPrinterChecker>();
    // One shared client for the container. Redirects are not followed, requests time out after 30
    // seconds, and every call passes through the device-auth telemetry handler.
    builder.Services.AddSingleton(sp => new HttpClient(
        new DeviceAuthTelemetryHandler(
            sp.GetRequiredService<ClientTelemetryQueue>(),
            new HttpClientHandler { AllowAutoRedirect = false }))
    {
        Timeout = TimeSpan.FromSeconds(30)
    });
    builder.Services.AddSingleton<ReadyPrintJobPrinter>();
    builder.Services.AddHostedService(sp => sp.GetRequiredService<ReadyPrintJobPrinter>());
    builder.Services.AddHostedService<ClientTelemetryReporter>();
    // Single default CORS policy; origins come from configuration.
    builder.Services.AddCors(options =>
    {
        options.AddDefaultPolicy(policy =>
            policy.WithOrigins(allowedClientOrigins)
                .AllowAnyHeader()
                .AllowAnyMethod());
    });

    var app = builder.Build();
    var crashIdentity = app.Services.GetRequiredService<PrintAgentAuthService>();
    // Each session change re-reads the current access token. When no valid session exists, both
    // values passed to the crash reporter are null.
    crashIdentity.SessionChanged += () =>
    {
        var session = crashIdentity.GetValidAccessToken();
        crashes?.SetIdentity(session?.AccessToken, session?.PrintAgentId);
    };
    // Publish the port only once the host is listening, so an activation probe
    // never finds a published port that is not yet bound.
    app.Lifetime.ApplicationStarted.Register(() =>
        DashboardEndpoint.Publish(dashboardPort));
    // The startup trace is disposed at the end of this callback. The installed version it reports
    // comes from the update service's status.
    app.Lifetime.ApplicationStarted.Register(() =>
    {
        using var trace = app.Services.GetRequiredService<ClientTelemetryQueue>()
            .StartTrace("bridge.service.started");
        trace.SetAttribute("version", app.Services.GetRequiredService<UpdateService>().GetStatus().InstalledVersion);
        trace.SetAttribute("runtime_version", Environment.Version.ToString());
        trace.SetAttribute("os_version", Environment.OSVersion.Version.ToString());
    });

    // LocalApiBoundary is registered first, so every request, including static dashboard files,
    // passes through it before CORS and static-file handling.
    app.UseMiddleware<LocalApiBoundary>(dashboardPort, allowedClientOrigins);
    app.UseCors();
    // UseDefaultFiles must run before UseStaticFiles, because it only rewrites "/" to the default
    // page that static files then serves.
    app.UseDefaultFiles();
    app.UseStaticFiles();

    app.MapGet("/api/health", () => Results.Ok(new { status = "ok" }));

    app.MapGet("/api/pairing", (PrintAgentAuthService authService) =>
    {
        var (status, deviceCode) = authService.GetPairingState();
        return Results.Ok(new { status = status.ToString(), deviceCode });
    });

    app.MapPost("/api/pairing/disconnect", async (
        PrintAgentAuthService authService,
        HttpContext context) =>
    {
        // Only HTTP and invalid-operation failures become 503 with their message. Any other
        // exception propagates to the host.
        try
        {
            await authService.DisconnectAsync(context.RequestAborted);
            return Results.NoContent();
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            return Results.Json(
                new { error = ex.Message },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    });

    app.MapGet("/api/connection", (NorverioSseListener listener, UpdateService updates) =>
    {
        var (connected, lastUtc) = listener.GetConnectionStatus();
        return Results.Ok(new { connected, lastUtc, canUseCloud = updates.CanUseCloud });
    });

    app.MapGet("/api/printers", (PrinterCatalog catalog) =>
    {
        return Results.Ok(catalog.GetPrinterNames("operator_ui", null));
    });

    app.MapGet("/api/printers/sync-status", (PrintAgentAuthService authService) =>
    {
        return Results.Ok(authService.GetPrinterSyncStatus());
    });

    app.MapPost("/api/printers/refresh", async (
        PrintAgentAuthService authService,
        HttpContext context) =>
    {
        // The current sync status is returned either way; a failed refresh changes only the status
        // code, to 503.
        var refreshed = await authService.RefreshPrintersAsync(context.RequestAborted);
        var status = authService.GetPrinterSyncStatus();
        return refreshed
            ? Results.Ok(status)
            : Results.Json(status, statusCode: StatusCodes.Status503ServiceUnavailable);
    });

    app.MapGet("/api/printers/default", async (SettingsStore settings) =>
    {
        var name = await settings.GetDefaultPrinterAsync();
        return Results.Ok(new { printer = name });
    });

    app.MapPut("/api/printers/default", async (DefaultPrinterRequest request, SettingsStore settings) =>
    {
        await settings.SetDefaultPrinterAsync(request.Printer);
        return Results.Ok();
    });

    app.MapGet("/api/print-jobs", (PrintJobStore store) =>
    {
        return Results.Ok(store.GetAll());
    });

    // The guid route constraint means a non-GUID id never reaches this handler.
    app.MapGet("/api/print-jobs/{id:guid}", (Guid id, PrintJobStore store) =>
    {
        var job = store.Get(id);
        return job is not null ? Results.Ok(job) : Results.NotFound();
    });

    app.MapGet("/api/remote-access", async (TunnelService tunnels, SettingsStore settings) =>
    {
        var enabled = await settings.GetRemoteAccessEnabledAsync();
        return Results.Ok(new { remoteAccess = enabled, connections = tunnels.GetConnections() });
    });

    app.MapPut("/api/remote-access", async (RemoteAccessRequest request, TunnelService tunnels) =>
    {
        await tunnels.SetEnabledAsync(request.Enabled);
        return Results.Ok();
    });

    app.MapPost(
        "/api/remote-access/connections/{id}/close",
        async (string id, TunnelService tunnels, HttpContext context, ILogger<TunnelService> logger) =>
        {
            // 202 when the tunnel service reports that the connection was closed, otherwise 404.
            return await tunnels.CloseOnBridgeAsync(id, context.RequestAborted)
                ? Results.Accepted()
                : Results.NotFound();
        });

    // The dashboard shows the version and lets an operator trigger an on-demand check.
    app.MapGet("/api/updates/status", (UpdateService updates) => Results.Ok(updates.GetStatus()));
    app.MapPost("/api/updates/check", (UpdateService updates) =>
    {
        updates.RequestCheck();
        return Results.Accepted();
    });

    // The filter attached below turns any exception escaping this handler into a logged 500.
    var printEndpoint = app.MapPost("/api/print-jobs", async (
        PrintPayload payload,
        HttpContext httpContext,
        PrintJobStore store,
        PrintJobExecutor executor,
        AcceptedPrintJobWorker acceptedJobs,
        ClientTelemetryQueue telemetry,
        SettingsStore settings,
        PrintAgentAuthService authService,
        UpdateService updates) =>
    {
        // The caller's traceparent header, when present, links this trace to the client's trace;
        // the trace is disposed when the handler returns.
        using var trace = telemetry.StartTrace(
            "bridge.print.request",
            parentTraceparent: httpContext.Request.Headers["traceparent"].ToString());
        var jobId = Guid.NewGuid();
        // A blank JobId marks a local job. Local jobs skip the pairing check and get
        // CancellationToken.None instead of the cloud session token.
        var norverioJobId = string.IsNullOrWhiteSpace(payload.JobId) ? null : payload.JobId;
        var cloudSessionToken = norverioJobId is null
            ? CancellationToken.None
            : authService.CloudSessionToken;
        var cloudSession = norverioJobId is null
            ? null
            : authService.GetValidAccessToken();
        var claimedAgent = httpContext.Request.Headers["X-NorveRio-Print-Agent"].ToString();
        // && binds tighter than ||, so the agent comparison runs only when the header is
        // non-empty. A cloud job is refused if the session is cancelled, absent, or paired to a
        // different agent than the header names.
        if (norverioJobId is not null &&
            (cloudSessionToken.IsCancellationRequested ||
                cloudSession is null ||
                claimedAgent.Length > 0 && claimedAgent != cloudSession.Value.PrintAgentId))
        {
            return Results.Json(
                new { error = "The bridge is not paired with NorveRio." },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        // An explicit printer in the payload wins; otherwise the stored default is used. Blank
        // results fall through to the 400 below.
        var printer = payload.Printer ?? await settings.GetDefaultPrinterAsync();
        trace.SetAttribute("printer", printer ?? "");
        if (norverioJobId is not null) trace.SetAttribute("job_id", norverioJobId);
        if (string.IsNullOrWhiteSpace(printer))
        {
            trace.Fail("no_printer");
            return Results.BadRequest(new { error = "No printer specified and no default printer configured." });
        }

        if (norverioJobId is not null)
        {
            // Duplicates are checked before the print slot is taken, so a retried cloud job gets
            // its existing record without contending for the busy gate.
            var duplicate = store.GetDuplicate(norverioJobId);
            if (duplicate is not null)
            {
                // Queued with no execution owner means the first request is still between
                // recording and hand-off, so the caller is told to retry after one second.
                if (duplicate.Status == PrintJobStatus.Queued &&
                    !duplicate.HasExecutionOwner)
                {
                    httpContext.Response.Headers.RetryAfter = "1";
                    return Results.Json(
                        new { error = "The original request is still being accepted. Retry shortly." },
                        statusCode: StatusCodes.Status503ServiceUnavailable);
                }

                await executor.ReportExistingAsync(duplicate, norverioJobId, trace);
                return Results.Accepted($"/api/print-jobs/{duplicate.Id}", duplicate);
            }
        }

        // From here on the slot taken by TryBeginPrintJob must be released on every path that does
        // not reach the worker, which the finally block ensures.
        if (!updates.TryBeginPrintJob())
        {
            trace.Fail("busy_or_updating");
            httpContext.Response.Headers.RetryAfter = "30";
            return Results.Json(
                new { error = "The bridge is busy printing or updating. Retry later." },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        var handedOffToWorker = false;
        try
        {
            // The file name has one-second resolution, so two jobs in the same second share a
            // name; job identity comes from jobId instead.
            var fileName = $"job-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.pdf";
            var settingsRecord = new PrintSettings(payload.Copies, payload.ColorMode, payload.Duplex, payload.Orientation, payload.PaperSize);
            // Capacity is checked before the payload is decoded, so a full store rejects the
            // request without decoding the PDF.
            if (!store.CanAcceptNewJob)
            {
                trace.Fail("history_capacity");
                httpContext.Response.Headers.RetryAfter = "60";
                return Results.Json(
                    new { error = "The bridge has reached its job limit. Retry later." },
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            byte[] pdfBytes;
            try { pdfBytes = Convert.FromBase64String(payload.File.Data); }
            catch (FormatException)
            {
                trace.Fail("invalid_base64");
                return Results.BadRequest(new { error = "Invalid base64 file data." });
            }
            trace.SetAttribute("pdf_bytes", pdfBytes.Length.ToString());
            var job = new PrintJob
            {
                Id = jobId,
                PrinterName = printer,
                FileName = fileName,
                CreatedAt = DateTimeOffset.UtcNow,
                ExpiresAt = payload.ExpiresAt
            };
            // This catches a concurrent request with the same NorveRio id that was recorded after
            // the GetDuplicate check. added is false in that case, and recordedJob is the earlier
            // record.
            if (!store.TryAddOrGet(job, norverioJobId, out var recordedJob, out var added))
            {
                trace.Fail("history_capacity");
                httpContext.Response.Headers.RetryAfter = "60";
                return Results.Json(
                    new { error = "The bridge has reached its job limit. Retry later." },
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            if (!added)
            {
                if (recordedJob.Status == PrintJobStatus.Queued &&
                    !recordedJob.HasExecutionOwner)
                {
                    httpContext.Response.Headers.RetryAfter = "1";
                    return Results.Json(
                        new { error = "The original request is still being accepted. Retry shortly." },
                        statusCode: StatusCodes.Status503ServiceUnavailable);
                }

                trace.SetAttribute("outcome", "duplicate");
                return Results.Accepted($"/api/print-jobs/{recordedJob.Id}", recordedJob);
            }

            // The cloud session token is passed on so the queued work can observe the session
            // ending.
            if (!acceptedJobs.TryEnqueue(
                    recordedJob,
                    pdfBytes,
                    settingsRecord,
                    norverioJobId,
                    trace.Traceparent,
                    cloudSessionToken))
            {
                // The record is removed so that a later retry with the same id is not matched to a
                // queued job that no worker will ever pick up.
                store.RemoveUnstarted(recordedJob);
                trace.Fail("shutting_down");
                httpContext.Response.Headers.RetryAfter = "30";
                return Results.Json(
                    new { error = "The bridge is shutting down. Retry later." },
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            // After this point the finally block no longer releases the slot, because the job has
            // been handed to the worker.
            handedOffToWorker = true;

            return Results.Accepted($"/api/print-jobs/{recordedJob.Id}", recordedJob);
        }
        finally
        {
            // This covers the 400, 503 and duplicate returns and any exception thrown before
            // hand-off.
            if (!handedOffToWorker)
                updates.CompletePrintJob();
        }
    });
    printEndpoint.AddEndpointFilter(async (filterContext, next) =>
    {
        try
        {
            // Exceptions are caught here after the handler has returned, so its trace has already
            // been disposed when the error is logged.
            return await next(filterContext);
        }
        catch (Exception ex)
        {
            var logger = filterContext.HttpContext.RequestServices
                .GetRequiredService<ILoggerFactory>()
                .CreateLogger("ZenroRex.LocalPrintEndpoint");
            logger.LogError(ex, "Local print request failed before acceptance");
            return Results.Json(
                new { error = PrintError.Describe("Local print request failed", ex) },
                statusCode: StatusCodes.Status500InternalServerError);
        }
    });

    // Blocks until the host stops, on Ctrl+C or on a Windows service stop.
    await app.RunAsync();
}
catch (Exception ex)
{
    // The flag is set first so the AppDomain handler skips this exception when the rethrow
    // terminates the process.
    topLevelFailureRecorded = true;
    crashes?.Capture(ex, "host.startup_or_shutdown", isTerminating: true);
    throw;
}
}
finally
{
    // The crash reporter is disposed after the host has finished or failed, so captures made in
    // the catch above are handled before disposal.
    crashes?.Dispose();
}
