/*
 * Tracks a pending first update as a JSON record on disk, with a registry flag saying whether one
 * is required at all.
 */
using System.Text.Json;

using Microsoft.Win32;

namespace ZenroRex.Services;

internal sealed record InitialUpdate(string TargetVersion, DateTimeOffset CheckedAt, bool Complete = false) {
    /// <summary>
    /// True only on Windows when the value is a DWORD equal to 1.
    /// </summary>
    internal static bool Required() {
        if (!OperatingSystem.IsWindows()) return false;
        using var key = Registry.LocalMachine.OpenSubKey(@"Software\SnowBee\OnPremBridge");
        return key?.GetValue("InitialUpdateRequired") is int value && value == 1;
    }

    internal static InitialUpdate? Read(string path) {
        try {
            if (!File.Exists(path)) return null;
            var value = JsonSerializer.Deserialize<InitialUpdate>(File.ReadAllText(path));
            // An empty target version or a default CheckedAt is treated as no record.
            return value is { TargetVersion.Length: > 0 } && value.CheckedAt != default ? value : null;
        } catch (Exception ex) when (ex is JsonException or IOException) {
            return null;
        }
    }

    internal void Save(string path) {
        // Writing to a unique temporary file and then moving it means readers see either the old
        // file or the complete new one.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(this));
            File.Move(temporaryPath, path, overwrite: true);
        } finally {
            // After a successful move there is no file left here, and File.Delete ignores missing
            // files, so this only cleans up after a failure.
            File.Delete(temporaryPath);
        }
    }
}
