/*
 * Runs the client's ControlPlaneClient and UpdateClient against a separate control-plane process.
 * ControlPlaneStandIn starts that process once and shares it across all tests in the class. Each
 * test instance points the control-plane and update URL variables at it and clears them on
 * dispose. Tests enroll with the development token, approve the device through the process's admin
 * endpoint, and sync. They can also read back recorded sessions from /admin/state.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using JalnoRia.Windows.Models;
using JalnoRia.Windows.Services;
using Xunit;

namespace JalnoRia.Windows.Tests;

/// <summary>
/// Runs the client's own control-plane and update classes against the control-plane stand-in.
/// </summary>
public sealed class StandInTests : IClassFixture<StandInTests.ControlPlaneStandIn>, IDisposable
{
    private readonly ControlPlaneStandIn _standIn;
    private readonly ControlPlaneClient _client = new();

    /// <summary>
    /// xUnit builds a new instance for each test, so the variables are set again every time while
    /// the fixture process stays shared.
    /// </summary>
    public StandInTests(ControlPlaneStandIn standIn)
    {
        _standIn = standIn;
        Environment.SetEnvironmentVariable("JALNORIA_CONTROL_PLANE_URL", standIn.Url);
        Environment.SetEnvironmentVariable("JALNORIA_UPDATE_URL", standIn.Url + "/updates/latest.json");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("JALNORIA_CONTROL_PLANE_URL", null);
        Environment.SetEnvironmentVariable("JALNORIA_UPDATE_URL", null);
    }

    [Fact]
    public async Task EnrolledDeviceWaitsForApprovalThenReceivesThePublishedProfiles()
    {
        // A wrong enrollment token is refused with 403, and the exception carries that status
        // code.
        var refused = await Assert.ThrowsAsync<ControlPlaneException>(() => _client.EnrollAsync("wrong", CancellationToken.None));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);

        var enrolled = await _client.EnrollAsync("JALNORIA-DEV-ENROLL", CancellationToken.None);
        Assert.Equal("WaitingForApproval", enrolled.Status);
        // Sync before approval reports WaitingForApproval.
        Assert.Equal(ControlPlaneConfigurationState.WaitingForApproval, (await _client.SyncAsync(CancellationToken.None)).State);

        var sync = await ApproveAndSyncAsync();
        var profiles = await _client.DownloadPublishedProfilesAsync(sync, CancellationToken.None);

        Assert.Equal(ControlPlaneConfigurationState.Ready, sync.State);
        Assert.Equal(enrolled.DeviceIdentifier, sync.PolicyLease.Payload.DeviceIdentifier);
        // Profile names come back in published order.
        Assert.Equal(["Office", "Backup"], profiles.Select(profile => profile.Name));
    }

    [Fact]
    public async Task ConnectionSessionReachesTheControlPlaneWithItsByteCounts()
    {
        await _client.EnrollAsync("JALNORIA-DEV-ENROLL", CancellationToken.None);
        var profileId = (await ApproveAndSyncAsync()).Profiles[0].ProfileId;
        var sessionId = Guid.NewGuid();

        await _client.StartConnectionSessionAsync(sessionId, profileId, DateTimeOffset.UtcNow, CancellationToken.None);
        // The byte counts are passed downloaded first, then uploaded, as the recorded session
        // fields show.
        await _client.DisconnectConnectionSessionAsync(sessionId, DateTimeOffset.UtcNow, 2048, 512, CancellationToken.None);

        var state = await _standIn.Http.GetFromJsonAsync<JsonElement>("/admin/state");
        var session = state.GetProperty("sessions").EnumerateArray().Single(item => item.GetProperty("sessionId").GetGuid() == sessionId);
        Assert.Equal(2048, session.GetProperty("downloadedBytes").GetInt64());
        Assert.Equal(512, session.GetProperty("uploadedBytes").GetInt64());
        // Disconnecting a session the control plane never saw is answered with 404.
        var unknown = await Assert.ThrowsAsync<ControlPlaneException>(() =>
            _client.DisconnectConnectionSessionAsync(Guid.NewGuid(), DateTimeOffset.UtcNow, 0, 0, CancellationToken.None));
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task NewerClientIsDownloadedCheckedAndLaunched()
    {
        var updateClient = new UpdateClient();

        // The feed at the fixture advertises version 99.0.0, so CheckAsync returns it. The file is
        // then downloaded and checked before LaunchUpdater, which returns the same path and leaves
        // an update notice.
        var update = await updateClient.CheckAsync(CancellationToken.None);
        var path = await updateClient.DownloadAsync(update!, _ => { }, CancellationToken.None);
        var launched = updateClient.LaunchUpdater(path);

        Assert.Equal("99.0.0", update!.Version);
        Assert.Equal(path, launched);
        Assert.True(File.Exists(AppPaths.UpdateNoticePath));
    }

    /// <summary>
    /// Approval goes through the admin endpoint using the device identifier the client stored at
    /// enrollment. The sync that follows reflects it.
    /// </summary>
    private async Task<ControlPlaneSyncResponse> ApproveAndSyncAsync()
    {
        var deviceIdentifier = await _client.GetDeviceIdentifierAsync(CancellationToken.None);
        (await _standIn.Http.PostAsync($"/admin/devices/{deviceIdentifier}/approve", null)).EnsureSuccessStatusCode();
        return await _client.SyncAsync(CancellationToken.None);
    }

    public sealed class ControlPlaneStandIn : IAsyncLifetime
    {
        private Process? _process;

        public string Url { get; private set; } = "";

        public HttpClient Http { get; } = new();

        public async Task InitializeAsync()
        {
            // Binding port 0 picks a free port, which is released before the process binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            var output = new DirectoryInfo(AppContext.BaseDirectory);
            var repository = output;
            while (!File.Exists(Path.Combine(repository.FullName, "JalnoRia.slnx")))
            {
                repository = repository.Parent!;
            }

            // The path reuses the test output's own configuration and framework folder names. The
            // control-plane stub must therefore be built with the same configuration.
            var standIn = Path.Combine(repository.FullName, "stubs", "ControlPlane", "bin", output.Parent!.Name, output.Name, "JalnoRia.ControlPlane.Stub.dll");
            // Started through dotnet with its log level set to Warning.
            _process = Process.Start(new ProcessStartInfo("dotnet", [standIn, "--urls", Url, "--Logging:LogLevel:Default", "Warning"]) { RedirectStandardOutput = true });
            Http.BaseAddress = new Uri(Url);
            // Readiness is polled every 100 ms. Non-success codes also raise HttpRequestException
            // and are retried, and the exception escapes once attempt reaches 100, about 10
            // seconds.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    (await Http.GetAsync("/updates/latest.json")).EnsureSuccessStatusCode();
                    return;
                }
                catch (HttpRequestException) when (attempt < 100)
                {
                    await Task.Delay(100);
                }
            }
        }

        public Task DisposeAsync()
        {
            // Kills the whole process tree, so no server outlives the test run.
            _process?.Kill(entireProcessTree: true);
            _process?.Dispose();
            return Task.CompletedTask;
        }
    }
}
