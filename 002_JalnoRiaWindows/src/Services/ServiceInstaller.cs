/*
 * Runs one cmd.exe line with the runas verb. The line stops any running copy, creates the service
 * or repoints an existing one with automatic start, and starts it. The & lets a failed stop pass,
 * for example when nothing is installed yet. The || tries config only when create fails. The &&
 * starts the service only when create or config succeeded.
 */
using System.Diagnostics;

namespace JalnoRia.Windows.Services;

/// <summary>
/// Registers the VPN service from the install folder and starts it, through one elevated command.
/// </summary>
public sealed class ServiceInstaller
{
    private const string ServiceName = "JalnoRiaCorpService";

    public async Task InstallAsync(Action<string> log, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Installing the VPN service requires Windows.");
        }

        var servicePath = Path.Combine(AppPaths.DefaultInstallDirectory, "JalnoRia.Service.exe");
        if (!File.Exists(servicePath))
        {
            throw new FileNotFoundException("VPN service executable was not found.", servicePath);
        }

        log("Installing VPN service from " + AppPaths.DefaultInstallDirectory + ".");
        // create fails for a registered service, so config brings an existing one to the same path.
        var command =
            $"sc.exe stop {ServiceName} & " +
            $"(sc.exe create {ServiceName} binPath= \"\\\"{servicePath}\\\"\" start= auto || " +
            $"sc.exe config {ServiceName} binPath= \"\\\"{servicePath}\\\"\" start= auto) && " +
            $"sc.exe start {ServiceName}";
        // The runas verb needs UseShellExecute = true, so output cannot be redirected, and only
        // the exit code reports failure. If the user declines the elevation prompt, Process.Start
        // throws a Win32Exception instead of returning null.
        using var process = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + command)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        }) ?? throw new InvalidOperationException("VPN service installer did not start.");
        await process.WaitForExitAsync(cancellationToken);
        // With /c, cmd exits with the code of the last command it ran. A non-zero code therefore
        // comes from sc.exe start failing, or from config failing after create failed.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"VPN service installer failed with code {process.ExitCode}.");
        }

        log("VPN service installed and started.");
    }
}
