/*
 * Drives the built-in demo identity and its companion services directly: login, restore and logout
 * across instances sharing one InMemoryIdentityStorage, token expiry and refresh, wildcard
 * permissions and group hierarchy, tenant memberships and administration, shared profiles, and the
 * offline grace period. Companion services receive the same BuiltinIdentityOptions and identity
 * instance from the Builtin helper, so they follow its login and logout. The last test resolves
 * everything from a DI scope after AddBrinoRexIdentityMock and checks that the registered services
 * act on one current user.
 */
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Admin;
using BrinoRex.Identity.Builtin;
using BrinoRex.Identity.Mock;
using DemoUsers = BrinoRex.Identity.Builtin.DemoUsers;
using BrinoRex.Identity.Preferences;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Identity.Tests;

public class DemoIdentityTests
{
    /// <summary>
    /// Applies the optional configure callback before the service is built, and returns the options
    /// too so tests can hand them to tenant and profile services; each call gets its own
    /// BuiltinCurrentUser.
    /// </summary>
    private static (BuiltinIdentityOptions Options, BuiltinIdentityService Identity) Builtin(
        IIdentityStorage? storage = null, Action<BuiltinIdentityOptions>? configure = null)
    {
        var options = new BuiltinIdentityOptions();
        configure?.Invoke(options);
        return (options, new BuiltinIdentityService(options, new BuiltinCurrentUser(), storage));
    }

    [Fact]
    public async Task Builtin_identity_restores_saved_user_logs_in_and_out()
    {
        var storage = new InMemoryIdentityStorage();
        var (_, first) = Builtin(storage);
        await first.InitializeAsync();
        // Nothing is saved yet, so initialization falls back to the guest user.
        Assert.Equal("guest", first.CurrentUser.UserId);

        await first.LoginAsAsync("demo-dev");
        Assert.True(first.IsSessionValid);
        Assert.StartsWith("builtin.", await first.GetAccessTokenAsync());

        // A second service over the same storage restores the saved login on InitializeAsync.
        var (_, restored) = Builtin(storage);
        await restored.InitializeAsync();
        Assert.Equal("demo-dev", restored.CurrentUser.UserId);

        await restored.LogoutAsync();
        Assert.Equal("guest", restored.CurrentUser.UserId);
        // Logout also clears what was saved, so a third instance starts as guest again.
        var (_, afterLogout) = Builtin(storage);
        await afterLogout.InitializeAsync();
        Assert.Equal("guest", afterLogout.CurrentUser.UserId);

        // An id that is not a demo user is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => restored.LoginAsAsync("nobody"));
    }

    [Fact]
    public async Task Builtin_identity_falls_back_to_default_user_or_signs_out_without_guest()
    {
        // DefaultUser replaces guest as the start user when nothing is saved.
        var (_, withDefault) = Builtin(configure: o => o.DefaultUser = DemoUsers.Admin);
        await withDefault.InitializeAsync();
        Assert.Equal("demo-admin", withDefault.CurrentUser.UserId);

        // With guests disallowed, startup and logout both leave no one signed in, logout still
        // raises UserLoggedOut, and refreshing with no user returns false.
        var (_, noGuest) = Builtin(configure: o => o.AllowGuest = false);
        var loggedOut = false;
        noGuest.UserLoggedOut += () => loggedOut = true;
        await noGuest.InitializeAsync();
        Assert.False(noGuest.CurrentUser.IsAuthenticated);
        await noGuest.LoginAsAsync("demo-user");
        await noGuest.LogoutAsync();
        Assert.True(loggedOut);
        Assert.False(noGuest.CurrentUser.IsAuthenticated);
        Assert.False(await noGuest.RefreshTokenAsync());
    }

    [Fact]
    public async Task Builtin_token_refresh_and_simulated_expiry()
    {
        var (_, identity) = Builtin();
        await identity.LoginAsAsync("demo-user");
        var expired = false;
        identity.SessionExpired += () => expired = true;

        // SessionExpired fires inside SimulateTokenExpiration, since it is asserted right after;
        // the session stays invalid until RefreshTokenAsync restores it.
        identity.SimulateTokenExpiration();
        Assert.True(expired);
        Assert.False(await identity.CheckSessionAsync());
        Assert.True(await identity.RefreshTokenAsync());
        Assert.True(await identity.CheckSessionAsync());
    }

