namespace BrinoRex.Identity.Admin.Providers;

using BrinoRex.Identity.Admin.Models;

/// <summary>
/// Provider interface for different admin server types
/// Abstracts the differences between Keycloak and BrinoRex.SharedProfile.Server APIs
/// </summary>
public interface IAdminProvider
{
    /// <summary>
    /// The server type this provider supports
    /// </summary>
    ServerType SupportedType { get; }
    
    /// <summary>
    /// Current server configuration
    /// </summary>
    AdminServer? Server { get; }
    
    // ==================== User Operations ====================
    
    /// <summary>
    /// Get users with optional search and pagination
    /// </summary>
    Task<PagedResult<AdminUser>> GetUsersAsync(UserQuery query);
    
    /// <summary>
    /// Get single user by ID
    /// </summary>
    Task<AdminUser?> GetUserAsync(string userId);
    
    /// <summary>
    /// Create a new user
    /// </summary>
    Task<string?> CreateUserAsync(AdminUser user);
    
    /// <summary>
    /// Update an existing user
    /// </summary>
    Task UpdateUserAsync(string userId, AdminUser user);
    
    /// <summary>
    /// Delete a user
    /// </summary>
    Task DeleteUserAsync(string userId);
    
    /// <summary>
    /// Reset user password
    /// </summary>
    Task ResetPasswordAsync(string userId, string newPassword, bool temporary = false);
    
    /// <summary>
    /// Enable or disable user account
    /// </summary>
    Task SetUserEnabledAsync(string userId, bool enabled);
    
    // ==================== Role Operations ====================
    
    /// <summary>
    /// Get all available roles
    /// </summary>
    Task<List<AdminRole>> GetRolesAsync();
    
    /// <summary>
    /// Get single role by ID
    /// </summary>
    Task<AdminRole?> GetRoleAsync(string roleId);
    
    /// <summary>
    /// Create a new role
    /// </summary>
    Task CreateRoleAsync(AdminRole role);
    
    /// <summary>
    /// Update an existing role
    /// </summary>
    Task UpdateRoleAsync(string roleId, AdminRole role);
    
    /// <summary>
    /// Delete a role
    /// </summary>
    Task DeleteRoleAsync(string roleId);
    
    /// <summary>
    /// Get roles assigned to a specific user
    /// </summary>
    Task<List<AdminRole>> GetUserRolesAsync(string userId);
    
    /// <summary>
    /// Assign roles to user
    /// </summary>
    Task AssignUserRolesAsync(string userId, List<string> roleIds);
    
    /// <summary>
    /// Remove roles from user
    /// </summary>
    Task RemoveUserRolesAsync(string userId, List<string> roleIds);
    
    // ==================== Group Operations ====================
    
    /// <summary>
    /// Get all groups (flat list)
    /// </summary>
    Task<List<AdminGroup>> GetGroupsAsync();
    
    /// <summary>
    /// Get single group by ID
    /// </summary>
    Task<AdminGroup?> GetGroupAsync(string groupId);
    
    /// <summary>
    /// Get child groups of a parent group
    /// </summary>
    Task<List<AdminGroup>> GetGroupChildrenAsync(string groupId);
    
    /// <summary>
    /// Create a new group
    /// </summary>
    Task<string?> CreateGroupAsync(AdminGroup group, string? parentId = null);
    
    /// <summary>
    /// Update an existing group
    /// </summary>
    Task UpdateGroupAsync(string groupId, AdminGroup group);
    
    /// <summary>
    /// Delete a group
    /// </summary>
    Task DeleteGroupAsync(string groupId);
    
    /// <summary>
    /// Get users in a group
    /// </summary>
    Task<List<AdminUser>> GetGroupMembersAsync(string groupId);
    
    /// <summary>
    /// Add user to group
    /// </summary>
    Task AddUserToGroupAsync(string groupId, string userId);
    
    /// <summary>
    /// Remove user from group
    /// </summary>
    Task RemoveUserFromGroupAsync(string groupId, string userId);
    
    // ==================== Group Role Operations ====================
    
    /// <summary>
    /// Get roles assigned to a specific group
    /// </summary>
    Task<List<AdminRole>> GetGroupRolesAsync(string groupId);
    
    /// <summary>
    /// Assign roles to group
    /// </summary>
    Task AssignGroupRolesAsync(string groupId, List<string> roleIds);
    
    /// <summary>
    /// Remove roles from group
    /// </summary>
    Task RemoveGroupRolesAsync(string groupId, List<string> roleIds);
}
