namespace BrinoRex.Identity.ServerProfile;


/// <summary>
/// Connection status for a server profile.
/// </summary>
public enum ConnectionStatus
{
    /// <summary>Connection has not been tested yet.</summary>
    Unknown,

    /// <summary>Connection is healthy and responding.</summary>
    Connected,

    /// <summary>Connection is not reachable.</summary>
    Disconnected,

    /// <summary>An error occurred during connection test.</summary>
    Error
}
