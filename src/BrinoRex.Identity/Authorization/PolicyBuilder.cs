/*
 * Collects authorization requirements through chained calls and turns them into a policy. Each
 * Require method appends one asynchronous check that reads an AuthorizationContext and returns
 * success or a failure message. Build copies the list into a private DelegatePolicy, which runs
 * the checks in the order they were added and stops at the first failure. The extension methods
 * create a builder with a name and register the built policy with an InMemoryPolicyProvider.
 */
using BrinoRex.Core.Identity;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Fluent builder for creating authorization policies
/// </summary>
public class PolicyBuilder
{
    /// <summary>
    /// Stays empty if WithName is never called, and Build passes it on as is.
    /// </summary>
    private string _name = "";
    private string? _description;
    /// <summary>
    /// The order of entries is the order of evaluation, and an earlier failure hides the messages
    /// of later checks.
    /// </summary>
    private readonly List<Func<AuthorizationContext, Task<AuthorizationResult>>> _requirements = new();

    public PolicyBuilder WithName(string name)
    {
        _name = name;
        return this;
    }

    public PolicyBuilder WithDescription(string description)
    {
        _description = description;
        return this;
    }

    /// <summary>
    /// Require user to have specific role
    /// </summary>
    public PolicyBuilder RequireRole(params string[] roles)
    {
        // Any one of the roles is enough. Called with no roles, the check always fails.
        _requirements.Add(ctx =>
        {
            foreach (var role in roles)
            {
                if (ctx.User.IsInRole(role))
                {
                    return Task.FromResult(AuthorizationResult.Success());
                }
            }
            return Task.FromResult(AuthorizationResult.Fail($"User must have one of roles: {string.Join(", ", roles)}"));
        });
        return this;
    }

    /// <summary>
    /// Require user to have specific permission
    /// </summary>
    public PolicyBuilder RequirePermission(string permission)
    {
        _requirements.Add(ctx =>
        {
            if (!ctx.User.HasPermission(permission))
            {
                return Task.FromResult(AuthorizationResult.Fail($"User must have permission: {permission}"));
            }
            return Task.FromResult(AuthorizationResult.Success());
        });
        return this;
    }

    /// <summary>
    /// Require custom condition
    /// </summary>
    public PolicyBuilder Require(Func<AuthorizationContext, bool> condition, string failureMessage)
    {
        _requirements.Add(ctx =>
        {
            if (!condition(ctx))
            {
                return Task.FromResult(AuthorizationResult.Fail(failureMessage));
            }
            return Task.FromResult(AuthorizationResult.Success());
        });
        return this;
    }

    /// <summary>
    /// Require async condition
    /// </summary>
    public PolicyBuilder RequireAsync(Func<AuthorizationContext, Task<bool>> condition, string failureMessage)
    {
        // The condition runs only when this requirement is reached. An exception it throws is not
        // turned into a failed result here.
        _requirements.Add(async ctx =>
        {
            var result = await condition(ctx);
            return result ? AuthorizationResult.Success() : AuthorizationResult.Fail(failureMessage);
        });
        return this;
    }

    /// <summary>
    /// Require authenticated user
    /// </summary>
    public PolicyBuilder RequireAuthenticated()
    {
        _requirements.Add(ctx =>
        {
            if (!ctx.User.IsAuthenticated)
            {
                return Task.FromResult(AuthorizationResult.Fail("User must be authenticated"));
            }
            return Task.FromResult(AuthorizationResult.Success());
        });
        return this;
    }

    /// <summary>
    /// Require resource ownership (resource.OwnerId == user.UserId)
    /// </summary>
    public PolicyBuilder RequireOwnership()
    {
        // The owner property is looked up on the runtime type, trying OwnerId, then UserId, then
        // CreatedBy. The first property that exists is used even when its value is null.
        _requirements.Add(ctx =>
        {
            if (ctx.Resource is null)
            {
                return Task.FromResult(AuthorizationResult.Fail("No resource provided"));
            }

            // Try to find owner ID property
            var ownerIdProp = ctx.Resource.GetType().GetProperty("OwnerId")
                ?? ctx.Resource.GetType().GetProperty("UserId")
                ?? ctx.Resource.GetType().GetProperty("CreatedBy");

            if (ownerIdProp is null)
            {
                return Task.FromResult(AuthorizationResult.Fail("Resource does not have an owner property"));
            }

            // A null owner value always fails. Otherwise the text is compared ignoring case, so an
            // owner id "ABC" matches a user id "abc".
            var ownerId = ownerIdProp.GetValue(ctx.Resource)?.ToString();
            
            if (ownerId != null && string.Equals(ownerId, ctx.User.UserId, StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(AuthorizationResult.Success());
            }

            return Task.FromResult(AuthorizationResult.Fail("User is not the resource owner"));
        });
        return this;
    }

    /// <summary>
    /// Build the policy
    /// </summary>
    public IAuthorizationPolicy Build()
    {
        // ToList hands the policy its own copy, so requirements added to the builder after Build
        // do not change a policy that has already been built.
        return new DelegatePolicy(_name, _description, _requirements.ToList());
    }

    private class DelegatePolicy : IAuthorizationPolicy
    {
        private readonly List<Func<AuthorizationContext, Task<AuthorizationResult>>> _requirements;

        public DelegatePolicy(string name, string? description, List<Func<AuthorizationContext, Task<AuthorizationResult>>> requirements)
        {
            Name = name;
            Description = description;
            _requirements = requirements;
        }

        public string Name { get; }
        public string? Description { get; }

        /// <summary>
        /// Awaits each requirement in turn and returns the first failing result unchanged, with its
        /// message. With no requirements, the policy succeeds.
        /// </summary>
        public async Task<AuthorizationResult> EvaluateAsync(AuthorizationContext context)
        {
            foreach (var requirement in _requirements)
            {
                var result = await requirement(context);
                if (!result.Succeeded)
                {
                    return result;
                }
            }
            return AuthorizationResult.Success();
        }
    }
}

/// <summary>
/// Extension methods for InMemoryPolicyProvider
/// </summary>
public static class PolicyBuilderExtensions
{
    /// <summary>
    /// Create and register a policy using fluent builder
    /// </summary>
    public static PolicyBuilder CreatePolicy(this InMemoryPolicyProvider provider, string name)
    {
        // Nothing is registered here. The policy reaches the provider only when the configured
        // builder is passed to AddPolicy.
        return new PolicyBuilder().WithName(name);
    }

    /// <summary>
    /// Add policy from builder
    /// </summary>
    public static InMemoryPolicyProvider AddPolicy(this InMemoryPolicyProvider provider, PolicyBuilder builder)
    {
        // Each call builds a new policy instance, and the provider is returned so that calls can
        // be chained.
        provider.AddPolicy(builder.Build());
        return provider;
    }
}
