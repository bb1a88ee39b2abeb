using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalnoRia.Windows.Tests;

/// <summary>
/// Points the per-user data folder (XDG_CONFIG_HOME) at a fresh temporary folder before any test
/// reads AppPaths, so no test touches the real user profile.
/// </summary>
internal static class TestEnvironment
{
#pragma warning disable CA2255
    [ModuleInitializer]
    internal static void UseTemporaryProfile()
    {
        var folder = Directory.CreateTempSubdirectory("jalnoria-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, recursive: true);
    }
#pragma warning restore CA2255
}

/// <summary>
/// An HTTP server on 127.0.0.1 answering every request with what the handler returns for it and its body.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackServer(Func<HttpListenerRequest, string, (int Status, string Body)> handle)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var (status, body) = handle(context.Request, await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public void Dispose() => _listener.Close();
}
