/*
 * Tests ControlPlaneClient and the state derived from a sync response. The first test shows that a
 * disabled device or user wins over everything, that waiting for approval comes next, and that a
 * configuration not yet ready means the config is still being fetched. The second test runs a
 * LoopbackServer that remembers the ECDSA public key sent at enrollment and then verifies every
 * later request's signature. Its sync manifest hashes one URL while the profile endpoint returns
 * another, so the download must be refused.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalnoRia.Windows.Models;
using JalnoRia.Windows.Services;
using Xunit;

namespace JalnoRia.Windows.Tests;

public sealed class ControlPlaneClientTests : IDisposable
{
    /// <summary>
    /// Clears the override after each test so later tests do not reach this test's server.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("JALNORIA_CONTROL_PLANE_URL", null);

    /// <summary>
    /// Status strings are matched without regard to case: "active" and "ready" still give Ready.
    /// </summary>
    [Theory]
    [InlineData("Disabled", "Active", "Ready", true, ControlPlaneConfigurationState.Disabled)]
    [InlineData("Active", "Disabled", "Ready", true, ControlPlaneConfigurationState.Disabled)]
    [InlineData("WaitingForApproval", "Active", "Ready", true, ControlPlaneConfigurationState.WaitingForApproval)]
    [InlineData("Active", "Active", "Ready", false, ControlPlaneConfigurationState.GettingConfig)]
    [InlineData("active", "Active", "ready", true, ControlPlaneConfigurationState.Ready)]
    public void SyncStateFollowsDeviceUserAndConfiguration(
        string device, string user, string configuration, bool ready, ControlPlaneConfigurationState expected)
        => Assert.Equal(expected, new ControlPlaneSyncResponse(device, user, configuration, ready, 1, null!, []).State);

    [Fact]
    public async Task PublishedProfileWhoseUrlHashDiffersIsRefused()
    {
        var profileId = Guid.NewGuid();
        // The hash covers published.json, while the profile endpoint answers with other.json.
        var manifestHash = Convert.ToHexStringLower(SHA256.HashData("https://127.0.0.1/published.json"u8));
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(
            new { deviceIdentifier = "device", effectiveStatus = "Active", issuedAt = DateTimeOffset.UtcNow, validUntil = DateTimeOffset.UtcNow.AddHours(1), policyVersion = 3, profiles = Array.Empty<object>() },
            JsonSerializerOptions.Web));
        // Stays null until enrollment, so any signed request made before it is answered with 401.
        ECDsa? deviceKey = null;
        using var server = new LoopbackServer((request, body) =>
        {
            var path = request.Url!.AbsolutePath;
            if (path == "/api/v1/devices/enroll")
            {
                deviceKey = ECDsa.Create();
                // Imports the SubjectPublicKeyInfo that the client sent Base64-encoded in
                // publicKeySpki.
                deviceKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(JsonDocument.Parse(body).RootElement.GetProperty("publicKeySpki").GetString()!), out _);
                return (200, """{"deviceIdentifier":"device","status":"WaitingForApproval"}""");
            }

            // The server rebuilds the signed text from the method, the path and
            // X-Device-Timestamp, joined by newlines. The client must sign exactly this string.
            var signed = Encoding.UTF8.GetBytes($"{request.HttpMethod}\n{path}\n{request.Headers["X-Device-Timestamp"]}");
            if (deviceKey?.VerifyData(signed, Convert.FromBase64String(request.Headers["X-Device-Signature"] ?? ""), HashAlgorithmName.SHA256) != true)
            {
                return (401, """{"error":"Device signature is not valid."}""");
            }

            // Sync returns the manifest. Every other authenticated path returns the profile body
            // whose sourceUrl disagrees with the manifest hash.
            return path == "/api/v1/devices/sync"
                ? (200, $$"""{"deviceStatus":"Active","userStatus":"Active","configurationState":"Ready","configurationReady":true,"configurationVersion":3,"policyLease":{"payloadBase64Url":"{{payload}}","keyId":"k","algorithm":"ES256","signature":"s","developmentPublicKeySpki":"p"},"profiles":[{"profileId":"{{profileId}}","name":"Office","revision":2,"sourceUrlSha256":"{{manifestHash}}"}]}""")
                : (200, $$"""{"profileId":"{{profileId}}","name":"Office","revision":2,"sourceUrl":"https://127.0.0.1/other.json"}""");
        });
        Environment.SetEnvironmentVariable("JALNORIA_CONTROL_PLANE_URL", server.Url);
        var client = new ControlPlaneClient();

        await client.EnrollAsync("token", CancellationToken.None);
        var sync = await client.SyncAsync(CancellationToken.None);

        // Enrollment leaves a stored device identity behind.
        Assert.True(await client.HasDeviceIdentityAsync(CancellationToken.None));
        Assert.Equal(3, sync.PolicyLease.Payload.PolicyVersion);
        // The SHA-256 of the downloaded sourceUrl differs from sourceUrlSha256, so the download
        // throws ControlPlaneException.
        await Assert.ThrowsAsync<ControlPlaneException>(() => client.DownloadPublishedProfilesAsync(sync, CancellationToken.None));
    }
}
