namespace BrinoRex.Identity.Tenants;

using System.Threading.Tasks;
using BrinoRex.Core.Identity;

/// <summary>
/// Tenant resolver interface that resolves tenant from various sources.
/// </summary>
public interface ITenantResolver
{
    /// <summary>
    /// Gets the priority of this resolver.
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// Resolves the tenant ID from authentication state.
    /// Returns null if tenant cannot be resolved from this source.
    /// </summary>
    Task<string?> ResolveTenantIdAsync();
}
