/*
 * Reads a signed update envelope, verifies its ECDSA/SHA-256 signature against an embedded public
 * key, and only then deserializes and validates the inner manifest describing a Windows download.
 * Parse is how the shown code builds a checked manifest, and its rejections surface as
 * UpdateManifestException. The version helpers pad System.Version values so that comparisons with
 * the running version treat missing parts as zero. NotesFor picks localized release notes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalleRa.Core.Update;

public sealed class UpdateManifest
{
    public const string ManifestUrl = "https://updates.example/downloads/update-windows.json";
    public const string AllowedHost = "updates.example";
    /// <summary>
    /// Upper bound of 512 MiB for the declared download size.
    /// </summary>
    public const long MaxSize = 512L * 1024 * 1024;
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIsyVGUab3tST5l09ZqLkhvcQ0HG7\nstJ/jtV4PBo6ew9Mgr0JN9ruVRoVlt8KRSZCBGP5MDsY79Bu0BR983tVQw==\n-----END PUBLIC KEY-----";

    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("min_version")] public string? MinVersion { get; set; }
    [JsonPropertyName("notes")] public Dictionary<string, string>? Notes { get; set; }
    [JsonPropertyName("published_at")] public string? PublishedAt { get; set; }

    /// <summary>
    /// Both fields are base64 strings; the signature covers the decoded payload bytes.
    /// </summary>
    private sealed class Envelope
    {
        [JsonPropertyName("payload")] public string? Payload { get; set; }
        [JsonPropertyName("signature")] public string? Signature { get; set; }
    }

    /// <summary>Zarfı ayrıştırıp imzayı doğrular; imza başarısızsa Manifest üretilmez.</summary>
    public static UpdateManifest Parse(string envelopeJson, string publicKeyPem = PublicKeyPem)
    {
        byte[] payload, signature;
        try
        {
            // UpdateManifestException thrown here passes through unchanged, since the filter below
            // catches only JSON and base64 format errors.
            var env = JsonSerializer.Deserialize<Envelope>(envelopeJson)
                ?? throw new UpdateManifestException("empty");
            payload = Convert.FromBase64String(env.Payload ?? throw new UpdateManifestException("no payload"));
            signature = Convert.FromBase64String(env.Signature ?? throw new UpdateManifestException("no signature"));
        }
        catch (Exception e) when (e is JsonException or FormatException)
        {
            throw new UpdateManifestException("malformed envelope");
        }

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(publicKeyPem.AsSpan());
        // DER (RFC 3279) imza biçimi.
        bool ok;
        // Verification runs on the raw payload bytes before any manifest JSON is parsed, so
        // unverified content never reaches the deserializer. A malformed DER signature counts as a
        // mismatch.
        try { ok = ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence); }
        catch (CryptographicException) { ok = false; }
        if (!ok) throw new UpdateManifestException("bad signature");

        UpdateManifest m;
        try { m = JsonSerializer.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(payload)) ?? throw new UpdateManifestException("empty payload"); }
        catch (JsonException) { throw new UpdateManifestException("malformed payload"); }

        m.Validate();
        return m;
    }

    private void Validate()
    {
        // Checks run in order and stop at the first failure; the platform must be exactly
        // lowercase windows.
        if (Platform != "windows") throw new UpdateManifestException("wrong platform");
        ParseVersion(Version);
        if (MinVersion is not null) ParseVersion(MinVersion);
        // The download must be an absolute HTTPS URL whose host equals AllowedHost, compared
        // case-insensitively; http, relative URLs and other hosts are rejected.
        if (!Uri.TryCreate(Url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps
            || !string.Equals(u.Host, AllowedHost, StringComparison.OrdinalIgnoreCase))
            throw new UpdateManifestException("bad url");
        // Exactly 64 hex digits, in either case.
        if (Sha256.Length != 64 || !Sha256.All(Uri.IsHexDigit))
            throw new UpdateManifestException("bad sha256");
        // A size of zero or less, or one above MaxSize, is rejected.
        if (Size <= 0 || Size > MaxSize) throw new UpdateManifestException("bad size");
    }

    public static Version ParseVersion(string s)
    {
        var head = s.Trim().Split('-', '+')[0].Split('.');
        if (head.Length < 1 || head.Length > 4) throw new UpdateManifestException("bad version");
        var parts = new int[4]; // ilk 4 segment; eksik üstü 0, fazla varsa reddet
        for (int i = 0; i < head.Length; i++)
            if (!int.TryParse(head[i], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out parts[i]))
                throw new UpdateManifestException("bad version");
        return new Version(parts[0], parts[1], parts[2], parts[3]);
    }

    /// <summary>Karşılaştırma için eksik alanları 0 yaparak 4 alana doldur.</summary>
    public static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>
    /// Version stores unset Build and Revision as -1. Without Normalize, a current Version(1,2)
    /// would look older than a manifest 1.2.0.0. The manifest must be strictly newer.
    /// </summary>
    public bool IsNewerThan(Version current) => ParseVersion(Version) > Normalize(current);
    /// <summary>
    /// An update is mandatory only when a MinVersion exists and the current version is strictly
    /// below it.
    /// </summary>
    public bool IsMandatoryFor(Version current) => MinVersion is not null && Normalize(current) < ParseVersion(MinVersion);

    public string? NotesFor(string cultureName)
    {
        // Lookup order is the exact culture, then its language part, then en: tr-TR tries tr-TR,
        // tr, en. Null results when nothing matches or no notes exist.
        if (Notes is null || Notes.Count == 0) return null;
        if (Notes.TryGetValue(cultureName, out var n)) return n;
        var lang = cultureName.Split('-')[0];
        if (Notes.TryGetValue(lang, out n)) return n;
        return Notes.TryGetValue("en", out n) ? n : null;
    }
}
