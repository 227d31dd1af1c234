namespace BrinoRex.Identity.ServerProfile;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Service for managing multiple server profiles.
/// Client apps use this to discover and switch between different Auth Server instances.
/// </summary>
public interface IServerProfileService
{
    /// <summary>
    /// Gets all configured server profiles.
    /// </summary>
    /// <returns>List of all server profiles.</returns>
    Task<IReadOnlyList<ServerProfile>> GetAllProfilesAsync();

    /// <summary>
    /// Gets a server profile by its unique ID.
    /// </summary>
    /// <param name="profileId">The profile ID.</param>
    /// <returns>The server profile, or null if not found.</returns>
    Task<ServerProfile?> GetProfileAsync(string profileId);

    /// <summary>
    /// Gets the currently active server profile.
    /// </summary>
    /// <returns>The active server profile, or null if none is activated.</returns>
    Task<ServerProfile?> GetActiveProfileAsync();

    /// <summary>
    /// Adds a new server profile.
    /// </summary>
    /// <param name="profile">The server profile to add.</param>
    /// <returns>The added server profile with its assigned ID.</returns>
    Task<ServerProfile> AddProfileAsync(ServerProfile profile);

    /// <summary>
    /// Updates an existing server profile.
    /// </summary>
    /// <param name="profile">The server profile to update.</param>
    Task UpdateProfileAsync(ServerProfile profile);

    /// <summary>
    /// Deletes a server profile.
    /// </summary>
    /// <param name="profileId">The profile ID to delete.</param>
    Task DeleteProfileAsync(string profileId);

    /// <summary>
    /// Activates a server profile, making it the current connection target.
    /// </summary>
    /// <param name="profileId">The profile ID to activate.</param>
    Task ActivateProfileAsync(string profileId);

    /// <summary>
    /// Tests connectivity to a server profile.
    /// </summary>
    /// <param name="profile">The profile to test.</param>
    /// <returns>The connection test result.</returns>
    Task<ProfileConnectionResult> TestConnectionAsync(ServerProfile profile);

    /// <summary>
    /// Auto-discovers server endpoints using OpenID Connect discovery
    /// (/.well-known/openid-configuration).
    /// </summary>
    /// <param name="authServerUrl">The base URL of the BrinoRex Auth Server to discover.</param>
    /// <returns>Discovery result with all endpoint URLs, or failure details.</returns>
    Task<AutoDiscoveryResult> AutoDiscoverEndpointsAsync(string authServerUrl);

    /// <summary>
    /// Event raised when profiles change (added, updated, deleted, or activated).
    /// </summary>
    event Action? ProfilesChanged;
}
