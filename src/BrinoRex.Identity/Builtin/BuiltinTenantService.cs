/*
 * Keeps tenants and their members in memory, in a dictionary keyed by tenant id that ignores case.
 * Each entry holds the tenant record and its own member list. The constructor seeds the store from
 * the tenant memberships of the configured built-in users, creating each tenant the first time it
 * is mentioned. The public methods do their work synchronously and return finished tasks. A
 * missing tenant or member makes them throw InvalidOperationException.
 */
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity.Builtin;

/// <summary>
/// 内置租户服务
/// </summary>
public class BuiltinTenantService : ITenantService
{
    private readonly BuiltinIdentityOptions _options;
    /// <summary>
    /// OrdinalIgnoreCase makes "Demo-Org" and "demo-org" the same key, and every lookup below
    /// relies on this.
    /// </summary>
    private readonly Dictionary<string, BuiltinTenantData> _tenants = new(StringComparer.OrdinalIgnoreCase);

    public BuiltinTenantService(BuiltinIdentityOptions options)
    {
        _options = options;
        // Seeding must run after _options is assigned, because InitializeFromOptions reads
        // _options.Users.
        InitializeFromOptions();
    }

    /// <summary>
    /// Exposes the live dictionary itself, so callers see later creates and deletes.
    /// </summary>
    public IReadOnlyDictionary<string, BuiltinTenantData> Tenants => _tenants;

    #region Tenant Management

    public Task<ITenant> CreateTenantAsync(string name, string? displayName = null)
    {
        // The id is the lowercased name, e.g. "Acme" becomes id "acme" while Name stays "Acme".
        // Because keys ignore case, creating "ACME" afterwards collides and throws.
        var tenantId = name.ToLowerInvariant();
        if (_tenants.ContainsKey(tenantId))
        {
            throw new InvalidOperationException($"Tenant '{tenantId}' already exists.");
        }

        var tenant = new Tenant
        {
            TenantId = tenantId,
            Name = name,
            DisplayName = displayName ?? name
        };

        // A tenant created here starts with an empty member list, so it has no owner until members
        // are added and SetOwnerAsync is called.
        _tenants[tenantId] = new BuiltinTenantData
        {
            Tenant = tenant,
            Members = new List<TenantMember>()
        };

        return Task.FromResult<ITenant>(tenant);
    }

    public Task<ITenant?> GetTenantAsync(string tenantId)
    {
        if (_tenants.TryGetValue(tenantId, out var data))
        {
            return Task.FromResult<ITenant?>(data.Tenant);
        }

        return Task.FromResult<ITenant?>(null);
    }

    public Task UpdateTenantAsync(ITenant tenant)
    {
        if (!_tenants.TryGetValue(tenant.TenantId, out var data))
        {
            throw new InvalidOperationException($"Tenant '{tenant.TenantId}' not found.");
        }

        // Swaps in a fresh Tenant built from the supplied values. TenantId is only the lookup key,
        // so a tenant cannot be renamed to another id here. Members are left untouched.
        data.Tenant = new Tenant
        {
            TenantId = tenant.TenantId,
            Name = tenant.Name,
            DisplayName = tenant.DisplayName,
            LogoUrl = tenant.LogoUrl,
            Metadata = tenant.Metadata
        };

        return Task.CompletedTask;
    }

    public Task DeleteTenantAsync(string tenantId)
    {
        // Remove returns false for an unknown id. On success the member list is discarded together
        // with the entry.
        if (!_tenants.Remove(tenantId))
        {
            throw new InvalidOperationException($"Tenant '{tenantId}' not found.");
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<ITenant>> ListTenantsAsync(int skip = 0, int take = 100)
    {
        // Tenants are sorted by Name before paging so the pages are consistent. For example, skip
        // 100 and take 100 returns the 101st to 200th tenants in name order.
        var result = _tenants.Values
            .Select(d => d.Tenant)
            .OrderBy(t => t.Name)
            .Skip(skip)
            .Take(take)
            .Cast<ITenant>()
            .ToList();

        return Task.FromResult<IReadOnlyList<ITenant>>(result);
    }

    #endregion

    #region Member Management

    public Task AddMemberAsync(string tenantId, string userId, IEnumerable<string>? roles = null)
    {
        if (!_tenants.TryGetValue(tenantId, out var data))
        {
            throw new InvalidOperationException($"Tenant '{tenantId}' not found.");
        }

        var existing = data.Members.FirstOrDefault(m => m.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            throw new InvalidOperationException($"User '{userId}' is already a member of tenant '{tenantId}'.");
        }

        // If the id matches a configured built-in user, the display name, email and avatar are
        // copied from it. Otherwise those fields stay null.
        var builtinUser = _options.Users.FirstOrDefault(u => u.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase));

        // A null roles argument gives the single role "member", while an empty sequence gives an
        // empty role list. New members are never owners.
        data.Members.Add(new TenantMember
        {
            UserId = userId,
            DisplayName = builtinUser?.DisplayName,
            Email = builtinUser?.Email,
            AvatarUrl = builtinUser?.AvatarUrl,
            Roles = roles?.ToList() ?? new List<string> { "member" },
            IsOwner = false,
            JoinedAt = DateTimeOffset.UtcNow
        });

        return Task.CompletedTask;
    }

    public Task RemoveMemberAsync(string tenantId, string userId)
    {
        if (!_tenants.TryGetValue(tenantId, out var data))
        {
            throw new InvalidOperationException($"Tenant '{tenantId}' not found.");
        }

        var member = data.Members.FirstOrDefault(m => m.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase));
        if (member == null)
        {
            throw new InvalidOperationException($"User '{userId}' is not a member of tenant '{tenantId}'.");
        }

        // The current owner can only be removed after SetOwnerAsync has moved ownership to someone
        // else.
        if (member.IsOwner)
        {
            throw new InvalidOperationException("Cannot remove the owner from a tenant.");
        }

        data.Members.Remove(member);

        return Task.CompletedTask;
    }

