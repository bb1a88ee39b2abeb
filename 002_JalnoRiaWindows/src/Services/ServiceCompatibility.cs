namespace JalnoRia.Windows.Services;

public static class ServiceCompatibility
{
    /// <summary>
    /// Major.minor.build of the client assembly, the form the window title shows.
    /// </summary>
    public static Version ClientVersion { get; } =
        Normalize(typeof(ServiceCompatibility).Assembly.GetName().Version ?? new Version(0, 0, 0));

    /// <summary>
    /// True when the service version is empty, unreadable or older than this client's version.
    /// Only major, minor and build are compared.
    /// </summary>
    public static bool RequiresUpdate(string? serviceVersion)
        => !Version.TryParse(serviceVersion, out var version) || Normalize(version) < ClientVersion;

    private static Version Normalize(Version version)
        => new(version.Major, version.Minor, Math.Max(version.Build, 0));
}
