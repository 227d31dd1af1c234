using BrinoRex.Core.Identity;
using BrinoRex.Identity.Tenants;

namespace BrinoRex.Identity;

/// <summary>
/// The tenant a user signed in through the identity provider works in.
/// </summary>
/// <remarks>
/// The user is a member of each tenant the tenant claim names (one ID or a JSON array of them), with the roles and
/// permissions of the token. The current tenant is the one the tenant resolver finds, else the first the claim
/// names, else <see cref="MultiTenantOptions.DefaultTenantId"/>; a tenant the claim does not name grants no
/// roles or permissions. A switch is saved where <see cref="StorageTenantResolver"/> finds it.
/// </remarks>
public class TenantContext : ITenantContext
{
    // The key StorageTenantResolver reads
    private const string STORAGE_KEY = "brinorex_current_tenant";

    private readonly IdentityOptions _options;
    private readonly ICurrentUser _currentUser;
    private readonly IIdentityStorage _storage;
    private readonly ITenantResolver? _tenantResolver;
    private readonly List<ITenantMembership> _memberships = new();
    private ITenant? _currentTenant;
    private Task _loading;

    /// <summary>
    /// Creates the context and starts loading the current user's tenants.
    /// </summary>
    public TenantContext(
        IdentityOptions identityOptions,
        ICurrentUser currentUser,
        IIdentityStorage identityStorage,
        ITenantResolver? tenantResolver)
    {
        _options = identityOptions;
        _currentUser = currentUser;
        _storage = identityStorage;
        _tenantResolver = tenantResolver;

        // Each user change starts a fresh load and replaces _loading, so SwitchTenantAsync waits
        // on the latest one.
        _currentUser.Changed += () => _loading = LoadAsync();
        _loading = LoadAsync();
    }

    public ITenant? CurrentTenant => _currentTenant;
    public string? CurrentTenantId => _currentTenant?.TenantId;
    public IReadOnlyList<ITenantMembership> Memberships => _memberships;

    public ITenantMembership? CurrentMembership =>
        _currentTenant != null
            ? _memberships.FirstOrDefault(m => m.Tenant.TenantId == _currentTenant.TenantId)
            : null;

    public bool IsEnabled => _options.MultiTenant?.Enabled == true;

    public event Action<ITenant?>? TenantChanged;
    public event Action<IReadOnlyList<ITenantMembership>>? MembershipsChanged;

    public async Task SwitchTenantAsync(string tenantId)
    {
        // Waiting keeps a switch from being checked against, or wiped by, a load still running.
        await _loading;
        // Only tenants named in the claim can be switched to, matched case-insensitively. A
        // resolver or default tenant outside the claim cannot.
        var membership = _memberships.FirstOrDefault(m =>
            m.Tenant.TenantId.Equals(tenantId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"User is not a member of tenant '{tenantId}'.");

        _currentTenant = membership.Tenant;
        // The ID saved is the claim's spelling, not the argument's casing.
        await _storage.SetAsync(STORAGE_KEY, _currentTenant.TenantId);
        TenantChanged?.Invoke(_currentTenant);
    }

    public IReadOnlyList<string> GetCurrentRoles() => CurrentMembership?.Roles ?? Array.Empty<string>();

    public IReadOnlyList<string> GetCurrentPermissions() => CurrentMembership?.Permissions ?? Array.Empty<string>();

    public bool HasPermission(string permission)
    {
        var permissions = GetCurrentPermissions();
        if (permissions.Contains(permission, StringComparer.OrdinalIgnoreCase)) return true;

        // "blog:*" grants "blog:read"
        var parts = permission.Split(':');
        // Only the first segment is used: "blog:post:edit" matches "blog:*". A permission without
        // a colon skips this check.
        if (parts.Length > 1 && permissions.Contains(parts[0] + ":*", StringComparer.OrdinalIgnoreCase)) return true;

        if (permissions.Contains("*", StringComparer.OrdinalIgnoreCase)) return true;

        // The admin role grants every permission
        return IsInRole("admin");
    }

    public bool IsInRole(string role) => GetCurrentRoles().Contains(role, StringComparer.OrdinalIgnoreCase);

    private async Task LoadAsync()
    {
        // Cleared before the first await, so during a load readers see no memberships and no
        // current tenant.
        _memberships.Clear();
        _currentTenant = null;

        if (_currentUser.IsAuthenticated)
        {
            // Every membership gets the same roles and permissions, taken from the token.
            var permissions = ClaimList(_options.Authorization.PermissionsClaimName);
            foreach (var tenantId in ClaimList(_options.MultiTenant?.TenantIdClaimName ?? "tenant_id"))
            {
                _memberships.Add(new TenantMembership
                {
                    Tenant = new Tenant { TenantId = tenantId, Name = tenantId },
                    Roles = _currentUser.Roles.ToList(),
                    Permissions = permissions
                });
            }
        }
        // Raised before the current tenant is chosen, so handlers still see CurrentTenant as null.
        MembershipsChanged?.Invoke(_memberships);

        if (_currentUser.IsAuthenticated)
        {
            var tenantId = _tenantResolver != null ? await _tenantResolver.ResolveTenantIdAsync() : null;
            if (string.IsNullOrEmpty(tenantId))
                tenantId = _memberships.Count > 0 ? _memberships[0].Tenant.TenantId : _options.MultiTenant?.DefaultTenantId;

            if (!string.IsNullOrEmpty(tenantId))
            {
                // A tenant outside the memberships gets a bare Tenant with no membership, so its
                // roles and permissions are empty.
                _currentTenant = _memberships.FirstOrDefault(m =>
                        m.Tenant.TenantId.Equals(tenantId, StringComparison.OrdinalIgnoreCase))?.Tenant
                    ?? new Tenant { TenantId = tenantId, Name = tenantId };
            }
        }
        // Raised even when the tenant is null, e.g. after sign-out.
        TenantChanged?.Invoke(_currentTenant);
    }

    private List<string> ClaimList(string claimName) =>
        _currentUser.Claims.TryGetValue(claimName, out var value)
            ? CurrentUser.ReadList(value).ToList()
            : new List<string>();
}
