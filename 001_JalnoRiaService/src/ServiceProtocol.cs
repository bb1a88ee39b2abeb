using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalnoRia.Windows.Models;

namespace JalnoRia.Service;

/// <summary>
/// The signed policy lease as the control plane issued it; the payload stays in its base64url form.
/// </summary>
internal sealed record VpnStartPolicyLease(
    string PayloadBase64Url,
    string KeyId,
    string Algorithm,
    string Signature)
{
    public ControlPlanePolicyLeasePayload ReadPayload() => DecodePayload(PayloadBase64Url);

    public static ControlPlanePolicyLeasePayload DecodePayload(string payloadBase64Url)
        => JsonSerializer.Deserialize<ControlPlanePolicyLeasePayload>(
               Base64Url.DecodeFromChars(payloadBase64Url),
               JsonOptions.Default)
           ?? throw new InvalidDataException("Policy lease payload is empty.");
}

internal sealed record VpnStartAuthorization(
    string DeviceIdentifier,
    Guid ProfileId,
    string SourceUrl,
    VpnStartPolicyLease Lease)
{
    /// <summary>
    /// The form a manifest lists its source URL in: lowercase hex SHA-256 of the UTF-8 URL.
    /// </summary>
    public static string HashSourceUrl(string sourceUrl)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sourceUrl)));
}

internal sealed record OpenVpnCredentialPolicy(
    string DeviceIdentifier,
    VpnStartPolicyLease Lease);

/// <summary>
/// One JSON line from the client over the named pipe; only the members its command needs are set.
/// </summary>
internal sealed record ServiceRequest(
    string Command,
    VpnStartAuthorization? Authorization = null,
    string? Username = null,
    string? Pin = null,
    OpenVpnCredentialPolicy? Policy = null);

internal sealed record ServiceResponse(
    bool Success,
    string? Error = null,
    ServiceStatus? Status = null);

internal static class ServicePipe
{
    public const string Name = "JalnoRiaCorpService";
}
