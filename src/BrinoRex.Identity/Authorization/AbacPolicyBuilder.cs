/*
 * Collects authorization conditions through chained calls and turns them into a policy object,
 * then offers shortcuts that register built policies with an in-memory provider under
 * resource-type and action keys. Each Require method appends one predicate that receives the user,
 * the resource as object and the context dictionary. Build hands the policy its own copy of that
 * list, and the policy runs the predicates in insertion order, stopping at the first false and
 * recording its 1-based position as the denial reason. The global, resource-wide and action-wide
 * shortcuts pass "*" for whichever key they leave open.
 */
using BrinoRex.Core.Identity;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Builder for creating ABAC policies with fluent syntax.
/// </summary>
public class AbacPolicyBuilder
{
    private string? _description;
    private int _priority;
    private string _name = "";
    private bool _isEnabled = true;
    /// <summary>
    /// Order matters: evaluation stops at the first false, so conditions added later are skipped
    /// once an earlier one fails, and the reported condition number follows this order.
    /// </summary>
    private readonly List<Func<ICurrentUser, object?, IDictionary<string, object>?, bool>> _conditions = new();

    public AbacPolicyBuilder(string name)
    {
        // Stored as given; neither this constructor nor Create checks the name for null or empty.
        _name = name;
    }

    /// <summary>
    /// Creates a new policy builder with the given policy name.
    /// </summary>
    public static AbacPolicyBuilder Create(string name)
    {
        return new AbacPolicyBuilder(name);
    }

    public AbacPolicyBuilder WithDescription(string description)
    {
        _description = description;
        return this;
    }

    /// <summary>
    /// Only copied onto the built policy; nothing in this builder sorts conditions or policies by
    /// it.
    /// </summary>
    public AbacPolicyBuilder WithPriority(int priority)
    {
        _priority = priority;
        return this;
    }

    /// <summary>
    /// Only copied onto the built policy's IsEnabled; the built Evaluate does not read it, so a
    /// disabled policy still evaluates its conditions if a caller invokes it directly.
    /// </summary>
    public AbacPolicyBuilder Enabled(bool enabled = true)
    {
        _isEnabled = enabled;
        return this;
    }

    public AbacPolicyBuilder RequireAuthenticated()
    {
        _conditions.Add((user, _, _) => user.IsAuthenticated);
        return this;
    }

    public AbacPolicyBuilder RequireRole(params string[] roles)
    {
        // At least one role must match; with no roles passed, Any is false and this condition
        // always fails.
        _conditions.Add((user, _, _) => roles.Any(r => user.IsInRole(r)));
        return this;
    }

    public AbacPolicyBuilder RequireAllRoles(params string[] roles)
    {
        // All over an empty array is true, so calling this with no roles adds a condition that
        // always passes.
        _conditions.Add((user, _, _) => roles.All(r => user.IsInRole(r)));
        return this;
    }

    public AbacPolicyBuilder RequirePermission(params string[] permissions)
    {
        // "*" satisfies this whatever the list holds; otherwise one listed permission is enough,
        // and an empty list fails unless the user has "*".
        _conditions.Add((user, _, _) => user.HasPermission("*") || permissions.Any(p => user.HasPermission(p)));
        return this;
    }

    public AbacPolicyBuilder RequireAllPermissions(params string[] permissions)
    {
        // "*" short-circuits; otherwise every listed permission is needed, and an empty list
        // passes for any user.
        _conditions.Add((user, _, _) => user.HasPermission("*") || permissions.All(p => user.HasPermission(p)));
        return this;
    }

    public AbacPolicyBuilder RequireGroup(params string[] groups)
    {
        // Same any/all behaviour on empty arrays as the role methods: no groups here always fails,
        // while RequireAllGroups with none always passes.
        _conditions.Add((user, _, _) => groups.Any(g => user.IsInGroup(g)));
        return this;
    }

    public AbacPolicyBuilder RequireAllGroups(params string[] groups)
    {
        _conditions.Add((user, _, _) => groups.All(g => user.IsInGroup(g)));
        return this;
    }

