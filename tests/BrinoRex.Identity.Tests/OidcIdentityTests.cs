/*
 * Drives the OpenID Connect side of the identity layer by building the current user,
 * authentication state provider, navigation and identity service by hand around a BrowserSignIn
 * object, then calling SignIn, SignOut and EndSession on it and checking what each service
 * reports. Claims flow from the sign-in object through the state provider into CurrentUser, so
 * assertions made right after SignIn or SignOut already see the new user without awaiting. The
 * tenant context reports its change through an event instead, which TenantAfter awaits. The later
 * tests put tenant resolution, attribute-based authorization and the offline cache on the same
 * wiring, sharing one local storage through a BrowserJSRuntime.
 */
using System.Security.Claims;
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Authorization;
using BrinoRex.Identity.Offline;
using BrinoRex.Identity.Storage;
using BrinoRex.Identity.Tenants;
using BrinoRex.Stubs.Browser;

namespace BrinoRex.Identity.Tests;

public class OidcIdentityTests
{
    // Wired as AddBrinoRexIdentity wires them in OpenID Connect mode, over the sign-in stand-in.
    private sealed record Oidc(
        IdentityOptions Options, BrowserSignIn SignIn, CurrentUser User, IdentityAuthenticationStateProvider State,
        BrowserNavigationManager Navigation, IdentityService Identity);

    /// <summary>
    /// Builds a fresh object graph per test so no state carries over between tests; configure runs
    /// after UseKeycloak, so it can override the OpenID Connect settings, and before any service is
    /// constructed with the options.
    /// </summary>
    private static Oidc Wire(Action<IdentityOptions>? configure = null)
    {
        // UseKeycloak switches Mode to OpenIdConnect and fills OpenIdConnect, which is why callers
        // below dereference OpenIdConnect with the null-forgiving operator.
        var options = new IdentityOptions().UseKeycloak("http://127.0.0.1/realms/demo", "app");
        configure?.Invoke(options);
        var signIn = new BrowserSignIn();
        var user = new CurrentUser(options);
        var state = new IdentityAuthenticationStateProvider(user, signIn);
        var navigation = new BrowserNavigationManager();
        // IdentityService receives the same user and state instances, so its CurrentUser and the
        // user passed to UserLoggedIn are the very object held in User.
        return new(options, signIn, user, state, navigation, new IdentityService(options, user, state, navigation, signIn));
    }

    // ID token claims as the sign-in library hands them over: arrays as JSON text, or a claim repeated.
    private static Claim[] Alice(string tenants = """["acme","beta"]""") =>
    [
        new("sub", "alice"), new("name", "Alice"), new("email", "alice@example.test"),
        new("roles", """["editor","user"]"""), new("realm_roles", "offline_access"),
        new("groups", "/Engineering/Frontend"), new("groups", "/Sales"),
        new("permissions", """["docs:*","reports:read"]"""), new("app_roles", """["publisher"]"""),
        new("tenant_id", tenants)
    ];

