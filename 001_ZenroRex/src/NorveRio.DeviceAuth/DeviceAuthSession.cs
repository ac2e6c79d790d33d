using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace NorveRio.DeviceAuth;

/// <summary>The cloud's device token routes, reached through the given HttpClient.</summary>
public sealed record DeviceAuthClient(HttpClient Http, string BaseUrl, IDeviceKeyStore KeyStore);

/// <summary>
/// Obtains the device's access token by challenge and signature, and keeps it fresh while resumed.
/// </summary>
public sealed class DeviceAuthSession : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan MaximumRetryDelay = TimeSpan.FromMinutes(1);

    private readonly DeviceAuthClient _client;
    private readonly Action<string, Exception?> _log;
    private readonly object _gate = new();
    /// <summary>
    /// Serializes exchanges, so the refresh loop and direct callers never run two at once.
    /// </summary>
    private readonly SemaphoreSlim _exchangeGate = new(1, 1);
    /// <summary>
    /// Holds at most one pending wake; further Wake calls while one is pending collapse into it.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly CancellationTokenSource _stop = new();
    private string? _accessToken;
    private DateTimeOffset _expiresAt;
    private DateTimeOffset _refreshAt;
    private bool _suspended;
    private bool _awaitingBoarding;
    private bool _revalidate;
    private int _failures;

    public DeviceAuthSession(DeviceAuthClient client, Action<string, Exception?> log)
    {
        _client = client;
        _log = log;
        // The refresh loop starts with construction and runs until Dispose cancels _stop.
        _ = Task.Run(RefreshLoopAsync);
    }

    /// <summary>Fires when the valid token appears, changes or goes.</summary>
    public event Action? SessionChanged;

    /// <summary>How long each successful token exchange took.</summary>
    public event Action<TimeSpan>? Authenticated;

    public string? ValidAccessToken
    {
        get
        {
            // An expired token reads as null even before the refresh loop clears it.
            lock (_gate) return _accessToken is not null && _expiresAt > DateTimeOffset.UtcNow ? _accessToken : null;
        }
    }

    /// <summary>True while the cloud does not know this key as boarded.</summary>
    public bool AwaitingBoarding
    {
        get { lock (_gate) return _awaitingBoarding; }
    }

    public void Suspend()
    {
        lock (_gate) _suspended = true;
    }

    public void Resume()
    {
        lock (_gate) _suspended = false;
        Wake();
    }

    /// <summary>
    /// Marks the key as awaiting boarding, which parks the refresh loop indefinitely. Only a
    /// successful exchange resets that flag, and while it is set the loop never starts one, so a
    /// direct AuthenticateAsync call is needed.
    /// </summary>
    public void Clear(bool suspend)
    {
        lock (_gate)
        {
            _accessToken = null;
            _awaitingBoarding = true;
            _revalidate = false;
            _failures = 0;
            if (suspend) _suspended = true;
        }
        SessionChanged?.Invoke();
    }

    public void RequestRevalidation()
    {
        lock (_gate) _revalidate = true;
        Wake();
    }

    /// <summary>One token exchange; does nothing while suspended.</summary>
    public async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        await _exchangeGate.WaitAsync(cancellationToken);
        try
        {
            lock (_gate)
            {
                // Returning while suspended skips the exchange without counting a failure.
                if (_suspended) return;
                _revalidate = false;
            }
            try
            {
                await ExchangeAsync(cancellationToken);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // Any failure other than cancellation raises the backoff count and wakes the loop
                // to schedule a retry; the exception still reaches the caller.
                lock (_gate) _failures++;
                Wake();
                throw;
            }
        }
        finally
        {
            _exchangeGate.Release();
        }
    }

    private async Task ExchangeAsync(CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        var jwk = _client.KeyStore.GetPublicKeyJwk();
        var baseUrl = _client.BaseUrl.TrimEnd('/');
        using var challengeResponse = await _client.Http.PostAsJsonAsync(
            $"{baseUrl}/public/device_tokens", new { jwk }, JsonOptions, cancellationToken);
        // 404 means the cloud does not know this key. The session is cleared without throwing, so
        // no failure is counted and no retry is scheduled.
        if (challengeResponse.StatusCode == HttpStatusCode.NotFound)
        {
            _log("This device is not boarded with NorveRio", null);
            Clear(suspend: false);
            return;
        }
        challengeResponse.EnsureSuccessStatusCode();
        var challenge = (await challengeResponse.Content.ReadFromJsonAsync<ChallengeResponse>(JsonOptions, cancellationToken))?.Challenge
            ?? throw new InvalidOperationException("NorveRio sent no device challenge.");
        // The challenge is signed as its UTF-8 bytes, and the signature is sent base64url-encoded.
        var signature = Base64Url.EncodeToString(_client.KeyStore.Sign(Encoding.UTF8.GetBytes(challenge)));
        using var tokenResponse = await _client.Http.PostAsJsonAsync(
            $"{baseUrl}/public/device_token_verifications", new { jwk, challenge, signature }, JsonOptions, cancellationToken);
        tokenResponse.EnsureSuccessStatusCode();
        var token = await tokenResponse.Content.ReadFromJsonAsync<TokenResponse>(JsonOptions, cancellationToken);
        // A missing token or a non-positive lifetime is treated as a failed exchange.
        if (string.IsNullOrEmpty(token?.AccessToken) || token.ExpiresIn <= 0)
            throw new InvalidOperationException("NorveRio sent no device access token.");

        var now = DateTimeOffset.UtcNow;
        var lifetime = TimeSpan.FromSeconds(token.ExpiresIn);
        bool changed;
        lock (_gate)
        {
            changed = _accessToken != token.AccessToken;
            _accessToken = token.AccessToken;
            _expiresAt = now + lifetime;
            // Refresh falls due at three quarters of the lifetime. A 3600 s token expires after 60
            // minutes and is refreshed after 45.
            _refreshAt = now + lifetime * 0.75;
            _awaitingBoarding = false;
            _failures = 0;
        }
        // Events are raised outside the lock, so handlers may read the session without
        // deadlocking.
        Authenticated?.Invoke(Stopwatch.GetElapsedTime(started));
        if (changed) SessionChanged?.Invoke();
        Wake();
    }

    private async Task RefreshLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TimeSpan delay;
            var expired = false;
            lock (_gate)
            {
                var now = DateTimeOffset.UtcNow;
                if (_accessToken is not null && _expiresAt <= now)
                {
                    _accessToken = null;
                    expired = true;
                }
                // No token, no failures and no revalidation request means nothing to refresh, so
                // the loop sleeps until woken. The same holds while suspended or awaiting
                // boarding.
                if (_suspended || _awaitingBoarding || _accessToken is null && _failures == 0 && !_revalidate)
                    delay = Timeout.InfiniteTimeSpan;
                else if (_revalidate)
                    delay = TimeSpan.Zero;
                else if (_failures > 0)
                    delay = TimeSpan.FromSeconds(Math.Min(MaximumRetryDelay.TotalSeconds, Math.Pow(2, _failures)));
                else
                    delay = _refreshAt - now;
                // Never sleep past expiry, so an expired token is cleared and reported on time. A
                // refresh time already passed gives a negative delay, which exchanges at once.
                if (_accessToken is not null && _expiresAt - now < delay) delay = _expiresAt - now;
            }
            if (expired) SessionChanged?.Invoke();
            try
            {
                if (delay == Timeout.InfiniteTimeSpan)
                {
                    await _wake.WaitAsync(Timeout.Infinite, _stop.Token);
                    continue;
                }
                // A Wake during the wait restarts the loop to recompute the delay instead of
                // exchanging.
                if (delay > TimeSpan.Zero && await _wake.WaitAsync(delay, _stop.Token)) continue;
                lock (_gate)
                    if (_accessToken is not null && _expiresAt <= DateTimeOffset.UtcNow) continue;
                await AuthenticateAsync(_stop.Token);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                // Other errors are only logged. The failure count set in AuthenticateAsync decides
                // the next delay.
                _log("Device token refresh failed", exception);
            }
        }
    }

    private void Wake()
    {
        // A full semaphore already has a wake pending, so the extra signal is dropped.
        try { _wake.Release(); } catch (SemaphoreFullException) { }
    }

    public void Dispose()
    {
        _stop.Cancel();
    }

    private sealed record ChallengeResponse(string Challenge);

    private sealed record TokenResponse(string AccessToken, int ExpiresIn);
}
