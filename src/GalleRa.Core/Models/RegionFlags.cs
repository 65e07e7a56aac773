/*
 * Maps AWS region codes to lowercase two-letter country codes through a fixed dictionary lookup.
 * It returns null for a null region or for any region not listed.
 */
using System.Collections.Generic;

namespace GalleRa.Core.Models;

/// <summary>AWS region code → lowercase ISO 3166-1 alpha-2 country</summary>
public static class RegionFlags
{
    /// <summary>lowercase ISO code for a region ("us-east-1" → "us"), null when unknown</summary>
    public static string? CountryCode(string? region) =>
        region is not null && CountryByRegion.TryGetValue(region, out var code) ? code : null;

    /// <summary>
    /// The lookup is case-sensitive, so "US-EAST-1" yields null. Several regions share one country:
    /// all four us-* regions map to "us", and both ap-northeast-1 and ap-northeast-3 map to "jp".
    /// The mapping therefore cannot be reversed to recover a region.
    /// </summary>
    private static readonly Dictionary<string, string> CountryByRegion = new()
    {
        ["ap-east-1"] = "hk",
        ["ap-northeast-1"] = "jp",
        ["ap-northeast-2"] = "kr",
        ["ap-northeast-3"] = "jp",
        ["ap-south-1"] = "in",
        ["ap-south-2"] = "in",
        ["ap-southeast-1"] = "sg",
        ["ap-southeast-2"] = "au",
        ["ap-southeast-3"] = "id",
        ["ap-southeast-6"] = "nz",
        ["ca-central-1"] = "ca",
        ["ca-west-1"] = "ca",
        ["eu-central-1"] = "de",
        ["eu-central-2"] = "ch",
        ["eu-north-1"] = "se",
        ["eu-south-1"] = "it",
        ["eu-south-2"] = "es",
        ["eu-west-1"] = "ie",
        ["eu-west-2"] = "gb",
        ["eu-west-3"] = "fr",
        ["il-central-1"] = "il",
        ["me-central-1"] = "ae",
        ["me-south-1"] = "bh",
        ["sa-east-1"] = "br",
        ["us-east-1"] = "us",
        ["us-east-2"] = "us",
        ["us-west-1"] = "us",
        ["us-west-2"] = "us",
        ["af-south-1"] = "za",
    };
}
