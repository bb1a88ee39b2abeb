namespace JalnoRia.Service;

/// <summary>
/// What prepareOpenVpn stores for one profile: the profile text and the username and PIN it was prepared with.
/// </summary>
internal sealed record OpenVpnCredentialMaterial(string Config, string? Username, string? Pin);
