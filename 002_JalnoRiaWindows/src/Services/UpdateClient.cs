/*
 * Calls run in order: CheckAsync returns the feed's windows_corp entry only when its version is
 * above the client version. DownloadAsync saves that file and verifies its SHA-256, deleting it on
 * a mismatch. LaunchUpdater runs the verified file. One static HttpClient serves every request.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using JalnoRia.Windows.Models;

namespace JalnoRia.Windows.Services;

/// <summary>
/// Reads the update feed at JALNORIA_UPDATE_URL and downloads and starts the windows_corp installer.
/// </summary>
public sealed class UpdateClient
{
    /// <summary>
    /// Reusing one static HttpClient avoids creating a new connection pool on each call.
    /// </summary>
    private static readonly HttpClient Http = new();

    public Version CurrentVersion => ServiceCompatibility.ClientVersion;

    public async Task<WindowsUpdateMetadata?> CheckAsync(CancellationToken cancellationToken)
    {
        var feedUrl = Environment.GetEnvironmentVariable("JALNORIA_UPDATE_URL");
        if (string.IsNullOrWhiteSpace(feedUrl))
        {
            throw new InvalidOperationException("Update address is not configured. Set JALNORIA_UPDATE_URL.");
        }

        var update = (await Http.GetFromJsonAsync<UpdateMetadata>(feedUrl, cancellationToken))?.WindowsCorp;
        // Version.Parse throws on a malformed string. An equal version gives null. Missing parts
        // compare as lower, so 1.2.0 is newer than 1.2.
        return update is not null && Version.Parse(update.Version) > CurrentVersion ? update : null;
    }

    public async Task<string> DownloadAsync(WindowsUpdateMetadata update, Action<string> log, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(AppPaths.UpdateDirectory);
        // Only the URL's AbsolutePath gives the name, so any query string is ignored. File.Create
        // below overwrites an earlier download with the same name.
        var path = Path.Combine(AppPaths.UpdateDirectory, Path.GetFileName(new Uri(update.Url).AbsolutePath));
        log("Downloading update " + update.Version + ".");
        // Both streams are closed when this block ends, before the file is reopened for hashing,
        // so the hash covers the complete written file.
        await using (var source = await Http.GetStreamAsync(update.Url, cancellationToken))
        await using (var target = File.Create(path))
        {
            await source.CopyToAsync(target, cancellationToken);
        }

        string sha256;
        await using (var file = File.OpenRead(path))
        {
            sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, cancellationToken));
        }

        // Ignoring case lets an upper-case hex digest in the feed match the lower-case one
        // computed here.
        if (!string.Equals(sha256, update.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException("Downloaded update failed its SHA-256 check.");
        }

        return path;
    }

    /// <summary>
    /// Leaves the notice the next start shows, then starts the installer and returns its path.
    /// </summary>
    public string LaunchUpdater(string path)
    {
        // The notice is written before the installer starts, so it is already on disk however the
        // installer then ends this process.
        File.WriteAllText(AppPaths.UpdateNoticePath, Path.GetFileName(path));
        if (!OperatingSystem.IsWindows())
        {
            // Off Windows, the file must be made executable for its owner before it can be started
            // directly.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // On Windows the shell opens the file. Elsewhere it is run directly as a program. The
        // process handle is disposed at once, and the installer's exit is never awaited.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = OperatingSystem.IsWindows() })?.Dispose();
        return path;
    }
}
