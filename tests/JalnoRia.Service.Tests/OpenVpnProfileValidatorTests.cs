/*
 * Tests the VPN profile validator against one well-formed client profile. Each case breaks the
 * profile by plain text replacement and expects a specific error message. The profile uses a fresh
 * self-signed certificate, valid from yesterday to a year ahead, as both CA and client
 * certificate, together with its RSA key. This lets the certificate-validity rule be tested by
 * inspecting the unchanged profile two years ahead.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using JalnoRia.Service;

namespace JalnoRia.Service.Tests;

public sealed class OpenVpnProfileValidatorTests
{
    /// <summary>
    /// Static, so every test shares one key and certificate, and the 2048-bit RSA key is generated
    /// once.
    /// </summary>
    private static readonly string Profile = BuildProfile();

    [Fact]
    public void Inspect_AcceptsManagedProfileAndReadsItsAuthenticationMode()
    {
        var withCredentials = OpenVpnProfileValidator.Inspect(Profile);
        // Removing the auth-user-pass line, newline included, leaves a certificate-only profile
        // that must still be valid.
        var certificateOnly = OpenVpnProfileValidator.Inspect(Profile.Replace("auth-user-pass\n", ""));

        Assert.True(withCredentials.IsValid, string.Join(" ", withCredentials.Errors));
        Assert.Equal(OpenVpnAuthenticationMode.CertificateAndCredentials, withCredentials.AuthenticationMode);
        Assert.Equal((true, OpenVpnAuthenticationMode.CertificateOnly), (certificateOnly.IsValid, certificateOnly.AuthenticationMode));
    }

    /// <summary>
    /// Replace changes every occurrence of the first argument. For example, "tls-crypt&gt;" turns
    /// both the opening and closing tags into tls-crypt-v2 tags. The "client\n" case deletes the
    /// first line.
    /// </summary>
    [Theory]
    [InlineData("verb 3", "verb 3\n\0", "OpenVPN profile contains binary data.")]
    [InlineData("verb 3", "verb 3\nscript-security 2", "OpenVPN directive 'script-security' is forbidden in managed profiles.")]
    [InlineData("verb 3", "verb 3\nfragment 1300", "OpenVPN directive 'fragment' is not supported by CorpWork.")]
    [InlineData("client\n", "", "OpenVPN profile does not contain required 'client'.")]
    [InlineData("dev tun", "dev tap", "CorpWork supports only OpenVPN 'dev tun' profiles.")]
    [InlineData("verb 3", "verb 3\ncert client.crt", "External OpenVPN 'cert' files are not allowed.")]
    [InlineData("tls-crypt>", "tls-crypt-v2>", "OpenVPN profile must contain inline <tls-auth> or <tls-crypt> material.")]
    [InlineData("remote-cert-tls server", "remote-cert-tls client", "OpenVPN profile must verify the remote as a server certificate.")]
    [InlineData("auth-user-pass", "auth-user-pass login.txt", "External OpenVPN authentication files are not allowed.")]
    [InlineData("allow-compression no", "allow-compression yes", "Managed OpenVPN profiles require 'allow-compression no'.")]
    [InlineData("verb 3", "verb 3\ncomp-lzo yes", "Managed OpenVPN profiles cannot enable compression or non-DCO cipher fallback.")]
    [InlineData("AES-256-GCM:CHACHA20-POLY1305", "AES-256-CBC", "Managed OpenVPN profiles must offer a DCO-compatible AEAD cipher.")]
    [InlineData("verb 3", "verb 3\nsetenv PATH /tmp", "OpenVPN setenv variable 'PATH' is not allowed.")]
    [InlineData("verb 3", "verb 3", "The OpenVPN client certificate is not currently valid.", 2)]
    public void Inspect_RejectsProfileBreakingARule(string find, string replace, string error, int yearsAhead = 0)
    {
        // The inspection time is now plus yearsAhead, which is zero in every case except the last.
        var inspection = OpenVpnProfileValidator.Inspect(Profile.Replace(find, replace), DateTimeOffset.UtcNow.AddYears(yearsAhead));

        Assert.False(inspection.IsValid);
        // Contains only checks that the expected message is present, so other errors may be
        // reported too.
        Assert.Contains(error, inspection.Errors);
    }

    private static string BuildProfile()
    {
        // Validity starts one day back so a small clock difference cannot make the certificate not
        // yet valid when the tests run.
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=client", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var certificatePem = certificate.ExportCertificatePem();
        // ReplaceLineEndings forces \n so the finds that end in \n match on Windows as well.
        return $"""
            client
            dev tun
            proto udp
            remote vpn.example.test 1194
            remote-cert-tls server
            data-ciphers AES-256-GCM:CHACHA20-POLY1305
            allow-compression no
            auth-user-pass
            verb 3
            <ca>
            {certificatePem}
            </ca>
            <cert>
            {certificatePem}
            </cert>
            <key>
            {key.ExportPkcs8PrivateKeyPem()}
            </key>
            <tls-crypt>
            -----BEGIN OpenVPN Static key V1-----
            -----END OpenVPN Static key V1-----
            </tls-crypt>
            """.ReplaceLineEndings("\n");
    }
}
