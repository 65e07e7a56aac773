namespace GalleRa.Core;

/// <summary>State of the tunnel as the helper reports it to the app.</summary>
public enum TunnelState
{
    /// <summary>No tunnel: at service start and after a disconnect.</summary>
    Disconnected,
    Connected,
    Error,
}
