namespace JalnoRia.Service;

internal enum OpenVpnAuthenticationMode
{
    CertificateOnly,
    CertificateAndCredentials
}

internal sealed record OpenVpnProfileInspection(
    bool IsValid,
    IReadOnlyList<string> Errors,
    OpenVpnAuthenticationMode AuthenticationMode);