    public Task UpdateMemberRolesAsync(string tenantId, string userId, IEnumerable<string> roles)
    {
        if (!_tenants.TryGetValue(tenantId, out var data))
        {
            throw new InvalidOperationException($"Tenant '{tenantId}' not found.");
        }

        var member = data.Members.FirstOrDefault(m => m.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase));
        if (member == null)
        {
            throw new InvalidOperationException($"User '{userId}' is not a member of tenant '{tenantId}'.");
        }

        // Replaces the whole role list. The IsOwner flag is separate and does not change.
        member.Roles = roles.ToList();

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<TenantMember>> GetMembersAsync(string tenantId)
    {
        if (!_tenants.TryGetValue(tenantId, out var data))
        {
            throw new InvalidOperationException($"Tenant '{tenantId}' not found.");
        }

        // Returns the tenant's own list object, so later member changes show through it.
        return Task.FromResult<IReadOnlyList<TenantMember>>(data.Members);
    }

    public Task SetOwnerAsync(string tenantId, string userId)
    {
        if (!_tenants.TryGetValue(tenantId, out var data))
        {
            throw new InvalidOperationException($"Tenant '{tenantId}' not found.");
        }

        if (!data.Members.Any(m => m.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException($"User '{userId}' is not a member of tenant '{tenantId}'.");
        }

        // Clearing every flag first leaves exactly one owner afterwards. The membership check
        // above ensures that newOwner is found.
        foreach (var member in data.Members)
        {
            member.IsOwner = false;
        }

        var newOwner = data.Members.FirstOrDefault(m => m.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase));
        if (newOwner != null)
        {
            newOwner.IsOwner = true;
        }

        return Task.CompletedTask;
    }

    #endregion

    private void InitializeFromOptions()
    {
        foreach (var builtinUser in _options.Users)
        {
            foreach (var membership in builtinUser.TenantMemberships)
            {
                // EnsureTenant must run first, because AddMemberInternal silently does nothing for
                // an unknown tenant. When several users name the same tenant, the TenantName from
                // the first one seen becomes its DisplayName.
                EnsureTenant(membership.TenantId, membership.TenantName);
                AddMemberInternal(membership.TenantId, builtinUser, membership);
            }
        }
    }

    private void EnsureTenant(string tenantId, string? tenantName)
    {
        if (!_tenants.ContainsKey(tenantId))
        {
            _tenants[tenantId] = new BuiltinTenantData
            {
                Tenant = new Tenant
                {
                    TenantId = tenantId,
                    Name = tenantId,
                    DisplayName = tenantName ?? tenantId
                },
                Members = new List<TenantMember>()
            };
        }
    }

    private void AddMemberInternal(string tenantId, BuiltinUser user, BuiltinTenantMembership membership)
    {
        if (!_tenants.TryGetValue(tenantId, out var data))
        {
            return;
        }

        // A user listed twice for the same tenant keeps only the first membership. Later ones are
        // ignored rather than thrown on, unlike AddMemberAsync.
        if (data.Members.Any(m => m.UserId.Equals(user.UserId, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        data.Members.Add(new TenantMember
        {
            UserId = user.UserId,
            DisplayName = user.DisplayName,
            Email = user.Email,
            AvatarUrl = user.AvatarUrl,
            Roles = membership.Roles,
            IsOwner = membership.IsOwner,
            JoinedAt = DateTimeOffset.UtcNow.AddDays(-30)
        });
    }
}

/// <summary>
/// 租户数据
/// </summary>
public class BuiltinTenantData
{
    /// <summary>
    /// Tenant is settable because UpdateTenantAsync replaces the whole record, while Members is
    /// changed in place by the member methods.
    /// </summary>
    public Tenant Tenant { get; set; } = new();
    public List<TenantMember> Members { get; set; } = new();
}