    [Fact]
    public void Builtin_current_user_wildcards_group_hierarchy_and_client_roles()
    {
        var admin = new BuiltinCurrentUser();
        admin.SetUser(DemoUsers.Admin);
        var dev = new BuiltinCurrentUser();
        dev.SetUser(new BuiltinUser { UserId = "d", Permissions = new() { "data:*" }, Groups = new() { "/Engineering/Frontend" } });

        // Admin's permissions match any permission, and "data:*" matches every "data:" permission
        // but nothing under another prefix.
        Assert.True(admin.HasPermission("anything:at-all"));
        Assert.True(dev.HasPermission("data:read"));
        Assert.False(dev.HasPermission("billing:read"));
        // Group checks accept the bare parent name and the exact path, but not a partial segment
        // ("/Engineering/Front") or a child group the user does not hold.
        Assert.True(dev.IsInGroup("Engineering"));
        Assert.True(dev.IsInGroup("/Engineering/Frontend"));
        Assert.False(dev.IsInGroup("/Engineering/Front"));
        Assert.False(dev.IsInGroup("/Engineering/Frontend/Web"));
        Assert.True(admin.HasClientRole("role-set-admin", "HR-ADMIN"));
        // An unknown client id gives an empty list.
        Assert.Empty(admin.GetClientRoles("unknown-client"));
        Assert.Equal("admin@demo.brinorex.com", admin.Claims["email"]);
    }

    [Fact]
    public async Task Builtin_tenant_context_loads_memberships_and_switches()
    {
        var (options, identity) = Builtin();
        var tenants = new BuiltinTenantContext(options, identity);
        ITenant? changedTo = null;
        tenants.TenantChanged += t => changedTo = t;

        // Logging in loads the memberships; the first, org-alpha, becomes current, and owner
        // status there grants any permission.
        await identity.LoginAsAsync("demo-multi");
        Assert.Equal(3, tenants.Memberships.Count);
        Assert.Equal("org-alpha", tenants.CurrentTenantId);
        Assert.True(tenants.HasPermission("anything:delete"));      // owner

        // Tenant ids compare case-insensitively, and TenantChanged reports the stored lower-case
        // id.
        await tenants.SwitchTenantAsync("ORG-BETA");
        Assert.Equal("org-beta", changedTo?.TenantId);
        Assert.False(tenants.HasPermission("blog:write"));
        Assert.True(tenants.IsInRole("member"));
        // Switching to a tenant the user is not a member of throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tenants.SwitchTenantAsync("demo-org"));

        await identity.LogoutAsync();                              // back to guest: no memberships
        Assert.Empty(tenants.Memberships);
    }

    [Fact]
    public async Task Builtin_tenant_service_manages_tenants_and_members()
    {
        // The service starts with seeded demo tenants; demo-org has three members.
        var service = new BuiltinTenantService(new BuiltinIdentityOptions());
        Assert.Equal(3, (await service.GetMembersAsync("demo-org")).Count);

        // The tenant id is the name in lower case, so "ACME" then collides with "acme".
        var tenant = await service.CreateTenantAsync("Acme", "Acme Ltd");
        Assert.Equal("acme", tenant.TenantId);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateTenantAsync("ACME"));
        await service.UpdateTenantAsync(new Tenant { TenantId = "acme", Name = "Acme", DisplayName = "Acme Inc" });
        Assert.Equal("Acme Inc", (await service.GetTenantAsync("acme"))!.DisplayName);

