using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Hosting;

namespace JalnoRia.Service;

/// <summary>
/// Serves the named pipe: one JSON request line and one JSON response line per connection.
/// </summary>
internal sealed class ServicePipeServer(VpnServiceController controller) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The next instance exists before the current one is connected, so the pipe name never goes unserved;
        // both waiting instances close when the service stops, so no client is left unanswered.
        var pipe = CreatePipe();
        var next = pipe;
        try
        {
            while (true)
            {
                next = CreatePipe();
                await pipe.WaitForConnectionAsync(stoppingToken);
                _ = ServeAsync(pipe, stoppingToken);
                pipe = next;
            }
        }
        finally
        {
            await pipe.DisposeAsync();
            await next.DisposeAsync();
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        await controller.HandleAsync(new ServiceRequest("stop"), cancellationToken);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe, leaveOpen: true);
                await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                ServiceResponse response;
                try
                {
                    var request = JsonSerializer.Deserialize<ServiceRequest>(
                            await reader.ReadLineAsync(cancellationToken) ?? "",
                            JsonOptions.Default)
                        ?? throw new InvalidDataException("Request is empty.");
                    response = await controller.HandleAsync(request, cancellationToken);
                }
                catch (Exception ex) when (ex is JsonException or InvalidDataException)
                {
                    response = new ServiceResponse(false, ex.Message);
                }
                await writer.WriteLineAsync(JsonSerializer.Serialize(response, JsonOptions.Default).AsMemory(), cancellationToken);
            }
            catch (IOException)
            {
            }
        }
    }

    private static NamedPipeServerStream CreatePipe()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new NamedPipeServerStream(ServicePipe.Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(ServicePipe.Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }
}
