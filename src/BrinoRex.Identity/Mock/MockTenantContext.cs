/*
 * Gives a demo tenant context from the tenant memberships of the users listed in the mock identity
 * options. Sign-in events from the mock identity service rebuild the membership list for the
 * signed-in user and select its first tenant, while sign-out clears both and raises the change
 * events with empty values. Role, permission and membership queries all look up the membership
 * whose tenant id equals the current tenant's, so they return nothing until a tenant is selected.
 */
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity.Mock;

/// <summary>
/// Mock 租户上下文（演示用，基于 MockIdentityOptions 中用户的租户成员关系）
/// </summary>
public class MockTenantContext : ITenantContext
{
    private readonly MockIdentityOptions _options;
    private readonly MockIdentityService _identityService;
    private ITenant? _currentTenant;
    private readonly List<ITenantMembership> _memberships = new();

    public ITenant? CurrentTenant => _currentTenant;
    public string? CurrentTenantId => _currentTenant?.TenantId;
    public IReadOnlyList<ITenantMembership> Memberships => _memberships;

    /// <summary>
    /// Tenant ids are compared case-sensitively here, while SwitchTenantAsync compares them
    /// ignoring case.
    /// </summary>
    public ITenantMembership? CurrentMembership =>
        _currentTenant != null
            ? _memberships.FirstOrDefault(m => m.Tenant.TenantId == _currentTenant.TenantId)
            : null;

    public bool IsEnabled => _options.EnableMultiTenant;

    public event Action<ITenant?>? TenantChanged;
    public event Action<IReadOnlyList<ITenantMembership>>? MembershipsChanged;

    public MockTenantContext(
        MockIdentityOptions options,
        MockIdentityService identityService)
    {
        _options = options;
        _identityService = identityService;

        // Memberships are rebuilt on every login and cleared on every logout through these
        // handlers.
        _identityService.UserLoggedIn += OnUserLoggedIn;
        _identityService.UserLoggedOut += OnUserLoggedOut;

        // 如果已登录，加载租户信息
        if (_identityService.CurrentUser.IsAuthenticated)
        {
            // A user signed in before this object exists raises no login event, so memberships are
            // loaded here.
            LoadMemberships();
        }
    }

    public Task SwitchTenantAsync(string tenantId)
    {
        var membership = _memberships.FirstOrDefault(m =>
            m.Tenant.TenantId.Equals(tenantId, StringComparison.OrdinalIgnoreCase));

        if (membership != null)
        {
            _currentTenant = membership.Tenant;
            TenantChanged?.Invoke(_currentTenant);
        }
        else
        {
            // A tenant the user does not belong to leaves the current tenant unchanged and raises
            // no event.
            throw new InvalidOperationException($"User is not a member of tenant '{tenantId}'.");
        }

        return Task.CompletedTask;
    }

    public IReadOnlyList<string> GetCurrentRoles()
    {
        if (_currentTenant == null) return Array.Empty<string>();
        var membership = _memberships.FirstOrDefault(m =>
            m.Tenant.TenantId == _currentTenant.TenantId);
        return membership?.Roles ?? Array.Empty<string>();
    }

    public IReadOnlyList<string> GetCurrentPermissions()
    {
        if (_currentTenant == null) return Array.Empty<string>();
        var membership = _memberships.FirstOrDefault(m =>
            m.Tenant.TenantId == _currentTenant.TenantId);
        return membership?.Permissions ?? Array.Empty<string>();
    }

    public bool HasPermission(string permission)
    {
        if (_currentTenant == null) return false;

        // Owner 拥有所有权限
        var membership = _memberships.FirstOrDefault(m =>
            m.Tenant.TenantId == _currentTenant.TenantId);
        // Owners pass every check; LoadMemberships also gives them the "*" permission.
        if (membership?.IsOwner == true) return true;

        var permissions = GetCurrentPermissions();
        if (permissions.Contains(permission, StringComparer.OrdinalIgnoreCase)) return true;

        // 支持通配符权限: "blog:*" 匹配 "blog:read", "blog:write" 等
        var parts = permission.Split(':');
        // For "blog:read" the parts are "blog" and "read", so "blog:*" is tried; "blog" alone has
        // one part and skips this step.
        if (parts.Length > 1)
        {
            var wildcard = parts[0] + ":*";
            if (permissions.Contains(wildcard, StringComparer.OrdinalIgnoreCase)) return true;
        }

        // "*" 匹配所有
        if (permissions.Contains("*", StringComparer.OrdinalIgnoreCase)) return true;

        // admin 角色拥有所有权限
        var roles = GetCurrentRoles();
        // Non-owners get no permissions from LoadMemberships, so for them this admin role check is
        // what can grant access.
        return roles.Contains("admin", StringComparer.OrdinalIgnoreCase);
    }

    public bool IsInRole(string role)
    {
        // With no current tenant the role list is empty, so every role check is false.
        var roles = GetCurrentRoles();
        return roles.Contains(role, StringComparer.OrdinalIgnoreCase);
    }

    private void OnUserLoggedIn(ICurrentUser user)
    {
        LoadMemberships();
    }

    private void OnUserLoggedOut()
    {
        _currentTenant = null;
        _memberships.Clear();
        // Listeners get null and an empty list, the same values the queries now return.
        TenantChanged?.Invoke(null);
        MembershipsChanged?.Invoke(Array.Empty<ITenantMembership>());
    }

    private void LoadMemberships()
    {
        // Clearing first keeps a repeated login from adding the same memberships twice.
        _memberships.Clear();

        var userId = _identityService.CurrentUser.UserId;
        // A null user id becomes "", which matches only a configured user whose id is empty.
        var user = _options.Users.FirstOrDefault(u =>
            u.UserId.Equals(userId ?? "", StringComparison.OrdinalIgnoreCase));

        if (user != null)
        {
            foreach (var membership in user.TenantMemberships)
            {
                // Name repeats the tenant id, and JoinedAt is set thirty days before the load
                // time.
                _memberships.Add(new TenantMembership
                {
                    Tenant = new Core.Identity.Tenant
                    {
                        TenantId = membership.TenantId,
                        Name = membership.TenantId,
                        DisplayName = membership.TenantName
                    },
                    Roles = membership.Roles,
                    Permissions = membership.IsOwner ? new[] { "*" } : Array.Empty<string>(),
                    IsOwner = membership.IsOwner,
                    JoinedAt = DateTimeOffset.UtcNow.AddDays(-30)
                });
            }
        }

        // Raised even when the user has no memberships, so listeners can show an empty list.
        MembershipsChanged?.Invoke(_memberships);

        if (_memberships.Count > 0)
        {
            // The first membership becomes the current tenant, replacing any tenant chosen
            // earlier.
            _currentTenant = _memberships[0].Tenant;
            TenantChanged?.Invoke(_currentTenant);
        }
    }
}
