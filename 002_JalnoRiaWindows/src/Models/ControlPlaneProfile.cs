/*
 * Control-plane profile whose Engine defaults to "singBox", with optional OpenVPN username and
 * PIN.
 */
using System.Text.Json.Serialization;

namespace JalnoRia.Windows.Models;

public sealed record ControlPlaneProfile(
    Guid ProfileId,
    string Name,
    long Revision,
    string SourceUrl,
    string Engine = "singBox",
    string? OpenVpnUsername = null,
    string? OpenVpnPin = null)
{
    /// <summary>
    /// Derived from Engine, so it is kept out of JSON; the comparison ignores case, so "OPENVPN"
    /// also counts.
    /// </summary>
    [JsonIgnore]
    public bool IsOpenVpn => string.Equals(Engine, "openVpn", StringComparison.OrdinalIgnoreCase);

    public override string ToString()
        => $"{Name} ({ProfileId:D}, revision {Revision}, {Engine})";
}
