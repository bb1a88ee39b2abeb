/*
 * JSON shape for update metadata with separate windows and windows_corp entries, each giving a
 * version, a download url and a SHA-256 digest.
 */
using System.Text.Json.Serialization;
namespace JalnoRia.Windows.Models;
public sealed class UpdateMetadata
{
    [JsonPropertyName("windows")]
    public WindowsUpdateMetadata? Windows { get; set; }
    [JsonPropertyName("windows_corp")]
    public WindowsUpdateMetadata? WindowsCorp { get; set; }
}

public sealed class WindowsUpdateMetadata
{
    /// <summary>
    /// These strings default to empty, so a missing key reads as "" rather than null.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
}
