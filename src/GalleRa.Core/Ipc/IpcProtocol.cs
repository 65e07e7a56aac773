/*
 * Frames typed messages between the app and the tunnel helper. WriteAsync serializes one object as
 * a single LF-terminated line, and ReadAsync collects bytes up to the LF and deserializes them
 * with the same options. The request, update and response classes below are the message shapes,
 * with enums written by name and null properties left out when writing.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalleRa.Core.Ipc;

/// <summary>
/// App ↔ tunnel helper IPC protocol over a named pipe.
/// Wire format: one UTF-8 JSON object per LF-terminated line, up to <see cref="MaxMessageBytes"/>.
/// </summary>
public static class IpcProtocol
{
    public const string PipeName = "GalleRa.Tunnel";
    public const int MaxMessageBytes = 16 * 1024;

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static async Task WriteAsync<T>(Stream s, T msg, CancellationToken ct)
    {
        // Compact JSON escapes control characters inside strings, so the only LF on the wire is
        // the terminator written next.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(msg, Json);
        await s.WriteAsync(bytes, ct);
        await s.WriteAsync("\n"u8.ToArray(), ct);
        await s.FlushAsync(ct);
    }

    /// <summary>Default when the stream ended or an empty line arrived before any data.</summary>
    public static async Task<T?> ReadAsync<T>(Stream s, CancellationToken ct)
    {
        var buf = new MemoryStream();
        // Reading one byte at a time stops exactly at the LF, so the bytes of a following message
        // stay unread in the stream.
        var one = new byte[1];
        while (true)
        {
            if (await s.ReadAsync(one, ct) == 0) break;
            if (one[0] == '\n') break;
            buf.WriteByte(one[0]);
            // A line may hold up to MaxMessageBytes bytes; the throw comes on byte 16,385 without
            // an LF.
            if (buf.Length > MaxMessageBytes) throw new InvalidDataException("IPC mesajı çok büyük");
        }
        if (buf.Length == 0) return default;
        // Data cut off by the end of the stream without an LF is still parsed, so a truncated line
        // fails inside JSON parsing rather than here.
        return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(buf.ToArray()), Json);
    }
}

public sealed class IpcRequest
{
    [JsonPropertyName("command")]
    public string Command { get; set; } = "status";

    [JsonPropertyName("tunnel")]
    public Tunnel.TunnelSpec? Tunnel { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }
}

public sealed class UpdateStatus
{
    [JsonPropertyName("phase")]
    [JsonConverter(typeof(JsonStringEnumConverter<UpdatePhase>))]
    public UpdatePhase Phase { get; set; }

    [JsonPropertyName("percent")]
    public int Percent { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

public sealed class IpcResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("state")]
    [JsonConverter(typeof(JsonStringEnumConverter<TunnelState>))]
    public TunnelState State { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("update")]
    public UpdateStatus? Update { get; set; }

    public static IpcResponse Success(TunnelState s) => new() { Ok = true, State = s };
    public static IpcResponse Fail(string error, TunnelState s = TunnelState.Error) =>
        new() { Ok = false, State = s, Error = error };
}
