/*
 * Defines the file and directory paths the application uses. Per-user data lives under the roaming
 * application-data folder, and the default install location is under Program Files. Each property
 * builds its string again on every access and creates nothing on disk, so callers must create
 * directories themselves.
 */
namespace JalnoRia.Windows.Services;

public static class AppPaths
{
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "JalnoRia corp",
        "Windows");

    public static string ProfilesPath => Path.Combine(DataDirectory, "profiles.json");

    public static string DeviceIdentityPath => Path.Combine(DataDirectory, "device-identity.json");

    /// <summary>
    /// Resolved against the executable's directory rather than the user data folder, so it points
    /// at profiles shipped with the application.
    /// </summary>
    public static string BundledProfilesPath => Path.Combine(AppContext.BaseDirectory, "profiles", "profiles.json");

    public static string LogDirectory => Path.Combine(DataDirectory, "logs");

    public static string ClientLogPath => Path.Combine(LogDirectory, "client.log");

    public static string UpdateDirectory => Path.Combine(DataDirectory, "updates");

    public static string UpdateNoticePath => Path.Combine(UpdateDirectory, "update-installed.notice");

    public static string RuntimeDirectory => Path.Combine(DataDirectory, "runtime");

    public static string ActiveConfigPath => Path.Combine(RuntimeDirectory, "active.json");

    public static string DefaultInstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "JalnoRia corp");

    public static string DefaultInstalledAppPath => Path.Combine(
        DefaultInstallDirectory,
        "JalnoRia.Corp.Windows.exe");
}
