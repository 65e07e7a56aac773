using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace GalleRa.Core.Models;

/// <summary>one server row from the API</summary>
public sealed class ServerLocation
{
    [JsonPropertyName("instance_id")]
    public string? InstanceId { get; set; }
    [JsonPropertyName("server_name")]
    public string ServerName { get; set; } = "";
    [JsonPropertyName("region")]
    public string Region { get; set; } = "";
    [JsonPropertyName("public_ip")]
    public string? PublicIp { get; set; }
    /// <summary>
    /// Rows that omit is_premium count as premium, so the picker treats them as not shared.
    /// </summary>
    [JsonPropertyName("is_premium")]
    public bool IsPremium { get; set; } = true;
    /// <summary>
    /// Defaults to "aws" when the API omits provider.
    /// </summary>
    [JsonPropertyName("provider")]
    public string Provider { get; set; } = "aws";
    [JsonPropertyName("state")]
    public string? State { get; set; }

    /// <summary>
    /// Defaults to 1 when the API omits label_index.
    /// </summary>
    [JsonPropertyName("label_index")]
    public int LabelIndex { get; set; } = 1;
    /// <summary>the API's human label for this server</summary>
    [JsonPropertyName("location_label")]
    public string LocationLabel { get; set; } = "";

    /// <summary>set on the synthetic "recommended" row — never sent to or from the API</summary>
    [JsonIgnore]
    public bool IsAutomatic { get; init; }
    [JsonIgnore]
    public string? DisplayName { get; set; }
    [JsonIgnore]
    public string? Hint { get; init; }
    /// <summary>
    /// Only a real non-premium row is shared; the automatic row is also non-premium but excluded
    /// here.
    /// </summary>
    [JsonIgnore]
    public bool IsShared => !IsPremium && !IsAutomatic;
    /// <summary>two-letter ISO code of the server's region, null for the automatic row
    /// or an unknown region</summary>
    [JsonIgnore]
    public string? CountryCode => IsAutomatic ? null : RegionFlags.CountryCode(Region);

    /// <summary>the synthetic "recommended" row with a label supplied by the caller</summary>
    public static ServerLocation CreateAutomatic(string label, string? hint = null) => new()
    {
        IsAutomatic = true,
        IsPremium = false,
        DisplayName = label,
        Hint = hint,
    };

    /// <summary>
    /// The automatic row always shows its caller-supplied label; API rows fall back to a label
    /// built from the row itself.
    /// </summary>
    public override string ToString() => DisplayName ?? RegionLabels.For(this, null);
}

/// <summary>random pick from the non-premium (shared) servers when there are any,
/// else from all servers</summary>
public static class ServerPicker
{
    /// <summary>random pick from a server list, never the recommended row — null when the
    /// list has none to choose</summary>
    public static ServerLocation? PickAutomatic(IEnumerable<ServerLocation> servers, Random? rng = null)
    {
        // The synthetic row is dropped first so a pick always names a real server.
        var candidates = servers.Where(s => !s.IsAutomatic).ToList();
        var shared = candidates.Where(s => !s.IsPremium).ToList();
        // Example: three premium and one shared server yield the shared one every time; with no
        // shared servers any real server can be chosen.
        var pool = shared.Count > 0 ? shared : candidates;
        // Random.Shared is used when no generator is passed; a seeded Random makes picks
        // repeatable in tests.
        return pool.Count == 0 ? null : pool[(rng ?? Random.Shared).Next(pool.Count)];
    }
}
