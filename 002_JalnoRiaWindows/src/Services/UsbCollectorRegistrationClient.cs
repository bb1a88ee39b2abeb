/*
 * Loads a purpose and public-key record from one fixed file. It returns null when the file is
 * absent. The Web serializer options match camelCase names case-insensitively.
 */
using System.Text.Json;

namespace JalnoRia.Windows.Services;

public sealed record UsbCollectorIdentity(string Purpose, string PublicKeySpki);

/// <summary>
/// Reads the identity the USB monitor publishes under common application data.
/// </summary>
public sealed class UsbCollectorRegistrationClient
{
    public async Task<UsbCollectorIdentity?> GetIdentityAsync(CancellationToken cancellationToken)
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "JalnoRia corp",
            "UsbMonitor",
            "collector-identity.json");
        if (!File.Exists(path))
        {
            return null;
        }

        await using var stream = File.OpenRead(path);
        // A file holding JSON null also gives null, while malformed JSON throws JsonException.
        return await JsonSerializer.DeserializeAsync<UsbCollectorIdentity>(stream, JsonSerializerOptions.Web, cancellationToken);
    }
}
