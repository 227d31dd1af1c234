namespace BrinoRex.Identity.Offline;

/// <summary>
/// Storage keys for offline-related data.
/// </summary>
public static class OfflineStorageKeys
{
    /// <summary>
    /// Key for cached authentication state.
    /// </summary>
    public const string AuthState = "offline_auth_state";

    /// <summary>
    /// Key for network status.
    /// </summary>
    public const string NetworkStatus = "offline_network_status";
}
