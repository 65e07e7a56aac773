using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using GalleRa.Core;
using GalleRa.Core.Ipc;
using GalleRa.Core.Tunnel;

namespace GalleRa.Service;

/// <summary>
/// Brings the tunnel up and down through AmneziaWG's tunnel service and holds its state. One change
/// at a time, since two clients may ask at once.
/// </summary>
public sealed class TunnelManager
{
    private const string Name = "GalleRa";
    private readonly ILogger<TunnelManager> _log;
    private readonly object _lock = new();

    public TunnelManager(ILogger<TunnelManager> log) => _log = log;

    public TunnelState State { get; private set; } = TunnelState.Disconnected;

    // AmneziaWG names the tunnel service after the conf file, so the file carries the tunnel's name.
    internal static string ConfPath => Path.Combine(UpdateManager.DataDir, Name + ".conf");

    public IpcResponse Connect(TunnelSpec? spec)
    {
        lock (_lock)
        {
            if (spec is null) return IpcResponse.Fail("no_tunnel", State);
            try { spec.Validate(); }
            catch (ArgumentException ex) { return IpcResponse.Fail(ex.Message, State); }

            Directory.CreateDirectory(UpdateManager.DataDir);
            File.WriteAllText(ConfPath, WgConfBuilder.ToConf(spec));
            // A tunnel already up is taken down first, so the new conf is installed afresh.
            if (State == TunnelState.Connected) Run("/uninstalltunnelservice", Name);
            if (Run("/installtunnelservice", ConfPath) == 0)
            {
                State = TunnelState.Connected;
                _log.LogInformation("Tünel açıldı: {Endpoint}", spec.Endpoint);
                return IpcResponse.Success(State);
            }
            State = TunnelState.Error;
            return IpcResponse.Fail("tunnel_failed", State);
        }
    }

    public IpcResponse Disconnect()
    {
        lock (_lock)
        {
            Run("/uninstalltunnelservice", Name);
            State = TunnelState.Disconnected;
            _log.LogInformation("Tünel kapatıldı");
            return IpcResponse.Success(State);
        }
    }

    /// <summary>Runs AmneziaWG by its file name (beside the service on Windows, on PATH elsewhere); -1 when it cannot start.</summary>
    private int Run(string verb, string arg)
    {
        var psi = new ProcessStartInfo("amneziawg.exe") { UseShellExecute = false, CreateNoWindow = true };
        psi.ArgumentList.Add(verb);
        psi.ArgumentList.Add(arg);
        try
        {
            using var p = Process.Start(psi)!;
            p.WaitForExit();
            if (p.ExitCode != 0) _log.LogWarning("amneziawg {Verb} başarısız (çıkış kodu {Code})", verb, p.ExitCode);
            return p.ExitCode;
        }
        catch (Win32Exception ex)
        {
            _log.LogWarning(ex, "amneziawg başlatılamadı");
            return -1;
        }
    }
}
