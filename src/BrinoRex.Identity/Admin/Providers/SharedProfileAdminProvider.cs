/*
 * Adapts ISharedProfileAdminService to IAdminProvider so that admin tools can list, read, create,
 * update and delete shared profiles as AdminUser objects. Reads convert each SharedProfile through
 * ToAdminUser, and writes go the other way through ToSharedProfile, which maps the three
 * preference fields to named attributes and the custom fields to Metadata. Listing loads every
 * profile and then filters, sorts and pages in memory. Password, status, role and group changes
 * throw AdminProviderException, while role and group reads return empty lists or null.
 */
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Providers;

/// <summary>
/// Admin provider that manages shared profiles via ISharedProfileAdminService
/// </summary>
public class SharedProfileAdminProvider : IAdminProvider
{
    /// <summary>
    /// Every profile read and write goes through this service; the provider keeps no profile state
    /// of its own.
    /// </summary>
    private readonly ISharedProfileAdminService _adminService;
    private readonly AdminServer _server;

    #region Constructor

    /// <summary>
    /// Stores both arguments as given; neither is checked for null here.
    /// </summary>
    public SharedProfileAdminProvider(
        ISharedProfileAdminService adminService,
        AdminServer server)
    {
        _adminService = adminService;
        _server = server;
    }

    #endregion

    #region IAdminProvider Properties

    /// <summary>
    /// Always reports SharedProfile, whatever Type is set on the stored server.
    /// </summary>
    public ServerType SupportedType => ServerType.SharedProfile;
    public AdminServer Server => _server;

    #endregion

    #region User Management

