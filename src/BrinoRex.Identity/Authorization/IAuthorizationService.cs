namespace BrinoRex.Identity.Authorization;

using System.Collections.Generic;
using System.Threading.Tasks;
using BrinoRex.Core.Identity;

/// <summary>
/// Authorization service interface.
/// </summary>
public interface IAuthorizationService
{
    /// <summary>
    /// Authorizes a user for a specific action on a resource.
    /// </summary>
    Task<bool> AuthorizeAsync<TResource>(ICurrentUser user, TResource resource, string action, IDictionary<string, object>? context = null);

    /// <summary>
    /// Authorizes a user for a policy.
    /// </summary>
    Task<bool> AuthorizeAsync(ICurrentUser user, string policyName, IDictionary<string, object>? context = null);

    /// <summary>
    /// Gets the reason for the last authorization failure.
    /// </summary>
    string GetLastFailureReason();
}
