/*
 * Drives the service's command controller and its named-pipe server end to end. Every test builds
 * a fresh controller with NewController, which points it at the stub engine executable under the
 * solution root, and then sends it ServiceRequest commands. Start requests carry an authorization
 * from Authorization, whose lease must name the requesting device, still be valid, and list the
 * profile together with the SHA-256 of its source URL. The start test serves the profile from a
 * local HttpListener and polls status until the engine log shows this run's server. It then stops
 * the engine.
 */
using System.Buffers.Text;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalnoRia.Service;
using JalnoRia.Windows.Models;

namespace JalnoRia.Service.Tests;

public sealed class VpnServiceControllerTests
{
    /// <summary>
    /// Minimal engine configuration with one TUN inbound and one proxy outbound. The start test
    /// swaps in a unique server host before serving it, so the log lines it waits for belong to
    /// this run.
    /// </summary>
    private const string Config = """
        {"inbounds":[{"type":"tun","tag":"tun-in","interface_name":"jrtest0","address":["172.19.0.1/30"]}],
         "outbounds":[{"type":"vless","tag":"corp","server":"vpn.example.test","server_port":443}]}
        """;

    /// <summary>
    /// Shared by the lease manifest and the expected ActiveProfileId, so both always agree. It is
    /// created once per test run.
    /// </summary>
    private static readonly Guid ProfileId = Guid.NewGuid();

    [Fact]
    public async Task Status_ReportsIdleService()
    {
        var response = await NewController().HandleAsync(new ServiceRequest("status"), default);

        Assert.True(response.Success);
        Assert.Equal(ServiceVersion.Current, response.Status!.Version);
        Assert.False(response.Status.Running);
        Assert.Null(response.Status.Diagnostics);
    }

