/*
 * Checks signed update manifests and the start-up decision. Envelope serialises a manifest, signs
 * those bytes with a P-256 key made per test instance, and base64-encodes payload and signature,
 * with tamper altering the payload after signing. Parse is handed the test's public key, so
 * manifests verify without the shipped key, and each refusal is identified by its exception
 * message.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalleRa.Core.Update;

namespace GalleRa.Tests;

public sealed class UpdateTests : IDisposable
{
    // A key pair of the test's own; the shipped public key is left as it is.
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// The PEM SubjectPublicKeyInfo form, which is how Parse receives its key.
    /// </summary>
    private string PublicKey => _key.ExportSubjectPublicKeyInfoPem();

    public void Dispose() => _key.Dispose();

    private string Envelope(object payload, Func<byte[], byte[]>? tamper = null)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        // DER-encoded signature, the format Parse must accept for these tests to pass.
        var signature = _key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return JsonSerializer.Serialize(new
        {
            payload = Convert.ToBase64String(tamper?.Invoke(bytes) ?? bytes),
            signature = Convert.ToBase64String(signature),
        });
    }

    /// <summary>
    /// A valid manifest by default; min_version may be null, which the null-forgiving operator lets
    /// into the dictionary.
    /// </summary>
    private static Dictionary<string, object> Manifest(string version = "1.4.0", string? min = null) => new()
    {
        ["platform"] = "windows", ["version"] = version, ["min_version"] = min!,
        ["url"] = "https://updates.example/downloads/GalleRa-Setup.exe",
        ["sha256"] = new string('a', 64), ["size"] = 1024,
        ["notes"] = new Dictionary<string, string> { ["en"] = "Fixes", ["tr"] = "Düzeltmeler" },
    };

    /// <summary>
    /// Changes one field and signs the result properly, so only the content checks can refuse it.
    /// </summary>
    private string Refusal(Action<Dictionary<string, object>> change)
    {
        var m = Manifest();
        change(m);
        return Assert.Throws<UpdateManifestException>(() => UpdateManifest.Parse(Envelope(m), PublicKey)).Message;
    }

    [Fact]
    public void Parse_GoodEnvelope()
    {
        var m = UpdateManifest.Parse(Envelope(Manifest("1.4.0-beta", "1.2")), PublicKey);
        Assert.Equal(new Version(1, 4, 0, 0), UpdateManifest.ParseVersion(m.Version));
        Assert.True(m.IsNewerThan(new Version(1, 3, 9)));
        Assert.False(m.IsNewerThan(new Version(1, 4)));
        Assert.True(m.IsMandatoryFor(new Version(1, 1, 9, 9)));
        Assert.False(m.IsMandatoryFor(new Version(1, 2)));
        Assert.Equal("Düzeltmeler", m.NotesFor("tr-TR"));
        Assert.Equal("Fixes", m.NotesFor("de-DE"));
    }

    [Fact]
    public void Parse_RefusesTamperedOrInvalid()
    {
        // Changing the version after signing fails the signature; Parse without the test key
        // checks against the shipped key and fails as well.
        Assert.Equal("bad signature", Assert.Throws<UpdateManifestException>(() =>
            UpdateManifest.Parse(Envelope(Manifest(), b => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(b).Replace("1.4.0", "9.4.0"))), PublicKey)).Message);
        Assert.Equal("bad signature", Assert.Throws<UpdateManifestException>(() => UpdateManifest.Parse(Envelope(Manifest()))).Message);
        Assert.Equal("malformed envelope", Assert.Throws<UpdateManifestException>(() => UpdateManifest.Parse("{\"payload\":\"%%\"}", PublicKey)).Message);
        Assert.Equal("wrong platform", Refusal(m => m["platform"] = "macos"));
        Assert.Equal("bad url", Refusal(m => m["url"] = "http://updates.example/x.exe"));
        // Plain http is refused, and so is a host that only begins with the allowed host.
        Assert.Equal("bad url", Refusal(m => m["url"] = "https://updates.example.evil/x.exe"));
        Assert.Equal("bad sha256", Refusal(m => m["sha256"] = new string('g', 64)));
        Assert.Equal("bad size", Refusal(m => m["size"] = UpdateManifest.MaxSize + 1));
        Assert.Equal("bad version", Refusal(m => m["version"] = "1.2.3.4.5"));
    }

    [Fact]
    public async Task Startup_DecidesAndFetchFailsToNull()
    {
        var m = UpdateManifest.Parse(Envelope(Manifest("1.4.0", "1.3")), PublicKey);
        // No manifest or the same version opens the app; with the third argument true, 1.3 (at
        // min_version) defers and 1.2 (below it) installs now, while with it false 1.3 installs
        // now too.
        Assert.Equal(StartupUpdateAction.OpenApp, UpdateStartup.Decide(null, new Version(1, 0), false));
        Assert.Equal(StartupUpdateAction.OpenApp, UpdateStartup.Decide(m, new Version(1, 4), true));
        Assert.Equal(StartupUpdateAction.OpenAppInstallLater, UpdateStartup.Decide(m, new Version(1, 3), true));
        Assert.Equal(StartupUpdateAction.InstallNow, UpdateStartup.Decide(m, new Version(1, 2), true));
        Assert.Equal(StartupUpdateAction.InstallNow, UpdateStartup.Decide(m, new Version(1, 3), false));

        var good = Envelope(Manifest());
        // A fetch that hangs past the 50 ms timeout and a body that does not parse both give null
        // rather than throwing.
        Assert.NotNull(await UpdateStartup.FetchWithTimeoutAsync(_ => Task.FromResult<string?>(good), TimeSpan.FromSeconds(5), PublicKey));
        Assert.Null(await UpdateStartup.FetchWithTimeoutAsync(async ct => { await Task.Delay(Timeout.Infinite, ct); return good; },
            TimeSpan.FromMilliseconds(50), PublicKey));
        Assert.Null(await UpdateStartup.FetchWithTimeoutAsync(_ => Task.FromResult<string?>("bozuk"), TimeSpan.FromSeconds(5), PublicKey));
    }
}
