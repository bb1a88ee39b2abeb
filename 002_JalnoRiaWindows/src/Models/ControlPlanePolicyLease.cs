/*
 * Records for a control-plane policy lease, in which the decoded payload travels with its
 * base64url text, key id, algorithm, signature and a public key string.
 */
namespace JalnoRia.Windows.Models;

public sealed record ControlPlanePolicyLease(
    ControlPlanePolicyLeasePayload Payload,
    string PayloadBase64Url,
    string KeyId,
    string Algorithm,
    string Signature,
    string DevelopmentPublicKeySpki);

/// <summary>
/// Lease contents: the device, its status, the issue and expiry times, a policy version and the
/// profile manifests.
/// </summary>
public sealed record ControlPlanePolicyLeasePayload(
    string DeviceIdentifier,
    string EffectiveStatus,
    DateTimeOffset IssuedAt,
    DateTimeOffset ValidUntil,
    long PolicyVersion,
    IReadOnlyList<ControlPlaneProfileManifest> Profiles);
