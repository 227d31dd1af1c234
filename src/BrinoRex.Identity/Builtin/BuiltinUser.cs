namespace BrinoRex.Identity.Builtin;

/// <summary>
/// 内置用户定义
/// </summary>
public class BuiltinUser
{
    /// <summary>
    /// 用户 ID
    /// </summary>
    public string UserId { get; set; } = "";

    /// <summary>
    /// 显示名称
    /// </summary>
    public string DisplayName { get; set; } = "";

    /// <summary>
    /// 邮箱
    /// </summary>
    public string Email { get; set; } = "";

    /// <summary>
    /// 头像 URL
    /// </summary>
    public string? AvatarUrl { get; set; }

    /// <summary>
    /// 全局角色
    /// </summary>
    public List<string> Roles { get; set; } = new();

    /// <summary>
    /// 用户组
    /// </summary>
    public List<string> Groups { get; set; } = new();

    /// <summary>
    /// 权限
    /// </summary>
    public List<string> Permissions { get; set; } = new();

    /// <summary>
    /// 租户成员关系
    /// </summary>
    public List<BuiltinTenantMembership> TenantMemberships { get; set; } = new();

    /// <summary>
    /// 客户端级角色
    /// </summary>
    public Dictionary<string, List<string>> ClientRoles { get; set; } = new();

    /// <summary>
    /// 附加声明
    /// </summary>
    public Dictionary<string, string> AdditionalClaims { get; set; } = new();

    /// <summary>
    /// 是否为访客
    /// </summary>
    public bool IsGuest { get; set; }
}

/// <summary>
/// 内置用户租户成员关系定义
/// </summary>
public class BuiltinTenantMembership
{
    /// <summary>
    /// 租户 ID
    /// </summary>
    public string TenantId { get; set; } = "";

    /// <summary>
    /// 租户显示名称
    /// </summary>
    public string TenantName { get; set; } = "";

    /// <summary>
    /// 成员角色
    /// </summary>
    public List<string> Roles { get; set; } = new();

    /// <summary>
    /// 是否为拥有者
    /// </summary>
    public bool IsOwner { get; set; }
}

/// <summary>
/// 预定义演示用户
/// </summary>
public static class DemoUsers
{
    /// <summary>
    /// 管理员用户
    /// </summary>
    public static BuiltinUser Admin => new()
    {
        UserId = "demo-admin",
        DisplayName = "管理员",
        Email = "admin@demo.brinorex.com",
        AvatarUrl = "https://api.dicebear.com/7.x/avataaars/svg?seed=admin",
        Roles = new List<string> { "admin", "user" },
        Groups = new List<string> { "/Engineering", "/Management" },
        Permissions = new List<string> { "*" },
        ClientRoles = new Dictionary<string, List<string>>
        {
            ["role-set-devtools"] = new() { "editor", "publisher", "task-manager" },
            ["role-set-admin"] = new() { "approver", "hr-admin" }
        },
        TenantMemberships = new List<BuiltinTenantMembership>
        {
            new() { TenantId = "demo-org", TenantName = "Demo Organization", Roles = new() { "owner" }, IsOwner = true }
        }
    };

    /// <summary>
    /// 普通用户
    /// </summary>
    public static BuiltinUser StandardUser => new()
    {
        UserId = "demo-user",
        DisplayName = "销售用户",
        Email = "user@demo.brinorex.com",
        AvatarUrl = "https://api.dicebear.com/7.x/avataaars/svg?seed=user",
        Roles = new List<string> { "user" },
        Groups = new List<string> { "/Sales/North" },
        Permissions = new List<string> { "read", "write" },
        ClientRoles = new Dictionary<string, List<string>>
        {
            ["role-set-devtools"] = new() { "viewer" }
        },
        TenantMemberships = new List<BuiltinTenantMembership>
        {
            new() { TenantId = "demo-org", TenantName = "Demo Organization", Roles = new() { "member" }, IsOwner = false }
        }
    };

    /// <summary>
    /// 开发者用户
    /// </summary>
    public static BuiltinUser Developer => new()
    {
        UserId = "demo-dev",
        DisplayName = "前端开发",
        Email = "dev@demo.brinorex.com",
        AvatarUrl = "https://api.dicebear.com/7.x/avataaars/svg?seed=developer",
        Roles = new List<string> { "user" },
        Groups = new List<string> { "/Engineering/Frontend" },
        Permissions = new List<string> { "read", "write" },
        ClientRoles = new Dictionary<string, List<string>>
        {
            ["role-set-devtools"] = new() { "editor", "viewer" }
        },
        TenantMemberships = new List<BuiltinTenantMembership>
        {
            new() { TenantId = "demo-org", TenantName = "Demo Organization", Roles = new() { "member" }, IsOwner = false }
        }
    };

    /// <summary>
    /// 多组织用户 - 属于多个组织
    /// </summary>
    public static BuiltinUser MultiTenantUser => new()
    {
        UserId = "demo-multi",
        DisplayName = "多组织用户",
        Email = "multi@demo.brinorex.com",
        AvatarUrl = "https://api.dicebear.com/7.x/avataaars/svg?seed=multi",
        Roles = new List<string> { "user" },
        Groups = new List<string> { "/Engineering/Backend", "/Sales" },
        Permissions = new List<string> { "read", "write" },
        TenantMemberships = new List<BuiltinTenantMembership>
        {
            new() { TenantId = "org-alpha", TenantName = "Alpha Corp", Roles = new() { "admin" }, IsOwner = true },
            new() { TenantId = "org-beta", TenantName = "Beta Inc", Roles = new() { "member" }, IsOwner = false },
            new() { TenantId = "org-gamma", TenantName = "Gamma LLC", Roles = new() { "viewer" }, IsOwner = false }
        }
    };

    /// <summary>
    /// 获取所有演示用户
    /// </summary>
    public static IReadOnlyList<BuiltinUser> GetAll() => new[]
    {
        Admin,
        StandardUser,
        Developer,
        MultiTenantUser
    };

    /// <summary>
    /// 根据 ID 获取用户
    /// </summary>
    public static BuiltinUser? GetById(string userId) =>
        GetAll().FirstOrDefault(u => u.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 根据邮箱获取用户
    /// </summary>
    public static BuiltinUser? GetByEmail(string email) =>
        GetAll().FirstOrDefault(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
}
