/*
 * Wraps the control plane's HTTP API for one device: enrolment, sync, profile download, USB
 * collector key registration, and reporting session start and end. Every call goes through
 * SendAsync. SendAsync reads the base address from the environment on each request, signs the
 * request with the device key when asked, and turns any non-success status into a
 * ControlPlaneException that carries the status. Enrolment sends the public key unsigned and saves
 * the identity only after the server accepts it. Signed calls load or create the identity under
 * the device id that is cached on first use.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using JalnoRia.Windows.Models;
using JalnoRia.Windows.Services.Security;

namespace JalnoRia.Windows.Services;

/// <summary>
/// Local checks reuse the status too: ServiceUnavailable for a missing address, and BadGateway for
/// an empty answer or a profile that does not match its manifest.
/// </summary>
public sealed class ControlPlaneException(string message, HttpStatusCode statusCode) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}

/// <summary>
/// Talks to the control plane at JALNORIA_CONTROL_PLANE_URL. Every device call except enrolment is
/// signed with the stored device key.
/// </summary>
public sealed class ControlPlaneClient
{
    private static readonly HttpClient Http = new();
    private readonly DeviceInfoProvider _deviceInfoProvider = new();
    private readonly DeviceIdentityStore _identityStore = new();
    private string? _deviceId;

    /// <summary>
    /// Only the error field of a failure body is read; the Web options match it case-insensitively
    /// in camel case.
    /// </summary>
    private sealed record ErrorBody(string? Error);

    /// <summary>
    /// Read once: it comes from the machine id, and reading device info lists every network adapter.
    /// </summary>
    private string DeviceId => _deviceId ??= _deviceInfoProvider.GetDeviceInfo().DeviceId;

    public Task<bool> HasDeviceIdentityAsync(CancellationToken cancellationToken)
        => _identityStore.ExistsAsync(DeviceId, cancellationToken);

    public Task<string> GetDeviceIdentifierAsync(CancellationToken cancellationToken)
        => Task.FromResult(DeviceId);

    public async Task<EnrollmentResponse> EnrollAsync(string enrollmentToken, CancellationToken cancellationToken)
    {
        // Device info is read fresh here rather than through the cached DeviceId.
        var info = _deviceInfoProvider.GetDeviceInfo();
        var identity = await _identityStore.LoadOrCreateAsync(info.DeviceId, cancellationToken);
        var body = new
        {
            enrollmentToken,
            deviceIdentifier = info.DeviceId,
            publicKeySpki = identity.PublicKeySpki,
            hostName = info.HostName,
            osVersion = info.OsVersion
        };
        var response = Read<EnrollmentResponse>(await SendAsync(HttpMethod.Post, "/api/v1/devices/enroll", body, signed: false, cancellationToken));
        // Saving comes after the response has been read and parsed, so if the request or parsing
        // throws, this call does not save the identity.
        await _identityStore.SaveAsync(identity, cancellationToken);
        return response;
    }

    public async Task<ControlPlaneSyncResponse> SyncAsync(CancellationToken cancellationToken)
    {
        var sync = Read<ControlPlaneSyncResponse>(await SendAsync(HttpMethod.Get, "/api/v1/devices/sync", null, signed: true, cancellationToken));
        // When a policy lease is present, its base64url payload is decoded and attached through
        // with-copies, so callers get a lease with Payload filled. A sync without a lease is
        // returned unchanged.
        return sync.PolicyLease is null
            ? sync
            : sync with { PolicyLease = sync.PolicyLease with { Payload = VpnStartPolicyLease.DecodePayload(sync.PolicyLease.PayloadBase64Url) } };
    }

    /// <summary>
    /// Fetches each manifest's profile one at a time. The whole download fails if any profile's id,
    /// revision or source-URL hash differs from its manifest. The hash comparison ignores case, and
    /// a null source URL is hashed as empty text. An empty manifest list gives an empty result.
    /// </summary>
    public async Task<IReadOnlyList<ControlPlaneProfile>> DownloadPublishedProfilesAsync(
        ControlPlaneSyncResponse sync,
        CancellationToken cancellationToken)
    {
        var profiles = new List<ControlPlaneProfile>();
        foreach (var manifest in sync.Profiles)
        {
            var profile = Read<ControlPlaneProfile>(await SendAsync(HttpMethod.Get, $"/api/v1/devices/profiles/{manifest.ProfileId}", null, signed: true, cancellationToken));
            var sourceUrlSha256 = VpnStartAuthorization.HashSourceUrl(profile.SourceUrl ?? "");
            if (profile.ProfileId != manifest.ProfileId
                || profile.Revision != manifest.Revision
                || !string.Equals(sourceUrlSha256, manifest.SourceUrlSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new ControlPlaneException($"Published profile {manifest.Name} does not match its manifest.", HttpStatusCode.BadGateway);
            }

            profiles.Add(profile);
        }

        return profiles;
    }

    public Task RegisterUsbCollectorKeyAsync(UsbCollectorIdentity identity, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "/api/v1/devices/usb-collector-key", identity, signed: true, cancellationToken);

    public Task StartConnectionSessionAsync(Guid sessionId, Guid profileId, DateTimeOffset startedAt, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "/api/v1/devices/sessions", new { sessionId, profileId, startedAt }, signed: true, cancellationToken);

    public Task DisconnectConnectionSessionAsync(
        Guid sessionId,
        DateTimeOffset endedAt,
        long downloadedBytes,
        long uploadedBytes,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Post,
            $"/api/v1/devices/sessions/{sessionId}/disconnect",
            new { endedAt, downloadedBytes, uploadedBytes },
            signed: true,
            cancellationToken);

    /// <summary>
    /// Returns the body of a success answer; any other answer becomes a ControlPlaneException.
    /// </summary>
    private async Task<string> SendAsync(HttpMethod method, string path, object? body, bool signed, CancellationToken cancellationToken)
    {
        // Read on every request, so a changed variable takes effect without creating a new client.
        var baseUrl = Environment.GetEnvironmentVariable("JALNORIA_CONTROL_PLANE_URL");
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new ControlPlaneException("Control plane address is not configured. Set JALNORIA_CONTROL_PLANE_URL.", HttpStatusCode.ServiceUnavailable);
        }

        // Trailing slashes are trimmed, so a base address ending in a slash plus a path starting
        // with one does not form a double slash.
        using var request = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + path);
        if (body is not null)
        {
            // Passing the runtime type lets the serializer see the real members of the body,
            // including anonymous objects.
            request.Content = JsonContent.Create(body, body.GetType());
        }

        if (signed)
        {
            var identity = await _identityStore.LoadOrCreateAsync(DeviceId, cancellationToken);
            // The signed text is the method, the URI's absolute path and the Unix-seconds
            // timestamp joined by newlines, e.g. GET, /api/v1/devices/sync and the timestamp. The
            // same timestamp also goes out in its own header.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            request.Headers.Add("X-Device-Id", identity.DeviceIdentifier);
            request.Headers.Add("X-Device-Timestamp", timestamp);
            request.Headers.Add("X-Device-Signature", identity.Sign($"{method.Method}\n{request.RequestUri!.AbsolutePath}\n{timestamp}"));
        }

        using var response = await Http.SendAsync(request, cancellationToken);
        // The body is read before the status check so that a failure answer can supply its own
        // message.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            string? error = null;
            // A non-JSON error body is ignored and the generic text is used instead, such as
            // failed with status 502.
            try
            {
                error = JsonSerializer.Deserialize<ErrorBody>(text, JsonSerializerOptions.Web)?.Error;
            }
            catch (JsonException)
            {
            }

            throw new ControlPlaneException(
                string.IsNullOrWhiteSpace(error) ? $"Control plane request failed with status {(int)response.StatusCode}." : error,
                response.StatusCode);
        }

        return text;
    }

    /// <summary>
    /// A JSON null body deserializes to null and becomes a BadGateway ControlPlaneException;
    /// malformed JSON throws JsonException instead.
    /// </summary>
    private static T Read<T>(string json)
        => JsonSerializer.Deserialize<T>(json, JsonSerializerOptions.Web)
           ?? throw new ControlPlaneException("Control plane returned an empty answer.", HttpStatusCode.BadGateway);
}