    /// <summary>
    /// Requires the user to own the resource. Without a property name, OwnerId, UserId and CreatedBy are tried in order.
    /// </summary>
    public AbacPolicyBuilder RequireOwnership(string? ownerProperty = null)
    {
        _conditions.Add((user, resource, _) =>
        {
            // A null resource never counts as owned.
            if (resource == null)
            {
                return false;
            }

            var type = resource.GetType();
            // With no name, the first property that exists wins even when its value is null: a
            // type with OwnerId = null and UserId = "u1" fails rather than falling through to
            // UserId. An explicit name is looked up with exact case on the runtime type.
            PropertyInfo? property = string.IsNullOrEmpty(ownerProperty)
                ? type.GetProperty("OwnerId") ?? type.GetProperty("UserId") ?? type.GetProperty("CreatedBy")
                : type.GetProperty(ownerProperty);

            if (property == null)
            {
                return false;
            }

            var ownerId = property.GetValue(resource)?.ToString();
            // Case is ignored, so owner "ABC" matches user id "abc"; a null user id never matches
            // because ownerId is non-null at this point.
            return ownerId != null && string.Equals(ownerId, user.UserId, StringComparison.OrdinalIgnoreCase);
        });
        return this;
    }

    public AbacPolicyBuilder RequireClaim(string claimType, string? claimValue = null)
    {
        // Without an expected value only the claim's presence is checked; with one, the value must
        // equal it ignoring case.
        _conditions.Add((user, _, _) =>
            user.Claims.TryGetValue(claimType, out var value)
            && (claimValue == null || string.Equals(value, claimValue, StringComparison.OrdinalIgnoreCase)));
        return this;
    }

    /// <summary>
    /// Requires the current UTC hour to be within the window; windows may wrap around midnight.
    /// </summary>
    public AbacPolicyBuilder RequireTimeWindow(int startHour, int endHour)
    {
        _conditions.Add((_, _, _) =>
        {
            // The hour is read at evaluation time in UTC, not when the condition is added.
            var hour = DateTimeOffset.UtcNow.Hour;
            // Start is inclusive and end exclusive. Example: 9 to 17 passes at hours 9 through 16;
            // 22 to 6 takes the wrapping branch and passes at 22, 23 and 0 through 5. Equal start
            // and end take this branch and never pass.
            if (startHour <= endHour)
            {
                return hour >= startHour && hour < endHour;
            }
            return hour >= startHour || hour < endHour;
        });
        return this;
    }

    public AbacPolicyBuilder RequireDaysOfWeek(params DayOfWeek[] days)
    {
        // Uses the UTC day, which can differ from the caller's local day near midnight.
        _conditions.Add((_, _, _) => days.Contains(DateTimeOffset.UtcNow.DayOfWeek));
        return this;
    }

    public AbacPolicyBuilder Require(Func<ICurrentUser, bool> condition)
    {
        _conditions.Add((user, _, _) => condition(user));
        return this;
    }

    public AbacPolicyBuilder Require<TResource>(Func<ICurrentUser, TResource?, bool> condition)
    {
        _conditions.Add((user, resource, _) =>
        {
            if (resource is TResource typedResource)
            {
                return condition(user, typedResource);
            }
            // A null resource or one of another type reaches the condition as default(TResource)
            // instead of failing, so the condition must handle that value itself.
            return condition(user, default);
        });
        return this;
    }

    public AbacPolicyBuilder RequireWithContext(Func<ICurrentUser, object?, IDictionary<string, object>?, bool> condition)
    {
        // Added unchanged; it gets the resource as object and the same context dictionary passed
        // to Evaluate.
        _conditions.Add(condition);
        return this;
    }

    public AbacPolicyBuilder RequireContextValue(string key, object expectedValue)
    {
        _conditions.Add((_, _, context) =>
            context != null && context.TryGetValue(key, out var value) && Equals(value, expectedValue));
        return this;
    }

    /// <summary>
    /// Requires a resource property to match a user attribute (UserId, Email, DisplayName or Claims.&lt;type&gt;).
    /// </summary>
    public AbacPolicyBuilder RequireAttributeMatch(string resourceProperty, string userAttribute)
    {
        _conditions.Add((user, resource, _) =>
        {
            if (resource == null)
            {
                return false;
            }

            var property = resource.GetType().GetProperty(resourceProperty);
            if (property == null)
            {
                return false;
            }

            // A null property value fails the match below, whatever the user attribute holds.
            var resourceValue = property.GetValue(resource)?.ToString();

            string? userValue;
            switch (userAttribute)
            {
                case "UserId":
                    userValue = user.UserId;
                    break;
                case "Email":
                    userValue = user.Email;
                    break;
                case "DisplayName":
                    userValue = user.DisplayName;
                    break;
                default:
                    // "Claims." is seven characters, so "Claims.dept" looks up claim type "dept".
                    // Any other unrecognised attribute yields null, which never equals the
                    // non-null resource value.
                    if (userAttribute.StartsWith("Claims."))
                    {
                        userValue = user.Claims.TryGetValue(userAttribute.Substring(7), out var claimValue) ? claimValue : null;
                    }
                    else
                    {
                        userValue = null;
                    }
                    break;
            }

            return resourceValue != null && string.Equals(resourceValue, userValue, StringComparison.OrdinalIgnoreCase);
        });
        return this;
    }

