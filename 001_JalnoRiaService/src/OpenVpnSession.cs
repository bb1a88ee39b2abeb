using System.Diagnostics;

namespace JalnoRia.Service;

/// <summary>
/// The OpenVPN engine: runs a prepared profile from the credential store with its runtime files.
/// </summary>
internal sealed class OpenVpnSession(string openVpnPath, OpenVpnCredentialStore credentials)
{
    public static bool IsDcoCompatibleCipher(string name)
        => name.ToUpperInvariant() is "AES-128-GCM" or "AES-256-GCM" or "CHACHA20-POLY1305";

    public Process Start(Guid profileId)
    {
        var stored = credentials.Load(profileId);
        var inspection = InspectValid(stored.Config);
        var material = new OpenVpnRuntimeMaterial(stored.Config, stored.Username, stored.Pin, inspection.AuthenticationMode);
        var directory = ServicePaths.OpenVpnRuntimeDirectory;
        ServiceFilePermissions.EnsureSecureDirectory(directory);
        var configPath = Path.Combine(directory, "profile.ovpn");
        File.WriteAllText(configPath, material.Config);
        List<string> arguments = ["--config", configPath];
        if (material.AuthenticationMode == OpenVpnAuthenticationMode.CertificateAndCredentials)
        {
            var credentialsPath = Path.Combine(directory, "credentials.txt");
            File.WriteAllText(credentialsPath, material.Username + "\n" + material.Pin + "\n");
            arguments.AddRange(["--auth-user-pass", credentialsPath]);
        }
        return EngineProcess.Start(openVpnPath, arguments, ServicePaths.OpenVpnLogPath);
    }

    /// <summary>
    /// Inspects a profile and throws with its errors unless it keeps every managed-profile rule.
    /// </summary>
    public static OpenVpnProfileInspection InspectValid(string config)
    {
        var inspection = OpenVpnProfileValidator.Inspect(config);
        return inspection.IsValid ? inspection : throw new InvalidDataException(string.Join(" ", inspection.Errors));
    }

    public static void RemoveRuntimeFiles()
    {
        if (Directory.Exists(ServicePaths.OpenVpnRuntimeDirectory))
        {
            Directory.Delete(ServicePaths.OpenVpnRuntimeDirectory, recursive: true);
        }
    }
}
