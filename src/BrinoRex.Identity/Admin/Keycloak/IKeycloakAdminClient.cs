namespace BrinoRex.Identity.Admin.Keycloak;

using BrinoRex.Identity.Admin.Keycloak.Models;

/// <summary>
/// Interface for Keycloak Admin REST API client
/// Provides CRUD operations for Realms, Users, Roles, and Clients
/// </summary>
public interface IKeycloakAdminClient
{
    // ==================== Realm 操作 ====================
    
    /// <summary>
    /// Get all realms
    /// </summary>
    Task<List<RealmRepresentation>> GetRealmsAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get realm by name
    /// </summary>
    Task<RealmRepresentation?> GetRealmAsync(string realm, CancellationToken cancellationToken = default);

    // ==================== User 操作 ====================
    
    /// <summary>
    /// Get users in realm
    /// </summary>
    Task<List<UserRepresentation>> GetUsersAsync(string realm, UserQuery? query = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get user count
    /// </summary>
    Task<int> GetUsersCountAsync(string realm, string? search = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get user by ID
    /// </summary>
    Task<UserRepresentation?> GetUserAsync(string realm, string userId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Create user
    /// </summary>
    Task<string?> CreateUserAsync(string realm, UserRepresentation user, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Update user
    /// </summary>
    Task UpdateUserAsync(string realm, string userId, UserRepresentation user, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Delete user
    /// </summary>
    Task DeleteUserAsync(string realm, string userId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Reset user password
    /// </summary>
    Task ResetPasswordAsync(string realm, string userId, string newPassword, bool temporary = false, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Send password reset email
    /// </summary>
    Task SendPasswordResetEmailAsync(string realm, string userId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Send verification email
    /// </summary>
    Task SendVerifyEmailAsync(string realm, string userId, CancellationToken cancellationToken = default);
    
    // ==================== User Role 操作 ====================
    
    /// <summary>
    /// Get user's realm roles
    /// </summary>
    Task<List<RoleRepresentation>> GetUserRealmRolesAsync(string realm, string userId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get user's available realm roles (not assigned)
    /// </summary>
    Task<List<RoleRepresentation>> GetUserAvailableRealmRolesAsync(string realm, string userId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Assign realm roles to user
    /// </summary>
    Task AssignUserRealmRolesAsync(string realm, string userId, List<RoleRepresentation> roles, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Remove realm roles from user
    /// </summary>
    Task RemoveUserRealmRolesAsync(string realm, string userId, List<RoleRepresentation> roles, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get user's client roles
    /// </summary>
    Task<List<RoleRepresentation>> GetUserClientRolesAsync(string realm, string userId, string clientId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get user's available client roles (not assigned)
    /// </summary>
    Task<List<RoleRepresentation>> GetUserAvailableClientRolesAsync(string realm, string userId, string clientId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Assign client roles to user
    /// </summary>
    Task AssignUserClientRolesAsync(string realm, string userId, string clientId, List<RoleRepresentation> roles, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Remove client roles from user
    /// </summary>
    Task RemoveUserClientRolesAsync(string realm, string userId, string clientId, List<RoleRepresentation> roles, CancellationToken cancellationToken = default);
    
    // ==================== User Group 操作 ====================
    
    /// <summary>
    /// Get user's groups
    /// </summary>
    Task<List<GroupRepresentation>> GetUserGroupsAsync(string realm, string userId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Add user to group
    /// </summary>
    Task AddUserToGroupAsync(string realm, string userId, string groupId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Remove user from group
    /// </summary>
    Task RemoveUserFromGroupAsync(string realm, string userId, string groupId, CancellationToken cancellationToken = default);
    
    // ==================== Realm Role 操作 ====================
    
    /// <summary>
    /// Get realm roles
    /// </summary>
    Task<List<RoleRepresentation>> GetRealmRolesAsync(string realm, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get realm role by name
    /// </summary>
    Task<RoleRepresentation?> GetRealmRoleAsync(string realm, string roleName, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Create realm role
    /// </summary>
    Task CreateRealmRoleAsync(string realm, RoleRepresentation role, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Update realm role
    /// </summary>
    Task UpdateRealmRoleAsync(string realm, string roleName, RoleRepresentation role, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Delete realm role
    /// </summary>
    Task DeleteRealmRoleAsync(string realm, string roleName, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get users with realm role
    /// </summary>
    Task<List<UserRepresentation>> GetRealmRoleUsersAsync(string realm, string roleName, int? first = null, int? max = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get realm role composite roles
    /// </summary>
    Task<List<RoleRepresentation>> GetRealmRoleCompositesAsync(string realm, string roleName, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Add composite roles to realm role
    /// </summary>
    Task AddRealmRoleCompositesAsync(string realm, string roleName, List<RoleRepresentation> roles, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Remove composite roles from realm role
    /// </summary>
    Task RemoveRealmRoleCompositesAsync(string realm, string roleName, List<RoleRepresentation> roles, CancellationToken cancellationToken = default);
    
    // ==================== Client Role 操作 ====================
    
    /// <summary>
    /// Get client roles
    /// </summary>
    Task<List<RoleRepresentation>> GetClientRolesAsync(string realm, string clientId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get client role by name
    /// </summary>
    Task<RoleRepresentation?> GetClientRoleAsync(string realm, string clientId, string roleName, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Create client role
    /// </summary>
    Task CreateClientRoleAsync(string realm, string clientId, RoleRepresentation role, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Update client role
    /// </summary>
    Task UpdateClientRoleAsync(string realm, string clientId, string roleName, RoleRepresentation role, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Delete client role
    /// </summary>
    Task DeleteClientRoleAsync(string realm, string clientId, string roleName, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get users with client role
    /// </summary>
    Task<List<UserRepresentation>> GetClientRoleUsersAsync(string realm, string clientId, string roleName, int? first = null, int? max = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get client role composite roles
    /// </summary>
    Task<List<RoleRepresentation>> GetClientRoleCompositesAsync(string realm, string clientId, string roleName, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Add composite roles to client role
    /// </summary>
    Task AddClientRoleCompositesAsync(string realm, string clientId, string roleName, List<RoleRepresentation> roles, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Remove composite roles from client role
    /// </summary>
    Task RemoveClientRoleCompositesAsync(string realm, string clientId, string roleName, List<RoleRepresentation> roles, CancellationToken cancellationToken = default);
    
    // ==================== Client 操作 ====================
    
    /// <summary>
    /// Get clients in realm
    /// </summary>
    Task<List<ClientRepresentation>> GetClientsAsync(string realm, string? clientId = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get client by ID
    /// </summary>
    Task<ClientRepresentation?> GetClientAsync(string realm, string id, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Create client
    /// </summary>
    Task<string?> CreateClientAsync(string realm, ClientRepresentation client, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Update client
    /// </summary>
    Task UpdateClientAsync(string realm, string id, ClientRepresentation client, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Delete client
    /// </summary>
    Task DeleteClientAsync(string realm, string id, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get client secret
    /// </summary>
    Task<string?> GetClientSecretAsync(string realm, string id, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Regenerate client secret
    /// </summary>
    Task<string?> RegenerateClientSecretAsync(string realm, string id, CancellationToken cancellationToken = default);
    
    // ==================== Group 操作 ====================
    
    /// <summary>
    /// Get groups in realm
    /// </summary>
    Task<List<GroupRepresentation>> GetGroupsAsync(string realm, string? search = null, int? first = null, int? max = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get group by ID
    /// </summary>
    Task<GroupRepresentation?> GetGroupAsync(string realm, string groupId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Create group
    /// </summary>
    Task<string?> CreateGroupAsync(string realm, GroupRepresentation group, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Create sub-group
    /// </summary>
    Task<string?> CreateSubGroupAsync(string realm, string parentGroupId, GroupRepresentation group, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Update group
    /// </summary>
    Task UpdateGroupAsync(string realm, string groupId, GroupRepresentation group, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Delete group
    /// </summary>
    Task DeleteGroupAsync(string realm, string groupId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get group members
    /// </summary>
    Task<List<UserRepresentation>> GetGroupMembersAsync(string realm, string groupId, int? first = null, int? max = null, CancellationToken cancellationToken = default);

    // ==================== Group Role 操作 ====================
    
    /// <summary>
    /// Get group's realm roles
    /// </summary>
    Task<List<RoleRepresentation>> GetGroupRealmRolesAsync(string realm, string groupId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Assign realm roles to group
    /// </summary>
    Task AssignGroupRealmRolesAsync(string realm, string groupId, List<RoleRepresentation> roles, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Remove realm roles from group
    /// </summary>
    Task RemoveGroupRealmRolesAsync(string realm, string groupId, List<RoleRepresentation> roles, CancellationToken cancellationToken = default);

    // ==================== Session 操作 ====================

    /// <summary>
    /// Get user sessions
    /// </summary>
    Task<List<UserSessionRepresentation>> GetUserSessionsAsync(string realm, string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Logout user (invalidate all sessions)
    /// </summary>
    Task LogoutUserAsync(string realm, string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Logout all users (invalidate all sessions in realm)
    /// </summary>
    Task LogoutAllUsersAsync(string realm, CancellationToken cancellationToken = default);

    /// <summary>
    /// Remove a specific session
    /// </summary>
    Task RemoveSessionAsync(string realm, string sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get active session count for realm
    /// </summary>
    Task<Dictionary<string, long>> GetActiveSessionCountsAsync(string realm, CancellationToken cancellationToken = default);
}
