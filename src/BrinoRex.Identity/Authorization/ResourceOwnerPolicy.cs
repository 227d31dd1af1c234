/*
 * Grants access when an owner property read from the resource matches the current user's UserId.
 * The property is either named at construction or found by trying OwnerId, then UserId, then
 * CreatedBy. A null resource, a missing property or a null owner value each deny, with a reason
 * set.
 */
using BrinoRex.Core.Identity;
using System.Collections.Generic;
using System.Reflection;

namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Policy that checks if the user owns the resource
/// </summary>
public class ResourceOwnerPolicy : AbacPolicyBase
{
    private readonly string? _ownerProperty;

    public ResourceOwnerPolicy(string? ownerProperty = null)
    {
        _ownerProperty = ownerProperty;
    }

    public override string Name => "ResourceOwner";
    public override string Description => "Requires user to be the owner of the resource";

    public override bool Evaluate<TResource>(ICurrentUser user, TResource? resource, IDictionary<string, object?>? context)
        where TResource : default
    {
        if (resource is null)
        {
            SetDenialReason("No resource provided");
            return false;
        }

        // The properties are looked up on the compile-time type argument, not the runtime type of
        // resource.
        var resourceType = typeof(TResource);
        
        // Try to find owner property
        var ownerProp = !string.IsNullOrEmpty(_ownerProperty)
            ? resourceType.GetProperty(_ownerProperty)
            : resourceType.GetProperty("OwnerId") 
                ?? resourceType.GetProperty("UserId") 
                ?? resourceType.GetProperty("CreatedBy");

        if (ownerProp is null)
        {
            SetDenialReason($"Resource type '{resourceType.Name}' does not have an owner property");
            return false;
        }

        // ToString lets a non-string owner, such as a Guid, be compared as text.
        var ownerId = ownerProp.GetValue(resource)?.ToString();
        
        // The comparison ignores case, so owner "ABC" matches user "abc". A null owner never
        // matches, even when UserId is also null.
        if (ownerId != null && string.Equals(ownerId, user.UserId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        SetDenialReason($"User '{user.UserId}' is not the owner of this resource (owner: '{ownerId}')");
        return false;
    }
}
