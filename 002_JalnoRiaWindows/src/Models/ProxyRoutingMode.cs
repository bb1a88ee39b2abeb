namespace JalnoRia.Windows.Models;

public sealed record ProxyRoutingModeOption(string Value, string Label, string Description);

public static class ProxyRoutingModes
{
    /// <summary>
    /// Neither this nor Direct appears in All.
    /// </summary>
    public const string Disabled = "disabled";
    public const string Direct = "direct";

    /// <summary>
    /// IndexOf returns positions in this list, so reordering entries changes which index a mode
    /// maps to.
    /// </summary>
    public static IReadOnlyList<ProxyRoutingModeOption> All { get; } =
    [
        new("recommended", "Recommended", "Business IPsec VPN and Local Proxy with protected exclusions."),
        new("systemProxy", "System Proxy", "Two-lane corporate gateway through the local sing-box proxy."),
        new("tun", "Tun", "Four-lane sing-box IPsec VPN, iKEv2 VPN, TCP and QUIC."),
        new("vpn", "VPN", "Business two-lane sing-box-delivered IPsec VPN model."),
        new("ipsecVpn", "IpSec VPN", "Business two-lane sing-box-delivered IPsec VPN mode."),
        new("protectedSystemProxy", "Protected System Proxy", "System proxy with service, backup and protected-risk exclusions."),
        new("ikev2Vpn", "iKEv2 VPN", "Windows-managed IKEv2 with legacy VPN/IpSec compatibility.")
    ];

    /// <summary>
    /// The value is passed through ProxyRouting.Normalize before a case-insensitive match. Any
    /// unmatched value returns 0, the same as "recommended".
    /// </summary>
    public static int IndexOf(string value)
    {
        var normalized = ProxyRouting.Normalize(value);
        for (var index = 0; index < All.Count; index++)
        {
            if (string.Equals(All[index].Value, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return 0;
    }
}
