/*
 * Declares the tenant model: a tenant, a user's membership of one with its roles and permissions,
 * and a member as management lists it. It also declares two contracts. ITenantContext holds the
 * tenant the current user works in, switches it by id and answers role and permission questions.
 * ITenantService creates, lists, updates and deletes tenants and manages their members and owner.
 * The concrete classes are plain settable carriers whose defaults keep strings, collections and
 * the nested tenant non-null.
 */
namespace BrinoRex.Core.Identity;

/// <summary>
/// A tenant (organisation) a user can belong to.
/// </summary>
public interface ITenant
{
    string TenantId { get; }
    string Name { get; }
    string? DisplayName { get; }
    string? LogoUrl { get; }
    IDictionary<string, string> Metadata { get; }
}

/// <summary>
/// A new Tenant has empty-string id and name and its own empty Metadata dictionary, so callers can
/// add metadata without a null check.
/// </summary>
public class Tenant : ITenant
{
    public string TenantId { get; set; } = "";
    public string Name { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? LogoUrl { get; set; }
    public IDictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
}

/// <summary>
/// The current user's membership of one tenant.
/// </summary>
public interface ITenantMembership
{
    ITenant Tenant { get; }
    IReadOnlyList<string> Roles { get; }
    IReadOnlyList<string> Permissions { get; }
    bool IsOwner { get; }
    DateTimeOffset JoinedAt { get; }
}

/// <summary>
/// A new membership points at an empty Tenant and empty read-only role and permission lists;
/// replace them by assigning new lists, not by adding to them.
/// </summary>
public class TenantMembership : ITenantMembership
{
    public ITenant Tenant { get; set; } = new Tenant();
    public IReadOnlyList<string> Roles { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> Permissions { get; set; } = Array.Empty<string>();
    public bool IsOwner { get; set; }
    public DateTimeOffset JoinedAt { get; set; }
}

/// <summary>
/// A member of a tenant, as tenant management lists it.
/// </summary>
public class TenantMember
{
    public string UserId { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    public string? AvatarUrl { get; set; }
    /// <summary>
    /// A mutable list, unlike the read-only role lists of a membership, so tenant management can
    /// edit it in place.
    /// </summary>
    public List<string> Roles { get; set; } = new();
    public bool IsOwner { get; set; }
    public DateTimeOffset JoinedAt { get; set; }
}

/// <summary>
/// The tenant the current user works in, and the user's memberships.
/// </summary>
public interface ITenantContext
{
    ITenant? CurrentTenant { get; }
    string? CurrentTenantId { get; }
    IReadOnlyList<ITenantMembership> Memberships { get; }
    /// <summary>
    /// Nullable like CurrentTenant: there may be no current tenant or membership to report.
    /// </summary>
    ITenantMembership? CurrentMembership { get; }
    bool IsEnabled { get; }

    event Action<ITenant?>? TenantChanged;
    event Action<IReadOnlyList<ITenantMembership>>? MembershipsChanged;

    Task SwitchTenantAsync(string tenantId);
    IReadOnlyList<string> GetCurrentRoles();
    IReadOnlyList<string> GetCurrentPermissions();
    bool HasPermission(string permission);
    bool IsInRole(string role);
}

/// <summary>
/// Tenant and member management.
/// </summary>
public interface ITenantService
{
    Task<ITenant> CreateTenantAsync(string name, string? displayName = null);
    Task<ITenant?> GetTenantAsync(string tenantId);
    Task UpdateTenantAsync(ITenant tenant);
    Task DeleteTenantAsync(string tenantId);
    /// <summary>
    /// Paged listing; for example, the second page of 100 is skip 100, take 100.
    /// </summary>
    Task<IReadOnlyList<ITenant>> ListTenantsAsync(int skip = 0, int take = 100);
    /// <summary>
    /// Roles are optional; null means none are given with the new member.
    /// </summary>
    Task AddMemberAsync(string tenantId, string userId, IEnumerable<string>? roles = null);
    Task RemoveMemberAsync(string tenantId, string userId);
    Task UpdateMemberRolesAsync(string tenantId, string userId, IEnumerable<string> roles);
    Task<IReadOnlyList<TenantMember>> GetMembersAsync(string tenantId);
    Task SetOwnerAsync(string tenantId, string userId);
}
