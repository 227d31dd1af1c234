namespace BrinoRex.Identity.Authorization;

using System.Threading.Tasks;

/// <summary>
/// Named authorization policy that evaluates an authorization context.
/// </summary>
public interface IAuthorizationPolicy
{
    /// <summary>
    /// Gets the policy name.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the policy description.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Evaluates the policy against the given context.
    /// </summary>
    Task<AuthorizationResult> EvaluateAsync(AuthorizationContext context);
}
