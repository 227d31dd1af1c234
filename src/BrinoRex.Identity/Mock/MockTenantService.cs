/*
 * Adapts mock identity users into builtin users so the inherited builtin tenant logic runs over
 * them, copying each user's fields and tenant memberships into new builtin objects when the
 * service is built.
 */
using BrinoRex.Identity.Builtin;

namespace BrinoRex.Identity.Mock;

/// <summary>
/// Mock 租户服务（演示用，内存存储）：BuiltinTenantService 作用于 MockIdentityOptions 中的用户
/// </summary>
public class MockTenantService : BuiltinTenantService
{
    /// <summary>
    /// The conversion runs once here into a new list, so users added to the mock options afterwards
    /// are not seen by this service.
    /// </summary>
    public MockTenantService(MockIdentityOptions options)
        : base(new BuiltinIdentityOptions { Users = options.Users.Select(ToBuiltinUser).ToList() })
    {
    }

    private static BuiltinUser ToBuiltinUser(MockUser user) => new()
    {
        UserId = user.UserId,
        DisplayName = user.DisplayName,
        Email = user.Email,
        AvatarUrl = user.AvatarUrl,
        TenantMemberships = user.TenantMemberships.Select(m => new BuiltinTenantMembership
        {
            TenantId = m.TenantId,
            TenantName = m.TenantName,
            Roles = m.Roles,
            IsOwner = m.IsOwner
        }).ToList()
    };
}
