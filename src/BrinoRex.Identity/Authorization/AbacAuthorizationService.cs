using BrinoRex.Core.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Identity.Authorization;

/// <summary>
/// ABAC (Attribute-Based Access Control) implementation of authorization service.
/// Evaluates policies registered in IAbacPolicyProvider.
/// </summary>
public class AbacAuthorizationService : IBrinoRexAuthorizationService
{
    private readonly IdentityOptions _options;
    private readonly IAbacPolicyProvider _policyProvider;
    private readonly ITenantContext? _tenantContext;
    private readonly IAbacPolicyCombiningAlgorithm _combiningAlgorithm;
    /// <summary>
    /// Holds the reason from the most recent call on this instance only; each authorize call
    /// overwrites it, so read it right after the call it belongs to.
    /// </summary>
    private string? _lastFailureReason;

    public AbacAuthorizationService(
        IdentityOptions options,
        IAbacPolicyProvider policyProvider,
        ITenantContext? tenantContext = null,
        IAbacPolicyCombiningAlgorithm? combiningAlgorithm = null)
    {
        _options = options;
        _policyProvider = policyProvider;
        _tenantContext = tenantContext;
        // With no algorithm supplied, deny-overrides is used, so any Deny or Indeterminate result
        // rejects the request.
        _combiningAlgorithm = combiningAlgorithm ?? new DenyOverridesCombiningAlgorithm();
    }

