using System;
using System.Collections.Generic;

namespace BrinoRex.Identity.Mock;

/// <summary>
/// Options for configuring mock identity service.
/// </summary>
public class MockIdentityOptions
{
    /// <summary>
    /// Default user to log in with (if set).
    /// </summary>
    public MockUser? DefaultUser { get; set; }
    
    /// <summary>
    /// List of available demo users.
    /// </summary>
    public List<MockUser> Users { get; set; } = new(DemoUsers.GetAll());
    
    /// <summary>
    /// Whether to enable demo login buttons in the UI.
    /// </summary>
    public bool EnableDemoLogin { get; set; } = true;
    
    /// <summary>
    /// Delay in milliseconds to simulate network latency (0 = no delay).
    /// </summary>
    public int LatencyMs { get; set; } = 500;
    
    /// <summary>
    /// Whether to simulate network latency for async operations.
    /// </summary>
    public bool SimulateLatency { get; set; }
    
    /// <summary>
    /// Whether to enable shared profile support (default: true for Mock).
    /// </summary>
    public bool EnableSharedProfile { get; set; } = true;
    
    /// <summary>
    /// Whether to enable multi-tenant support (default: true for Mock).
    /// </summary>
    public bool EnableMultiTenant { get; set; } = true;
    
    /// <summary>
    /// Whether to enable shared profile admin service for testing Admin pages (default: true).
    /// </summary>
    public bool EnableSharedProfileAdmin { get; set; } = true;
    
    /// <summary>
    /// Whether to enable preferences support (default: true).
    /// </summary>
    public bool EnablePreferences { get; set; } = true;
    
    /// <summary>
    /// Default scope path for preferences (default: "/").
    /// </summary>
    public string PreferencesScopePath { get; set; } = "/";
    
    /// <summary>
    /// Whether to seed demo preferences for testing (default: true).
    /// </summary>
    public bool SeedDemoPreferences { get; set; } = true;
    
    /// <summary>
    /// Whether to enable offline support for PWA/MAUI apps (default: true).
    /// </summary>
    public bool EnableOfflineSupport { get; set; } = true;
    
    /// <summary>
    /// Grace period for offline access (default: 24 hours).
    /// </summary>
    public TimeSpan OfflineGracePeriod { get; set; } = TimeSpan.FromHours(24);
    
    /// <summary>
    /// Access level for preferences during grace period (default: ReadOnly).
    /// </summary>
    public OfflineAccessLevel OfflineAccessLevel { get; set; } = OfflineAccessLevel.ReadOnly;
}
