/*
 * Mutable settings state: a root holding profiles, selections, language, session telemetry and the
 * last stored policy lease, plus one telemetry record per connection session.
 */
namespace JalnoRia.Windows.Models;

public sealed class AppSettings
{
    public string? LastSelectedUrl { get; set; }

    public string? LastSelectedProfileId { get; set; }

    /// <summary>
    /// Starts as an empty list, so a new instance has no null collection to guard against.
    /// </summary>
    public List<ProfileEntry> Profiles { get; set; } = [];

    /// <summary>
    /// Defaults to "en" until another language is set.
    /// </summary>
    public string Language { get; set; } = "en";

    public List<ConnectionSessionTelemetry> ConnectionSessions { get; set; } = [];

    public long ControlPlaneConfigurationVersion { get; set; }

    public ControlPlanePolicyLease? ControlPlanePolicyLease { get; set; }
}

public sealed class ConnectionSessionTelemetry
{
    public Guid Id { get; set; }

    public Guid ProfileId { get; set; }

    public DateTimeOffset StartedAt { get; set; }

    /// <summary>
    /// False until the session start has been marked as reported.
    /// </summary>
    public bool StartReported { get; set; }

    /// <summary>
    /// Stays null while the session is running; the byte counts likewise stay null until they are
    /// set.
    /// </summary>
    public DateTimeOffset? EndedAt { get; set; }

    public long? DownloadedBytes { get; set; }

    public long? UploadedBytes { get; set; }
}
