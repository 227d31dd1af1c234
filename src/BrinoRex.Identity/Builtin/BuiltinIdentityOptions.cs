using BrinoRex.Identity.Offline;

namespace BrinoRex.Identity.Builtin;

/// <summary>
/// 内置认证选项
/// </summary>
public class BuiltinIdentityOptions
{
    /// <summary>
    /// 默认登录用户（可选）
    /// </summary>
    public BuiltinUser? DefaultUser { get; set; }

    /// <summary>
    /// 可选用户列表（用于演示切换）
    /// </summary>
    public List<BuiltinUser> Users { get; set; } = new(DemoUsers.GetAll());

    /// <summary>
    /// 是否启用演示登录
    /// </summary>
    public bool EnableDemoLogin { get; set; } = true;

    /// <summary>
    /// 模拟登录延迟（毫秒）
    /// </summary>
    public int LatencyMs { get; set; } = 500;

    /// <summary>
    /// 是否模拟延迟
    /// </summary>
    public bool SimulateLatency { get; set; } = false;

    /// <summary>
    /// 是否启用共享资料（演示模式）
    /// </summary>
    public bool EnableSharedProfile { get; set; } = true;

    /// <summary>
    /// 是否启用多租户支持（演示模式）
    /// </summary>
    public bool EnableMultiTenant { get; set; } = true;

    /// <summary>
    /// 是否启用共享资料管理（演示模式）
    /// </summary>
    public bool EnableSharedProfileAdmin { get; set; } = true;

    /// <summary>
    /// 是否启用偏好设置功能（演示模式）
    /// </summary>
    public bool EnablePreferences { get; set; } = true;


    /// <summary>
    /// 偏好设置的作用域路径（默认为根路径 "/"）
    /// </summary>
    public string PreferencesScopePath { get; set; } = "/";

    /// <summary>
    /// 是否自动为演示用户添加演示偏好数据（默认 true）
    /// </summary>
    public bool SeedDemoPreferences { get; set; } = true;

    /// <summary>
    /// 是否启用访客登录入口（后端实现无关的 UI 层可见性开关）。
    /// </summary>
    /// <remarks>
    /// 控制登录页是否显示「访客登录」按钮。
    /// 该开关只影响 UI 可见性，不改变 IIdentityService 的任何 API 契约；
    /// 即便为 <c>true</c>，真正激活访客身份仍需用户在登录页显式点击「访客登录」按钮
    /// （IGuestLoginService.StartAsync），不会有任何 Provider 在 StartAsync 后自动激活访客。
    /// </remarks>
    public bool AllowGuest { get; set; } = true;

    /// <summary>
    /// 访客用户ID
    /// </summary>
    public string GuestUserId { get; set; } = "guest";

    /// <summary>
    /// 访客显示名称
    /// </summary>
    public string GuestDisplayName { get; set; } = "访客";

    #region 离线认证选项 / Offline Authentication Options

    /// <summary>
    /// 是否启用离线支持（默认 true）
    /// </summary>
    public bool EnableOfflineSupport { get; set; } = true;

    /// <summary>
    /// 离线宽限期
    /// </summary>
    public TimeSpan OfflineGracePeriod { get; set; } = TimeSpan.FromHours(24);

    /// <summary>
    /// 离线访问级别
    /// </summary>
    public OfflineAccessLevel OfflineAccessLevel { get; set; } = OfflineAccessLevel.ReadOnly;

    #endregion
}
