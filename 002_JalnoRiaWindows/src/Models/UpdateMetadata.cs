using System.Text.Json.Serialization;
namespace JalnoRia.Windows.Models;
public sealed class UpdateMetadata
{
    [JsonPropertyName("windows")]
    public WindowsUpdateMetadata? Windows { get; set; }
    /// <summary>
    /// Either key may be absent, which leaves the property null.
    /// </summary>
    [JsonPropertyName("windows_corp")]
    public WindowsUpdateMetadata? WindowsCorp { get; set; }
}
