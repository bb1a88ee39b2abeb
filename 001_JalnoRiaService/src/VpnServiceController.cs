using System.Diagnostics;
using System.Text.Json;
using JalnoRia.Windows.Models;
using JalnoRia.Windows.Services;

namespace JalnoRia.Service;

/// <summary>
/// Handles the named-pipe commands. Engine changes are serialised; status never waits for them.
/// </summary>
internal sealed class VpnServiceController(string singBoxPath, string openVpnPath)
{
    private const string SingBox = "singBox";
    private const string OpenVpn = "openVpn";

    private static readonly HttpClient Http = new();

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Lock _stateLock = new();
    private readonly ConnectionStatsTracker _stats = new();
    private readonly OpenVpnCredentialStore _credentials = new();
    private Process? _process;
    private string _engine = SingBox;
    private string? _activeProfileId;
    private string? _lastError;
    private TunExpectation? _expectation;

    public async Task<ServiceResponse> HandleAsync(ServiceRequest request, CancellationToken cancellationToken)
    {
        try
        {
            switch (request.Command)
            {
                case "status":
                    return new ServiceResponse(true, Status: GetStatus());
                case "start":
                    await StartAsync(request.Authorization ?? throw new InvalidDataException("Start authorization is missing."), cancellationToken);
                    break;
                case "stop":
                    await StopAsync(cancellationToken);
                    break;
                case "prepareOpenVpn":
                    await PrepareOpenVpnAsync(request, cancellationToken);
                    break;
                case "reconcileOpenVpnCredentials":
                    ReconcileOpenVpnCredentials(request.Policy ?? throw new InvalidDataException("Credential policy is missing."));
                    break;
                default:
                    return new ServiceResponse(false, $"Unknown command '{request.Command}'.");
            }
            return new ServiceResponse(true);
        }
        catch (Exception ex)
        {
            return new ServiceResponse(false, ex.Message);
        }
    }

    private ServiceStatus GetStatus()
    {
        lock (_stateLock)
        {
            if (_process is { HasExited: true } && _lastError is null)
            {
                _lastError = $"{(_engine == OpenVpn ? "OpenVPN" : "sing-box")} exited with code {_process.ExitCode}.";
                _stats.Stop();
            }

            var running = _process is { HasExited: false };
            var stats = running ? _stats.Snapshot() : new ConnectionStats(TimeSpan.Zero, 0, 0, 0, 0);
            var status = new ServiceStatus(
                ServiceVersion.Current,
                running,
                (long)stats.Elapsed.TotalSeconds,
                stats.UploadedBytes,
                stats.DownloadedBytes,
                stats.CpuPercent,
                stats.MemoryBytes,
                EngineProcess.ReadLastLines(_engine == OpenVpn ? ServicePaths.OpenVpnLogPath : ServicePaths.SingBoxLogPath, 20),
                _engine,
                _activeProfileId,
                _lastError);
            return running
                ? status with { Diagnostics = JsonSerializer.SerializeToElement(VpnConnectionDiagnostics.Check(status, _expectation), JsonOptions.Default) }
                : status;
        }
    }

    private async Task StartAsync(VpnStartAuthorization authorization, CancellationToken cancellationToken)
    {
        var manifest = CheckLease(authorization);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            StopEngine();
            TunExpectation? expectation = null;
            Process process;
            if (manifest.Engine.Equals(SingBox, StringComparison.OrdinalIgnoreCase))
            {
                var config = await Http.GetStringAsync(authorization.SourceUrl, cancellationToken);
                config = ServiceSingBoxConfigNormalizer.Normalize(config, out _);
                expectation = VpnConnectionDiagnostics.ParseSingBoxExpectation(config);
                Directory.CreateDirectory(ServicePaths.RuntimeDirectory);
                await File.WriteAllTextAsync(ServicePaths.ActiveConfigPath, config, cancellationToken);
                process = EngineProcess.Start(singBoxPath, ["run", "-c", ServicePaths.ActiveConfigPath], ServicePaths.SingBoxLogPath);
            }
            else if (manifest.Engine.Equals(OpenVpn, StringComparison.OrdinalIgnoreCase))
            {
                process = new OpenVpnSession(openVpnPath, _credentials).Start(authorization.ProfileId);
            }
            else
            {
                throw new InvalidDataException($"VPN engine '{manifest.Engine}' is not supported.");
            }

            lock (_stateLock)
            {
                _process = process;
                _engine = expectation is null ? OpenVpn : SingBox;
                _activeProfileId = authorization.ProfileId.ToString();
                _expectation = expectation;
                _lastError = null;
                _stats.Start(process);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task StopAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            StopEngine();
        }
        finally
        {
            _gate.Release();
        }
    }

    private void StopEngine()
    {
        Process? process;
        lock (_stateLock)
        {
            process = _process;
            _process = null;
            _activeProfileId = null;
            _expectation = null;
            _stats.Stop();
        }

        if (process is not null)
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
            process.WaitForExit();
            process.Dispose();
        }
        if (File.Exists(ServicePaths.ActiveConfigPath))
        {
            File.Delete(ServicePaths.ActiveConfigPath);
        }
        OpenVpnSession.RemoveRuntimeFiles();
    }

    private async Task PrepareOpenVpnAsync(ServiceRequest request, CancellationToken cancellationToken)
    {
        var authorization = request.Authorization ?? throw new InvalidDataException("Start authorization is missing.");
        if (!CheckLease(authorization).Engine.Equals(OpenVpn, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Profile is not an OpenVPN profile.");
        }

        var config = await Http.GetStringAsync(authorization.SourceUrl, cancellationToken);
        var inspection = OpenVpnSession.InspectValid(config);
        if (inspection.AuthenticationMode == OpenVpnAuthenticationMode.CertificateAndCredentials &&
            (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrWhiteSpace(request.Pin)))
        {
            throw new InvalidDataException("OpenVPN username and PIN are required.");
        }
        _credentials.Save(authorization.ProfileId, new OpenVpnCredentialMaterial(config, request.Username, request.Pin));
    }

    private void ReconcileOpenVpnCredentials(OpenVpnCredentialPolicy policy)
    {
        // Without DPAPI nothing can have been stored, so there is nothing to delete.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        _credentials.DeleteExcept(policy.Lease.ReadPayload().Profiles
            .Where(profile => profile.Engine.Equals(OpenVpn, StringComparison.OrdinalIgnoreCase))
            .Select(profile => profile.ProfileId)
            .ToHashSet());
    }

    private static ControlPlaneProfileManifest CheckLease(VpnStartAuthorization authorization)
    {
        var payload = authorization.Lease.ReadPayload();
        if (!string.Equals(payload.DeviceIdentifier, authorization.DeviceIdentifier, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Policy lease was issued for another device.");
        }
        if (payload.ValidUntil <= DateTimeOffset.UtcNow)
        {
            throw new InvalidDataException("Policy lease has expired.");
        }

        var manifest = payload.Profiles.FirstOrDefault(profile => profile.ProfileId == authorization.ProfileId)
            ?? throw new InvalidDataException("Profile is not listed in the policy lease.");
        var sourceUrlSha256 = VpnStartAuthorization.HashSourceUrl(authorization.SourceUrl);
        if (!string.Equals(sourceUrlSha256, manifest.SourceUrlSha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Profile source does not match the policy lease.");
        }
        return manifest;
    }
}
