/*
 * Keeps the bridge on a supported release by checking the release endpoint at start, every four
 * hours, and whenever RequestCheck is called. When a newer release exists, it downloads the MSI,
 * checks its SHA-256 and package, waits until no print job runs, and then starts msiexec quietly.
 * One lock, _gate, guards the update state, the print job count and the flags read by CanUseCloud,
 * CanAuthenticateForTelemetry and TryBeginPrintJob. Waiters observe changes through a
 * TaskCompletionSource that is swapped on every state change, and through AvailabilityChanged,
 * which is raised only when the pair of gates actually flips. A file written before the install
 * lets the next start report an update that did not take effect.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using ZenroRex.Models;

namespace ZenroRex.Services;

/// <summary>
/// Keeps the bridge on a supported release: checks NorveRio's latest release at start, periodically
/// and on request, installs a newer one when no print job runs, and gates the cloud and printing
/// while the installed version is below the minimum or an update is being installed.
/// </summary>
public sealed class UpdateService : BackgroundService
{
    private const string ProductName = "NorveRio On-prem Bridge";
    private const string Manufacturer = "NorveRio";
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly BridgePaths _paths;
    private readonly ClientTelemetryQueue _telemetry;
    private readonly InstallerLogTelemetry _installerLogs;
    private readonly ILogger<UpdateService> _logger;
    private readonly string _baseUrl;
    private readonly bool _skipStartupCheck;
    private readonly object _gate = new();
    /// <summary>
    /// The maximum count of 1 collapses several check requests into one early check.
    /// </summary>
    private readonly SemaphoreSlim _checkRequested = new(0, 1);
    /// <summary>
    /// Completed once, after the first check succeeds or fails, or immediately when the startup
    /// check is skipped.
    /// </summary>
    private readonly TaskCompletionSource _startupCheck = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Replaced on every raise. Completing the old instance wakes every waiter, and each waiter
    /// then re-reads the new instance.
    /// </summary>
    private TaskCompletionSource _availabilityChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed whenever the print job count reaches zero. InstallAsync creates a fresh one for
    /// each install it waits on.
    /// </summary>
    private TaskCompletionSource _idle = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private BridgeUpdateState _state = BridgeUpdateState.Checking;
    private string? _latestVersion;
    private string? _minimumSupportedVersion;
    private DateTimeOffset? _lastSuccessfulCheck;
    private DateTimeOffset? _nextCheck;
    private bool _updateRequired;
    private bool _initialUpdatePending;
    private string? _error;
    /// <summary>
    /// The number of print jobs between a successful TryBeginPrintJob and its CompletePrintJob.
    /// </summary>
    private int _printJobs;
    /// <summary>
    /// The last observed (cloud, authentication) pair, used to tell whether AvailabilityChanged
    /// should be raised.
    /// </summary>
    private (bool Cloud, bool Authentication) _availability;

    public UpdateService(
        IConfiguration config,
        HttpClient http,
        BridgePaths paths,
        ClientTelemetryQueue telemetry,
        InstallerLogTelemetry installerLogs,
        ILogger<UpdateService> logger)
    {
        _http = http;
        _paths = paths;
        _telemetry = telemetry;
        _installerLogs = installerLogs;
        _logger = logger;
        _baseUrl = config["NorverioBaseUrl"]?.TrimEnd('/')
            ?? throw new InvalidOperationException("NorverioBaseUrl is not configured.");
        // A missing key reads as false. Setting it skips only the startup check; the periodic and
        // requested checks still run.
        _skipStartupCheck = config.GetValue<bool>("SkipUpdates");
        // An initial update is pending when one is required and the saved record is absent or not
        // marked complete.
        _initialUpdatePending = InitialUpdate.Required() && InitialUpdate.Read(paths.InitialUpdatePath) is not { Complete: true };
        if (_skipStartupCheck) _state = BridgeUpdateState.UpToDate;
        // This snapshot makes the first RaiseAvailabilityChanged compare against the real starting
        // state.
        _availability = (CanUseCloud, CanAuthenticateForTelemetry);
    }

    public event Action? AvailabilityChanged;

    public string InstalledVersion => _telemetry.Version;

    /// <summary>False while the installed version is unsupported, an initial update is pending, or an update installs.</summary>
    public bool CanUseCloud
    {
        get { lock (_gate) return !_updateRequired && !_initialUpdatePending && _state != BridgeUpdateState.Installing; }
    }

    public bool CanAuthenticateForTelemetry
    {
        get { lock (_gate) return _state != BridgeUpdateState.Installing; }
    }

    public UpdateStatusResponse GetStatus()
    {
        lock (_gate)
            return new UpdateStatusResponse(_state, InstalledVersion, _latestVersion, _minimumSupportedVersion,
                _lastSuccessfulCheck, _nextCheck, _updateRequired, _error, !_initialUpdatePending, _skipStartupCheck);
    }

    public void RequestCheck()
    {
        try { _checkRequested.Release(); } catch (SemaphoreFullException) { }
    }

    /// <summary>Refused while the installed version is unsupported, or an update waits for idle or installs.</summary>
    public bool TryBeginPrintJob()
    {
        lock (_gate)
        {
            // WaitingForIdle also refuses new jobs, so an install waiting for idle cannot be
            // starved by a stream of new jobs.
            if (_updateRequired || _initialUpdatePending ||
                _state is BridgeUpdateState.WaitingForIdle or BridgeUpdateState.Installing) return false;
            _printJobs++;
            return true;
        }
    }

    public void CompletePrintJob()
    {
        lock (_gate)
        {
            // The guard keeps an unmatched call from driving the count negative. Reaching zero
            // completes the current idle task even when no install waits on it.
            if (_printJobs > 0) _printJobs--;
            if (_printJobs == 0) _idle.TrySetResult();
        }
    }

    public Task WaitForStartupCheckAsync(CancellationToken cancellationToken) => _startupCheck.Task.WaitAsync(cancellationToken);

    public Task WaitUntilCloudAllowedAsync(CancellationToken cancellationToken) => WaitUntilAsync(() => CanUseCloud, cancellationToken);

    public Task WaitForCloudBlockedAsync(CancellationToken cancellationToken) => WaitUntilAsync(() => !CanUseCloud, cancellationToken);

    public Task WaitUntilAuthenticationAllowedAsync(CancellationToken cancellationToken)
        => WaitUntilAsync(() => CanAuthenticateForTelemetry, cancellationToken);

    /// <summary>
    /// The change task is captured before the condition is tested, so a change that happens between
    /// the test and the await still wakes the loop.
    /// </summary>
    private async Task WaitUntilAsync(Func<bool> condition, CancellationToken cancellationToken)
    {
        while (true)
        {
            Task changed;
            lock (_gate) changed = _availabilityChanged.Task;
            if (condition()) return;
            await changed.WaitAsync(cancellationToken);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A failed previous attempt is recorded before the first check, so it shows up in the
        // status from the start.
        RecoverAttempt();
        try
        {
            if (!_skipStartupCheck) await CheckAsync(stoppingToken);
        }
        finally
        {
            // The finally block releases startup waiters even when the check is cancelled or
            // throws.
            _startupCheck.TrySetResult();
        }
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                lock (_gate) _nextCheck = DateTimeOffset.UtcNow + CheckInterval;
                // The wait returns on timeout or on a request, and a check runs either way.
                await _checkRequested.WaitAsync(CheckInterval, stoppingToken);
                await CheckAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    private async Task CheckAsync(CancellationToken stoppingToken)
    {
        using var trace = _telemetry.StartTrace("bridge.update.check", new Dictionary<string, string>
        {
            ["installed_version"] = InstalledVersion
        });
        try
        {
            SetState(BridgeUpdateState.Checking);
            // A 404 means no release is published, which counts as current.
            using var response = await _http.GetAsync(_baseUrl + "/public/bridge_releases/latest", stoppingToken);
            Release? release = null;
            if (response.StatusCode != HttpStatusCode.NotFound)
            {
                response.EnsureSuccessStatusCode();
                release = await response.Content.ReadFromJsonAsync<Release>(JsonOptions, stoppingToken)
                    ?? throw new InvalidDataException("NorveRio sent an empty release.");
            }
            // For example, installed 1.4.0 against latest 1.5.0-beta compares 1.4.0 with 1.5.0
            // after Compare strips the suffix, so the bridge is not current and an install
            // follows.
            var current = release is null || Compare(InstalledVersion, release.Version) >= 0;
            lock (_gate)
            {
                _latestVersion = release?.Version;
                _minimumSupportedVersion = release?.MinimumSupportedVersion;
                // For example, installed 1.2.0 against a minimum of 1.3.0 sets the flag, which
                // blocks the cloud and printing until the bridge is updated.
                _updateRequired = release?.MinimumSupportedVersion is { } minimum && Compare(InstalledVersion, minimum) < 0;
                _lastSuccessfulCheck = DateTimeOffset.UtcNow;
                _error = null;
            }
            // The pending initial update is marked complete only once a check finds the installed
            // version current.
            if (current && _initialUpdatePending)
            {
                new InitialUpdate(release?.Version ?? InstalledVersion, DateTimeOffset.UtcNow, Complete: true).Save(_paths.InitialUpdatePath);
                lock (_gate) _initialUpdatePending = false;
            }
            // A newer but still supported release leaves the state at Checking until InstallAsync
            // switches it to Downloading.
            SetState(current ? BridgeUpdateState.UpToDate : _updateRequired ? BridgeUpdateState.UpdateRequired : BridgeUpdateState.Checking);
            // Startup waiters are released before the possibly long install starts, not after it.
            _startupCheck.TrySetResult();
            if (current)
            {
                trace.SetAttribute("outcome", "up_to_date");
                return;
            }
            trace.SetAttribute("target_version", release!.Version);
            await InstallAsync(release, trace, stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            trace.Cancel();
        }
        catch (Exception exception)
        {
            trace.Fail(exception);
            _logger.LogWarning(exception, "Bridge update failed");
            lock (_gate) _error = exception.Message;
            // After a failure, the state is no longer Installing, so the cloud reopens unless the
            // version is unsupported or an initial update is still pending.
            SetState(BridgeUpdateState.Failed);
        }
    }

    private async Task InstallAsync(Release release, BridgeTrace trace, CancellationToken stoppingToken)
    {
        SetState(BridgeUpdateState.Downloading);
        Directory.CreateDirectory(_paths.UpdateDirectory);
        var packagePath = Path.Combine(_paths.UpdateDirectory, $"NorveRio-OnPremBridge-{release.Version}.msi");
        // The response body is streamed to disk instead of being buffered, and the file is closed
        // when the block ends, before it is hashed.
        using (var download = await _http.GetAsync(release.MsiUrl, HttpCompletionOption.ResponseHeadersRead, stoppingToken))
        {
            download.EnsureSuccessStatusCode();
            await using var file = File.Create(packagePath);
            await download.Content.CopyToAsync(file, stoppingToken);
        }
        await using (var file = File.OpenRead(packagePath))
        {
            // The hex digest is compared case-insensitively with the published checksum.
            var digest = Convert.ToHexString(await SHA256.HashDataAsync(file, stoppingToken));
            if (!digest.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"The downloaded update {release.Version} does not match its SHA-256 checksum.");
        }

        SetState(BridgeUpdateState.Verifying);
        AuthenticodeVerifier.Verify(packagePath, Manufacturer);
        MsiPackageVerifier.Verify(packagePath, ProductName, Manufacturer, release.Version, release.MsiVersion);

        Task idle;
        // All of this happens under one lock, so TryBeginPrintJob sees WaitingForIdle from now on.
        // The fresh idle task completes at once with zero jobs, or otherwise when CompletePrintJob
        // brings the count to zero.
        lock (_gate)
        {
            _state = BridgeUpdateState.WaitingForIdle;
            _idle = new(TaskCreationOptions.RunContinuationsAsynchronously);
            if (_printJobs == 0) _idle.TrySetResult();
            idle = _idle.Task;
        }
        // The state was set directly under the lock instead of through SetState, so waiters are
        // notified here.
        RaiseAvailabilityChanged();
        await idle.WaitAsync(stoppingToken);

        // Installing blocks both the cloud and telemetry authentication.
        SetState(BridgeUpdateState.Installing);
        trace.MakeDurable();
        // The record written here is not marked complete, so the initial update stays pending
        // until a later check finds the version current.
        if (_initialUpdatePending)
            new InitialUpdate(release.Version, DateTimeOffset.UtcNow).Save(_paths.InitialUpdatePath);
        var logPath = Path.Combine(_paths.UpdateDirectory, $"installer-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}.log");
        // The attempt file is written before msiexec starts. RecoverAttempt reads it on the next
        // start to tell whether the target version was reached.
        File.WriteAllText(_paths.UpdateAttemptPath, JsonSerializer.Serialize(new UpdateAttempt(release.Version, DateTimeOffset.UtcNow)));
        var capture = _installerLogs.Start(logPath, release.Version, trace.Traceparent);
        // The msiexec arguments install the package with no UI and no reboot, and write a verbose
        // log to logPath.
        using var installer = Process.Start(new ProcessStartInfo("msiexec.exe")
        {
            ArgumentList = { "/i", packagePath, "/qn", "/norestart", "/l*v", logPath },
            UseShellExecute = false,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException("Could not start Windows Installer.");
        _installerLogs.SetProcess(capture, installer.Id);
        // The installer stops this service; the durable trace is closed after the restart.
        trace.AbandonForRestart();
        // If the service is stopped while waiting, cancellation propagates and the attempt file is
        // kept for the next start.
        await installer.WaitForExitAsync(stoppingToken);
        _installerLogs.MarkReady(capture);
        // Reaching this line means the installer exited while the service kept running, so the
        // attempt is discarded and CheckAsync records the failure.
        File.Delete(_paths.UpdateAttemptPath);
        throw new InvalidOperationException(
            $"Windows Installer exited with code {installer.ExitCode} without replacing the bridge.");
    }

    /// <summary>Reports how an update attempt the service was stopped for ended.</summary>
    private void RecoverAttempt()
    {
        try
        {
            // The file is deleted before the versions are compared, so each attempt is reported at
            // most once. Reaching the target version counts as success and records nothing.
            if (!File.Exists(_paths.UpdateAttemptPath)) return;
            var attempt = JsonSerializer.Deserialize<UpdateAttempt>(File.ReadAllText(_paths.UpdateAttemptPath));
            File.Delete(_paths.UpdateAttemptPath);
            if (attempt is null || Compare(InstalledVersion, attempt.TargetVersion) >= 0) return;
            lock (_gate) _error = $"The update to {attempt.TargetVersion} did not complete.";
            _logger.LogWarning("The update to {TargetVersion} did not complete", attempt.TargetVersion);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Could not read the last update attempt");
        }
    }

    private void SetState(BridgeUpdateState state)
    {
        lock (_gate) _state = state;
        RaiseAvailabilityChanged();
    }

    private void RaiseAvailabilityChanged()
    {
        // The completion source is swapped and the availability pair compared inside the lock,
        // where the reentrant lock lets the gate properties be read. Completion and the event both
        // run outside the lock.
        TaskCompletionSource changed;
        bool availability;
        lock (_gate)
        {
            changed = _availabilityChanged;
            _availabilityChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
            var current = (CanUseCloud, CanAuthenticateForTelemetry);
            availability = current != _availability;
            _availability = current;
        }
        changed.TrySetResult();
        if (availability) AvailabilityChanged?.Invoke();
    }

    /// <summary>Compares release versions, ignoring pre-release and build suffixes.</summary>
    internal static int Compare(string left, string right)
    {
        static Version? Parse(string value) => Version.TryParse(value.Split('-', '+')[0], out var version) ? version : null;
        return Parse(left) is { } l && Parse(right) is { } r ? l.CompareTo(r) : string.CompareOrdinal(left, right);
    }

    private sealed record Release(string Version, string MinimumSupportedVersion, string MsiUrl, string Sha256, string MsiVersion);

    private sealed record UpdateAttempt(string TargetVersion, DateTimeOffset StartedAt);
}
