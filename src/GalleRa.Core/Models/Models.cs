/*
 * Defines the JSON shapes for the account's device list and the API's connect response, mapping
 * snake_case JSON names onto properties through System.Text.Json attributes. ConnectResult keeps
 * the tunnel configuration and the AWG settings as raw JsonElement dictionaries, without
 * interpreting them. Its computed HasAwg flag looks at the AWG "port" entry only.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalleRa.Core.Models;

/// <summary>one device registered to the account</summary>
public sealed class AccountDevice
{
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = "";
    [JsonPropertyName("class")]
    public string Class { get; set; } = "";
    [JsonPropertyName("platform")]
    public string? Platform { get; set; }
    [JsonPropertyName("app_version")]
    public string? AppVersion { get; set; }
    [JsonPropertyName("linked_at")]
    public DateTimeOffset? LinkedAt { get; set; }
    [JsonPropertyName("last_seen_at")]
    public DateTimeOffset? LastSeenAt { get; set; }
    [JsonPropertyName("this_device")]
    public bool ThisDevice { get; set; }
}

/// <summary>the API's answer to a connect request</summary>
public sealed class ConnectResult
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }
    /// <summary>
    /// Nullable, so a response without a port deserializes to null rather than 0.
    /// </summary>
    [JsonPropertyName("port")]
    public int? Port { get; set; }
    [JsonPropertyName("public_ip")]
    public string PublicIp { get; set; } = "";
    /// <summary>opaque tunnel configuration, passed through as-is</summary>
    [JsonPropertyName("config")]
    public Dictionary<string, JsonElement>? Config { get; set; }

    /// <summary>which instance/region actually served this connect</summary>
    [JsonPropertyName("instance_id")]
    public string? InstanceId { get; set; }
    [JsonPropertyName("region")]
    public string? Region { get; set; }
    [JsonPropertyName("server_name")]
    public string? ServerName { get; set; }
    [JsonPropertyName("provider")]
    public string? Provider { get; set; }
    [JsonPropertyName("is_premium")]
    public bool IsPremium { get; set; }

    /// <summary>AmneziaWG tunnel settings, when the API sends them</summary>
    [JsonPropertyName("awg")]
    public Dictionary<string, JsonElement>? Awg { get; set; }

    /// <summary>
    /// JsonIgnore keeps this computed flag out of serialized output; it has no setter and reads Awg
    /// only.
    /// </summary>
    [JsonIgnore]
    public bool HasAwg
    {
        get
        {
            // A response without an awg object counts as having no AWG settings.
            if (Awg is null) return false;
            // The port entry must be a JSON number, so {"port": 1234} gives true, while {"port":
            // "1234"} or an awg object without a port gives false.
            return Awg.TryGetValue("port", out var p)
                && p.ValueKind == JsonValueKind.Number;
        }
    }
}
