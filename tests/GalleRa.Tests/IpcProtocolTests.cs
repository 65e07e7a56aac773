/*
 * Checks IpcProtocol's framing over a MemoryStream: a message is one JSON line ended by a newline,
 * a read at the end of the stream gives null, and a line longer than MaxMessageBytes is refused.
 */
using GalleRa.Core.Ipc;

namespace GalleRa.Tests;

public sealed class IpcProtocolTests
{
    [Fact]
    public async Task Request_RoundTripsAsOneLine()
    {
        var stream = new MemoryStream();
        await IpcProtocol.WriteAsync(stream, new IpcRequest { Command = "update.install", Version = "1.2.3" }, default);
        Assert.Equal((byte)'\n', stream.ToArray()[^1]);
        stream.Position = 0;
        var read = await IpcProtocol.ReadAsync<IpcRequest>(stream, default);
        Assert.Equal(("update.install", "1.2.3"), (read!.Command, read.Version));
        Assert.Null(await IpcProtocol.ReadAsync<IpcRequest>(stream, default));
    }

    [Fact]
    public async Task OversizedLine_Throws()
    {
        // MaxMessageBytes + 2 bytes with no newline, so the reader must throw rather than keep
        // buffering.
        var stream = new MemoryStream(new byte[IpcProtocol.MaxMessageBytes + 2].Select(_ => (byte)'a').ToArray());
        await Assert.ThrowsAsync<InvalidDataException>(() => IpcProtocol.ReadAsync<IpcRequest>(stream, default));
    }
}
