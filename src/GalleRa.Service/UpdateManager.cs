/*
 * Installs app updates from within the service and brings the app back afterwards. An install
 * request through Handle starts a single background RunAsync. It fetches the manifest and rejects
 * versions that are not newer or failed recently. It then downloads the installer into a folder
 * limited to SYSTEM and Administrators, checks its byte count and SHA-256, writes a relaunch
 * marker naming the requesting session, and starts the installer silently. Status lives in one
 * _status object that is replaced under _lock and copied for each reply. At service start,
 * RelaunchIfPending consumes the marker, relaunches the app in that session, and records a
 * failed-update marker when the running version did not change.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GalleRa.Core;
using GalleRa.Core.Ipc;
using GalleRa.Core.Update;

namespace GalleRa.Service;

/// <summary>
/// Updates the app from inside the service: download, verify (size + SHA-256 + signed manifest),
/// run the installer silently, then restart the app in the same user session. The GUI only asks and
/// displays progress. One update at a time.
/// </summary>
public sealed class UpdateManager
{
    private ILogger<UpdateManager> _log;
    private readonly object _lock = new();
    /// <summary>
    /// Always replaced whole and never changed in place, so a copy taken under _lock has fields
    /// that belong together.
    /// </summary>
    private UpdateStatus _status = new() { Phase = UpdatePhase.Idle };
    /// <summary>
    /// A new install starts only when this is null or already completed.
    /// </summary>
    private Task? _running;

    /// <summary>
    /// A relaunch marker older than this is deleted without launching anything.
    /// </summary>
    private static readonly TimeSpan MarkerMaxAge = TimeSpan.FromMinutes(30);

    // A version whose install left the running version unchanged is not retried for this long.
    private static readonly TimeSpan FailedRetryAfter = TimeSpan.FromDays(7);

    public UpdateManager(ILogger<UpdateManager> log) => _log = log;

    /// <summary>
    /// Machine-wide data folder under CommonApplicationData; it holds the updates folder and both
    /// JSON markers.
    /// </summary>
    internal static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalleRa");

    private static string UpdatesDir => Path.Combine(DataDir, "updates");
    private static string MarkerPath => Path.Combine(DataDir, "relaunch.json");
    private static string FailedPath => Path.Combine(DataDir, "update-failed.json");

    /// <summary>
    /// Falls back to 0.0 when the assembly has no version, and is passed through Normalize before
    /// any comparison.
    /// </summary>
    public static Version CurrentVersion =>
        UpdateManifest.Normalize(Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0));

    /// <summary>True if this version was recently installed without changing the running version.</summary>
    private static bool AlreadyFailed(string version)
    {
        try
        {
            // A missing file, unreadable file or malformed JSON all count as not failed, so a bad
            // marker never blocks an update.
            if (!File.Exists(FailedPath)) return false;
            var marker = JsonSerializer.Deserialize<FailedUpdate>(File.ReadAllText(FailedPath));
            // Exact string match on the version text. For example, a marker for the same version
            // written 3 days ago returns true, one written 8 days ago returns false.
            return marker != null && marker.Version == version && DateTimeOffset.UtcNow - marker.At < FailedRetryAfter;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { return false; }
    }

    /// <summary>
    /// Every request gets Ok with the tunnel state and a status copy. Only update.install starts
    /// work, and a repeated request during a run just returns current progress.
    /// </summary>
    public IpcResponse Handle(IpcRequest req, uint clientSessionId, TunnelState tunnelState)
    {
        lock (_lock)
        {
            if (req.Command == "update.install" && _status.Phase != UpdatePhase.Installing &&
                (_running == null || _running.IsCompleted))
            {
                // Set before the task starts, so the reply from this same call already shows
                // Downloading with the requested version.
                _status = new UpdateStatus { Phase = UpdatePhase.Downloading, Version = req.Version };
                _running = Task.Run(() => RunAsync(clientSessionId));
            }
            return new IpcResponse { Ok = true, State = tunnelState, Update = Snapshot() };
        }
    }

    /// <summary>
    /// Returns a detached copy, so later Set calls do not change what the caller received.
    /// </summary>
    private UpdateStatus Snapshot() => new()
    { Phase = _status.Phase, Percent = _status.Percent, Version = _status.Version, Error = _status.Error };

    /// <summary>
    /// A null version keeps the previous one, while percent and error reset on every call;
    /// Set(Failed, error: "not_newer") keeps the version and sets percent to 0.
    /// </summary>
    private void Set(UpdatePhase phase, int percent = 0, string? version = null, string? error = null)
    {
        lock (_lock) _status = new UpdateStatus { Phase = phase, Percent = percent, Version = version ?? _status.Version, Error = error };
    }

    private async Task RunAsync(uint sessionId)
    {
        string? setup = null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"GalleRa-Service/{CurrentVersion}");

            // Cache-buster query so a stale copy of the manifest is not served.
            var manifestJson = await http.GetStringAsync($"{UpdateManifest.ManifestUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
            var manifest = UpdateManifest.Parse(manifestJson);
            // This check and the next both end in Failed without downloading anything.
            if (!manifest.IsNewerThan(CurrentVersion))
            {
                Set(UpdatePhase.Failed, error: "not_newer");
                return;
            }
            if (AlreadyFailed(manifest.Version))
            {
                _log.LogWarning("Güncelleme {Version} daha önce kuruldu ama sürüm değişmedi; yeniden denenmiyor", manifest.Version);
                Set(UpdatePhase.Failed, error: "already_tried");
                return;
            }

            Set(UpdatePhase.Downloading, 0, manifest.Version);
            _log.LogInformation("Güncelleme indiriliyor: {Version} ({Url})", manifest.Version, manifest.Url);
            // Old files are cleared after the folder is locked down, so the CreateNew below does
            // not fail on a leftover file.
            EnsureProtectedDir(UpdatesDir);
            foreach (var stale in Directory.GetFiles(UpdatesDir)) TryDelete(stale);
            setup = Path.Combine(UpdatesDir, $"GalleRa-Setup-{UpdateManifest.ParseVersion(manifest.Version)}.exe");

            using (var resp = await http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                await using var src = await resp.Content.ReadAsStreamAsync();
                await using var dst = new FileStream(setup, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buf = new byte[81920];
                long total = 0;
                int lastPct = -1;
                int read;
                while ((read = await src.ReadAsync(buf)) > 0)
                {
                    total += read;
                    // Checked inside the loop, so an oversized download stops as soon as it passes
                    // the declared size.
                    if (total > manifest.Size) throw new InvalidDataException("size_mismatch");
                    await dst.WriteAsync(buf.AsMemory(0, read));
                    // Since total never exceeds Size here, this stays within 0 to 100. With Size
                    // 1,000,000 and total 250,000 it gives 25, and Set runs only when the whole
                    // percent changes.
                    var pct = (int)(total * 100 / manifest.Size);
                    if (pct != lastPct)
                    {
                        lastPct = pct;
                        Set(UpdatePhase.Downloading, pct);
                    }
                }
                // Catches a stream that ended before the declared size was reached.
                if (total != manifest.Size) throw new InvalidDataException("size_mismatch");
            }

            Set(UpdatePhase.Verifying, 100);
            await using (var fs = File.OpenRead(setup))
            {
                // The hex hash is compared with the manifest without regard to case.
                var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(fs));
                if (!string.Equals(hash, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("sha256_mismatch");
            }

            // The installer stops this service, so the relaunch marker is what brings the app back afterwards.
            // It records the version being installed so the restart can tell whether anything was installed.
            File.WriteAllText(MarkerPath, JsonSerializer.Serialize(new RelaunchMarker
            { SessionId = sessionId, Version = manifest.Version, CreatedAt = DateTimeOffset.UtcNow }));

            // Nothing moves the phase off Installing afterwards, which keeps Handle from starting
            // another install for the life of this instance.
            Set(UpdatePhase.Installing, 100);
            _log.LogInformation("Kurucu başlatılıyor: {Setup}", setup);
            // Not awaited: RunAsync finishes once the installer process has started.
            Process.Start(new ProcessStartInfo(setup, "/S /UPDATE") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = UpdatesDir });
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Güncelleme başarısız");
            // Any failure, including a failed Process.Start, removes the partial installer and the
            // marker, so a restart does not relaunch. Manifest and data errors report their
            // message, while anything else reports download_failed.
            if (setup != null) TryDelete(setup);
            TryDelete(MarkerPath);
            Set(UpdatePhase.Failed, error: ex is UpdateManifestException or InvalidDataException ? ex.Message : "download_failed");
        }
    }

    /// <summary>
    /// Called once at service start. If a relaunch marker is fresh, bring the app up in the marker's user
    /// session. Also clears any leftover installer files.
    /// </summary>
    public void RelaunchIfPending()
    {
        // Runs whether or not a marker exists, so installer files left from a finished install are
        // removed.
        try
        {
            if (Directory.Exists(UpdatesDir))
                foreach (var stale in Directory.GetFiles(UpdatesDir)) TryDelete(stale);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        if (!File.Exists(MarkerPath)) return;
        RelaunchMarker? marker = null;
        try { marker = JsonSerializer.Deserialize<RelaunchMarker>(File.ReadAllText(MarkerPath)); }
        catch (Exception ex) when (ex is IOException or JsonException) { }
        // Deleted before the age check, so each marker is acted on at most once.
        TryDelete(MarkerPath);

        // A marker written 20 minutes ago proceeds; one written 45 minutes ago is dropped.
        if (marker == null || DateTimeOffset.UtcNow - marker.CreatedAt > MarkerMaxAge) return;

        var updated = UpdateManifest.ParseVersion(marker.Version) == CurrentVersion;
        if (!updated)
        {
            // The installer ran but the running version did not change; remember that so the same
            // version is not retried for a while.
            _log.LogWarning("Kurulan güncelleme {Version} ama çalışan sürüm {Current}; bu sürüm bir süre denenmeyecek",
                marker.Version, CurrentVersion);
            try
            {
                File.WriteAllText(FailedPath, JsonSerializer.Serialize(new FailedUpdate
                { Version = marker.Version, At = DateTimeOffset.UtcNow }));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        // The app executable is expected beside the service binaries.
        var exe = Path.Combine(AppContext.BaseDirectory, "GalleRa.exe");
        try
        {
            // The --updated flag is passed only when the version matched. A launch failure is only
            // logged.
            SessionLauncher.StartInUserSession(exe, updated ? "--updated" : "", marker.SessionId);
            _log.LogInformation("Güncelleme sonrası uygulama açıldı (oturum {Session}, güncellendi={Updated})", marker.SessionId, updated);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Güncelleme sonrası uygulama açılamadı");
        }
    }

    /// <summary>Directory that only SYSTEM and Administrators can access.</summary>
    private static void EnsureProtectedDir(string path)
    {
        var sec = new DirectorySecurity();
        // Drops inherited rules, so only the two rules added below apply.
        sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            sec.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));

        var di = new DirectoryInfo(path);
        // An existing folder has its access list replaced, and a new one is created with it.
        if (di.Exists) di.SetAccessControl(sec);
        else di.Create(sec);
    }

    /// <summary>
    /// A missing file is skipped, and I/O or access errors are swallowed.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Serialized to relaunch.json by System.Text.Json; SessionId is the client session that asked
    /// for the update.
    /// </summary>
    private sealed class RelaunchMarker
    {
        public uint SessionId { get; set; }
        public string Version { get; set; } = "";
        public DateTimeOffset CreatedAt { get; set; }
    }

    private sealed class FailedUpdate
    {
        public string Version { get; set; } = "";
        public DateTimeOffset At { get; set; }
    }
}
