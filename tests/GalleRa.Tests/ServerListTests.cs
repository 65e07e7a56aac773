/*
 * Checks the server list model: defaults a ServerLocation takes from sparse API JSON, localised
 * region labels and their fallbacks, region-to-country lookups, and which entry the automatic pick
 * chooses.
 */
using System.Globalization;
using System.Text.Json;
using GalleRa.Core.Models;

namespace GalleRa.Tests;

public sealed class ServerListTests
{
    [Fact]
    public void ServerLocation_FromApiJson_GetsDefaults()
    {
        var s = JsonSerializer.Deserialize<ServerLocation>("""{"server_name":"fra-1","region":"eu-central-1"}""")!;
        // Only name and region are given, so premium, provider and label index come from the
        // model's defaults and the country code comes from the region.
        Assert.Equal((true, "aws", 1), (s.IsPremium, s.Provider, s.LabelIndex));
        Assert.False(s.IsShared);
        Assert.Equal("de", s.CountryCode);
    }

    [Fact]
    public void RegionLabels_LocaliseIndexAndFallBack()
    {
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        // tr-TR gets Turkish names while fr-FR and the invariant culture get English; for tr-ist-1
        // the label is LocationLabel when set, otherwise ServerName.
        Assert.Equal("Almanya (Frankfurt 2)", RegionLabels.For(new() { Region = "eu-central-1", LabelIndex = 2 }, tr));
        Assert.Equal("Germany (Frankfurt)", RegionLabels.For(new() { Region = "eu-central-1" }, CultureInfo.GetCultureInfo("fr-FR")));
        Assert.Equal("İstanbul", RegionLabels.For(new() { Region = "tr-ist-1", LocationLabel = "İstanbul", ServerName = "ist-1" }, tr));
        Assert.Equal("ist-1", RegionLabels.For(new() { Region = "tr-ist-1", ServerName = "ist-1" }, tr));
        Assert.Equal("İtalya (Milano)", RegionLabels.For(new() { Region = "eu-south-1" }, tr));
        Assert.Equal("Switzerland (Zurich)", RegionLabels.For(new() { Region = "eu-central-2" }, CultureInfo.InvariantCulture));
        // The index goes inside the closing bracket, the full-width one included, or after the
        // name with a space when there is no bracket.
        Assert.Equal("日本（东京 3）", RegionLabels.WithIndex("日本（东京）", 3));
        Assert.Equal("Singapore 2", RegionLabels.WithIndex("Singapore", 2));
    }

    [Fact]
    public void RegionFlags_KnownRegionsOnly()
    {
        Assert.Equal("us", RegionFlags.CountryCode("us-west-2"));
        Assert.Equal(("it", "ch"), (RegionFlags.CountryCode("eu-south-1"), RegionFlags.CountryCode("eu-central-2")));
        // The lookup is case-sensitive, so an upper-case region gives null, as does the automatic
        // entry.
        Assert.Null(RegionFlags.CountryCode("US-EAST-1"));
        Assert.Null(ServerLocation.CreateAutomatic("Önerilen").CountryCode);
    }

    [Fact]
    public void PickAutomatic_PrefersSharedNeverAutomatic()
    {
        var auto = ServerLocation.CreateAutomatic("Önerilen");
        var shared = new ServerLocation { ServerName = "shared", IsPremium = false };
        var premium = new ServerLocation { ServerName = "premium" };
        // Twenty seeds show the shared server wins every time one is listed; with only premium
        // left premium is picked, and the automatic entry is never returned, giving null when it
        // stands alone.
        for (var seed = 0; seed < 20; seed++)
            Assert.Same(shared, ServerPicker.PickAutomatic([auto, premium, shared, premium], new Random(seed)));
        Assert.Same(premium, ServerPicker.PickAutomatic([auto, premium]));
        Assert.Null(ServerPicker.PickAutomatic([auto]));
    }
}
