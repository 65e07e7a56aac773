using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using GalleRa.Core.Ipc;

namespace GalleRa.Service;

/// <summary>
/// The tunnel helper's end of <see cref="IpcProtocol.PipeName"/>: clients are accepted one after
/// another and each is served on its own, so a slow client never holds up the next.
/// </summary>
public sealed class PipeServer : BackgroundService
{
    private readonly UpdateManager _updates;
    private readonly TunnelManager _tunnel;
    private readonly ILogger<PipeServer> _log;

    public PipeServer(UpdateManager updates, TunnelManager tunnel, ILogger<PipeServer> log)
    {
        _updates = updates;
        _tunnel = tunnel;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation("Boru dinleniyor: {Pipe}", IpcProtocol.PipeName);
        while (!stoppingToken.IsCancellationRequested)
        {
            var pipe = CreatePipe();
            try { await pipe.WaitForConnectionAsync(stoppingToken); }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                break;
            }
            _ = ServeAsync(pipe, stoppingToken);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using var _ = pipe;
        try
        {
            // The session tells UpdateManager whose desktop the app is reopened on.
            uint session = 0;
            if (OperatingSystem.IsWindows() && !GetNamedPipeClientSessionId(pipe.SafePipeHandle, out session))
                throw new Win32Exception();
            while (await IpcProtocol.ReadAsync<IpcRequest>(pipe, ct) is { } req)
                await IpcProtocol.WriteAsync(pipe, Dispatch(req, session), ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Only this client is dropped; the accept loop goes on.
            _log.LogWarning(ex, "İstemci hatası; bağlantı kapatıldı");
        }
    }

    private IpcResponse Dispatch(IpcRequest req, uint session) => req.Command switch
    {
        "connect" => _tunnel.Connect(req.Tunnel),
        "disconnect" => _tunnel.Disconnect(),
        // UpdateManager answers the status for every command it does not start itself.
        _ => _updates.Handle(req, session, _tunnel.State),
    };

    private static NamedPipeServerStream CreatePipe()
    {
        const PipeOptions options = PipeOptions.Asynchronous;
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(IpcProtocol.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, options);

        // The service runs as SYSTEM and the app as the user: users may read and write, and only
        // SYSTEM may create instances, so no user process can add a server instance of its own.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(IpcProtocol.PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, options, 0, 0, security);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientSessionId(SafePipeHandle pipe, out uint clientSessionId);
}
