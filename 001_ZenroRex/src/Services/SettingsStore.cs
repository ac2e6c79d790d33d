using System.Text.Json;

namespace ZenroRex.Services;

/// <summary>
/// Reads settings from the bridge config directory on every call instead of
/// caching them, so each settings update operates on the current disk state.
/// </summary>
public class SettingsStore
{
    private readonly string _path;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public SettingsStore(BridgePaths paths)
    {
        _path = paths.SettingsPath;
    }

    public async Task<string?> GetDefaultPrinterAsync()
    {
        var settings = await ReadAsync();
        return settings.DefaultPrinter;
    }

    public Task SetDefaultPrinterAsync(string? printerName) =>
        UpdateAsync(settings => settings with { DefaultPrinter = printerName });

    public async Task<bool> GetRemoteAccessEnabledAsync()
    {
        var settings = await ReadAsync();
        // An unset value counts as enabled.
        return settings.RemoteAccessEnabled ?? true;
    }

    public Task SetRemoteAccessEnabledAsync(bool enabled) =>
        UpdateAsync(settings => settings with { RemoteAccessEnabled = enabled });

    private async Task<SettingsData> ReadAsync()
    {
        await _lock.WaitAsync();
        try
        {
            return await ReadUnlockedAsync();
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task UpdateAsync(Func<SettingsData, SettingsData> update)
    {
        await _lock.WaitAsync();
        // A writer-specific temporary name prevents two app instances from
        // holding the same path during an update. Replacing the complete JSON
        // file prevents a crash from exposing a partially written settings
        // document to the next service start.
        var tempPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The read, change and write all happen under one lock, so two updates in this
            // instance cannot overwrite each other's change.
            var settings = await ReadUnlockedAsync();
            var updated = update(settings);
            var json = JsonSerializer.Serialize(updated);
            await File.WriteAllTextAsync(tempPath, json);
            File.Move(tempPath, _path, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temp file no longer exists, and File.Delete does not
                // throw for a missing file. This only clears a leftover temp file when the write
                // or move failed.
                File.Delete(tempPath);
            }
            finally
            {
                _lock.Release();
            }
        }
    }

    private async Task<SettingsData> ReadUnlockedAsync()
    {
        // A missing file reads as all-null settings.
        if (!File.Exists(_path))
            return new SettingsData(null, null);

        var json = await File.ReadAllTextAsync(_path);
        return JsonSerializer.Deserialize<SettingsData>(json) ?? new SettingsData(null, null);
    }

    private record SettingsData(string? DefaultPrinter, bool? RemoteAccessEnabled);
}
