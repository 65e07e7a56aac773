using System.IO.Pipes;
using System.Text.Json;
using GalleRa.Core.Ipc;
using GalleRa.Core.Models;
using GalleRa.Core.Tunnel;

// The app's side of the pipe: one request to the tunnel helper, its answer printed as JSON.
// Usage: status | connect FILE | disconnect | update.install
var request = new IpcRequest { Command = args.Length > 0 ? args[0] : "status" };
if (request.Command == "connect")
{
    // FILE holds the API's connect answer; the helper gets the spec built from it, as the app sends it.
    var answer = JsonSerializer.Deserialize<ConnectResult>(File.ReadAllText(args[1]))!;
    request.Tunnel = WgConfBuilder.FromConnectResult(answer);
}

await using var pipe = new NamedPipeClientStream(".", IpcProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
await pipe.ConnectAsync(5000);
await IpcProtocol.WriteAsync(pipe, request, CancellationToken.None);
var response = await IpcProtocol.ReadAsync<IpcResponse>(pipe, CancellationToken.None);
Console.WriteLine(JsonSerializer.Serialize(response, IpcProtocol.Json));