    public IAbacPolicy Build()
    {
        // ToList gives each built policy its own list, so one builder can produce several policies
        // and conditions added afterwards only affect later builds.
        return new BuiltAbacPolicy(_name, _description, _priority, _isEnabled, _conditions.ToList());
    }

    /// <summary>
    /// Policy produced by the builder.
    /// </summary>
    private class BuiltAbacPolicy : IAbacPolicy
    {
        private readonly List<Func<ICurrentUser, object?, IDictionary<string, object>?, bool>> _conditions;
        /// <summary>
        /// Reset at the start of each Evaluate and overwritten by the next one, so GetDenialReason
        /// must be read after Evaluate and before this instance evaluates again.
        /// </summary>
        private string? _denialReason;

        public BuiltAbacPolicy(
            string name,
            string? description,
            int priority,
            bool isEnabled,
            List<Func<ICurrentUser, object?, IDictionary<string, object>?, bool>> conditions)
        {
            Name = name;
            Description = description;
            Priority = priority;
            IsEnabled = isEnabled;
            _conditions = conditions;
        }

        public string Name { get; }
        public string? Description { get; }
        public int Priority { get; }
        public bool IsEnabled { get; }

        public bool Evaluate<TResource>(ICurrentUser user, TResource? resource, IDictionary<string, object>? context)
        {
            // Cleared first so a success does not leave the reason from an earlier failed call.
            _denialReason = null;

            var conditionIndex = 0;
            // An empty condition list falls through and permits.
            foreach (var condition in _conditions)
            {
                if (!condition(user, resource, context))
                {
                    // Example: with three conditions where the second returns false, the reason
                    // names condition #2 and the third is never called.
                    _denialReason = $"Policy '{Name}' condition #{conditionIndex + 1} failed";
                    return false;
                }
                conditionIndex++;
            }

            return true;
        }

        public string? GetDenialReason()
        {
            return _denialReason;
        }
    }
}

/// <summary>
/// Extension methods for registering ABAC policies with the provider.
/// </summary>
public static class AbacPolicyProviderExtensions
{
    /// <summary>
    /// Adds a policy to the provider (convenience extension).
    /// </summary>
    public static InMemoryAbacPolicyProvider AddPolicy(
        this InMemoryAbacPolicyProvider provider,
        AbacPolicyBuilder builder)
    {
        // The policy is built at registration, so builder changes made afterwards are not
        // reflected in the registered policy.
        provider.AddPolicy(builder.Build());
        return provider;
    }

    /// <summary>
    /// Adds a policy to the provider for a specific resource type and action.
    /// </summary>
    public static InMemoryAbacPolicyProvider AddPolicyForResource(
        this InMemoryAbacPolicyProvider provider,
        string resourceType,
        string action,
        AbacPolicyBuilder builder)
    {
        provider.AddPolicyForResource(resourceType, action, builder.Build());
        return provider;
    }

    /// <summary>
    /// Adds a global policy (applies to all resources and actions).
    /// </summary>
    public static InMemoryAbacPolicyProvider AddGlobalPolicy(
        this InMemoryAbacPolicyProvider provider,
        AbacPolicyBuilder builder)
    {
        provider.AddPolicyForResource("*", "*", builder.Build());
        return provider;
    }

    /// <summary>
    /// Adds a policy for a specific resource type (all actions).
    /// </summary>
    public static InMemoryAbacPolicyProvider AddResourcePolicy(
        this InMemoryAbacPolicyProvider provider,
        string resourceType,
        AbacPolicyBuilder builder)
    {
        provider.AddPolicyForResource(resourceType, "*", builder.Build());
        return provider;
    }

    /// <summary>
    /// Adds a policy for a specific action (all resource types).
    /// </summary>
    public static InMemoryAbacPolicyProvider AddActionPolicy(
        this InMemoryAbacPolicyProvider provider,
        string action,
        AbacPolicyBuilder builder)
    {
        provider.AddPolicyForResource("*", action, builder.Build());
        return provider;
    }
}
