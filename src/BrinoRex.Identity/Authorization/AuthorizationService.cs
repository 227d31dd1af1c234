/*
 * Decides whether an authenticated user may perform an action on a resource type, choosing
 * role-based, policy-based or combined checks from the configured permission model, and separately
 * runs one named policy. Each public call clears the stored failure reason first and the private
 * checks write it on denial, so GetLastFailureReason reports the latest call on this instance. The
 * role-based check tries a wildcard permission, a lower-cased resource:action permission, tenant
 * permissions, then roles mapped from the action name. Policy-based evaluation needs every
 * matching policy to succeed, while hybrid mode accepts either role-based success or any single
 * successful policy.
 */
using BrinoRex.Core.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Default implementation of authorization service supporting RBAC and ABAC models.
/// </summary>
public class AuthorizationService : IAuthorizationService
{
    private readonly IdentityOptions _options;
    private readonly IAuthorizationPolicyProvider? _policyProvider;
    private readonly ITenantContext? _tenantContext;
    /// <summary>
    /// Holds the reason from the latest call on this instance; read it before the next
    /// authorization call replaces or clears it.
    /// </summary>
    private string? _lastFailureReason;

    public AuthorizationService(IdentityOptions options, IAuthorizationPolicyProvider? policyProvider = null, ITenantContext? tenantContext = null)
    {
        _options = options;
        _policyProvider = policyProvider;
        _tenantContext = tenantContext;
    }

    /// <summary>
    /// Authorizes a user against a resource and action.
    /// </summary>
    public async Task<bool> AuthorizeAsync<TResource>(
        ICurrentUser user,
        TResource resource,
        string action,
        IDictionary<string, object>? context = null)
    {
        _lastFailureReason = null;

        if (!user.IsAuthenticated)
        {
            _lastFailureReason = "User is not authenticated";
            return false;
        }

        // ResourceType is the generic argument's short name, e.g. Document for TResource =
        // Document, not the runtime type of resource. The caller's dictionary is copied, so the
        // tenant keys added below do not appear in it.
        var authContext = new AuthorizationContext
        {
            User = user,
            Resource = resource,
            ResourceType = typeof(TResource).Name,
            Action = action,
            Data = context != null ? new Dictionary<string, object>(context) : new Dictionary<string, object>()
        };

        // Add tenant context if available
        if (_tenantContext != null)
        {
            // These keys are added whenever a tenant context exists, even when its IsEnabled is
            // false, unlike the tenant checks in EvaluateRbac.
            authContext.Data["TenantId"] = _tenantContext.CurrentTenantId ?? "";
            authContext.Data["TenantRoles"] = _tenantContext.GetCurrentRoles();
            authContext.Data["TenantPermissions"] = _tenantContext.GetCurrentPermissions();
        }

        bool result;
        switch (_options.Authorization.Model)
        {
            case PermissionModel.RBAC:
                result = EvaluateRbac(authContext);
                break;

            case PermissionModel.ABAC:
                result = await EvaluateAbacAsync(authContext);
                break;

            case PermissionModel.Hybrid:
                // Try RBAC first (fast path), then ABAC for fine-grained control
                result = await EvaluateHybridAsync(authContext);
                break;

            // An unhandled model value denies without setting a failure reason.
            default:
                result = false;
                break;
        }

        return result;
    }

    /// <summary>
    /// Authorizes a user using a policy name.
    /// </summary>
    public async Task<bool> AuthorizeAsync(ICurrentUser user, string policyName, IDictionary<string, object>? context = null)
    {
        _lastFailureReason = null;

        if (!user.IsAuthenticated)
        {
            _lastFailureReason = "User is not authenticated";
            return false;
        }

        if (_policyProvider == null)
        {
            _lastFailureReason = "No policy provider configured";
            return false;
        }

        var policy = await _policyProvider.GetPolicyAsync(policyName);
        if (policy == null)
        {
            _lastFailureReason = $"Policy '{policyName}' not found";
            return false;
        }

        // Resource and ResourceType stay unset here, and the policy name fills Action.
        var authContext = new AuthorizationContext
        {
            User = user,
            Action = policyName,
            Data = context ?? new Dictionary<string, object>()
        };

        var result = await policy.EvaluateAsync(authContext);

        if (!result.Succeeded)
        {
            _lastFailureReason = result.FailureReason ?? $"Policy '{policyName}' denied access";
        }

        return result.Succeeded;
    }

