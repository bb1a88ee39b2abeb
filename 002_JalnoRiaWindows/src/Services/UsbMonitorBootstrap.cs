namespace JalnoRia.Windows.Services;

/// <summary>
/// The USB monitor service arrives with a client update; it still needs installing while Windows
/// reports it missing.
/// </summary>
public sealed class UsbMonitorBootstrap
{
    private readonly WindowsServiceProbe _probe = new("JalnoRiaCorpUsbMonitor");

    public async Task<bool> RequiresInstallationAsync(CancellationToken cancellationToken)
        => await _probe.GetInstallationStateAsync(cancellationToken) == WindowsServiceInstallationState.Missing;
}
