/*
 * Bounds the startup update check in time and turns its result, plus the VPN state, into one
 * startup action.
 */
namespace GalleRa.Core.Update;

public static class UpdateStartup
{
    public static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(5);

    public static StartupUpdateAction Decide(UpdateManifest? manifest, Version current, bool vpnBusy)
    {
        // Only a newer manifest leads to an install. A mandatory update installs even while the
        // VPN is busy; other updates wait.
        if (manifest is null || !manifest.IsNewerThan(current))
            return StartupUpdateAction.OpenApp;
        return vpnBusy && !manifest.IsMandatoryFor(current)
            ? StartupUpdateAction.OpenAppInstallLater
            : StartupUpdateAction.InstallNow;
    }

    /// <summary>Sınırlı süreli kontrol: zaman aşımı / ağ yoksa / bozuksa null.</summary>
    public static async Task<UpdateManifest?> FetchWithTimeoutAsync(
        Func<CancellationToken, Task<string?>> fetch,
        TimeSpan timeout,
        string publicKeyPem = UpdateManifest.PublicKeyPem)
    {
        // The token cancels the fetch after the timeout, and WaitAsync stops waiting even if the
        // fetch ignores the token. A timeout, network error, null envelope or rejected manifest
        // yields null; other exceptions propagate.
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            var envelope = await fetch(cts.Token).WaitAsync(timeout, cts.Token).ConfigureAwait(false);
            if (envelope is null) return null;
            return UpdateManifest.Parse(envelope, publicKeyPem);
        }
        catch (Exception e) when (e is OperationCanceledException or TimeoutException
            or HttpRequestException or UpdateManifestException)
        {
            return null;
        }
    }
}
