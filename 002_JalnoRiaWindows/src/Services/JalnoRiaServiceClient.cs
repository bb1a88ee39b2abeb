/*
 * Opens a new named-pipe connection for every request, waits at most two seconds to connect,
 * writes the serialized request, and reads a single reply line. A connect timeout, an IO failure,
 * an empty reply or a reply with Success false all surface as VpnServiceException, so callers
 * handle one exception type for service failures. A reply that is not valid JSON is not wrapped
 * and surfaces as JsonException.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace JalnoRia.Windows.Services;

/// <summary>
/// Talks to the VPN service over its named pipe: one JSON line out, one JSON line back per request.
/// </summary>
internal sealed class JalnoRiaServiceClient
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// A successful reply without a status object is still treated as a failure.
    /// </summary>
    public async Task<ServiceStatus> GetStatusAsync(CancellationToken cancellationToken)
        => (await SendAsync(new ServiceRequest("status"), cancellationToken)).Status
           ?? throw new VpnServiceException("VPN service answered without a status.");

    public Task StartAsync(VpnStartAuthorization authorization, CancellationToken cancellationToken)
        => SendAsync(new ServiceRequest("start", authorization), cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken)
        => SendAsync(new ServiceRequest("stop"), cancellationToken);

    public Task PrepareOpenVpnAsync(
        VpnStartAuthorization authorization,
        string username,
        string pin,
        CancellationToken cancellationToken)
        => SendAsync(new ServiceRequest("prepareOpenVpn", authorization, username, pin), cancellationToken);

    public Task ReconcileOpenVpnCredentialsAsync(OpenVpnCredentialPolicy policy, CancellationToken cancellationToken)
        => SendAsync(new ServiceRequest("reconcileOpenVpnCredentials", Policy: policy), cancellationToken);

    private static async Task<ServiceResponse> SendAsync(ServiceRequest request, CancellationToken cancellationToken)
    {
        string? line;
        try
        {
            await using var pipe = new NamedPipeClientStream(".", ServicePipe.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ConnectTimeout, cancellationToken);
            // AutoFlush sends the line as soon as it is written. leaveOpen leaves the pipe to its
            // own using, which disposes it after both wrappers.
            await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, leaveOpen: true);
            await writer.WriteLineAsync(JsonSerializer.Serialize(request, JsonOptions.Default).AsMemory(), cancellationToken);
            line = await reader.ReadLineAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            throw new VpnServiceException("VPN service is unavailable: " + ex.Message);
        }

        // ReadLineAsync returns null when the service closes the pipe, and a blank line is handled
        // the same way.
        var response = string.IsNullOrWhiteSpace(line)
            ? null
            : JsonSerializer.Deserialize<ServiceResponse>(line, JsonOptions.Default);
        if (response is null)
        {
            throw new VpnServiceException("VPN service closed the connection without an answer.");
        }

        return response.Success
            ? response
            : throw new VpnServiceException(response.Error ?? "VPN service request failed.");
    }
}

/// <summary>
/// The VPN service refused a request or could not be reached; the message is the service's own error when it sent one.
/// </summary>
public sealed class VpnServiceException(string message) : Exception(message);
