/*
 * Checks WgConfBuilder and TunnelSpec on connect answers made from one JSON template, where Answer
 * splices extra top-level fields between public_ip and config. The tests cover which port the
 * endpoint takes, how awg values are written into the conf, and the exact message Validate gives
 * for each bad field.
 */
using System.Text.Json;
using GalleRa.Core.Models;
using GalleRa.Core.Tunnel;

namespace GalleRa.Tests;

public sealed class TunnelTests
{
    internal const string PrivateKey = "hV9zVfe8RAu66prrbzmxBODMkvOacvdSefllEsmbzCv=";
    internal const string PeerKey = "u4tx4EW88LRNJ8ksiexWL6Yw+glOhrDJwnG3sn26Vw4=";

    /// <summary>
    /// Triple dollar signs make {{{...}}} the holes, so the JSON's own braces stay literal; extra
    /// must be empty or end with a comma.
    /// </summary>
    internal static ConnectResult Answer(string extra) => JsonSerializer.Deserialize<ConnectResult>($$$"""
        {"ok":true,"public_ip":"198.51.100.7",{{{extra}}}
         "config":{"private_key":"{{{PrivateKey}}}","peer_public_key":"{{{PeerKey}}}","address":"10.8.0.2/32"}}
        """)!;

    [Fact]
    public void BuildConf_AwgPortAndKeys()
    {
        var conf = WgConfBuilder.BuildConf(Answer("""
            "port":51000,"awg":{"port":43210,"address":"10.9.0.2/32","jc":4,"jmin":40,"h4":4294967295},
            """));
        // The awg port wins over the top-level port, and the awg address replaces the one in
        // config.
        Assert.Contains("Endpoint = 198.51.100.7:43210\n", conf);
        Assert.Contains("Address = 10.9.0.2/32\n", conf);
        // Awg values follow MTU in the order given, up to an H4 at the top of the unsigned 32-bit
        // range, and end before the peer section.
        Assert.Contains("MTU = 1280\nJc = 4\nJmin = 40\nH4 = 4294967295\n\n[Peer]", conf);
        Assert.Contains($"PrivateKey = {PrivateKey}\n", conf);
    }

    [Fact]
    public void Endpoint_WithoutAwgPort_UsesPortThen51820()
    {
        // A port given as a string is not taken, so the top-level 51000 is used; a null awg port
        // drops every awg value from the conf; with no port at all the endpoint uses 51820.
        Assert.Equal("198.51.100.7:51000", WgConfBuilder.Endpoint(Answer("""
            "port":51000,"awg":{"port":"43210","jc":4},
            """)));
        Assert.DoesNotContain("Jc", WgConfBuilder.BuildConf(Answer("""
            "awg":{"port":null,"jc":4},
            """)));
        Assert.Equal("198.51.100.7:51820", WgConfBuilder.Endpoint(Answer("")));
    }

    [Fact]
    public void Validate_AcceptsBuiltSpecAndRefusesBadFields()
    {
        WgConfBuilder.FromConnectResult(Answer("""
            "awg":{"port":43210,"jc":4,"h1":1283847291},
            """)).Validate();

        TunnelSpec Spec() => WgConfBuilder.FromConnectResult(Answer(""));
        // Each case changes one field of a valid spec and expects that exact ArgumentException
        // message.
        void Refused(string message, Action<TunnelSpec> change)
        {
            var spec = Spec();
            change(spec);
            Assert.Equal(message, Assert.Throws<ArgumentException>(spec.Validate).Message);
        }
        Refused("private_key geçersiz", s => s.PrivateKey = "kısa");
        Refused("endpoint geçersiz", s => s.Endpoint = "198.51.100.7");
        Refused("endpoint portu geçersiz", s => s.Endpoint = "198.51.100.7:70000");
        Refused("bilinmeyen awg anahtarı: X1", s => s.Awg.Add(new("X1", 1)));
        Refused("awg Jc aralık dışı", s => s.Awg.Add(new("Jc", -1)));
        Refused("address boş", s => s.Address = " , ");
        Refused("address geçersiz: 10.8.0.2/33", s => s.Address = "10.8.0.2/33");
        Refused("dns geçersiz: dns.example", s => s.Dns = "dns.example");
        // SplitList trims items and drops empty ones.
        Assert.Equal(["a", "b"], TunnelSpec.SplitList(" a, ,b "));
    }
}
