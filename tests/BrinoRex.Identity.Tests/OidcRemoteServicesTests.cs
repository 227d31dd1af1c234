/*
 * Runs AddBrinoRexIdentity in a real service collection and checks what it registers: the storage
 * and tenant resolver chosen by the options, authorization under each permission model, the
 * options handed to the WebAssembly OIDC sign-in library, and the HTTP-backed profile,
 * preferences, shared-profile, admin and tenant services. Host builds one scope over browser
 * navigation and JS runtime objects and, in OpenID Connect mode, registers the BrowserSignIn as
 * both authentication state provider and access token provider. SignedIn then initializes the
 * identity service before signing a user in. Servers points every remote endpoint at one
 * in-process StubServer, so two hosts in one test share server data, as the laptop and phone
 * preference sync relies on. ClosedPortUrl gives an endpoint that refuses connections to drive the
 * failure paths.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Admin;
using BrinoRex.Identity.Authorization;
using BrinoRex.Identity.Offline;
using BrinoRex.Identity.Storage;
using BrinoRex.Identity.Tenants;
using BrinoRex.Stubs.Browser;
using BrinoRex.Stubs.Servers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;

namespace BrinoRex.Identity.Tests;

public class OidcRemoteServicesTests
{
    /// <summary>
    /// One HttpClient serves every host in every test and is registered as a singleton in each.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Binding port 0 makes the operating system pick a free port; stopping the listener again
    /// leaves a URL whose requests fail with HttpRequestException.
    /// </summary>
    private static string ClosedPortUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    // AddBrinoRexIdentity over the browser, navigation and (in OpenID Connect mode) sign-in stand-ins; one scope.
    private static (IServiceProvider Services, BrowserSignIn SignIn) Host(Action<IdentityOptions> configure, bool oidc = true)
    {
        var signIn = new BrowserSignIn();
        // The current URI carries ?tenant=acme, and the registration test expects every resolution
        // strategy to come back with "acme" on this host.
        var navigation = new BrowserNavigationManager("https://app.test/", "https://app.test/docs?tenant=acme");
        var services = new ServiceCollection()
            .AddSingleton<NavigationManager>(navigation)
            .AddSingleton<IJSRuntime>(new BrowserJSRuntime(navigation))
            .AddSingleton(Http)
            .AddBrinoRexIdentity(o =>
            {
                // The caller's configure runs after the mode is set, so it can override anything
                // the mode helper filled in.
                if (oidc)
                    o.UseKeycloak("http://127.0.0.1/realms/demo", "app");
                else
                    o.Mode = AuthenticationMode.Mock;
                configure(o);
            });
        // These registrations are added after AddBrinoRexIdentity, and the container resolves the
        // last registration of a service type, so the sign-in object answers for
        // AuthenticationStateProvider and IAccessTokenProvider.
        if (oidc)
            services.AddSingleton<AuthenticationStateProvider>(signIn).AddSingleton<IAccessTokenProvider>(signIn);
        // Each call builds its own container and scope, so scoped services are separate per host
        // while the HttpClient is shared.
        return (services.BuildServiceProvider().CreateScope().ServiceProvider, signIn);
    }

    /// <summary>
    /// Profile and preferences share the profile base path; SyncOnLogin is off so signing in
    /// fetches nothing until a test turns it on, and more runs last to override these settings.
    /// </summary>
    private static Action<IdentityOptions> Servers(StubServer server, Action<IdentityOptions>? more = null) => o =>
    {
        o.ProfileApiEndpoint = server.Url(ProfileServerStub.BasePath);
        o.Preferences = new Preferences.PreferencesOptions { ApiEndpoint = server.Url(ProfileServerStub.BasePath) };
        o.SharedProfile = new SharedProfileOptions
        {
            Enabled = true,
            EnableAdmin = true,
            ApiEndpoint = server.Url(SharedProfileServerStub.BasePath),
            SyncOnLogin = false
        };
        o.MultiTenant = new MultiTenantOptions { Enabled = true, TenantApiEndpoint = server.Url(TenantServerStub.BasePath) };
        more?.Invoke(o);
    };

    /// <summary>
    /// InitializeAsync comes before SignIn so the identity service observes the sign-in; the
    /// tenant:read permission claim is what the authorization checks below rely on.
    /// </summary>
    private static async Task<IServiceProvider> SignedIn(Action<IdentityOptions> configure, string userId = "alice")
    {
        var (services, signIn) = Host(configure);
        await services.GetRequiredService<IIdentityService>().InitializeAsync();
        signIn.SignIn(new Claim("sub", userId), new Claim("name", "Alice"), new Claim("permissions", """["tenant:read"]"""));
        return services;
    }

    [Fact]
    public async Task AddBrinoRexIdentity_registers_a_working_identity_in_either_mode()
    {
        // Maps each RefreshTokenStorage choice to the IIdentityStorage type it must produce.
        var storages = new Dictionary<TokenStorage, Type>
        {
            [TokenStorage.Memory] = typeof(InMemoryIdentityStorage),
            [TokenStorage.SessionStorage] = typeof(SessionStorageIdentityStorage),
            [TokenStorage.LocalStorage] = typeof(LocalStorageIdentityStorage),
            [TokenStorage.ProtectedBrowserStorage] = typeof(ProtectedBrowserStorageIdentityStorage)
        };
        // Only these strategies have a dedicated resolver type to check; for any other strategy
        // only the resolved tenant id is compared.
        var resolvers = new Dictionary<TenantResolutionStrategy, Type>
        {
            [TenantResolutionStrategy.Subdomain] = typeof(SubdomainTenantResolver),
            [TenantResolutionStrategy.PathSegment] = typeof(PathSegmentTenantResolver),
            [TenantResolutionStrategy.Header] = typeof(HeaderTenantResolver),
            [TenantResolutionStrategy.Cookie] = typeof(CookieTenantResolver)
        };
        // Covers every mode, storage and strategy combination, each in a fresh host.
        foreach (var oidc in new[] { false, true })
        foreach (var (storage, type) in storages)
        foreach (var strategy in Enum.GetValues<TenantResolutionStrategy>())
        {
            var (services, _) = Host(o =>
            {
                o.TokenStorage.RefreshTokenStorage = storage;
                o.MultiTenant = new MultiTenantOptions { Enabled = true, ResolutionStrategy = strategy };
            }, oidc);
            Assert.IsType(type, services.GetRequiredService<IIdentityStorage>());
            Assert.Equal("acme", await services.GetRequiredService<ITenantResolver>().ResolveTenantIdAsync());
            if (resolvers.TryGetValue(strategy, out var resolver))
                Assert.IsType(resolver, services.GetRequiredService(resolver));
            Assert.NotNull(services.GetRequiredService<ITenantContext>());
            // No user is signed in yet, in either mode.
            Assert.False(services.GetRequiredService<IIdentityService>().CurrentUser.IsAuthenticated);
            Assert.NotNull(services.GetRequiredService<AuthenticationStateProvider>());
            Assert.NotNull(services.GetRequiredService<IOfflineAuthenticationService>());
            Assert.NotNull(services.GetRequiredService<IUserProfileService>());
            Assert.NotNull(services.GetRequiredService<IUserPreferencesSync>());
        }

        foreach (var model in Enum.GetValues<PermissionModel>())
        {
            var services = await SignedIn(o => o.Authorization.Model = model);
            var user = services.GetRequiredService<ICurrentUser>();
            Assert.Equal(("alice", "Alice"), (user.UserId, user.DisplayName));
            Assert.Same(user, services.GetRequiredService<IIdentityService>().CurrentUser);
            // InMemoryPolicyProvider is not registered under every model; GetService then returns
            // null and the policy step is skipped.
            services.GetService<InMemoryPolicyProvider>()?.AddResourcePolicy("Tenant", "read",
                new PolicyBuilder().WithName("read-tenants").RequirePermission("tenant:read").Build());
            var authorization = services.GetRequiredService<IAuthorizationService>();
            // Under each model the tenant:read permission allows "read" on a Tenant and nothing
            // allows "delete".
            Assert.True(await authorization.AuthorizeAsync(user, new Tenant(), "read"), model.ToString());
            Assert.False(await authorization.AuthorizeAsync(user, new Tenant(), "delete"), model.ToString());
            // IBrinoRexAuthorizationService is registered for every model except RBAC.
            Assert.Equal(model != PermissionModel.RBAC, services.GetService<IBrinoRexAuthorizationService>() != null);
        }
    }

    [Fact]
    public void OpenIdConnect_options_reach_the_sign_in_library()
    {
        var (services, _) = Host(o =>
        {
            o.UseAuth0("tenant.auth0.test", "spa", "https://api.test");
            o.OpenIdConnect!.CallbackPath = "/signin/done";
            o.OpenIdConnect.PostLogoutRedirectUri = "https://app.test/bye";
        });
        // IOptionsSnapshot resolves the library options from the current scope, after the identity
        // options have been mapped onto them.
        var library = services.GetRequiredService<IOptionsSnapshot<RemoteAuthenticationOptions<OidcProviderOptions>>>().Value;
        Assert.Equal(("https://tenant.auth0.test", "spa", "code"),
            (library.ProviderOptions.Authority, library.ProviderOptions.ClientId, library.ProviderOptions.ResponseType));
        Assert.Equal(["openid", "profile", "email"], library.ProviderOptions.DefaultScopes);
        Assert.Equal("https://app.test/bye", library.ProviderOptions.PostLogoutRedirectUri);
        Assert.Equal("https://api.test", library.ProviderOptions.AdditionalProviderParameters["audience"]);
        // Only the log-in paths move with the custom callback: "/signin/done" yields
        // "/signin/login", while the log-out paths keep their "/authentication" defaults.
        Assert.Equal(("/signin/done", "/authentication/logout-callback", "/signin/login", "/authentication/logout"),
            (library.AuthenticationPaths.LogInCallbackPath, library.AuthenticationPaths.LogOutCallbackPath,
             library.AuthenticationPaths.LogInPath, library.AuthenticationPaths.LogOutPath));
        // RedirectUri joins the navigation base URI with the callback path.
        Assert.Equal("https://app.test/signin/done", library.ProviderOptions.RedirectUri);

        // Without an explicit post-logout URI the provider sends the browser back to the signed-out callback path.
        (services, _) = Host(o => o.OpenIdConnect!.SignedOutCallbackPath = "/signin/oidc-signed-out");
        library = services.GetRequiredService<IOptionsSnapshot<RemoteAuthenticationOptions<OidcProviderOptions>>>().Value;
        // With no callback set, RedirectUri falls back to the default
        // "/authentication/login-callback" path.
        Assert.Equal(("https://app.test/authentication/login-callback", "https://app.test/signin/oidc-signed-out"),
            (library.ProviderOptions.RedirectUri, library.ProviderOptions.PostLogoutRedirectUri));
    }

    [Fact]
    public async Task Profile_is_read_and_updated_in_each_storage_mode()
    {
        await using var server = await StubServer.StartAsync();
        // LocalOnly builds the profile from the signed-in user's claims, so it exists without any
        // server call.
        var local = await SignedIn(Servers(server, o => o.ProfileStorage = ProfileStorageMode.LocalOnly));
        var profiles = local.GetRequiredService<IUserProfileService>();
        Assert.Equal(("alice", "Alice"), ((await profiles.GetProfileAsync())!.UserId, (await profiles.GetProfileAsync())!.DisplayName));
        await profiles.UpdateProfileAsync(new SharedProfile { DisplayName = "Local" });
        Assert.Equal("Local", (await profiles.GetProfileAsync())!.DisplayName);

        var remote = (await SignedIn(Servers(server, o => o.ProfileStorage = ProfileStorageMode.RemoteApi)))
            .GetRequiredService<IUserProfileService>();
        // The server has no profile for this user yet; the local update above never reached it.
        Assert.Null(await remote.GetProfileAsync());
        await remote.UpdateProfileAsync(new SharedProfile { DisplayName = "Remote", Timezone = "UTC" });
        Assert.Equal(("Remote", "UTC"), ((await remote.GetProfileAsync())!.DisplayName, (await remote.GetProfileAsync())!.Timezone));

        // Hybrid: the newer server copy replaces the local one, and an update reaches both.
        var services = await SignedIn(Servers(server, o => o.ProfileStorage = ProfileStorageMode.Hybrid));
        var hybrid = services.GetRequiredService<IUserProfileService>();
        // The concrete local service is resolved directly to show that hybrid reads also write the
        // newer server copy locally.
        var localCopy = services.GetRequiredService<LocalUserProfileService>();
        Assert.Equal("Remote", (await hybrid.GetProfileAsync())!.DisplayName);
        Assert.Equal("Remote", (await localCopy.GetProfileAsync())!.DisplayName);
        await hybrid.UpdateProfileAsync(new SharedProfile { DisplayName = "Both" });
        Assert.Equal("Both", (await remote.GetProfileAsync())!.DisplayName);

        // Server unreachable: the local copy is written and read, and goes up once the server answers.
        var options = services.GetRequiredService<IdentityOptions>();
        var endpoint = options.ProfileApiEndpoint;
        // The services read the endpoint from the shared options on each request, so changing it
        // here takes effect at once.
        options.ProfileApiEndpoint = ClosedPortUrl();
        await hybrid.UpdateProfileAsync(new SharedProfile { DisplayName = "Offline" });
        Assert.Equal("Offline", (await hybrid.GetProfileAsync())!.DisplayName);
        // Called directly, the remote service throws, whereas the hybrid update above absorbed the
        // same failure.
        await Assert.ThrowsAsync<HttpRequestException>(() => services.GetRequiredService<RemoteUserProfileService>().GetProfileAsync());
        options.ProfileApiEndpoint = endpoint;
        // Once the endpoint is restored, this ordinary read is what brings the server copy up to
        // date, as the next assertion shows.
        Assert.Equal("Offline", (await hybrid.GetProfileAsync())!.DisplayName);
        Assert.Equal("Offline", (await remote.GetProfileAsync())!.DisplayName);

        var signedOut = Host(Servers(server, o => o.ProfileStorage = ProfileStorageMode.Hybrid)).Services;
        Assert.Null(await signedOut.GetRequiredService<IUserProfileService>().GetProfileAsync());
        // A host where nobody signed in yields null for both reading and updating the profile.
        Assert.Null(await signedOut.GetRequiredService<IUserProfileService>().UpdateProfileAsync(new SharedProfile()));
    }

    [Fact]
    public async Task Preferences_sync_both_ways_and_the_last_write_wins()
    {
        await using var server = await StubServer.StartAsync();
        var laptopServices = await SignedIn(Servers(server));
        var laptop = laptopServices.GetRequiredService<IUserPreferencesSync>();
        var phone = (await SignedIn(Servers(server))).GetRequiredService<IUserPreferencesSync>();

        await laptop.SetPreferenceAsync("theme", "dark");
        await laptop.SetPreferenceAsync("language", "en-US");
        // The first sync pushes both keys and pulls nothing.
        var first = await laptop.SyncAsync();
        Assert.Equal((true, 2, 0), (first.Success, first.ItemsSyncedToServer, first.ItemsSyncedFromServer));

        await phone.SetPreferenceAsync("theme", "light");
        var second = await phone.SyncAsync();
        // The phone's theme is newer than the laptop's, so it goes up, while "language" comes
        // down: one item each way.
        Assert.Equal((true, 1, 1), (second.Success, second.ItemsSyncedToServer, second.ItemsSyncedFromServer));
        Assert.Equal("en-US", await phone.GetPreferenceAsync("language"));

        var back = await laptop.SyncAsync();
        // The laptop now pulls the phone's newer theme and has nothing newer to push.
        Assert.Equal((0, 1, "light"), (back.ItemsSyncedToServer, back.ItemsSyncedFromServer, await laptop.GetPreferenceAsync("theme")));
        var idle = await laptop.SyncAsync();
        Assert.Equal((0, 0), (idle.ItemsSyncedToServer, idle.ItemsSyncedFromServer));

        // Both change a key: the newer write wins, whichever device syncs first.
        await laptop.SetPreferenceAsync("font", "serif");
        await phone.SetPreferenceAsync("font", "mono");
        await phone.SyncAsync();
        var older = await laptop.SyncAsync();
        // The laptop wrote "serif" before the phone wrote "mono", so after the phone syncs the
        // laptop's older value loses and is replaced.
        Assert.Equal((0, 1, "mono"), (older.ItemsSyncedToServer, older.ItemsSyncedFromServer, await laptop.GetPreferenceAsync("font")));
        await phone.SetPreferenceAsync("size", "s");
        await laptop.SetPreferenceAsync("size", "l");
        await phone.SyncAsync();
        var newer = await laptop.SyncAsync();
        // Here the laptop's "l" is the later write, so it is pushed over the phone's "s", and the
        // phone then pulls it.
        Assert.Equal((1, 0), (newer.ItemsSyncedToServer, newer.ItemsSyncedFromServer));
        var caughtUp = await phone.SyncAsync();
        Assert.Equal((0, 1, "l"), (caughtUp.ItemsSyncedToServer, caughtUp.ItemsSyncedFromServer, await phone.GetPreferenceAsync("size")));

        laptopServices.GetRequiredService<IdentityOptions>().Preferences!.ApiEndpoint = ClosedPortUrl();
        var failed = await laptop.SyncAsync();
        // A failed sync reports Success false with an ErrorMessage rather than throwing.
        Assert.False(failed.Success);
        Assert.NotNull(failed.ErrorMessage);
    }

    [Fact]
    public async Task Shared_profile_syncs_its_sync_fields_with_the_server()
    {
        await using var server = await StubServer.StartAsync();
        var services = await SignedIn(Servers(server));
        var shared = services.GetRequiredService<ISharedProfileService>();
        var admin = services.GetRequiredService<ISharedProfileAdminService>();
        var changes = new List<SharedProfile>();
        shared.ProfileChanged += changes.Add;

        // The first profile is built from the signed-in user's claims.
        var profile = await shared.GetSharedProfileAsync();
        Assert.Equal(("alice", "Alice"), (profile!.UserId, profile.DisplayName));
        // Nothing reaches the server until a sync field is written.
        Assert.Null(await admin.GetProfileAsync("alice"));

        // Only the sync fields ("Preferences": theme and language) reach the server.
        await shared.UpdateSharedProfileAsync(new Dictionary<string, object?> { ["theme"] = "dark", ["nickname"] = "Al" });
        // DisplayName is not a sync field, so this change stays local.
        await shared.UpdateFieldAsync("DisplayName", "Alice A.");
        var stored = await admin.GetProfileAsync("alice");
        // The server holds only the theme: no display name, and the unknown "nickname" key is not
        // stored as a custom field.
        Assert.Equal(("dark", null), (stored!.ThemePreference, stored.DisplayName));
        Assert.Empty(stored.CustomFields);
        // Field lookups map "theme" to ThemePreference and ignore case, so "displayName" finds the
        // value set through "DisplayName".
        Assert.Equal(("dark", "Al", "Alice A."),
            (shared.GetField<string>("ThemePreference"), shared.GetField<string>("nickname"), shared.GetField<string>("displayName")));

        // Another application changes the profile on the server; a sync brings the sync fields here.
        await admin.PatchProfileAsync("alice", new Dictionary<string, object?> { ["language"] = "de-DE", ["displayName"] = "Other" });
        await shared.SyncFromServerAsync();
        // The sync copies the server's language but keeps the local display name and nickname,
        // since only sync fields come down.
        Assert.Equal(("de-DE", "Alice A.", "Al"),
            (shared.GetField<string>("language"), shared.GetField<string>("displayName"), shared.GetField<string>("nickname")));
        Assert.Equal(4, changes.Count);
        // GetField returns the supplied default when the field is missing.
        Assert.Equal(30, shared.GetField("missing", 30));

        // A change made while the server is unreachable is newer, so it wins at the next sync.
        var options = services.GetRequiredService<IdentityOptions>().SharedProfile!;
        var endpoint = options.ApiEndpoint;
        options.ApiEndpoint = ClosedPortUrl();
        await shared.UpdateFieldAsync("language", "fr-FR");
        options.ApiEndpoint = endpoint;
        await shared.SyncFromServerAsync();
        Assert.Equal("fr-FR", (await admin.GetProfileAsync("alice"))!.PreferredLanguage);

        // With SyncOnLogin the server's profile arrives when the user signs in.
        var (other, signIn) = Host(Servers(server, o => o.SharedProfile!.SyncOnLogin = true));
        var onLogin = other.GetRequiredService<ISharedProfileService>();
        var arrived = new TaskCompletionSource<SharedProfile>(TaskCreationOptions.RunContinuationsAsynchronously);
        onLogin.ProfileChanged += p => arrived.TrySetResult(p);
        await other.GetRequiredService<IIdentityService>().InitializeAsync();
        signIn.SignIn(new Claim("sub", "alice"));
        Assert.Equal("fr-FR", (await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10))).PreferredLanguage);
    }

    [Fact]
    public async Task Shared_profile_admin_lists_gets_updates_patches_and_deletes_profiles()
    {
        await using var server = await StubServer.StartAsync();
        // The admin service needs no signed-in user and works on any user id.
        var admin = Host(Servers(server)).Services.GetRequiredService<ISharedProfileAdminService>();
        var changes = 0;
        admin.ProfilesChanged += () => changes++;

        await admin.UpdateProfileAsync("bob", new SharedProfile { DisplayName = "Bob", Timezone = "UTC" });
        // PatchProfileAsync creates a missing profile; "avatar" lands in AvatarUrl and the unknown
        // "team" key in CustomFields.
        var carol = await admin.PatchProfileAsync("carol", new Dictionary<string, object?> { ["avatar"] = "c.png", ["team"] = "ops" });
        Assert.Equal(("carol", "c.png"), (carol.UserId, carol.AvatarUrl));
        Assert.Equal(["bob", "carol"], (await admin.GetAllProfilesAsync()).Select(p => p.UserId).Order());

        // A patch merges into the stored profile, so DisplayName from the earlier full update
        // survives.
        var bob = await admin.PatchProfileAsync("bob", new Dictionary<string, object?> { ["timezone"] = "Europe/Berlin" });
        Assert.Equal(("Bob", "Europe/Berlin"), (bob.DisplayName, bob.Timezone));
        Assert.Equal("ops", (await admin.GetProfileAsync("carol"))!.CustomFields["team"]?.ToString());

        await admin.DeleteProfileAsync("bob");
        // Deleting an already deleted profile neither throws nor raises ProfilesChanged: five
        // write calls give four events.
        await admin.DeleteProfileAsync("bob");
        Assert.Null(await admin.GetProfileAsync("bob"));
        Assert.Equal(["carol"], (await admin.GetAllProfilesAsync()).Select(p => p.UserId));
        Assert.Equal(4, changes);
    }

    [Fact]
    public async Task Remote_tenants_and_members_are_managed_through_the_api()
    {
        await using var server = await StubServer.StartAsync();
        var tenants = Host(Servers(server)).Services.GetRequiredService<ITenantService>();
        // With a TenantApiEndpoint configured, the registered ITenantService is the HTTP-backed
        // one.
        Assert.IsType<RemoteTenantService>(tenants);

        var acme = await tenants.CreateTenantAsync("acme", "Acme Inc.");
        await tenants.CreateTenantAsync("beta");
        Assert.Equal(("acme", "Acme Inc."), ((await tenants.GetTenantAsync(acme.TenantId))!.Name, acme.DisplayName));
        await tenants.UpdateTenantAsync(new Tenant
        {
            TenantId = acme.TenantId, Name = "acme", DisplayName = "ACME", Metadata = new Dictionary<string, string> { ["plan"] = "pro" }
        });
        var updated = await tenants.GetTenantAsync(acme.TenantId);
        Assert.Equal(("ACME", "pro"), (updated!.DisplayName, updated.Metadata["plan"]));
        Assert.Equal(["acme", "beta"], (await tenants.ListTenantsAsync()).Select(t => t.Name));
        // Paging skips the first tenant in the listing order, leaving only "beta".
        Assert.Equal(["beta"], (await tenants.ListTenantsAsync(skip: 1, take: 5)).Select(t => t.Name));

        await tenants.AddMemberAsync(acme.TenantId, "alice");
        await tenants.AddMemberAsync(acme.TenantId, "bob", ["admin"]);
        // Adding an existing member is rejected by the server, surfacing as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => tenants.AddMemberAsync(acme.TenantId, "bob"));
        await tenants.UpdateMemberRolesAsync(acme.TenantId, "alice", ["editor", "viewer"]);
        // SetOwnerAsync marks "bob" as owner while the roles set earlier stay unchanged.
        await tenants.SetOwnerAsync(acme.TenantId, "bob");
        var members = await tenants.GetMembersAsync(acme.TenantId);
        Assert.Equal([("alice", "editor,viewer", false), ("bob", "admin", true)],
            members.Select(m => (m.UserId, string.Join(",", m.Roles), m.IsOwner)));

        // The owner stays; other members can be removed.
        await Assert.ThrowsAsync<HttpRequestException>(() => tenants.RemoveMemberAsync(acme.TenantId, "bob"));
        await tenants.RemoveMemberAsync(acme.TenantId, "alice");
        Assert.Equal(["bob"], (await tenants.GetMembersAsync(acme.TenantId)).Select(m => m.UserId));

        await tenants.DeleteTenantAsync(acme.TenantId);
        Assert.Null(await tenants.GetTenantAsync(acme.TenantId));
        // Once the tenant is gone, both deleting it again and adding a member fail with
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => tenants.DeleteTenantAsync(acme.TenantId));
        await Assert.ThrowsAsync<HttpRequestException>(() => tenants.AddMemberAsync(acme.TenantId, "carol"));
    }
}
