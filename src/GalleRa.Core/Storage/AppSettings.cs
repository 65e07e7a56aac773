/*
 * Stores user settings and the details of the last successful connection in an indented JSON file.
 * Load falls back to default settings when the file is missing, unreadable or malformed. Save
 * writes the JSON to a temporary file next to the target, then renames it over the target.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalleRa.Core.Storage;

/// <summary>small JSON settings file</summary>
public sealed class AppSettings
{
    [JsonPropertyName("selected_server")]
    public string? SelectedServer { get; set; }
    [JsonPropertyName("api_base_active")]
    public string? ApiBaseActive { get; set; }
    [JsonPropertyName("account_email")]
    public string? AccountEmail { get; set; }
    [JsonPropertyName("language")]
    public string? Language { get; set; }
    [JsonPropertyName("last_connection")]
    public LastConnection? LastConnection { get; set; }

    /// <summary>
    /// These options are shared by Load and Save. WriteIndented only affects output, and property
    /// names come from the JsonPropertyName attributes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Defaults are returned when the file is absent, when the JSON is the literal null, or on an
    /// I/O, access or JSON error. Any other exception propagates.
    /// </summary>
    public static AppSettings Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json) ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return new();
    }

    public void Save(string path)
    {
        // Creates any missing parent folders; folders that already exist are left unchanged.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // write-then-rename so a crash mid-write never leaves a truncated file behind
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        // The target keeps its old content until this rename, and overwrite: true lets the rename
        // replace an existing file.
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>the server of the last successful connection</summary>
public sealed class LastConnection
{
    [JsonPropertyName("server_name")]
    public string ServerName { get; set; } = "";
    [JsonPropertyName("instance_id")]
    public string InstanceId { get; set; } = "";
    [JsonPropertyName("region")]
    public string Region { get; set; } = "";
    [JsonPropertyName("public_ip")]
    public string PublicIp { get; set; } = "";
    /// <summary>
    /// A file without this field deserializes to DateTimeOffset.MinValue.
    /// </summary>
    [JsonPropertyName("connected_at")]
    public DateTimeOffset ConnectedAt { get; set; }
}
