/*
 * Defines five fixed demo identities, ways to look them up, and the mutable user and
 * tenant-membership types they are built from. Each static property has an expression body that
 * builds a new MockUser on every read, so a caller can change a returned user without affecting
 * later reads. GetAll builds a new five-element list on each call in a fixed order: admin,
 * standard, developer, guest, multi-tenant. GetById and GetByEmail scan that list with ordinal,
 * case-insensitive comparison and return the first match, or null when nothing matches (a null
 * argument included).
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrinoRex.Identity.Mock
{
    /// <summary>
    /// 预定义的 Demo 用户集合，用于 Mock 模式下的用户切换 Demo。
    /// 每个用户预设不同的路径、角色、权限和租户。
    /// </summary>
    public static class DemoUsers
    {
        /// <summary>
        /// 管理员用户 — 拥有完整权限，访问所有路径
        /// </summary>
        public static MockUser Admin => new()
        {
            UserId = "demo-admin",
            DisplayName = "管理员",
            Email = "admin@demo.example",
            AvatarUrl = "https://api.dicebear.com/7.x/avataaars/svg?seed=admin",
            Roles = ["admin", "user"],
            Groups = ["/Engineering", "/Management"],
            Permissions = ["*"],
            ClientRoles = new()
            {
                ["role-set-devtools"] = ["editor", "publisher", "task-manager"],
                ["role-set-admin"] = ["approver", "hr-admin"]
            },
            TenantMemberships =
            [
                new MockTenantMembership
                {
                    // The first four demo users each belong only to this one tenant and differ in
                    // its roles and ownership. This gives a single-organization baseline to
                    // compare against the multi-tenant user.
                    TenantId = "demo-org",
                    TenantName = "Demo Organization",
                    Roles = ["owner"],
                    IsOwner = true
                }
            ]
        };

        /// <summary>
        /// 标准用户 — 销售团队成员，仅访问 /Sales 路径
        /// </summary>
        public static MockUser StandardUser => new()
        {
            UserId = "demo-user",
            DisplayName = "销售用户",
            Email = "user@demo.example",
            AvatarUrl = "https://api.dicebear.com/7.x/avataaars/svg?seed=user",
            Roles = ["user"],
            Groups = ["/Sales/North"],
            Permissions = ["read", "write"],
            ClientRoles = new()
            {
                ["role-set-devtools"] = ["viewer"]
            },
            TenantMemberships =
            [
                new MockTenantMembership
                {
                    // This is the same tenant as the admin's, but with the member role and no
                    // ownership. Two users can then be compared inside one organization.
                    TenantId = "demo-org",
                    TenantName = "Demo Organization",
                    Roles = ["member"],
                    IsOwner = false
                }
            ]
        };

        /// <summary>
        /// 开发者用户 — 前端开发团队，访问 /Engineering/Frontend
        /// </summary>
        public static MockUser Developer => new()
        {
            UserId = "demo-dev",
            DisplayName = "前端开发",
            Email = "dev@demo.example",
            AvatarUrl = "https://api.dicebear.com/7.x/avataaars/svg?seed=developer",
            Roles = ["user"],
            Groups = ["/Engineering/Frontend"],
            Permissions = ["read", "write"],
            ClientRoles = new()
            {
                ["role-set-devtools"] = ["editor", "viewer"]
            },
            TenantMemberships =
            [
                new MockTenantMembership
                {
                    // The developer's membership is identical to the standard user's. Differences
                    // between these two users come from Groups and ClientRoles, not from tenancy.
                    TenantId = "demo-org",
                    TenantName = "Demo Organization",
                    Roles = ["member"],
                    IsOwner = false
                }
            ]
        };

        /// <summary>
        /// 访客用户 — 仅查看权限，HR 权限不足（预期 Forbidden）
        /// </summary>
        public static MockUser Guest => new()
        {
            UserId = "demo-guest",
            DisplayName = "HR访客",
            Email = "guest@demo.example",
            AvatarUrl = "https://api.dicebear.com/7.x/avataaars/svg?seed=guest",
            Roles = ["guest"],
            Groups = ["/HR"],
            Permissions = ["read"],
            TenantMemberships =
            [
                new MockTenantMembership
                {
                    // Guest sets no ClientRoles, so it keeps MockUser's empty dictionary. Its
                    // roles here and in Roles are the narrowest of the five users.
                    TenantId = "demo-org",
                    TenantName = "Demo Organization",
                    Roles = ["viewer"],
                    IsOwner = false
                }
            ]
        };

        /// <summary>
        /// 多租户用户 — 属于多个组织，可切换租户
        /// </summary>
        public static MockUser MultiTenantUser => new()
        {
            UserId = "demo-multi",
            DisplayName = "多组织用户",
            Email = "multi@demo.example",
            AvatarUrl = "https://api.dicebear.com/7.x/avataaars/svg?seed=multi",
            Roles = ["user"],
            Groups = ["/Engineering/Backend", "/Sales"],
            Permissions = ["read", "write"],
            TenantMemberships =
            [
                new MockTenantMembership
                {
                    // Only this user has more than one membership: three tenants with different
                    // roles, and ownership on the first alone. MultiTenantUser also sets no
                    // ClientRoles.
                    TenantId = "org-alpha",
                    TenantName = "Alpha Corp",
                    Roles = ["admin"],
                    IsOwner = true
                },
                new MockTenantMembership
                {
                    TenantId = "org-beta",
                    TenantName = "Beta Inc",
                    Roles = ["member"],
                    IsOwner = false
                },
                new MockTenantMembership
                {
                    TenantId = "org-gamma",
                    TenantName = "Gamma LLC",
                    Roles = ["viewer"],
                    IsOwner = false
                }
            ]
        };

        /// <summary>
        /// 获取所有预定义的 Demo 用户。
        /// </summary>
        public static IReadOnlyList<MockUser> GetAll() =>
        [
            Admin,
            StandardUser,
            Developer,
            Guest,
            MultiTenantUser
        ];

        /// <summary>
        /// 根据用户 ID 获取预定义用户。
        /// </summary>
        public static MockUser? GetById(string userId) =>
            GetAll().FirstOrDefault(u => u.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// 根据邮箱获取预定义用户。
        /// </summary>
        public static MockUser? GetByEmail(string email) =>
            GetAll().FirstOrDefault(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A plain settable data holder with no validation. String identity fields start as empty
    /// strings and collections start empty, so an object-initializer that skips a member still
    /// yields usable non-null values.
    /// </summary>
    public class MockUser
    {
        /// <summary>
        /// The lookups in DemoUsers call Equals directly on UserId and Email, so these start as
        /// empty strings rather than null.
        /// </summary>
        public string UserId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Email { get; set; } = "";
        /// <summary>
        /// AvatarUrl is the only nullable member, and each demo user fills it.
        /// </summary>
        public string? AvatarUrl { get; set; }

        public List<string> Roles { get; set; } = [];
        public List<string> Groups { get; set; } = [];
        /// <summary>
        /// The admin's single "*" entry is stored as an ordinary string. No wildcard meaning is
        /// applied in this type.
        /// </summary>
        public List<string> Permissions { get; set; } = [];

        /// <summary>
        /// One entry per tenant. Order is kept as written, so the multi-tenant user's owned tenant
        /// comes first.
        /// </summary>
        public List<MockTenantMembership> TenantMemberships { get; set; } = [];
        /// <summary>
        /// The key is a role-set name and the value lists the roles granted within it. For example,
        /// the admin gets three roles under one key and two under another.
        /// </summary>
        public Dictionary<string, List<string>> ClientRoles { get; set; } = [];
        /// <summary>
        /// No demo user sets extra claims, so this stays empty for all five.
        /// </summary>
        public Dictionary<string, string> AdditionalClaims { get; set; } = [];
    }

    /// <summary>
    /// One user's standing in one tenant. IsOwner is stored separately from Roles, and the demo
    /// data sets it true together with the "owner" or "admin" role.
    /// </summary>
    public class MockTenantMembership
    {
        public string TenantId { get; set; } = "";
        public string TenantName { get; set; } = "";
        public List<string> Roles { get; set; } = [];
        public bool IsOwner { get; set; }
    }
}
