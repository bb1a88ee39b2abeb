/*
 * Runs "sc.exe query" for one service name and maps its exit code: 0 is Installed, the
 * does-not-exist code is Missing, and anything else is Unknown. A failure to launch sc.exe also
 * gives Unknown instead of throwing.
 */
using System.Diagnostics;

namespace JalnoRia.Windows.Services;

/// <summary>
/// Asks the Windows service control manager whether a service is registered. Elsewhere there is no
/// such manager, so the answer is Unknown.
/// </summary>
public sealed class WindowsServiceProbe(string serviceName)
{
    private const int ServiceDoesNotExist = 1060;

    public async Task<WindowsServiceInstallationState> GetInstallationStateAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return WindowsServiceInstallationState.Unknown;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo("sc.exe", ["query", serviceName])
            {
                CreateNoWindow = true,
                RedirectStandardOutput = true
            });
            if (process is null)
            {
                return WindowsServiceInstallationState.Unknown;
            }

            // Standard output is drained before waiting for exit. With output redirected, a full
            // pipe could block sc.exe so the wait never ends.
            await process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            return process.ExitCode switch
            {
                0 => WindowsServiceInstallationState.Installed,
                ServiceDoesNotExist => WindowsServiceInstallationState.Missing,
                _ => WindowsServiceInstallationState.Unknown
            };
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return WindowsServiceInstallationState.Unknown;
        }
    }
}
