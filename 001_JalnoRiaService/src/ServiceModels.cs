/*
 * Defines the status snapshot the service reports and shared JSON options. The recovery state,
 * recovery events and diagnostics fields default to null, so older call sites can omit them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalnoRia.Service;

internal sealed record ServiceStatus(
    string Version,
    bool Running,
    long ElapsedSeconds,
    long UploadedBytes,
    long DownloadedBytes,
    double CpuPercent,
    long MemoryBytes,
    string RecentLogs,
    string Engine,
    string? ActiveProfileId,
    string? LastError,
    string? RecoveryState = null,
    VpnRecoveryEvent[]? RecoveryEvents = null,
    JsonElement? Diagnostics = null);

internal sealed record StandaloneServiceStatus(bool Running);

internal sealed class JsonOptions
{
    /// <summary>
    /// Names are written in camel case and matched case-insensitively on read, so PascalCase or
    /// camelCase input both bind.
    /// </summary>
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
}
