/*
 * Runs UpdateClient against a LoopbackServer feed. A download whose digest does not match is
 * refused, and a feed offering the running version is not treated as an update.
 */
using JalnoRia.Windows.Services;
using Xunit;

namespace JalnoRia.Windows.Tests;

public sealed class UpdateClientTests : IDisposable
{
    public void Dispose() => Environment.SetEnvironmentVariable("JALNORIA_UPDATE_URL", null);

    [Fact]
    public async Task UpdateWhoseSha256DiffersIsRefused()
    {
        // The advertised digest is not that of the served "installer" body. The download must
        // therefore throw InvalidDataException and leave no setup.bin behind.
        using var server = ServeFeed("99.0.0", new string('0', 64));
        var client = new UpdateClient();

        var update = await client.CheckAsync(CancellationToken.None);

        Assert.NotNull(update);
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(update, _ => { }, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(AppPaths.UpdateDirectory, "setup.bin")));
    }

    [Fact]
    public async Task SameVersionIsNoUpdate()
    {
        var client = new UpdateClient();
        // The feed offers the client's own CurrentVersion, so CheckAsync returns null.
        using var server = ServeFeed(client.CurrentVersion.ToString(), "");

        Assert.Null(await client.CheckAsync(CancellationToken.None));
    }

    private static LoopbackServer ServeFeed(string version, string sha256)
    {
        var url = "";
        // The handler reads url when a request arrives, so the address assigned after the server
        // is created appears in the feed. Only the windows_corp entry is filled, and every other
        // path returns the installer body.
        var server = new LoopbackServer((request, _) => request.Url!.AbsolutePath == "/updates/latest.json"
            ? (200, $$"""{"windows":null,"windows_corp":{"version":"{{version}}","url":"{{url}}/updates/setup.bin","sha256":"{{sha256}}"} }""")
            : (200, "installer"));
        url = server.Url;
        Environment.SetEnvironmentVariable("JALNORIA_UPDATE_URL", url + "/updates/latest.json");
        return server;
    }
}
