/*
 * Mutable profile with defaults: a fresh 32-hex-digit id from the "N" format, the singBox engine,
 * an empty name and url, plus cache and managed-profile fields.
 */
namespace JalnoRia.Windows.Models;

public sealed class ProfileEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = "";

    public string Engine { get; set; } = "singBox";

    public string Url { get; set; } = "";

    public string? CachedConfigJson { get; set; }

    public DateTimeOffset? CachedConfigValidatedAt { get; set; }

    public bool IsManaged { get; set; }

    public string? ManagedProfileId { get; set; }

    public long? ManagedRevision { get; set; }

    public bool IsOpenVpn => string.Equals(Engine, "openVpn", StringComparison.OrdinalIgnoreCase);

    public override string ToString()
    {
        // A blank or whitespace Name falls back to Url; for example, an empty Name, Url "x" and
        // Engine openVpn give "x  ·  OpenVPN".
        var display = string.IsNullOrWhiteSpace(Name) ? Url : Name;
        return IsOpenVpn ? $"{display}  ·  OpenVPN" : display;
    }
}