    /// <summary>
    /// Gets the reason for the last authorization failure, if any.
    /// </summary>
    public string? GetLastFailureReason()
    {
        return _lastFailureReason;
    }

    /// <summary>
    /// Any single passing check grants; the order only decides which check grants first. Example:
    /// ResourceType Document and action Edit give the key document:edit, and failing that the roles
    /// admin or editor.
    /// </summary>
    private bool EvaluateRbac(AuthorizationContext context)
    {
        // Check if user has required permission
        if (context.User.HasPermission("*"))
        {
            return true; // Wildcard - full permissions
        }

        // Check permission string: resource:action
        var permissionKey = $"{context.ResourceType?.ToLowerInvariant()}:{context.Action.ToLowerInvariant()}";
        if (context.User.HasPermission(permissionKey))
        {
            return true;
        }

        // Check tenant-scoped permissions if multi-tenancy is enabled
        if (_tenantContext?.IsEnabled == true)
        {
            if (_tenantContext.HasPermission(permissionKey))
            {
                return true;
            }

            if (_tenantContext.HasPermission("*"))
            {
                return true;
            }
        }

        // Check role-based access
        var requiredRoles = GetRoleMappingForAction(context.Action);
        // Each mapped role is tried on the user and then on the tenant context before moving to
        // the next role.
        foreach (var role in requiredRoles)
        {
            if (context.User.IsInRole(role))
            {
                return true;
            }

            // Check tenant-scoped roles
            if (_tenantContext?.IsInRole(role) == true)
            {
                return true;
            }
        }

        // Written only when every check fails; in hybrid mode this reason stays if no policy
        // succeeds afterwards.
        _lastFailureReason = $"User lacks permission '{permissionKey}' or required role for action '{context.Action}'";
        return false;
    }

    private async Task<bool> EvaluateAbacAsync(AuthorizationContext context)
    {
        // ABAC: Evaluate all applicable policies
        if (_policyProvider == null)
        {
            _lastFailureReason = "ABAC requires a policy provider";
            return false;
        }

        var policies = await _policyProvider.GetPoliciesAsync(context.ResourceType ?? "", context.Action);

        if (policies.Count == 0)
        {
            _lastFailureReason = $"No policies defined for {context.ResourceType}:{context.Action}";
            return false;
        }

        // Every policy must succeed; the first failure stops the loop and its reason is kept, so
        // later policies never run.
        foreach (var policy in policies)
        {
            var result = await policy.EvaluateAsync(context);
            if (!result.Succeeded)
            {
                _lastFailureReason = result.FailureReason ?? $"Policy '{policy.Name}' denied access";
                return false;
            }
        }

        return true;
    }

    private async Task<bool> EvaluateHybridAsync(AuthorizationContext context)
    {
        // Hybrid: Try RBAC first, fall back to ABAC
        if (EvaluateRbac(context))
        {
            return true;
        }

        if (_policyProvider != null)
        {
            // Unlike the ABAC path, an empty policy list is not an error here, and a failing
            // policy neither stops the loop nor replaces the reason left by EvaluateRbac.
            var policies = await _policyProvider.GetPoliciesAsync(context.ResourceType ?? "", context.Action);
            foreach (var policy in policies)
            {
                var result = await policy.EvaluateAsync(context);
                if (result.Succeeded)
                {
                    // Clears the reason EvaluateRbac set when it failed.
                    _lastFailureReason = null;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Lower-casing means "Read" and "READ" both map to the read roles; unknown actions need admin.
    /// AbacAuthorizationService has its own copy of this table, so changing one leaves the other as
    /// it was.
    /// </summary>
    private static IEnumerable<string> GetRoleMappingForAction(string action)
    {
        // Map common actions to required roles
        return action.ToLowerInvariant() switch
        {
            "read" or "view" or "list" or "get" => new[] { "admin", "user", "viewer", "reader" },
            "add" or "create" => new[] { "admin", "editor", "creator" },
            "edit" or "update" or "modify" => new[] { "admin", "editor" },
            "delete" or "remove" => new[] { "admin" },
            "manage" or "admin" => new[] { "admin", "owner" },
            _ => new[] { "admin" } // Default to admin for unknown actions
        };
    }
}