    /// <summary>
    /// Returns the first tenant that TenantChanged reports while the action runs, so a test can
    /// await a change the sign-in triggers.
    /// </summary>
    private static async Task<ITenant?> TenantAfter(ITenantContext tenants, Action action)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline inside the
        // event raise.
        var changed = new TaskCompletionSource<ITenant?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps only the first reported tenant; any later raise during the same wait
        // is ignored instead of throwing.
        Action<ITenant?> handler = t => changed.TrySetResult(t);
        // The handler is attached before the action runs, so a change raised synchronously inside
        // SignIn or SignOut is not missed.
        tenants.TenantChanged += handler;
        action();
        // The ten-second limit turns a change that never comes into a TimeoutException rather than
        // a hung test.
        var tenant = await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        tenants.TenantChanged -= handler;
        return tenant;
    }

    [Fact]
    public async Task Current_user_answers_from_the_claims_of_the_authentication_state()
    {
        var o = Wire();
        var changes = 0;
        // Counts Changed raises: one for the sign-in, none for re-reading the same state, one for
        // the sign-out, giving 1 and then 2.
        o.User.Changed += () => changes++;

        o.SignIn.SignIn(Alice());
        Assert.Equal(("alice", "Alice", "alice@example.test"), (o.User.UserId, o.User.DisplayName, o.User.Email));
        // Roles merge the JSON-array "roles" claim with the plain "realm_roles" claim in that
        // order: editor, user, then offline_access.
        Assert.Equal(["editor", "user", "offline_access"], o.User.Roles);
        // Role checks ignore case, so "EDITOR" matches "editor".
        Assert.True(o.User.IsInRole("EDITOR"));
        // A group matches by path prefix with or without the leading slash: "Engineering" matches
        // "/Engineering/Frontend", while the sibling "/Engineering/Backend" does not.
        Assert.True(o.User.IsInGroup("Engineering") && o.User.IsInGroup("/Sales"));
        Assert.False(o.User.IsInGroup("/Engineering/Backend"));
        // "docs:*" grants any docs action such as docs:delete, while "reports:read" grants only
        // itself, so reports:write is refused.
        Assert.True(o.User.HasPermission("docs:delete") && o.User.HasPermission("reports:read"));
        Assert.False(o.User.HasPermission("reports:write"));
        // The test expects the app_roles claim to answer for client "app", the client id given to
        // UseKeycloak, and for no other client; the client role check ignores case.
        Assert.Equal(["publisher"], o.User.GetClientRoles("app"));
        Assert.True(o.User.HasClientRole("app", "Publisher"));
        Assert.False(o.User.HasClientRole("other", "publisher"));
        // The two repeated "groups" claims appear in Claims as one JSON array string.
        Assert.Equal("""["/Engineering/Frontend","/Sales"]""", o.User.Claims["groups"]);

        // Reading the same state again is no change
        await o.State.GetAuthenticationStateAsync();
        Assert.Equal(1, changes);

        o.SignIn.SignOut();
        Assert.Equal(2, changes);
        Assert.False(o.User.IsAuthenticated);
        Assert.Null(o.User.UserId);
        Assert.Empty(o.User.Roles);
        Assert.Empty(o.User.Claims);
        Assert.False(o.User.HasPermission("docs:read"));
        Assert.Empty(o.User.GetClientRoles("app"));
    }

    [Fact]
    public async Task Claim_names_come_from_the_authorization_options()
    {
        // With custom claim names the default "roles" and "permissions" claims are ignored, so the
        // "admin" role and the "*" permission below grant nothing.
        var o = Wire(opt => opt.Authorization = new AuthorizationOptions
        {
            RolesClaimName = "role", GroupsClaimName = "teams", PermissionsClaimName = "scp"
        });

        o.SignIn.SignIn(new("sub", "bob"), new("role", "auditor"), new("teams", "/Audit"), new("scp", "ledger:read"),
            new("roles", "admin"), new("permissions", "*"));
        // InitializeAsync runs after the sign-in here, and CurrentUser still reflects the claims
        // already present.
        await o.Identity.InitializeAsync();

        Assert.Equal(["auditor"], o.Identity.CurrentUser.Roles);
        Assert.True(o.User.IsInGroup("/Audit") && o.User.HasPermission("ledger:read"));
        Assert.False(o.User.IsInRole("admin") || o.User.HasPermission("ledger:write"));
    }

    [Fact]
    public async Task Identity_service_signs_in_and_out_through_the_authentication_routes()
    {
        var o = Wire(opt =>
        {
            // The log-in and log-out routes are derived from these paths by replacing the last
            // segment: "/auth/login-callback" gives "/auth/login" and "/auth/logout-callback"
            // gives "/auth/logout".
            opt.OpenIdConnect!.CallbackPath = "/auth/login-callback";
            opt.OpenIdConnect.SignedOutCallbackPath = "/auth/logout-callback";
        });
        await o.Identity.InitializeAsync();
        ICurrentUser? loggedIn = null;
        var loggedOut = 0;
        o.Identity.UserLoggedIn += u => loggedIn = u;
        o.Identity.UserLoggedOut += () => loggedOut++;
        // Before any sign-in there is neither a session nor a stored access token.
        Assert.False(await o.Identity.CheckSessionAsync());
        Assert.Null(await o.Identity.TryGetExistingAccessTokenAsync());

        await o.Identity.LoginAsync("https://localhost/reports");
        Assert.Equal("https://localhost/auth/login", o.Navigation.Uri);
        // The return URL travels in the history entry state, not in the navigated URI.
        Assert.Contains("https://localhost/reports", o.Navigation.HistoryEntryState);
        // IsLoggingIn stays true until the sign-in object reports the finished flow.
        Assert.True(o.Identity.IsLoggingIn);

        o.SignIn.SignIn(Alice());                 // the library finished the flow on that page
        Assert.Same(o.User, loggedIn);
        Assert.False(o.Identity.IsLoggingIn);
        Assert.True(await o.Identity.CheckSessionAsync());
        Assert.True(o.Identity.IsSessionValid);
        // Both token getters hand back the access token the sign-in object holds.
        Assert.Equal(o.SignIn.AccessToken, await o.Identity.GetAccessTokenAsync());
        Assert.Equal(o.SignIn.AccessToken, await o.Identity.TryGetExistingAccessTokenAsync());

        // LogoutAsync only navigates; UserLoggedOut fires once the sign-in object actually reports
        // the sign-out.
        await o.Identity.LogoutAsync("/bye");
        Assert.Equal("https://localhost/auth/logout", o.Navigation.Uri);
        Assert.Contains("/bye", o.Navigation.HistoryEntryState);
        o.SignIn.SignOut();
        Assert.Equal(1, loggedOut);
        Assert.False(o.Identity.IsSessionValid);
        Assert.False(await o.Identity.CheckSessionAsync());
    }

    [Fact]
    public async Task A_session_the_provider_ends_expires_once_and_a_new_sign_in_restores_it()
    {
        var o = Wire();
        o.SignIn.SignIn(Alice());
        await o.Identity.InitializeAsync();
        var loggedIn = 0;
        var expired = 0;
        o.Identity.UserLoggedIn += _ => loggedIn++;
        o.Identity.SessionExpired += () => expired++;
        // RefreshTokenAsync succeeds while the provider session is alive.
        Assert.True(await o.Identity.RefreshTokenAsync());

        // EndSession ends the provider session but keeps the claims, so the user stays
        // authenticated while the session is invalid.
        o.SignIn.EndSession();
        Assert.False(await o.Identity.RefreshTokenAsync());
        Assert.False(await o.Identity.CheckSessionAsync());
        Assert.Null(await o.Identity.GetAccessTokenAsync());
        // SessionExpired fires once even though three calls above each found the session gone.
        Assert.Equal(1, expired);
        Assert.False(o.Identity.IsSessionValid);
        Assert.True(o.User.IsAuthenticated);

        o.SignIn.SignIn(Alice());                 // the same user again: a new session, no new sign-in event
        Assert.True(o.Identity.IsSessionValid);
        Assert.Equal(0, loggedIn);
        Assert.True(await o.Identity.CheckSessionAsync());
    }

    [Fact]
    public void Options_helpers_configure_keycloak_auth0_and_azure_ad()
    {
        var keycloak = new IdentityOptions { Mode = AuthenticationMode.Mock }
            .UseKeycloak("http://127.0.0.1/realms/demo", "app", ["roles", "offline_access"]);
        Assert.Equal(AuthenticationMode.OpenIdConnect, keycloak.Mode);
        var kc = keycloak.OpenIdConnect!;
        Assert.Equal(("http://127.0.0.1/realms/demo", "app", "code"), (kc.Authority, kc.ClientId, kc.ResponseType));
        Assert.Equal(["openid", "profile", "email", "roles", "offline_access"], kc.Scopes);
        // AdditionalParameters is an empty dictionary, not null, when no extra parameters are
        // given.
        Assert.Empty(kc.AdditionalParameters!);

        // UseAuth0 prefixes the bare domain with https and puts the optional audience into
        // AdditionalParameters under "audience"; without one the dictionary stays empty.
        var auth0 = new IdentityOptions { Mode = AuthenticationMode.Hybrid }.UseAuth0("tenant.auth0.test", "spa", "https://api.test");
        Assert.Equal(AuthenticationMode.OpenIdConnect, auth0.Mode);
        Assert.Equal(("https://tenant.auth0.test", "spa"), (auth0.OpenIdConnect!.Authority, auth0.OpenIdConnect.ClientId));
        Assert.Equal(["openid", "profile", "email"], auth0.OpenIdConnect.Scopes);
        Assert.Equal("https://api.test", auth0.OpenIdConnect.AdditionalParameters!["audience"]);
        Assert.Empty(new IdentityOptions().UseAuth0("tenant.auth0.test", "spa").OpenIdConnect!.AdditionalParameters!);

        // UseAzureAD builds the authority from the directory name on the v2.0 endpoint and uses
        // the code response type.
        var azure = new IdentityOptions { Mode = AuthenticationMode.Mock }.UseAzureAD("contoso", "web");
        Assert.Equal(AuthenticationMode.OpenIdConnect, azure.Mode);
        Assert.Equal(("https://login.microsoftonline.com/contoso/v2.0", "web", "code"),
            (azure.OpenIdConnect!.Authority, azure.OpenIdConnect.ClientId, azure.OpenIdConnect.ResponseType));
    }

    [Fact]
    public async Task Tenant_context_switches_tenants_with_scoped_roles_that_authorization_sees()
    {
        var o = Wire(opt =>
        {
            // DefaultTenantId is the tenant chosen when the token names none, as the last block
            // shows.
            opt.MultiTenant = new MultiTenantOptions { Enabled = true, DefaultTenantId = "public" };
            // ABAC makes AuthorizationService evaluate resource policies, whose context Data
            // carries the current TenantId and TenantRoles taken from the tenant context.
            opt.Authorization.Model = PermissionModel.ABAC;
        });
        var js = new BrowserJSRuntime(o.Navigation);
        var storage = new LocalStorageIdentityStorage(js);
        var resolver = new CompositeTenantResolver(
            [new StorageTenantResolver(storage), new QueryStringTenantResolver(o.Navigation)]);
        var tenants = new TenantContext(o.Options, o.User, storage, resolver);
        var policies = new InMemoryPolicyProvider();
        // The policy passes only in tenant "acme" and only when the user holds "editor" there, so
        // the same user is allowed in acme and refused after switching to beta.
        policies.AddResourcePolicy("Report", "read", new PolicyBuilder().WithName("acme-only")
            .Require(c => Equals(c.Data["TenantId"], "acme") && ((IReadOnlyList<string>)c.Data["TenantRoles"]).Contains("editor"), "acme editors only")
            .Build());
        var authorization = new AuthorizationService(o.Options, policies, tenants);
        // No tenant is current before anyone signs in.
        Assert.Null(tenants.CurrentTenant);

        // With no saved or query-string tenant, the first tenant in the claim's array becomes
        // current.
        Assert.Equal("acme", (await TenantAfter(tenants, () => o.SignIn.SignIn(Alice())))?.TenantId);
        Assert.Equal(["acme", "beta"], tenants.Memberships.Select(m => m.Tenant.TenantId));
        // The tenant roles are the user's token roles, in the same order as CurrentUser.Roles.
        Assert.Equal(["editor", "user", "offline_access"], tenants.GetCurrentRoles());
        Assert.True(tenants.IsInRole("editor") && tenants.HasPermission("docs:write") && tenants.HasPermission("reports:read"));
        Assert.False(tenants.HasPermission("reports:write"));
        Assert.True(await authorization.AuthorizeAsync(o.User, new Report(), "read"));

        await tenants.SwitchTenantAsync("beta");
        Assert.Equal("beta", tenants.CurrentMembership?.Tenant.TenantId);
        Assert.False(await authorization.AuthorizeAsync(o.User, new Report(), "read"));
        // Switching to a tenant the user has no membership in throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tenants.SwitchTenantAsync("gamma"));

        // Signed out: no tenant; signed in again: the saved switch, then the query string, win over the claim
        Assert.Null(await TenantAfter(tenants, o.SignIn.SignOut));
        Assert.Empty(tenants.Memberships);
        Assert.Equal("beta", (await TenantAfter(tenants, () => o.SignIn.SignIn(Alice())))?.TenantId);
        o.SignIn.SignOut();
        o.Navigation.NavigateTo("/?tenant=acme");
        Assert.Equal("acme", (await TenantAfter(tenants, () => o.SignIn.SignIn(Alice())))?.TenantId);

        // A token naming no tenant: the default tenant, where the user's roles do not reach
        o.SignIn.SignOut();
        o.Navigation.NavigateTo("/");
        // Removing the saved tenant key leaves only the token and the default to decide the next
        // tenant.
        await storage.RemoveAsync("brinorex_current_tenant");
        Assert.Equal("public", (await TenantAfter(tenants, () => o.SignIn.SignIn(new("sub", "bob"), new("roles", "admin"))))?.TenantId);
        // The default tenant is current, yet no membership backs it, so CurrentMembership is null.
        Assert.Null(tenants.CurrentMembership);
        Assert.False(tenants.IsInRole("admin") || tenants.HasPermission("docs:read"));
    }

    /// <summary>
    /// Empty resource type whose name matches the resource name the Report policy was registered
    /// under.
    /// </summary>
    private sealed class Report;

    [Fact]
    public async Task Offline_service_caches_the_user_survives_a_reload_and_keeps_it_for_the_grace_period()
    {
        // A one-hour grace period is counted from the time the user state was last verified.
        var o = Wire(opt => opt.Offline.GracePeriod = TimeSpan.FromHours(1));
        var js = new BrowserJSRuntime(o.Navigation);
        var storage = new LocalStorageIdentityStorage(js);
        var offline = new OfflineAuthenticationService(js, storage, o.Options);
        // InitializeAsync subscribes the service to the browser's online status, which
        // SetOnlineAsync later toggles.
        await offline.InitializeAsync();
        var statuses = new List<bool>();
        offline.OfflineStatusChanged += statuses.Add;
        o.SignIn.SignIn(Alice());
        await offline.CacheAuthStateAsync(o.User);
        // While online there is no grace period, even with a cached user.
        Assert.False(offline.IsOffline);
        Assert.False(offline.IsInGracePeriod);

        await js.SetOnlineAsync(false);
        Assert.True(offline.IsOffline);
        Assert.Equal([true], statuses);
        // Going offline starts the grace period from the cached state, so about an hour remains,
        // between 59 minutes and one hour.
        Assert.InRange(offline.GracePeriodRemaining!.Value, TimeSpan.FromMinutes(59), TimeSpan.FromHours(1));

        // A reload while offline: the cached user comes back from storage
        await using var reloaded = new OfflineAuthenticationService(js, storage, o.Options);
        // The new instance reads the still-offline status and the cached state from the shared
        // storage.
        await reloaded.InitializeAsync();
        Assert.True(reloaded.IsOffline && reloaded.IsInGracePeriod);
        var cached = await reloaded.GetCachedAuthStateAsync();
        Assert.Equal(("alice", "Alice"), (cached!.UserId, cached.DisplayName));
        // The cached user answers group, role, permission and client-role checks the same way as
        // the live user.
        Assert.True(cached.IsInRole("editor") && cached.IsInGroup("/Engineering") && cached.HasPermission("reports:read"));
        Assert.Equal(["publisher"], cached.GetClientRoles("app"));
        Assert.Empty(cached.GetClientRoles("realm"));

        // AccessLevel is read at each call, so setting None on the shared options hides the cache
        // from an existing instance.
        o.Options.Offline.AccessLevel = OfflineAccessLevel.None;
        Assert.Null(await reloaded.GetCachedAuthStateAsync());
        o.Options.Offline.AccessLevel = OfflineAccessLevel.ReadOnly;

        // Past the grace period the cache is cleared
        var state = await storage.GetAsync<OfflineAuthState>("offline_auth_state");
        // Backdating the verification by two hours puts it an hour past the grace period.
        state!.LastVerifiedAt = DateTimeOffset.UtcNow.AddHours(-2);
        await storage.SetAsync("offline_auth_state", state);
        // This instance is never initialized; GetCachedAuthStateAsync alone detects the expiry,
        // raises GracePeriodExpired and deletes the stored state.
        var later = new OfflineAuthenticationService(js, storage, o.Options);
        var expired = false;
        later.GracePeriodExpired += () => expired = true;
        Assert.Null(await later.GetCachedAuthStateAsync());
        Assert.True(expired);
        Assert.Null(await storage.GetAsync<OfflineAuthState>("offline_auth_state"));

        await js.SetOnlineAsync(true);
        // The initialized instance follows the status change back online.
        Assert.False(reloaded.IsOffline);

        // Caching a signed-out user clears the cache
        await reloaded.CacheAuthStateAsync(o.User);
        o.SignIn.SignOut();
        // Caching a signed-out user removes the stored state.
        await reloaded.CacheAuthStateAsync(o.User);
        Assert.Null(await storage.GetAsync<OfflineAuthState>("offline_auth_state"));
    }
}