    [Fact]
    public async Task Start_RunsSingBoxProfileUntilStopped()
    {
        // The engine log outlives a run, so this run's engine output is told apart by its own server name.
        var server = $"{Guid.NewGuid():N}.example.test";
        using var listener = new HttpListener();
        // FreePort only reports a port that was free a moment ago. The listener binds it
        // afterwards.
        var url = $"http://127.0.0.1:{FreePort()}/";
        listener.Prefixes.Add(url);
        listener.Start();
        // Only the first request is answered, because GetContextAsync is awaited once. The
        // controller must therefore fetch the profile in a single request.
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(Config.Replace("vpn.example.test", server)));
            context.Response.Close();
        });
        var controller = NewController();

        // The same URL is both the source the controller downloads and the string hashed into the
        // lease manifest, so the default hash matches.
        var start = await controller.HandleAsync(new ServiceRequest("start", Authorization(url + "profile.json")), default);
        Assert.True(start.Success, start.Error);
        var status = (await controller.HandleAsync(new ServiceRequest("status"), default)).Status!;
        // Polls up to 50 times at 100 ms, about 5 seconds in all, because the engine writes its
        // log after start has already returned.
        for (var i = 0; i < 50 && !status.RecentLogs.Contains($"outbound vless tag=corp server={server}:443"); i++)
        {
            await Task.Delay(100);
            status = (await controller.HandleAsync(new ServiceRequest("status"), default)).Status!;
        }

        // LastError is the failure message, so a failed engine launch shows its reason here.
        Assert.True(status.Running, status.LastError);
        Assert.Contains($"outbound vless tag=corp server={server}:443", status.RecentLogs);
        Assert.Contains("inbound tun tag=tun-in interface_name=jrtest0", status.RecentLogs);
        Assert.Equal(("singBox", ProfileId.ToString()), (status.Engine, status.ActiveProfileId));
        Assert.NotNull(status.Diagnostics);
        // Stop must succeed, and the status that follows must no longer report running.
        Assert.True((await controller.HandleAsync(new ServiceRequest("stop"), default)).Success);
        Assert.False((await controller.HandleAsync(new ServiceRequest("status"), default)).Status!.Running);
    }

    [Theory]
    [InlineData("other-device", 60, null, "Policy lease was issued for another device.")]
    [InlineData("device-1", -1, null, "Policy lease has expired.")]
    [InlineData("device-1", 60, "00", "Profile source does not match the policy lease.")]
    public async Task Start_RefusesLeaseThatDoesNotCoverTheProfile(string leaseDevice, int validMinutes, string? hash, string error)
    {
        // Each case breaks exactly one lease rule: the lease names another device, its validUntil
        // lies a minute in the past, or its manifest hash is "00", which cannot equal the
        // 64-character digest of the URL. The expected error names the check that refused it, not
        // a download failure.
        var response = await NewController().HandleAsync(
            new ServiceRequest("start", Authorization("http://127.0.0.1:9/profile.json", leaseDevice, validMinutes, hash)), default);

        Assert.Equal((false, error), (response.Success, response.Error));
    }

    [Fact]
    public async Task PipeServer_AnswersTwoClientsAtOnce()
    {
        // Two concurrent clients each make 40 sequential connections, so the server must keep
        // accepting and must handle overlapping clients.
        var server = new ServicePipeServer(NewController());
        await server.StartAsync(default);
        try
        {
            var answers = await Task.WhenAll(Enumerable.Range(0, 2).Select(_ => Task.Run(async () =>
            {
                var answered = 0;
                for (var i = 0; i < 40; i++)
                {
                    // A new connection is opened on every iteration. ConnectAsync waits at most
                    // 2000 ms for the server to accept.
                    await using var pipe = new NamedPipeClientStream(".", ServicePipe.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
                    await pipe.ConnectAsync(2000);
                    // AutoFlush sends each line at once. leaveOpen lets the writer and reader
                    // share the pipe, which its own using disposes.
                    await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                    using var reader = new StreamReader(pipe, leaveOpen: true);
                    // The wire format is one JSON line per request and one JSON line per response.
                    await writer.WriteLineAsync("""{"command":"status"}""");
                    var response = JsonSerializer.Deserialize<ServiceResponse>(await reader.ReadLineAsync() ?? "", JsonOptions.Default);
                    // A missing reply becomes "", which makes Deserialize throw. Only a reply that
                    // parses but has no Status lowers the count.
                    answered += response?.Status is null ? 0 : 1;
                }
                return answered;
            })));

            Assert.Equal([40, 40], answers);
        }
        finally
        {
            // Stopping in finally frees the pipe name even when an assertion fails.
            await server.StopAsync(default);
        }
    }

    /// <summary>
    /// Walks up from the test output folder to the directory holding JalnoRia.slnx. If the file
    /// system root is reached without finding it, Parent is null and the next FullName access
    /// throws.
    /// </summary>
    private static VpnServiceController NewController()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "JalnoRia.slnx")))
        {
            directory = directory.Parent!;
        }
        // The second engine is given as a bare executable name rather than a path.
        return new VpnServiceController(Path.Combine(directory.FullName, "stubs", "sing-box", "sing-box"), "openvpn");
    }

    /// <summary>
    /// Builds a lease payload with status Active, issued now, policy version 1, and one profile at
    /// revision 1. The default hash is the lowercase hex SHA-256 of the UTF-8 URL. A validMinutes
    /// of -1 puts validUntil one minute before issuedAt.
    /// </summary>
    private static VpnStartAuthorization Authorization(string sourceUrl, string leaseDevice = "device-1", int validMinutes = 60, string? hash = null)
    {
        var payload = new ControlPlanePolicyLeasePayload(
            leaseDevice,
            "Active",
            DateTimeOffset.UtcNow,
            DateTimeOffset.UtcNow.AddMinutes(validMinutes),
            1,
            [new ControlPlaneProfileManifest(ProfileId, "Corp", 1,
                hash ?? Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sourceUrl))))]);
        // The payload is serialized with JsonOptions.Default and then Base64Url-encoded, with key
        // id "key-1" and algorithm ES256.
        var lease = new VpnStartPolicyLease(
            Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions.Default)), "key-1", "ES256", "");
        // The requesting device is always "device-1". Any other leaseDevice therefore makes the
        // lease disagree with the request.
        return new VpnStartAuthorization("device-1", ProfileId, sourceUrl, lease);
    }

    private static int FreePort()
    {
        // Binding port 0 lets the operating system choose a port. The socket is released on
        // return, so another process could take the port before the caller binds it.
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