    /// <summary>
    /// Fetches all profiles and then filters, sorts and pages in memory, so the cost grows with the
    /// total number of profiles and not with the page size.
    /// </summary>
    public async Task<PagedResult<AdminUser>> GetUsersAsync(UserQuery query)
    {
        try
        {
            var all = await _adminService.GetAllProfilesAsync();
            var users = all.AsEnumerable();

            // Apply search filter
            if (!string.IsNullOrEmpty(query.Search))
            {
                var search = query.Search.ToLowerInvariant();
                // A profile matches when its UserId or DisplayName contains the search text,
                // ignoring case, and a null field counts as no match; for example, search "ann"
                // matches DisplayName "Joanna".
                users = users.Where(p =>
                    (p.UserId?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (p.DisplayName?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
                );
            }

            // Apply sorting
            if (!string.IsNullOrEmpty(query.SortBy))
            {
                // Sort keys are matched case-insensitively as "userid" or "id", "displayname" or
                // "name", and "updatedat"; any other key keeps the filtered profiles in the order
                // the service returned them.
                users = query.SortBy.ToLowerInvariant() switch
                {
                    "userid" or "id" => query.SortDescending
                        ? users.OrderByDescending(p => p.UserId)
                        : users.OrderBy(p => p.UserId),
                    "displayname" or "name" => query.SortDescending
                        ? users.OrderByDescending(p => p.DisplayName)
                        : users.OrderBy(p => p.DisplayName),
                    "updatedat" => query.SortDescending
                        ? users.OrderByDescending(p => p.UpdatedAt)
                        : users.OrderBy(p => p.UpdatedAt),
                    _ => users
                };
            }
            else
            {
                // With no SortBy, profiles with the newest UpdatedAt come first.
                users = users.OrderByDescending(p => p.UpdatedAt);
            }

            // The count is taken after filtering and before paging, so it covers all matches; the
            // deferred query is enumerated twice, once here and once for the page.
            var totalCount = users.Count();
            // Page is zero-based: Page 2 with PageSize 20 skips 40 profiles and returns profiles
            // 41 to 60, or fewer near the end, and PageSize 0 returns no items.
            var items = users
                .Skip(query.Page * query.PageSize)
                .Take(query.PageSize)
                .Select(ToAdminUser)
                .ToList();

            return new PagedResult<AdminUser>
            {
                Items = items,
                TotalCount = totalCount,
                Page = query.Page,
                PageSize = query.PageSize
            };
        }
        catch (Exception ex)
        {
            // Any failure, including one during filtering or sorting, is written to the console
            // and rethrown as AdminProviderException with the original kept as the inner
            // exception.
            Console.WriteLine($"[SharedProfileAdminProvider] Failed to get users: {ex.Message}");
            throw new AdminProviderException($"Failed to get users: {ex.Message}", ex);
        }
    }

    public async Task<AdminUser?> GetUserAsync(string userId)
    {
        try
        {
            var profile = await _adminService.GetProfileAsync(userId);
            // A missing profile gives null rather than an exception.
            return profile != null ? ToAdminUser(profile) : null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SharedProfileAdminProvider] Failed to get user {userId}: {ex.Message}");
            throw new AdminProviderException($"Failed to get user {userId}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Creation uses the same UpdateProfileAsync call as updating, and the returned id is the
    /// caller's user.Id. Unlike the reads, service exceptions here pass through without being
    /// wrapped.
    /// </summary>
    public async Task<string> CreateUserAsync(AdminUser user)
    {
        var profile = ToSharedProfile(user);
        await _adminService.UpdateProfileAsync(user.Id, profile);
        return user.Id;
    }

    /// <summary>
    /// The profile is written under the userId argument, while the UserId field inside it is taken
    /// from user.Id.
    /// </summary>
    public async Task UpdateUserAsync(string userId, AdminUser user)
    {
        var profile = ToSharedProfile(user);
        await _adminService.UpdateProfileAsync(userId, profile);
    }

    /// <summary>
    /// Passes straight to the service, and its exceptions are not wrapped.
    /// </summary>
    public async Task DeleteUserAsync(string userId)
    {
        await _adminService.DeleteProfileAsync(userId);
    }

    #endregion

    #region User Operations

    /// <summary>
    /// Not marked async, so the exception is thrown at the call itself instead of coming back as a
    /// faulted task; every unsupported write in this class behaves the same way.
    /// </summary>
    public Task ResetPasswordAsync(string userId, string newPassword, bool temporary = false)
    {
        Console.WriteLine($"[SharedProfileAdminProvider] Password management is not supported.");
        throw new AdminProviderException("SharedProfile does not support password management");
    }

    public Task SetUserEnabledAsync(string userId, bool enabled)
    {
        Console.WriteLine($"[SharedProfileAdminProvider] User status management is not supported.");
        throw new AdminProviderException("SharedProfile does not support user status management");
    }

    #endregion

    #region Role Management (Not Supported)

    /// <summary>
    /// Role reads return an empty result instead of throwing, so callers that only list roles keep
    /// working while every role write fails.
    /// </summary>
    public Task<List<AdminRole>> GetRolesAsync()
    {
        return Task.FromResult(new List<AdminRole>());
    }

    /// <summary>
    /// Any role id resolves to null.
    /// </summary>
    public Task<AdminRole?> GetRoleAsync(string roleId)
    {
        return Task.FromResult<AdminRole?>(null);
    }

    public Task CreateRoleAsync(AdminRole role)
    {
        Console.WriteLine($"[SharedProfileAdminProvider] Role management is not supported.");
        throw new AdminProviderException("SharedProfile does not support role management");
    }

    public Task UpdateRoleAsync(string roleId, AdminRole role)
    {
        Console.WriteLine($"[SharedProfileAdminProvider] Role management is not supported.");
        throw new AdminProviderException("SharedProfile does not support role management");
    }

    public Task DeleteRoleAsync(string roleId)
    {
        Console.WriteLine($"[SharedProfileAdminProvider] Role management is not supported.");
        throw new AdminProviderException("SharedProfile does not support role management");
    }

    /// <summary>
    /// Every user reports no roles, in a new empty list on each call.
    /// </summary>
    public Task<List<AdminRole>> GetUserRolesAsync(string userId)
    {
        return Task.FromResult(new List<AdminRole>());
    }

    public Task AssignUserRolesAsync(string userId, List<string> roleIds)
    {
        Console.WriteLine($"[SharedProfileAdminProvider] Role management is not supported.");
        throw new AdminProviderException("SharedProfile does not support role management");
    }

    public Task RemoveUserRolesAsync(string userId, List<string> roleIds)
    {
        Console.WriteLine($"[SharedProfileAdminProvider] Role management is not supported.");
        throw new AdminProviderException("SharedProfile does not support role management");
    }

    #endregion

    #region Group Management (Not Supported)

    /// <summary>
    /// Group reads mirror the role reads, returning empty lists or null and never throwing.
    /// </summary>
    public Task<List<AdminGroup>> GetGroupsAsync()
    {
        return Task.FromResult(new List<AdminGroup>());
    }

    public Task<AdminGroup?> GetGroupAsync(string groupId)
    {
        return Task.FromResult<AdminGroup?>(null);
    }

    public Task<List<AdminGroup>> GetGroupChildrenAsync(string groupId)
    {
        return Task.FromResult(new List<AdminGroup>());
    }

    public Task<string> CreateGroupAsync(AdminGroup group, string? parentId = null)
    {
        Console.WriteLine($"[SharedProfileAdminProvider] Group management is not supported.");
        throw new AdminProviderException("SharedProfile does not support group management");
    }

    public Task UpdateGroupAsync(string groupId, AdminGroup group)
    {
        Console.WriteLine($"[SharedProfileAdminProvider] Group management is not supported.");
        throw new AdminProviderException("SharedProfile does not support group management");
    }

    public Task DeleteGroupAsync(string groupId)
    {
        Console.WriteLine($"[SharedProfileAdminProvider] Group management is not supported.");
        throw new AdminProviderException("SharedProfile does not support group management");
    }

    public Task<List<AdminUser>> GetGroupMembersAsync(string groupId)
    {
        // Every group reports no members.
        return Task.FromResult(new List<AdminUser>());
    }

    public Task AddUserToGroupAsync(string groupId, string userId)
    {
        Console.WriteLine($"[SharedProfileAdminProvider] Group management is not supported.");
        throw new AdminProviderException("SharedProfile does not support group management");
    }

    public Task RemoveUserFromGroupAsync(string groupId, string userId)
    {
        Console.WriteLine($"[SharedProfileAdminProvider] Group management is not supported.");
        throw new AdminProviderException("SharedProfile does not support group management");
    }

    public Task<List<AdminRole>> GetGroupRolesAsync(string groupId)
    {
        return Task.FromResult(new List<AdminRole>());
    }

    public Task AssignGroupRolesAsync(string groupId, List<string> roleIds)
    {
        Console.WriteLine($"[SharedProfileAdminProvider] Group management is not supported.");
        throw new AdminProviderException("SharedProfile does not support group management");
    }

    public Task RemoveGroupRolesAsync(string groupId, List<string> roleIds)
    {
        Console.WriteLine($"[SharedProfileAdminProvider] Group management is not supported.");
        throw new AdminProviderException("SharedProfile does not support group management");
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Uses UserId as both Id and Username, always sets Enabled to true and takes UpdatedAt
    /// unchanged from the profile.
    /// </summary>
    private static AdminUser ToAdminUser(SharedProfile profile)
    {
        var user = new AdminUser
        {
            Id = profile.UserId,
            Username = profile.UserId,
            DisplayName = profile.DisplayName,
            AvatarUrl = profile.AvatarUrl,
            Enabled = true,
            UpdatedAt = profile.UpdatedAt
        };

        // Add preferences as attributes
        if (!string.IsNullOrEmpty(profile.PreferredLanguage))
        {
            // Only non-empty preferences become attributes, so a null or empty string adds no
            // attribute.
            user.SetAttribute("preferredLanguage", profile.PreferredLanguage);
        }
        if (!string.IsNullOrEmpty(profile.ThemePreference))
        {
            user.SetAttribute("themePreference", profile.ThemePreference);
        }
        if (!string.IsNullOrEmpty(profile.Timezone))
        {
            user.SetAttribute("timezone", profile.Timezone);
        }

        // Add custom fields to metadata
        foreach (var (key, value) in profile.CustomFields)
        {
            // Each custom field is copied into Metadata by key, replacing any value already stored
            // under that key.
            user.Metadata[key] = value;
        }

        return user;
    }

    /// <summary>
    /// Reverses ToAdminUser by turning the three attributes back into preference fields. Metadata
    /// is copied into a new dictionary, so later changes to the user's Metadata do not reach the
    /// profile. Username and Enabled are not carried over, and a null UpdatedAt becomes the current
    /// UTC time.
    /// </summary>
    private static SharedProfile ToSharedProfile(AdminUser user)
    {
        return new SharedProfile
        {
            UserId = user.Id,
            DisplayName = user.DisplayName,
            AvatarUrl = user.AvatarUrl,
            PreferredLanguage = user.GetAttribute("preferredLanguage"),
            ThemePreference = user.GetAttribute("themePreference"),
            Timezone = user.GetAttribute("timezone"),
            CustomFields = new Dictionary<string, object?>(user.Metadata),
            UpdatedAt = user.UpdatedAt ?? DateTimeOffset.UtcNow
        };
    }

    #endregion
}
