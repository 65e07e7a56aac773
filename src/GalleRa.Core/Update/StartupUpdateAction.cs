namespace GalleRa.Core.Update;

/// <summary>What the app does at start with the manifest it fetched (see <see cref="UpdateStartup.Decide"/>).</summary>
public enum StartupUpdateAction
{
    OpenApp,
    OpenAppInstallLater,
    InstallNow,
}
