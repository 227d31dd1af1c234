/*
 * Grants access when a named property read from the resource equals a chosen attribute of the
 * current user. The resource value comes from reflection and the user value from a fixed set of
 * attribute names or a claim. The two values go to a supplied comparer, or to a text comparison
 * when none was given. Every denial path sets a reason before returning false.
 */
using BrinoRex.Core.Identity;
using System.Collections.Generic;
using System.Reflection;

namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Policy that matches resource attribute to user attribute
/// </summary>
public class AttributeMatchPolicy : AbacPolicyBase
{
    private readonly string _resourceProperty;
    private readonly string _userAttribute;
    private readonly Func<object?, object?, bool>? _comparer;

    public AttributeMatchPolicy(
        string resourceProperty,
        string userAttribute,
        Func<object?, object?, bool>? comparer = null)
    {
        _resourceProperty = resourceProperty;
        _userAttribute = userAttribute;
        _comparer = comparer;
    }

    public override string Name => "AttributeMatch";
    public override string Description => $"Requires resource.{_resourceProperty} to match user.{_userAttribute}";

    public override bool Evaluate<TResource>(ICurrentUser user, TResource? resource, IDictionary<string, object?>? context)
        where TResource : default
    {
        if (resource is null)
        {
            SetDenialReason("No resource provided");
            return false;
        }

        // Get resource property value
        var resourceType = typeof(TResource);
        // The lookup uses the compile-time type argument TResource, not the runtime type, and is
        // case-sensitive, so a property declared only on a derived type is not found and the call
        // denies.
        var prop = resourceType.GetProperty(_resourceProperty);
        
        if (prop is null)
        {
            SetDenialReason($"Resource does not have property '{_resourceProperty}'");
            return false;
        }

        // The user value is then taken from UserId, Email or DisplayName, or, for names like
        // "Claims.dept", from user.Claims under the part after the seven-character prefix
        // ("dept"); any other name yields null.
        var resourceValue = prop.GetValue(resource);

        // Get user attribute value
        var userValue = _userAttribute switch
        {
            "UserId" => user.UserId,
            "Email" => user.Email,
            "DisplayName" => user.DisplayName,
            _ when _userAttribute.StartsWith("Claims.") => user.Claims.TryGetValue(_userAttribute[7..], out var claimVal) ? claimVal : null,
            _ => null
        };

        // Compare
        var comparer = _comparer ?? DefaultComparer;
        if (comparer(resourceValue, userValue))
        {
            return true;
        }

        SetDenialReason($"Resource.{_resourceProperty} '{resourceValue}' does not match User.{_userAttribute} '{userValue}'");
        return false;
    }

    /// <summary>
    /// Compares the ToString forms ignoring case, so a Guid property and the same Guid held as
    /// upper-case text match. A null on either side, including both sides null, never matches, so a
    /// missing value cannot grant access.
    /// </summary>
    private static bool DefaultComparer(object? a, object? b)
    {
        if (a is null && b is null) return false;
        if (a is null || b is null) return false;
        return string.Equals(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
    }
}
