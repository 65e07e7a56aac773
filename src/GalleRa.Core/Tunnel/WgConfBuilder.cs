/*
 * Turns a server connect result into a TunnelSpec and renders it as INI-style config text with
 * [Interface] and [Peer] sections. FromConnectResult fills each field from the result's config
 * dictionary, or from the AWG block for the address and AWG values, and uses fixed defaults for
 * missing entries. ToConf then writes the spec line by line. BuildConf chains the two without
 * calling Validate.
 */
using System.Text;
using System.Text.Json;
using GalleRa.Core.Models;

namespace GalleRa.Core.Tunnel;

public static class WgConfBuilder
{
    public const int Mtu = 1280;

    // awg varsa awg.port, yoksa conn.port, o da yoksa 51820.
    public static string Endpoint(ConnectResult r)
    {
        // When AWG is present, the port is read from its "port" entry as a JSON number; fractional
        // values are truncated.
        int port = r.HasAwg ? (int)NumberOrNull(r.Awg!["port"])!.Value : r.Port ?? 51820;
        return $"{r.PublicIp}:{port}";
    }

    public static TunnelSpec FromConnectResult(ConnectResult r)
    {
        var cfg = r.Config ?? [];
        var awg = r.HasAwg ? r.Awg : null;
        var s = new TunnelSpec
        {
            PrivateKey = StringOrNull(cfg, "private_key") ?? "",
            Address = string.IsNullOrEmpty(awg is null ? null : StringOrNull(awg, "address"))
                ? StringOrNull(cfg, "address") ?? "10.0.0.2/32"
                : StringOrNull(awg!, "address")!,
            Dns = StringOrNull(cfg, "dns") ?? "1.1.1.1",
            PeerPublicKey = StringOrNull(cfg, "peer_public_key") ?? "",
            AllowedIps = StringOrNull(cfg, "allowed_ips") ?? "0.0.0.0/0, ::/0",
            PersistentKeepalive = cfg.TryGetValue("persistent_keepalive", out var pk)
                && pk.ValueKind == JsonValueKind.Number && pk.TryGetInt32(out var i) ? i : 25,
            Endpoint = Endpoint(r),
        };
        if (awg is not null)
        {
            foreach (var k in AwgJsonKeys)
            {
                if (!awg.TryGetValue(k, out var v)) continue;
                if (NumberOrNull(v) is not { } n) continue;
                // Lowercase JSON keys are capitalized to match TunnelSpec.AwgKeys, so jmin becomes
                // Jmin. Absent or non-numeric values are skipped, and the order follows
                // AwgJsonKeys.
                s.Awg.Add(new KeyValuePair<string, long>(char.ToUpperInvariant(k[0]) + k[1..], n));
            }
        }
        return s;
    }

    public static string ToConf(TunnelSpec s)
    {
        var sb = new StringBuilder();
        // Every line ends with a bare \n, whatever the platform.
        sb.Append("[Interface]\n");
        sb.Append($"PrivateKey = {s.PrivateKey}\n");
        sb.Append($"Address = {s.Address}\n");
        sb.Append($"DNS = {s.Dns}\n");
        // MTU is the same 1280 for every spec; AWG lines follow it inside [Interface] in list
        // order.
        sb.Append($"MTU = {Mtu}\n");
        foreach (var (k, v) in s.Awg) sb.Append($"{k} = {v}\n");
        sb.Append('\n');
        sb.Append("[Peer]\n");
        sb.Append($"PublicKey = {s.PeerPublicKey}\n");
        sb.Append($"AllowedIPs = {s.AllowedIps}\n");
        sb.Append($"PersistentKeepalive = {s.PersistentKeepalive}\n");
        sb.Append($"Endpoint = {s.Endpoint}\n");
        return sb.ToString();
    }

    public static string BuildConf(ConnectResult r) => ToConf(FromConnectResult(r));

    private static string? StringOrNull(Dictionary<string, JsonElement> d, string key)
        => d.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static long? NumberOrNull(JsonElement v)
        => v.ValueKind == JsonValueKind.Number ? v.TryGetInt64(out var i) ? i : (long)Math.Truncate(v.GetDouble()) : null;

    private static readonly string[] AwgJsonKeys = ["jc", "jmin", "jmax", "s1", "s2", "h1", "h2", "h3", "h4"];
}
