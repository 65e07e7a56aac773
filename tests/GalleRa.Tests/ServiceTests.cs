/*
 * Runs the service host as Program.Build makes it and talks to it over the real named pipe, with a
 * stub amneziawg.exe put first on PATH so tunnel commands succeed without a driver. The tests
 * cover connect validation and the written conf, a disconnect from a second client, a missing
 * driver, an update install that ends failed, and how RelaunchIfPending treats a marker file. All
 * of them share UpdateManager.DataDir and the one pipe name.
 */
using System.IO.Pipes;
using GalleRa.Core;
using GalleRa.Core.Ipc;
using GalleRa.Core.Tunnel;
using GalleRa.Service;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalleRa.Tests;

/// <summary>The service as Program builds it, over the real pipe, with stubs/amneziawg.exe on PATH.</summary>
public sealed class ServiceTests
{
    /// <summary>
    /// Found once by walking up from the test output folder to the first folder holding stubs; with
    /// no such folder the walk reaches a null Parent and throws.
    /// </summary>
    private static readonly string Stubs = FindStubs();
    private static readonly string MarkerPath = Path.Combine(UpdateManager.DataDir, "relaunch.json");
    private static readonly string FailedPath = Path.Combine(UpdateManager.DataDir, "update-failed.json");

    private static string FindStubs()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs");
    }

    public ServiceTests()
    {
        // Each test's constructor runs this, so the StartsWith check keeps the stubs folder from
        // being prepended again and again.
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(Stubs)) Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + path);
    }

    /// <summary>
    /// One request and one response line on a pipe left open, so a test can send several requests
    /// in turn.
    /// </summary>
    private static async Task<IpcResponse> Ask(Stream pipe, IpcRequest request)
    {
        await IpcProtocol.WriteAsync(pipe, request, default);
        return (await IpcProtocol.ReadAsync<IpcResponse>(pipe, default))!;
    }

    private static async Task<NamedPipeClientStream> Open()
    {
        var pipe = new NamedPipeClientStream(".", IpcProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Ten seconds gives the accept loop time to create its first pipe instance after
        // StartAsync.
        await pipe.ConnectAsync(10_000);
        return pipe;
    }

    private static async Task<IHost> StartService()
    {
        var host = Program.Build([]);
        await host.StartAsync();
        return host;
    }

    [Fact]
    public async Task Tunnel_ConnectValidatesWritesConfAndDisconnects()
    {
        using var host = await StartService();
        // The spec is built the way the app builds it, with awg values so Validate checks them
        // too.
        var spec = WgConfBuilder.FromConnectResult(TunnelTests.Answer("""
            "awg":{"port":43210,"jc":4,"h1":1283847291},
            """));
        await using (var pipe = await Open())
        {
            var status = await Ask(pipe, new IpcRequest { Command = "status" });
            Assert.Equal((true, TunnelState.Disconnected, UpdatePhase.Idle), (status.Ok, status.State, status.Update!.Phase));

            var connected = await Ask(pipe, new IpcRequest { Command = "connect", Tunnel = spec });
            Assert.Equal((true, TunnelState.Connected), (connected.Ok, connected.State));
            Assert.Equal(WgConfBuilder.ToConf(spec), File.ReadAllText(TunnelManager.ConfPath));

            // The bad key is refused before any file is written or the tool run, so the state
            // stays Connected from the earlier connect.
            spec.PrivateKey = "bozuk";
            var refused = await Ask(pipe, new IpcRequest { Command = "connect", Tunnel = spec });
            Assert.Equal((false, TunnelState.Connected, "private_key geçersiz"), (refused.Ok, refused.State, refused.Error));
            Assert.Equal("no_tunnel", (await Ask(pipe, new IpcRequest { Command = "connect" })).Error);
        }
        // A fresh connection still sees the tunnel as connected: state lives in TunnelManager, not
        // in the pipe session.
        await using (var pipe = await Open())
        {
            var disconnected = await Ask(pipe, new IpcRequest { Command = "disconnect" });
            Assert.Equal((true, TunnelState.Disconnected), (disconnected.Ok, disconnected.State));
        }
        await host.StopAsync();
    }

    [Fact]
    public void Tunnel_DriverMissing_AnswersTunnelFailed()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // With PATH pointing nowhere, starting the tool throws, Run returns -1 and Connect answers
        // Error with tunnel_failed; TunnelManager is made directly, without the host.
        Environment.SetEnvironmentVariable("PATH", "/nonexistent");
        try
        {
            var tunnel = new TunnelManager(NullLogger<TunnelManager>.Instance);
            var answer = tunnel.Connect(WgConfBuilder.FromConnectResult(TunnelTests.Answer("")));
            Assert.Equal((false, TunnelState.Error, "tunnel_failed"), (answer.Ok, answer.State, answer.Error));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task UpdateInstall_EndsInDownloadFailed()
    {
        using var host = await StartService();
        await using var pipe = await Open();
        var started = await Ask(pipe, new IpcRequest { Command = "update.install", Version = "9.0.0" });
        Assert.Equal(UpdatePhase.Downloading, started.Update!.Phase);

        var status = started.Update;
        // Polls every 200 ms for at most 150 rounds, about 30 seconds, while the phase stays
        // Downloading, then expects Failed with download_failed.
        for (var i = 0; i < 150 && status.Phase == UpdatePhase.Downloading; i++)
        {
            await Task.Delay(200);
            status = (await Ask(pipe, new IpcRequest { Command = "status" })).Update!;
        }
        Assert.Equal((UpdatePhase.Failed, "download_failed"), (status.Phase, status.Error));
        await host.StopAsync();
    }

    [Fact]
    public void RelaunchIfPending_RecordsUnchangedVersion_DropsStaleMarker()
    {
        var updates = new UpdateManager(NullLogger<UpdateManager>.Instance);
        Directory.CreateDirectory(UpdateManager.DataDir);
        File.Delete(FailedPath);

        // A marker 31 minutes old is deleted with nothing recorded; a fresh marker with an
        // unchanged version is deleted and its version written to update-failed.json.
        WriteMarker("9.9.9", DateTimeOffset.UtcNow.AddMinutes(-31));
        updates.RelaunchIfPending();
        Assert.False(File.Exists(MarkerPath));
        Assert.False(File.Exists(FailedPath));

        WriteMarker("9.9.9", DateTimeOffset.UtcNow);
        updates.RelaunchIfPending();
        Assert.False(File.Exists(MarkerPath));
        Assert.Contains("\"9.9.9\"", File.ReadAllText(FailedPath));
        File.Delete(FailedPath);
    }

    /// <summary>
    /// The marker JSON is written by hand with SessionId, Version and CreatedAt in the round-trip
    /// "O" format.
    /// </summary>
    private static void WriteMarker(string version, DateTimeOffset createdAt) => File.WriteAllText(MarkerPath,
        $$"""{"SessionId":1,"Version":"{{version}}","CreatedAt":"{{createdAt:O}}"}""");
}
