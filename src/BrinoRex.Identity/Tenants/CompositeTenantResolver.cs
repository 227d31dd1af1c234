/*
 * Asks each injected resolver in ascending Priority order and returns the first non-empty tenant
 * ID, or null if none has one.
 */
namespace BrinoRex.Identity.Tenants;

/// <summary>
/// Tenant resolver that delegates to multiple resolvers in priority order.
/// </summary>
public class CompositeTenantResolver : ITenantResolver
{
    private readonly IEnumerable<ITenantResolver> _resolvers;

    public CompositeTenantResolver(IEnumerable<ITenantResolver> resolvers)
    {
        // OrderBy is deferred, so the list is sorted again every time ResolveTenantIdAsync
        // enumerates it.
        _resolvers = resolvers.OrderBy(r => r.Priority);
    }

    /// <inheritdoc />
    public int Priority => 0;

    /// <inheritdoc />
    public async Task<string?> ResolveTenantIdAsync()
    {
        foreach (var resolver in _resolvers)
        {
            var tenantId = await resolver.ResolveTenantIdAsync();
            if (!string.IsNullOrEmpty(tenantId))
            {
                return tenantId;
            }
        }

        return null;
    }
}
