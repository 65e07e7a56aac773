namespace GalleRa.Core.Ipc;

/// <summary>Where an in-service update stands, shown to the app through <see cref="UpdateStatus"/>.</summary>
public enum UpdatePhase
{
    Idle,
    Downloading,
    Verifying,
    Installing,
    Failed,
}