    /// <summary>
    /// Authorizes a user against a resource and action using ABAC policies.
    /// </summary>
    public async Task<bool> AuthorizeAsync<TResource>(
        ICurrentUser user,
        TResource resource,
        string action,
        IDictionary<string, object>? context = null)
    {
        // Cleared first so a reason left by an earlier call is never reported after this call
        // succeeds.
        _lastFailureReason = null;

        if (!user.IsAuthenticated)
        {
            _lastFailureReason = "User is not authenticated";
            return false;
        }

        // Build evaluation context
        var evaluationContext = BuildEvaluationContext(user, resource, action, context);
        // Policies are looked up by the short type name, so same-named types in different
        // namespaces share policies, and generic types appear with their arity, e.g. "List`1".
        var resourceType = typeof(TResource).Name;

        // Get applicable policies
        var policies = (await _policyProvider.GetPoliciesAsync(resourceType, action)).ToList();

        // Only the pure ABAC model rejects when nothing matches; every other model value, RBAC
        // included, takes the RBAC fallback.
        if (policies.Count == 0)
        {
            // No policies defined - fall back to RBAC if in Hybrid mode
            if (_options.Authorization.Model == PermissionModel.ABAC)
            {
                _lastFailureReason = $"No ABAC policies defined for {resourceType}:{action}";
                return false;
            }

            // In Hybrid mode, fall back to basic RBAC check
            return EvaluateRbacFallback(user, resourceType, action);
        }

        // Evaluate all policies
        var results = new List<AbacPolicyResult>();
        // Policies run in the order the provider returns them; under first-applicable combining
        // that order decides the outcome.
        foreach (var policy in policies)
        {
            // An exception from one policy becomes Indeterminate instead of propagating, so the
            // remaining policies still run; deny-overrides then turns it into a deny.
            try
            {
                // The denial reason is read straight after evaluation because policies keep it as
                // instance state that their next evaluation can replace.
                var result = await policy.EvaluateAsync(user, resource, evaluationContext)
                    ? AbacPolicyResult.Permit(policy.Name)
                    : AbacPolicyResult.Deny(policy.GetDenialReason() ?? "Access denied", policy.Name);
                results.Add(result);
            }
            catch (Exception ex)
            {
                // Policy evaluation error
                results.Add(AbacPolicyResult.Indeterminate($"Policy evaluation error: {ex.Message}", policy.Name));
            }
        }

        // Combine results using configured algorithm
        var combinedResult = _combiningAlgorithm.Combine(results);

        // NotApplicable fails too, so access is granted only on an explicit Permit, never on an
        // empty or all-indeterminate outcome.
        if (combinedResult.Decision != AbacDecision.Permit)
        {
            _lastFailureReason = combinedResult.Reason ?? $"Access denied by policy '{combinedResult.PolicyName ?? "unknown"}'";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Authorizes using a specific policy name.
    /// </summary>
    public async Task<bool> AuthorizeByPolicyAsync(
        ICurrentUser user,
        string policyName,
        IDictionary<string, object>? context = null)
    {
        _lastFailureReason = null;

        if (!user.IsAuthenticated)
        {
            _lastFailureReason = "User is not authenticated";
            return false;
        }

        var policy = await _policyProvider.GetPolicyByNameAsync(policyName);
        if (policy == null)
        {
            _lastFailureReason = $"Policy '{policyName}' not found";
            return false;
        }

        if (!policy.IsEnabled)
        {
            _lastFailureReason = $"Policy '{policyName}' is disabled";
            return false;
        }

        // A named-policy check has no resource: the resource is null, the action is empty, and
        // ResourceType in the context is "Object" because TResource is object.
        var evaluationContext = BuildEvaluationContext<object?>(user, null, "", context);

        try
        {
            var result = await policy.EvaluateAsync<object?>(user, null, evaluationContext);
            if (!result)
            {
                _lastFailureReason = policy.GetDenialReason() ?? $"Policy '{policyName}' denied access";
            }
            return result;
        }
        catch (Exception ex)
        {
            _lastFailureReason = $"Policy evaluation error: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Gets the last failure reason.
    /// </summary>
    public string? GetLastFailureReason()
    {
        return _lastFailureReason;
    }

    /// <summary>
    /// Builds the evaluation context with user attributes, resource info, and environment.
    /// </summary>
    private IDictionary<string, object> BuildEvaluationContext<TResource>(
        ICurrentUser user,
        TResource? resource,
        string action,
        IDictionary<string, object>? additionalContext)
    {
        // The caller's dictionary is copied, not mutated; the keys set below overwrite any caller
        // entries with the same name.
        var context = new Dictionary<string, object>(additionalContext ?? new Dictionary<string, object>());

        // Add action
        context["Action"] = action;

        // Add resource type
        context["ResourceType"] = typeof(TResource).Name;

        // Add user attributes
        context["Subject.UserId"] = user.UserId ?? "";
        context["Subject.Email"] = user.Email ?? "";
        context["Subject.DisplayName"] = user.DisplayName ?? "";
        context["Subject.Roles"] = user.Roles;
        context["Subject.Groups"] = user.Groups;
        context["Subject.IsAuthenticated"] = user.IsAuthenticated;

        // Add user claims as individual attributes
        foreach (var claim in user.Claims)
        {
            // Claims are prefixed, so a claim named "UserId" lands in "Subject.Claims.UserId" and
            // cannot replace "Subject.UserId".
            context[$"Subject.Claims.{claim.Key}"] = claim.Value;
        }

        // Add tenant context if available
        if (_tenantContext?.IsEnabled == true)
        {
            context["Tenant.Id"] = _tenantContext.CurrentTenantId ?? "";
            context["Tenant.Roles"] = _tenantContext.GetCurrentRoles();
            context["Tenant.Permissions"] = _tenantContext.GetCurrentPermissions();
        }

        // Add environment attributes
        context["Environment.Time"] = DateTimeOffset.UtcNow;
        context["Environment.DayOfWeek"] = DateTimeOffset.UtcNow.DayOfWeek;
        context["Environment.Hour"] = DateTimeOffset.UtcNow.Hour;

        return context;
    }

    /// <summary>
    /// RBAC fallback evaluation for when no ABAC policies are defined.
    /// </summary>
    private bool EvaluateRbacFallback(
        ICurrentUser user,
        string resourceType,
        string action)
    {
        // Check wildcard permission
        if (user.HasPermission("*"))
        {
            return true;
        }

        // Check permission string: resource:action
        var permissionKey = $"{resourceType.ToLowerInvariant()}:{action.ToLowerInvariant()}";
        if (user.HasPermission(permissionKey))
        {
            return true;
        }

        // Check tenant-scoped permissions if multi-tenancy is enabled
        if (_tenantContext?.IsEnabled == true)
        {
            // The tenant-scoped wildcard grants everything, just as the user-level "*" above does.
            if (_tenantContext.HasPermission(permissionKey) || _tenantContext.HasPermission("*"))
            {
                return true;
            }
        }

        // Check role-based access
        var requiredRoles = GetRoleMappingForAction(action);
        foreach (var role in requiredRoles)
        {
            if (user.IsInRole(role))
            {
                return true;
            }

            // Check tenant-scoped roles
            if (_tenantContext?.IsInRole(role) == true)
            {
                return true;
            }
        }

        // Only the denying path sets a reason; the granting returns leave the null set at the
        // start of AuthorizeAsync.
        _lastFailureReason = $"User lacks permission '{permissionKey}' or required role for action '{action}'";
        return false;
    }

    /// <summary>
    /// Holding any one listed role is enough; matching ignores case ("Delete" needs admin), and an
    /// unrecognised action needs admin.
    /// </summary>
    private static IEnumerable<string> GetRoleMappingForAction(string action)
    {
        return action.ToLowerInvariant() switch
        {
            "read" or "view" or "list" or "get" => new[] { "admin", "user", "viewer", "reader" },
            "add" or "create" => new[] { "admin", "editor", "creator" },
            "edit" or "update" or "modify" => new[] { "admin", "editor" },
            "delete" or "remove" => new[] { "admin" },
            "manage" or "admin" => new[] { "admin", "owner" },
            _ => new[] { "admin" }
        };
    }
}

/// <summary>
/// Default policy combining algorithm that denies if any policy denies.
/// </summary>
public class DenyOverridesCombiningAlgorithm : IAbacPolicyCombiningAlgorithm
{
    /// <summary>
    /// The first Deny wins at once and an Indeterminate is converted into a Deny carrying its
    /// reason; otherwise the first Permit is returned, and an empty list gives NotApplicable.
    /// </summary>
    public AbacPolicyResult Combine(IEnumerable<AbacPolicyResult> results)
    {
        var resultsList = results.ToList();

        // If any policy denies, deny
        AbacPolicyResult? permit = null;

        foreach (var result in resultsList)
        {
            switch (result.Decision)
            {
                case AbacDecision.Deny:
                    return result;
                case AbacDecision.Permit:
                    if (permit == null)
                    {
                        permit = result;
                    }
                    break;
                case AbacDecision.Indeterminate:
                    return AbacPolicyResult.Deny(
                        result.Reason ?? "Indeterminate result treated as deny",
                        result.PolicyName);
            }
        }

        // If we have at least one permit and no denies
        return permit ?? AbacPolicyResult.NotApplicable();
    }
}

/// <summary>
/// Policy combining algorithm that permits if any policy permits.
/// </summary>
public class PermitOverridesCombiningAlgorithm : IAbacPolicyCombiningAlgorithm
{
    /// <summary>
    /// Indeterminate results are ignored: [Indeterminate, Deny] gives that Deny, and
    /// [Indeterminate] alone gives NotApplicable.
    /// </summary>
    public AbacPolicyResult Combine(IEnumerable<AbacPolicyResult> results)
    {
        var resultsList = results.ToList();

        // If any policy permits, permit
        AbacPolicyResult? deny = null;

        foreach (var result in resultsList)
        {
            switch (result.Decision)
            {
                case AbacDecision.Permit:
                    return result;
                case AbacDecision.Deny:
                    if (deny == null)
                    {
                        deny = result;
                    }
                    break;
            }
        }

        return deny ?? AbacPolicyResult.NotApplicable();
    }
}

/// <summary>
/// Policy combining algorithm that uses first applicable policy result.
/// </summary>
public class FirstApplicableCombiningAlgorithm : IAbacPolicyCombiningAlgorithm
{
    /// <summary>
    /// Indeterminate and NotApplicable results are skipped, so the first Permit or Deny in input
    /// order decides.
    /// </summary>
    public AbacPolicyResult Combine(IEnumerable<AbacPolicyResult> results)
    {
        foreach (var result in results)
        {
            if (result.Decision == AbacDecision.Permit || result.Decision == AbacDecision.Deny)
            {
                return result;
            }
        }

        return AbacPolicyResult.NotApplicable();
    }
}

/// <summary>
/// Policy combining algorithm that requires all policies to permit.
/// </summary>
public class AllPermitCombiningAlgorithm : IAbacPolicyCombiningAlgorithm
{
    /// <summary>
    /// An empty list gives NotApplicable, not Permit, so having no policies never grants access
    /// under this algorithm.
    /// </summary>
    public AbacPolicyResult Combine(IEnumerable<AbacPolicyResult> results)
    {
        var resultsList = results.ToList();

        if (resultsList.Count == 0)
        {
            return AbacPolicyResult.NotApplicable();
        }

        // If any policy doesn't permit, deny
        foreach (var result in resultsList)
        {
            if (result.Decision != AbacDecision.Permit)
            {
                // The first non-permitting result is returned unchanged, so it may be
                // Indeterminate or NotApplicable rather than Deny.
                return result;
            }
        }

        // This Permit carries no policy name, because it stands for all policies together.
        return AbacPolicyResult.Permit();
    }
}
