/*
 * Derives every service path from one data folder under the machine-wide common application data
 * location, so the runtime config, logs and credentials share one root.
 */
namespace JalnoRia.Service;

internal static class ServicePaths
{
    /// <summary>
    /// Each property recomputes its path on every read, and none of them creates the directory.
    /// </summary>
    public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalnoRia corp", "Service");
    public static string RuntimeDirectory => Path.Combine(DataDirectory, "runtime");
    public static string ActiveConfigPath => Path.Combine(RuntimeDirectory, "active.json");
    public static string LogDirectory => Path.Combine(DataDirectory, "logs");
    public static string SingBoxLogPath => Path.Combine(LogDirectory, "sing-box.log");
    public static string OpenVpnLogPath => Path.Combine(LogDirectory, "openvpn.log");
    public static string OpenVpnCredentialDirectory => Path.Combine(DataDirectory, "openvpn", "credentials");
    public static string OpenVpnRuntimeDirectory => Path.Combine(DataDirectory, "openvpn", "runtime");
}
