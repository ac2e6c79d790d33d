using System.Buffers.Text;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace NorveRio.DeviceAuth;

/// <summary>The device's P-256 public key as a JWK (base64url coordinates).</summary>
public sealed record DeviceKeyJwk(string Kty, string Crv, string X, string Y);

public sealed record DeviceRegistrationRequest(DeviceKeyJwk Jwk, string Name, string Type);

public sealed record DeviceRegistrationResponse(string DeviceBoardingPassphrase);

public sealed record DeviceRegistrationStatusRequest(DeviceKeyJwk Jwk);

/// <summary>Holds the device's signing key.</summary>
public interface IDeviceKeyStore
{
    DeviceKeyJwk GetPublicKeyJwk();

    /// <summary>ES256 signature (r‖s) over the data.</summary>
    byte[] Sign(byte[] data);
}

/// <summary>
/// Keeps one P-256 key for the device in the given directory, created on first use and
/// readable only by the service account.
/// </summary>
public sealed class WindowsDeviceKeyStore : IDeviceKeyStore, IDisposable
{
    private readonly string _path;
    private readonly object _gate = new();
    private ECDsa? _key;

    public WindowsDeviceKeyStore(string directory, string keyName, bool machineKey)
    {
        Directory.CreateDirectory(directory);
        // Machine and user keys live in separate files, so changing the flag yields a different
        // device identity.
        _path = Path.Combine(directory, keyName + (machineKey ? ".machine" : ".user") + ".p8");
    }

    public DeviceKeyJwk GetPublicKeyJwk()
    {
        var parameters = Key().ExportParameters(false);
        // Only the public part is exported; for P-256 each coordinate is 32 bytes.
        return new DeviceKeyJwk("EC", "P-256", Base64Url.EncodeToString(parameters.Q.X!), Base64Url.EncodeToString(parameters.Q.Y!));
    }

    /// <summary>
    /// ECDsa.SignData returns the fixed-length r‖s form that ES256 uses.
    /// </summary>
    public byte[] Sign(byte[] data) => Key().SignData(data, HashAlgorithmName.SHA256);

    private ECDsa Key()
    {
        lock (_gate)
        {
            // The key is loaded or created once and then cached until Dispose.
            if (_key is not null) return _key;
            var key = ECDsa.Create();
            if (File.Exists(_path))
            {
                key.ImportPkcs8PrivateKey(File.ReadAllBytes(_path), out _);
            }
            else
            {
                key.GenerateKey(ECCurve.NamedCurves.nistP256);
                var temporaryPath = _path + ".tmp";
                // The empty file is restricted before the private key is written into it, so the
                // key never sits in a file with default permissions.
                File.WriteAllBytes(temporaryPath, []);
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(temporaryPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                else
                    new FileInfo(temporaryPath).SetAccessControl(OwnerOnly());
                File.WriteAllBytes(temporaryPath, key.ExportPkcs8PrivateKey());
                // If the key file appeared in the meantime, Move throws rather than replacing an
                // existing identity.
                File.Move(temporaryPath, _path, overwrite: false);
            }
            return _key = key;
        }
    }

    /// <summary>Full control for this account (the service's) alone, inheriting nothing from the folder.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static FileSecurity OwnerOnly()
    {
        var security = new FileSecurity();
        // Inheritance is cut, so the folder's permissions grant no one else access.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!, FileSystemRights.FullControl, AccessControlType.Allow));
        return security;
    }

    public void Dispose()
    {
        lock (_gate) _key?.Dispose();
    }
}
