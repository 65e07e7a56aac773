using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace GalleRa.Core.Identity;

/// <summary>
/// Device identity — a `{epoch-millis}_{24-char [a-z0-9] nonce}` token,
/// persisted in the given directory and reused on every later call.
/// </summary>
public sealed partial class DeviceIdentity
{
    private const string Chars = "abcdefghijklmnopqrstuvwxyz0123456789";
    private const string FileName = "device_id";

    [GeneratedRegex("^[0-9]{10,16}_[a-z0-9]{24}$")]
    private static partial Regex FormatRegex();

    public string DirectoryPath { get; }

    public DeviceIdentity(string directoryPath)
    {
        DirectoryPath = directoryPath;
    }

    public static bool IsValid(string? id) => id is not null && FormatRegex().IsMatch(id);

    /// <summary>Returns the stored identity, creating one on first use.</summary>
    public string Ensure() => Ensure(out _);

    /// <param name="created">True only when a fresh identity had to be written.</param>
    public string Ensure(out bool created)
    {
        created = false;
        var file = Path.Combine(DirectoryPath, FileName);
        try
        {
            if (File.Exists(file))
            {
                var existing = File.ReadAllText(file).Trim();
                if (IsValid(existing)) return existing;
                // Corrupt/foreign file — replace rather than keep an identity
                // the backend would refuse.
            }
        }
        catch (IOException) { /* fall through to a fresh identity */ }
        var fresh = Generate();
        created = true;
        Directory.CreateDirectory(DirectoryPath);
        File.WriteAllText(file, fresh);
        return fresh;
    }

    // The nonce comes from a cryptographic source so ids cannot be guessed from one another.
    private static string Generate() =>
        $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{RandomNumberGenerator.GetString(Chars, 24)}";
}
