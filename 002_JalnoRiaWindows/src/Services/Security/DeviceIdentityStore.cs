/*
 * Keeps a single device signing key on disk as base64 PKCS#8 inside JSON, tied to one device
 * identifier. ReadAsync returns the stored identity only when its identifier equals the requested
 * one by ordinal comparison. Otherwise LoadOrCreateAsync returns a fresh P-256 key that is not yet
 * saved, and ExistsAsync reports false.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalnoRia.Windows.Services.Security;

public sealed class DeviceIdentity(string deviceIdentifier, ECDsa key)
{
    public string DeviceIdentifier { get; } = deviceIdentifier;

    public ECDsa Key { get; } = key;

    public string PublicKeySpki => Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// ECDsa.SignData returns the fixed-length r‖s form (64 bytes for P-256), which is then
    /// base64-encoded, so a verifier must expect that format rather than DER.
    /// </summary>
    public string Sign(string text)
        => Convert.ToBase64String(Key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256));
}

/// <summary>
/// Only an enrolled identity is stored: LoadOrCreateAsync makes a new key in memory, and SaveAsync
/// writes it once the control plane has accepted it.
/// </summary>
public sealed class DeviceIdentityStore : IDeviceIdentityStore
{
    /// <summary>
    /// Web serializer options write camelCase property names and read them case-insensitively.
    /// </summary>
    private sealed record StoredIdentity(string DeviceIdentifier, string PrivateKeyPkcs8);

    public async Task<bool> ExistsAsync(string deviceIdentifier, CancellationToken cancellationToken)
        => await ReadAsync(deviceIdentifier, cancellationToken) is not null;

    public async Task<DeviceIdentity> LoadOrCreateAsync(string deviceIdentifier, CancellationToken cancellationToken)
        => await ReadAsync(deviceIdentifier, cancellationToken)
           ?? new DeviceIdentity(deviceIdentifier, ECDsa.Create(ECCurve.NamedCurves.nistP256));

    public async Task SaveAsync(DeviceIdentity identity, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        var stored = new StoredIdentity(identity.DeviceIdentifier, Convert.ToBase64String(identity.Key.ExportPkcs8PrivateKey()));
        // The JSON is written to a .tmp file and then moved over the real path. An interrupted
        // write therefore leaves the previous identity file in place instead of a truncated one.
        var temporaryPath = AppPaths.DeviceIdentityPath + ".tmp";
        await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(stored, JsonSerializerOptions.Web), cancellationToken);
        File.Move(temporaryPath, AppPaths.DeviceIdentityPath, overwrite: true);
    }

    private static async Task<DeviceIdentity?> ReadAsync(string deviceIdentifier, CancellationToken cancellationToken)
    {
        if (!File.Exists(AppPaths.DeviceIdentityPath))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(AppPaths.DeviceIdentityPath, cancellationToken);
        var stored = JsonSerializer.Deserialize<StoredIdentity>(json, JsonSerializerOptions.Web);
        // JSON null and a different identifier both give null. Malformed JSON or bad base64 throws
        // instead.
        if (stored is null || !string.Equals(stored.DeviceIdentifier, deviceIdentifier, StringComparison.Ordinal))
        {
            return null;
        }

        // No curve is given here because the imported PKCS#8 data sets it.
        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(stored.PrivateKeyPkcs8), out _);
        return new DeviceIdentity(stored.DeviceIdentifier, key);
    }
}
