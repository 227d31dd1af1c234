namespace BrinoRex.Identity.Offline;

using System;
using System.Threading.Tasks;
using BrinoRex.Core.Identity;

/// <summary>
/// Offline Mode support for Identity client - handles offline scenarios where Auth Server is unavailable.
/// </summary>
public interface IOfflineAuthenticationService
{
    /// <summary>
    /// Gets whether the app is currently in Offline Mode.
    /// </summary>
    bool IsOffline { get; }

    /// <summary>
    /// Gets whether the app is within the Offline Grace Period.
    /// </summary>
    bool IsInGracePeriod { get; }

    /// <summary>
    /// Gets the remaining time for the Offline Grace Period.
    /// </summary>
    TimeSpan? GracePeriodRemaining { get; }

    /// <summary>
    /// Gets the last time the auth state was successfully cached.
    /// </summary>
    DateTimeOffset? LastCachedAt { get; }

    /// <summary>
    /// Gets the offline access level based on current state.
    /// </summary>
    OfflineAccessLevel AccessLevel { get; }

    /// <summary>
    /// Event raised when Offline Mode status changes.
    /// </summary>
    event Action<bool> OfflineStatusChanged;

    /// <summary>
    /// Event raised when Offline Grace Period expires.
    /// </summary>
    event Action GracePeriodExpired;

    /// <summary>
    /// Caches the current auth state for offline fallback.
    /// </summary>
    Task CacheAuthStateAsync(ICurrentUser user);

    /// <summary>
    /// Gets cached auth state for offline mode.
    /// </summary>
    Task<ICurrentUser> GetCachedAuthStateAsync();

    /// <summary>
    /// Clears all cached auth state.
    /// </summary>
    Task ClearCacheAsync();

    /// <summary>
    /// Initializes offline service and restores cached state if available.
    /// </summary>
    Task InitializeAsync();

    /// <summary>
    /// Checks network status and attempts to exit offline mode if network is restored.
    /// </summary>
    Task<bool> CheckNetworkStatusAsync();
}
