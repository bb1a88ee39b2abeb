using System.Text.Json;
using JalnoRia.Windows.Models;

namespace JalnoRia.Windows.Services;

public sealed class ProfileStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Set by LoadAsync when an unreadable settings file was moved aside; null otherwise.
    /// </summary>
    public string? LastRecoveryBackupPath { get; private set; }

    /// <summary>
    /// On first run the bundled profiles beside the executable are read, when there are any.
    /// </summary>
    public async Task<AppSettings> LoadAsync()
    {
        LastRecoveryBackupPath = null;
        var path = File.Exists(AppPaths.ProfilesPath) ? AppPaths.ProfilesPath : AppPaths.BundledProfilesPath;
        if (!File.Exists(path))
        {
            return new AppSettings();
        }

        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<AppSettings>(stream, SerializerOptions) ?? new AppSettings();
        }
        catch (JsonException) when (path == AppPaths.ProfilesPath)
        {
            var backupPath = $"{path}.{DateTime.UtcNow:yyyyMMddHHmmss}.bak";
            File.Move(path, backupPath, overwrite: true);
            LastRecoveryBackupPath = backupPath;
            return new AppSettings();
        }
    }

    /// <summary>
    /// Serializes before any I/O and replaces the file in one move, so a reader never sees half a file.
    /// </summary>
    public async Task SaveAsync(AppSettings settings)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(settings, SerializerOptions);
        Directory.CreateDirectory(AppPaths.DataDirectory);
        var temporaryPath = Path.Combine(AppPaths.DataDirectory, $".profiles.{Guid.NewGuid():N}.tmp");
        await File.WriteAllBytesAsync(temporaryPath, json);
        File.Move(temporaryPath, AppPaths.ProfilesPath, overwrite: true);
    }
}