        // New members get the single role "member"; adding the same user twice throws.
        await service.AddMemberAsync("acme", "demo-user");
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddMemberAsync("acme", "demo-user"));
        Assert.Equal(new[] { "member" }, (await service.GetMembersAsync("acme"))[0].Roles);
        await service.UpdateMemberRolesAsync("acme", "demo-user", new[] { "editor" });
        await service.SetOwnerAsync("acme", "demo-user");
        var member = (await service.GetMembersAsync("acme")).Single();
        // The display name comes from the seeded demo user, and both the role update and the owner
        // flag stick.
        Assert.Equal(("销售用户", true, "editor"), (member.DisplayName, member.IsOwner, member.Roles.Single()));
        // An owner cannot be removed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RemoveMemberAsync("acme", "demo-user"));

        await service.DeleteTenantAsync("acme");
        Assert.Null(await service.GetTenantAsync("acme"));
        // After acme is deleted only the four seeded tenants remain, in this order.
        Assert.Equal(new[] { "demo-org", "org-alpha", "org-beta", "org-gamma" },
            (await service.ListTenantsAsync()).Select(t => t.TenantId));
    }

    [Fact]
    public async Task Builtin_shared_profile_and_admin_service()
    {
        var (options, identity) = Builtin();
        var profiles = new BuiltinSharedProfileService(options, identity);
        var admin = new BuiltinSharedProfileAdminService(profiles, options);
        // Before any login there is no profile to return.
        Assert.Null(await profiles.GetSharedProfileAsync());

        await identity.LoginAsAsync("demo-user");
        // Known keys map onto typed fields, so "theme" reads back as "ThemePreference" and
        // "language" as PreferredLanguage, while an unknown key such as "nickname" is kept as it
        // is.
        await profiles.UpdateSharedProfileAsync(new Dictionary<string, object?> { ["theme"] = "dark", ["nickname"] = "Sal" });
        await profiles.UpdateFieldAsync("language", "fr-FR");
        Assert.Equal("dark", profiles.GetField<string>("ThemePreference"));
        Assert.Equal("Sal", profiles.GetField<string>("nickname"));
        // A missing field returns the supplied default, 7.
        Assert.Equal(7, profiles.GetField("missing", 7));
        Assert.Equal("fr-FR", (await admin.GetProfileAsync("demo-user"))!.PreferredLanguage);

        // The admin service patches and replaces profiles of other users; UpdateProfileAsync on an
        // unknown id creates a profile and fills in its UserId.
        await admin.PatchProfileAsync("demo-dev", new Dictionary<string, object?> { ["timezone"] = "Europe/Paris" });
        await admin.UpdateProfileAsync("new-user", new SharedProfile { DisplayName = "New" });
        Assert.Equal("Europe/Paris", (await admin.GetProfileAsync("demo-dev"))!.Timezone);
        Assert.Equal("new-user", (await admin.GetProfileAsync("new-user"))!.UserId);
        await admin.DeleteProfileAsync("new-user");
        Assert.Null(await admin.GetProfileAsync("new-user"));
        Assert.Equal(4, (await admin.GetAllProfilesAsync()).Count);
    }

    [Fact]
    public async Task Builtin_offline_cache_keeps_user_within_grace_period_only()
    {
        // The grace period runs 24 hours from when the auth state was cached.
        var options = new IdentityOptions { Offline = new OfflineOptions { GracePeriod = TimeSpan.FromHours(24) } };
        var offline = new BuiltinOfflineAuthenticationService(options);
        var user = new BuiltinCurrentUser();
        user.SetUser(DemoUsers.Developer);
        var expired = false;
        offline.GracePeriodExpired += () => expired = true;

        await offline.CacheAuthStateAsync(user);
        offline.SimulateGoOffline();
        // Backdating the cache by 23 hours leaves about one hour; the 59 to 61 minute range allows
        // for time passing during the test.
        offline.SetCachedTimeAgo(23);
        Assert.True(offline.IsInGracePeriod);
        Assert.InRange(offline.GracePeriodRemaining!.Value, TimeSpan.FromMinutes(59), TimeSpan.FromMinutes(61));
        var cached = await offline.GetCachedAuthStateAsync();
        // The cached state keeps the user's groups, so group checks work offline.
        Assert.Equal(("demo-dev", true), (cached!.UserId, cached.IsInGroup("/Engineering")));

        // At 25 hours the period has passed: the cache is no longer returned and
        // GracePeriodExpired has fired.
        offline.SetCachedTimeAgo(25);
        Assert.False(offline.IsInGracePeriod);
        Assert.Null(await offline.GetCachedAuthStateAsync());
        Assert.True(expired);
    }

    [Fact]
    public async Task Mock_registration_wires_identity_tenants_profiles_and_preferences()
    {
        // Latency simulation is off so calls complete without delay.
        var services = new ServiceCollection().AddBrinoRexIdentityMock(o => o.SimulateLatency = false);
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        var sp = scope.ServiceProvider;

        var identity = sp.GetRequiredService<IIdentityService>();
        var tenants = sp.GetRequiredService<ITenantContext>();
        var profiles = sp.GetRequiredService<ISharedProfileService>();
        var prefs = sp.GetRequiredService<IUserPreferencesService>();
        var profileAdmin = sp.GetRequiredService<ISharedProfileAdminService>();
        await identity.InitializeAsync();

        // Login by demo id exists only on the concrete mock type, hence the cast.
        await ((MockIdentityService)identity).LoginAsAsync("demo-admin");
        // ICurrentUser resolved from the same scope shows the logged-in user, so identity and this
        // service share the user.
        var user = sp.GetRequiredService<ICurrentUser>();
        Assert.Equal("demo-admin", user.UserId);
        Assert.NotEmpty(tenants.Memberships);
        // Switches to the last membership to show switching away from the default one.
        await tenants.SwitchTenantAsync(tenants.Memberships[^1].Tenant.TenantId);
        Assert.Equal(tenants.Memberships[^1].Tenant.TenantId, tenants.CurrentTenantId);
        Assert.NotEmpty(await sp.GetRequiredService<ITenantService>().GetMembersAsync(tenants.CurrentTenantId!));

        // A field written through the user's profile service is visible through the admin service
        // for the same user.
        await profiles.UpdateFieldAsync("timezone", "Asia/Tokyo");
        var adminView = await profileAdmin.GetProfileAsync("demo-admin");
        Assert.Equal("Asia/Tokyo", adminView!.Timezone);
        // Preferences start with a seeded theme of "dark".
        Assert.Equal("dark", (await prefs.GetPreferencesAsync()).ThemePreference);   // demo seed
        await prefs.UpdateFieldAsync("preferredLanguage", "en-US");
        Assert.Equal("en-US", (await prefs.GetPreferencesAsync()).PreferredLanguage);

        await identity.LogoutAsync();
        // After logout the same ICurrentUser instance no longer holds demo-admin.
        Assert.NotEqual("demo-admin", user.UserId);
    }
}
