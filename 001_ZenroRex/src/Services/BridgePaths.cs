using System.IO;

namespace ZenroRex.Services;

/// <summary>Determines private local-machine paths used by the bridge service.</summary>
public class BridgePaths
{
    /// <summary>
    /// Changing either name moves all state to a new folder, and existing settings would no longer
    /// be found there.
    /// </summary>
    private const string CompanyDirectoryName = "NorveRio";
    private const string ProductDirectoryName = "OnPremBridge";

    /// <summary>Places state under the machine-wide application data folder.</summary>
    public BridgePaths()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            CompanyDirectoryName, ProductDirectoryName))
    {
    }

    internal BridgePaths(string dataDirectory)
    {
        // Resolved once at construction, so a relative input depends on the current directory at
        // that moment. All other paths derive from this value.
        DataDirectory = Path.GetFullPath(dataDirectory);
        Directory.CreateDirectory(DataDirectory);
        // Created eagerly; CreateDirectory does nothing if the folder already exists. The attempt
        // marker lives inside updates, while initial-update.json sits beside it.
        Directory.CreateDirectory(UpdateDirectory);
    }

    /// <summary>Machine-owned directory for device configuration and update evidence.</summary>
    public string DataDirectory { get; }

    /// <summary>Device identity and local settings.</summary>
    public string SettingsPath => Path.Combine(DataDirectory, "settings.json");

    /// <summary>Local device key provider settings.</summary>
    public string DeviceKeyProviderPath => Path.Combine(DataDirectory, "device-key-provider.json");

    /// <summary>Directory containing downloaded update payloads and their verification evidence.</summary>
    public string UpdateDirectory => Path.Combine(DataDirectory, "updates");

    /// <summary>Durable marker used to recover from interruption while applying an update.</summary>
    public string UpdateAttemptPath => Path.Combine(UpdateDirectory, "attempt.json");

    /// <summary>Durable result of the initial update attempt.</summary>
    public string InitialUpdatePath => Path.Combine(DataDirectory, "initial-update.json");
}
