/*
 * Returns the named query-string parameter of the current navigation URI, "tenant" by default, so
 * "?tenant=acme-corp" gives "acme-corp"; a missing or empty value or any error gives null.
 */
using System.Web;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Identity.Tenants;

/// <summary>
/// Resolves tenant ID from URL query string parameters.
/// Example: ?tenant=acme-corp
/// </summary>
public class QueryStringTenantResolver : ITenantResolver
{
    private readonly NavigationManager _navigation;
    private readonly string _parameterName;

    public QueryStringTenantResolver(NavigationManager navigation, string parameterName = "tenant")
    {
        _navigation = navigation;
        _parameterName = parameterName;
    }

    /// <inheritdoc />
    public int Priority => 5;

    /// <inheritdoc />
    public Task<string?> ResolveTenantIdAsync()
    {
        try
        {
            var uri = new Uri(_navigation.Uri);
            var query = uri.Query;
            
            // Parse query string
            var queryCollection = HttpUtility.ParseQueryString(query);
            // Values come back URL-decoded, and a repeated parameter such as "?tenant=a&tenant=b"
            // reads as "a,b".
            var tenantId = queryCollection[_parameterName];

            if (!string.IsNullOrEmpty(tenantId))
            {
                return Task.FromResult<string?>(tenantId);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] QueryString resolver error: {ex.Message}");
        }

        return Task.FromResult<string?>(null);
    }
}
