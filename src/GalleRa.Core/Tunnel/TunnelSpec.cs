/*
 * Holds the settings of one tunnel, including optional AWG tuning values, in a JSON-serializable
 * shape, and checks them before use. Validate runs each field through fixed format rules and
 * throws ArgumentException at the first failure. A spec that returns from Validate therefore has
 * well-formed keys, addresses, DNS servers, endpoint, keepalive and AWG entries. SplitList and
 * RequireCidr handle the comma-separated address fields.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace GalleRa.Core.Tunnel;

public sealed partial class TunnelSpec
{
    /// <summary>
    /// Only these exact, case-sensitive names may appear in Awg; WgConfBuilder produces them by
    /// capitalizing its lowercase JSON keys.
    /// </summary>
    public static readonly string[] AwgKeys = ["Jc", "Jmin", "Jmax", "S1", "S2", "H1", "H2", "H3", "H4"];

    [JsonPropertyName("private_key")] public string PrivateKey { get; set; } = "";
    [JsonPropertyName("address")] public string Address { get; set; } = "";
    [JsonPropertyName("dns")] public string Dns { get; set; } = "";
    [JsonPropertyName("peer_public_key")] public string PeerPublicKey { get; set; } = "";
    [JsonPropertyName("allowed_ips")] public string AllowedIps { get; set; } = "";
    [JsonPropertyName("persistent_keepalive")] public int PersistentKeepalive { get; set; } = 25;
    [JsonPropertyName("endpoint")] public string Endpoint { get; set; } = "";
    /// <summary>(anahtar, değer) sırası konfigürasyondaki gibi korunur.</summary>
    [JsonPropertyName("awg")] public List<KeyValuePair<string, long>> Awg { get; set; } = [];

    /// <summary>
    /// Matches base64 of exactly 32 bytes: 42 free characters, a 43rd character whose low two bits
    /// are zero, and one '=' pad, 44 characters in all.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9+/]{42}[AEIMQUYcgkosw048]=$")]
    private static partial Regex KeyRegex();

    /// <summary>
    /// Accepts name-or-IPv4:port with up to 253 host characters, or [IPv6]:port; up to five port
    /// digits are allowed, so the port range is checked separately.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9.\-]{1,253}:\d{1,5}$|^\[[0-9A-Fa-f:.]+\]:\d{1,5}$")]
    private static partial Regex EndpointRegex();

    public void Validate()
    {
        if (!KeyRegex().IsMatch(PrivateKey)) throw new ArgumentException("private_key geçersiz");
        if (!KeyRegex().IsMatch(PeerPublicKey)) throw new ArgumentException("peer_public_key geçersiz");

        foreach (var c in SplitList(Address)) RequireCidr(c, "address");
        foreach (var c in SplitList(AllowedIps)) RequireCidr(c, "allowed_ips");
        foreach (var d in SplitList(Dns))
            if (!IPAddress.TryParse(d, out _)) throw new ArgumentException("dns geçersiz: " + d);

        if (!EndpointRegex().IsMatch(Endpoint)) throw new ArgumentException("endpoint geçersiz");
        // Neither endpoint form has a colon after the port separator, so the last colon marks it:
        // "[::1]:51820" yields 51820.
        var port = int.Parse(Endpoint[(Endpoint.LastIndexOf(':') + 1)..]);
        if (port is < 1 or > IPEndPoint.MaxPort) throw new ArgumentException("endpoint portu geçersiz");

        if (PersistentKeepalive is < 0 or > ushort.MaxValue) throw new ArgumentException("persistent_keepalive geçersiz");

        foreach (var (k, v) in Awg)
        {
            if (Array.IndexOf(AwgKeys, k) < 0) throw new ArgumentException("bilinmeyen awg anahtarı: " + k);
            // AWG values must fit an unsigned 32-bit number, 0 to 4294967295.
            if (v is < 0 or > uint.MaxValue) throw new ArgumentException("awg " + k + " aralık dışı");
        }

        // The per-item loops pass silently on blank lists, so emptiness is rejected here; " , "
        // splits to zero entries.
        if (SplitList(Address).Count == 0) throw new ArgumentException("address boş");
        if (SplitList(AllowedIps).Count == 0) throw new ArgumentException("allowed_ips boş");
    }

    /// <summary>
    /// Trims entries and drops empty ones, so "a, ,b" gives [a, b].
    /// </summary>
    internal static List<string> SplitList(string s)
        => s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    private static void RequireCidr(string cidr, string field)
    {
        var slash = cidr.IndexOf('/');
        var hostPart = slash < 0 ? cidr : cidr[..slash];
        if (!IPAddress.TryParse(hostPart, out var ip)) throw new ArgumentException(field + " geçersiz: " + cidr);
        if (slash >= 0)
        {
            var max = ip.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;
            if (!int.TryParse(cidr[(slash + 1)..], out var pre) || pre < 0 || pre > max)
                throw new ArgumentException(field + " geçersiz: " + cidr);
        }
    }
}
