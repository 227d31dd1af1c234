/*
 * Tests the hybrid local identity built by AddBrinoRexIdentityHybrid: local accounts and
 * passwords, sign-in with guest fallback, the OIDC login hand-off, remote account bindings and
 * their server keys, and migration of bound users to canonical ids. It also covers canonical id
 * creation and lookup, the FenlaLix user adapter, per-user app data folders, and locally kept
 * shared profiles. Build registers one InMemoryIdentityStorage as a singleton, so several scopes
 * from one provider share saved users and the last sign-in, which is how tests model a restart.
 * Tests that touch disk work in a unique temp folder that Dispose removes, using an SQLite app
 * data store and a user data path under it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.Core;
using BrinoRex.Core.Identity;
using BrinoRex.Core.IO;
using BrinoRex.Core.Storage;
using BrinoRex.Identity.Hybrid;
using BrinoRex.Identity.Local;
using BrinoRex.Identity.Migration;
using BrinoRex.Identity.Offline;
using BrinoRex.Identity.Storage;
using BrinoRex.Identity.Users;
using BrinoRex.Stubs.Browser;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using ServerProfileModel = BrinoRex.Identity.ServerProfile.ServerProfile;

namespace BrinoRex.Identity.Tests;

public class LocalIdentityTests : IDisposable
{
    /// <summary>
    /// Unique per instance, and xUnit creates one instance per test, so tests never share files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "brx-local-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// One storage for the whole test, registered as a singleton, so data written in one scope is
    /// seen by the next.
    /// </summary>
    private readonly InMemoryIdentityStorage _storage = new();

    public void Dispose()
    {
        // Tests that never touch disk leave no folder, hence the check; deletion is recursive.
        if (Directory.Exists(_root))
            Directory.Delete(_root, true);
    }

    /// <summary>Wires the hybrid identity as an app does, with storage that outlives each scope.</summary>
    private IServiceProvider Build(Action<LocalIdentityOptions>? configure = null, Action<IServiceCollection>? extra = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IIdentityStorage>(_storage);
        // Extra test registrations are added before the hybrid ones.
        extra?.Invoke(services);
        services.AddBrinoRexIdentityHybrid(configure);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Realm may be null to build a profile whose server key has no realm.
    /// </summary>
    private static ServerProfileModel Profile(string url, string? realm = "demo") => new()
    {
        AuthServer = { Url = url, Realm = realm, ClientId = "app" }
    };

    [Fact]
    public async Task LocalUsers_CreateListUpdateDelete()
    {
        using var scope = Build().CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<ILocalUserService>();

        // Ids come from the display name in lower case with spaces as hyphens, so "Alice Smith"
        // gives "alice-smith"; a second "alice smith" collides and gets "-2".
        var alice = await users.CreateUserAsync("Alice Smith", "s3cret");
        var alice2 = await users.CreateUserAsync("alice smith");
        var bob = await users.CreateUserAsync("Bob");

        Assert.Equal(("alice-smith", "alice-smith-2"), (alice.UserId, alice2.UserId));
        // The password is kept only as a hash that does not contain the plaintext; a user created
        // without one has no hash.
        Assert.NotNull(alice.PasswordHash);
        Assert.DoesNotContain("s3cret", alice.PasswordHash);
        Assert.Null(bob.PasswordHash);
        // Both names reduce to "guest", which is refused; the second shows that spaces and
        // punctuation are dropped before the check.
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.CreateUserAsync("Guest"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.CreateUserAsync(" guest!"));

        await users.UpdateUserAsync(bob.UserId, u => u.Email = "bob@example.test");
        await users.DeleteUserAsync(alice2.UserId);

        var all = await users.GetAllUsersAsync();
        // Order() makes the comparison independent of storage order.
        Assert.Equal(new[] { "alice-smith", "bob" }, all.Select(u => u.UserId).Order());
        Assert.Equal("bob@example.test", (await users.GetUserAsync("bob"))!.Email);
        // Updating an unknown id throws KeyNotFoundException rather than creating a user.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => users.UpdateUserAsync("nobody", _ => { }));
    }

    [Fact]
    public async Task SignIn_ChecksPassword_SignOutAndGuest()
    {
        using var scope = Build().CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<ILocalUserService>();
        var store = scope.ServiceProvider.GetRequiredService<ILocalUserStore>();
        await users.CreateUserAsync("Alice", "s3cret");
        await users.CreateUserAsync("Bob");

        // A wrong or missing password for a password user, or an unknown id, returns false and
        // signs no one in.
        Assert.False(await users.SignInAsync("alice", "wrong"));
        Assert.False(await users.SignInAsync("alice"));
        Assert.False(await users.SignInAsync("nobody"));
        Assert.Null(await users.GetCurrentUserAsync());

        // A passwordless user signs in without one; signing alice in afterwards replaces bob and
        // is recorded as the last signed-in user.
        Assert.True(await users.SignInAsync("bob"));
        Assert.True(await users.SignInAsync("alice", "s3cret"));
        Assert.Equal("alice", (await users.GetCurrentUserAsync())!.UserId);
        Assert.Equal("alice", await store.GetLastSignedInUserIdAsync());

        await users.SignOutAsync();
        Assert.Null(await users.GetCurrentUserAsync());
        // Signing out also clears the remembered last user.
        Assert.Null(await store.GetLastSignedInUserIdAsync());

        var guest = await users.GetOrCreateGuestAsync();
        Assert.True(guest.IsGuest);
        // The guest is created once and the same instance is returned afterwards.
        Assert.Same(guest, await users.GetOrCreateGuestAsync());
    }

    [Fact]
    public async Task Initialize_SignsInLastUserAgain_ElseGuest_AndLogoutFallsBackToGuest()
    {
        var sp = Build();
        // First scope: start as guest, create a user, log in by id; the display name comes from
        // the stored user.
        using (var first = sp.CreateScope())
        {
            var identity = first.ServiceProvider.GetRequiredService<IIdentityService>();
            await identity.InitializeAsync();
            Assert.Equal("guest", identity.CurrentUser.UserId);

            var users = first.ServiceProvider.GetRequiredService<ILocalUserService>();
            await users.CreateUserAsync("Carol");
            await identity.LoginAsync("carol");
            Assert.Equal("Carol", identity.CurrentUser.DisplayName);
        }

        // A second scope from the same provider models a restart: scoped services are new, but the
        // storage singleton still holds the last signed-in id.
        using var second = sp.CreateScope();
        var again = second.ServiceProvider.GetRequiredService<IIdentityService>();
        ICurrentUser? loggedIn = null;
        again.UserLoggedIn += u => loggedIn = u;
        await again.InitializeAsync();
        Assert.Equal("carol", again.CurrentUser.UserId);
        // The identity's CurrentUser is the very ICurrentUser instance registered in the scope.
        Assert.Same(again.CurrentUser, second.ServiceProvider.GetRequiredService<ICurrentUser>());
        // Restoring the user during InitializeAsync raises UserLoggedIn.
        Assert.NotNull(loggedIn);

        await again.LogoutAsync();
        Assert.Equal("guest", again.CurrentUser.UserId);
        // A guest counts as a valid session.
        Assert.True(await again.CheckSessionAsync());
    }

    [Fact]
    public async Task Login_with_the_oidc_provider_goes_to_the_sign_in_that_AddBrinoRexIdentity_registers()
    {
        // Base and current URI are both the app root, so the final Uri shows where login
        // navigated.
        var navigation = new BrowserNavigationManager("https://app.test/", "https://app.test/");
        var signIn = new BrowserSignIn();
        // AddBrinoRexIdentity with UseKeycloak is registered alongside the hybrid identity;
        // BrowserSignIn serves as both the authentication state provider and the access token
        // provider.
        using var scope = Build(extra: s => s.AddSingleton<NavigationManager>(navigation)
            .AddSingleton<IJSRuntime>(new BrowserJSRuntime(navigation))
            .AddBrinoRexIdentity(o => o.UseKeycloak("http://127.0.0.1/realms/demo", "app"))
            .AddSingleton<AuthenticationStateProvider>(signIn).AddSingleton<IAccessTokenProvider>(signIn)).CreateScope();
        var identity = scope.ServiceProvider.GetRequiredService<IIdentityService>();

        // The first argument is the return URL; the second picks the "oidc" provider.
        await identity.LoginAsync("https://app.test/reports", "oidc");

        Assert.IsType<HybridIdentityService>(identity);
        // The resolved identity stays the hybrid service, and it sends the oidc login to
        // "/authentication/login", not to the return URL.
        Assert.Equal("https://app.test/authentication/login", navigation.Uri);
    }

    [Fact]
    public async Task Logout_WithoutGuest_SignsOut()
    {
        using var scope = Build(o => o.AllowGuest = false).CreateScope();
        var identity = scope.ServiceProvider.GetRequiredService<IIdentityService>();
        await identity.InitializeAsync();
        // Without guests, startup with no saved user leaves no valid session.
        Assert.False(identity.IsSessionValid);

        await scope.ServiceProvider.GetRequiredService<ILocalUserService>().CreateUserAsync("Dan");
        await identity.LoginAsync("dan");
        var loggedOut = false;
        identity.UserLoggedOut += () => loggedOut = true;
        await identity.LogoutAsync();

        Assert.True(loggedOut);
        Assert.False(identity.CurrentUser.IsAuthenticated);
        // Logout without guest fallback forgets the last signed-in user too.
        Assert.Null(await scope.ServiceProvider.GetRequiredService<ILocalUserStore>().GetLastSignedInUserIdAsync());
    }

    [Fact]
    public async Task RemoteBindings_LinkUpsertGetRemove()
    {
        using var scope = Build().CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<ILocalUserService>();
        var user = await users.CreateUserAsync("Erin");

        // A direct link sets LinkedRemoteUserId; unlinking clears it.
        await users.LinkRemoteAccountAsync(user.UserId, "remote-1");
        Assert.Equal("remote-1", (await users.GetUserAsync(user.UserId))!.LinkedRemoteUserId);
        await users.UnlinkRemoteAccountAsync(user.UserId);
        Assert.Null((await users.GetUserAsync(user.UserId))!.LinkedRemoteUserId);

        var a = Profile("http://127.0.0.1:8080/");
        var b = Profile("https://sso.example.test", null);
        var keyA = RemoteBindingServerKey.Create(a);
        Assert.Equal("oidc|http://localhost:8080/realms/demo", keyA);
        await users.UpsertRemoteBindingAsync(user.UserId, new LocalUserRemoteBinding
        {
            ServerKey = keyA, RemoteUserId = "sub-a", CanonicalSyncUserId = "c-a",
            ProviderType = "oidc", Authority = "http://localhost:8080", Realm = "demo"
        });
        await users.UpsertRemoteBindingAsync(user.UserId, new LocalUserRemoteBinding
        {
            ServerKey = RemoteBindingServerKey.Create(b), RemoteUserId = "sub-b", CanonicalSyncUserId = "c-b"
        });
        // A second upsert under keyA carrying only a remote id is rejected with an
        // ArgumentException or a subtype.
        await Assert.ThrowsAnyAsync<ArgumentException>(() => users.UpsertRemoteBindingAsync(user.UserId,
            new LocalUserRemoteBinding { ServerKey = keyA, RemoteUserId = "x" }));

        Assert.Equal("sub-a", (await users.GetRemoteBindingAsync(user.UserId, keyA))!.RemoteUserId);
        // Lookup is by exact server key; an unknown key gives null.
        Assert.Null(await users.GetRemoteBindingAsync(user.UserId, "oidc|elsewhere"));
        // LinkedRemoteUserId follows the most recently upserted binding, sub-b.
        Assert.Equal("sub-b", (await users.GetUserAsync(user.UserId))!.LinkedRemoteUserId);

        // A binding stored under another key is still found by its issuer.
        var legacy = new LocalUser { RemoteBindings = { ["legacy"] = (await users.GetRemoteBindingAsync(user.UserId, keyA))! } };
        // FindBindingEntry falls back to matching the binding's issuer against the profile and
        // returns the dictionary entry, so its key "legacy" is visible; a different port does not
        // match.
        Assert.Equal("legacy", RemoteBindingServerKey.FindBindingEntry(legacy, a)!.Value.Key);
        Assert.Null(RemoteBindingServerKey.FindBindingEntry(legacy, Profile("http://localhost:9090")));

        await users.RemoveRemoteBindingAsync(user.UserId, RemoteBindingServerKey.Create(b));
        // Removing b's binding makes LinkedRemoteUserId fall back to the remaining one, sub-a;
        // removing the last leaves null.
        Assert.Equal("sub-a", (await users.GetUserAsync(user.UserId))!.LinkedRemoteUserId);
        await users.RemoveRemoteBindingAsync(user.UserId, keyA);
        Assert.Null((await users.GetUserAsync(user.UserId))!.LinkedRemoteUserId);
    }

    [Theory]
    [InlineData("oidc", "http://localhost:8080/realms/demo", true)]
    [InlineData(null, "HTTP://LOCALHOST:8080/realms/demo/", true)]
    [InlineData("saml", "http://localhost:8080/realms/demo", false)]
    [InlineData("oidc", "http://localhost:8080/realms/other", false)]
    [InlineData("oidc", "", false)]
    public void RemoteBindingServerKey_MatchesIssuer(string? providerType, string authority, bool expected)
    {
        var binding = new LocalUserRemoteBinding { ProviderType = providerType, Authority = authority };
        Assert.Equal(expected, RemoteBindingServerKey.MatchesProfile(binding, Profile("http://127.0.0.1:8080")));
    }

    [Fact]
    public async Task Migration_MovesBoundUsersToTheirCanonicalId()
    {
        // SQLite app data in the temp folder, with user homes under "{root}/home/{id}".
        var appData = new IdentitySqliteAppDataStore(Path.Combine(_root, "app.db"), _root);
        var paths = new TestUserDataPath(_root);
        var sp = Build(extra: s => s.AddSingleton<IAppDataStore>(appData).AddSingleton<IUserDataPath>(paths));
        using var scope = sp.CreateScope();
        var store = scope.ServiceProvider.GetRequiredService<ILocalUserStore>();

        // Builds a user with one binding per given canonical id, under keys k0, k1 and so on; the
        // cases below expect migration only when all bindings name the same canonical id.
        LocalUser Bound(string id, params string[] canonical)
        {
            var user = new LocalUser { UserId = id, DisplayName = id };
            for (var i = 0; i < canonical.Length; i++)
                user.RemoteBindings["k" + i] = new LocalUserRemoteBinding { ServerKey = "k" + i, RemoteUserId = "r", CanonicalSyncUserId = canonical[i] };
            return user;
        }

        await store.ReplaceAllAsync(new[]
        {
            Bound("frank", "c-frank", "c-frank"),   // migrates
            Bound("gina", "c-1", "c-2"),            // ambiguous: stays
            Bound("hal", "taken"), Bound("taken"), // target in use: stays
            Bound("ivy"),                           // unbound: stays
        });
        // Frank owns the last signed-in id, a key-value entry and a home folder, so the migration
        // must move each of them.
        await store.SetLastSignedInUserIdAsync("frank");
        await appData.InitializeAsync();
        var kv = appData.GetKeyValue("core");
        kv.Set("user:frank:theme", "dark");
        kv.Set("user:gina:theme", "light");
        Directory.CreateDirectory(Path.Combine(paths.GetUserHome("frank"), "docs"));

        // A file where frank's new home goes fails the first run; the next run finishes the migration.
        File.WriteAllText(paths.GetUserHome("c-frank"), "");
        var migration = scope.ServiceProvider.GetRequiredService<ILocalUserIdMigrationService>();
        // The first run fails with IOException on the file sitting at the target.
        await Assert.ThrowsAsync<IOException>(() => migration.MigrateBoundUsersAsync());
        File.Delete(paths.GetUserHome("c-frank"));
        // The second run completes; the third finds nothing left to move and must leave the result
        // unchanged.
        await migration.MigrateBoundUsersAsync();
        await migration.MigrateBoundUsersAsync();

        // Only frank moved: gina has two canonical ids, hal's target is an existing user, and ivy
        // has none.
        Assert.Equal(new[] { "c-frank", "gina", "hal", "ivy", "taken" }, (await store.GetAllAsync()).Select(u => u.UserId).Order());
        Assert.Equal("c-frank", await store.GetLastSignedInUserIdAsync());
        // Keys in the "core" namespace are renamed from "user:frank:" to "user:c-frank:" with
        // their values; gina's key is untouched.
        Assert.Equal(new[] { "user:c-frank:theme", "user:gina:theme" }, kv.GetKeys().Order());
        Assert.Equal("dark", kv.Get("user:c-frank:theme"));
        // The home folder moved with its contents, and the old folder is gone.
        Assert.True(Directory.Exists(Path.Combine(paths.GetUserHome("c-frank"), "docs")));
        Assert.False(Directory.Exists(paths.GetUserHome("frank")));
    }

    /// <summary>
    /// An object id is exactly 24 hex digits in either case; 23 digits, a non-hex char or null
    /// fail.
    /// </summary>
    [Theory]
    [InlineData("507f1f77bcf86cd799439011", true)]
    [InlineData("507F1F77BCF86CD799439011", true)]
    [InlineData("507f1f77bcf86cd79943901", false)]
    [InlineData("507f1f77bcf86cd79943901z", false)]
    [InlineData(null, false)]
    public void CanonicalIds_IsObjectId(string? value, bool expected)
        => Assert.Equal(expected, new CanonicalUserIdService().IsObjectId(value));

    [Fact]
    public void CanonicalIds_LocalAndDeterministicRemoteIds()
    {
        // Resolved from the root provider; no scope is needed here.
        var ids = Build().GetRequiredService<ICanonicalUserIdService>();

        var local = Enumerable.Range(0, 50).Select(_ => ids.CreateLocalUserId()).ToList();
        // Fifty fresh local ids, each 24 lower-case hex digits and all distinct.
        Assert.All(local, id => Assert.Matches("^[0-9a-f]{24}$", id));
        Assert.Equal(50, local.Distinct().Count());

        var id = ids.ComputeDeterministicRemoteUserId(new("oidc", "http://localhost:8080/realms/demo", "demo", "app", "sub-1"));
        Assert.Equal(id, ids.ComputeDeterministicRemoteUserId(new(" OIDC ", "http://127.0.0.1:8080/realms/demo/", null, "other", " sub-1")));
        // Changing the subject or the issuer's port changes the id; a blank issuer throws
        // ArgumentException.
        Assert.NotEqual(id, ids.ComputeDeterministicRemoteUserId(new("oidc", "http://localhost:8080/realms/demo", "demo", "app", "sub-2")));
        Assert.NotEqual(id, ids.ComputeDeterministicRemoteUserId(new("oidc", "http://localhost:9090/realms/demo", "demo", "app", "sub-1")));
        Assert.Throws<ArgumentException>(() => ids.ComputeDeterministicRemoteUserId(new("oidc", " ", null, null, "sub-1")));
    }

    [Fact]
    public async Task CanonicalIds_RemoteMappingIsStoredAndReused()
    {
        var appData = new IdentitySqliteAppDataStore(Path.Combine(_root, "app.db"), _root);
        var ids = Build(extra: s => s.AddSingleton<IAppDataStore>(appData)).GetRequiredService<ICanonicalUserIdService>();
        var remote = new RemoteUserIdentity("oidc", "http://localhost:8080/realms/demo", "demo", "app", "sub-1");

        // With no mapping yet, the call returns the derived id, initializes the app data store on
        // demand and writes the mapping under two keys.
        var id = await ids.GetOrCreateRemoteCanonicalUserIdAsync(remote);
        Assert.Equal(ids.ComputeDeterministicRemoteUserId(remote), id);
        Assert.True(appData.IsInitialized);
        var map = appData.GetKeyValue("identity_map");
        // The map holds "canonical:{id}" and "remote:{hash}", with the hash built as RemoteHash
        // builds it.
        Assert.Equal(new[] { "canonical:" + id, "remote:" + RemoteHash(remote) }, map.GetKeys().Order());

        // An existing mapping wins over the derived id; a mapping for another subject is a collision.
        var remoteKey = "remote:" + RemoteHash(remote);
        // Rewriting the stored canonical id shows that a stored mapping is returned as is instead
        // of being recomputed.
        map.Set(remoteKey, Edit(map.Get(remoteKey)!, "CanonicalUserId", "legacy-id"));
        Assert.Equal("legacy-id", await ids.GetOrCreateRemoteCanonicalUserIdAsync(remote));
        // A mapping under this remote hash that names another subject is treated as a collision
        // and throws.
        map.Set(remoteKey, Edit(map.Get(remoteKey)!, "Subject", "sub-9"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => ids.GetOrCreateRemoteCanonicalUserIdAsync(remote));
    }

    /// <summary>
    /// Parses the stored JSON, overwrites one property with a string and writes it back compactly.
    /// </summary>
    private static string Edit(string json, string property, string value)
    {
        var node = JsonNode.Parse(json)!;
        node[property] = value;
        return node.ToJsonString();
    }

    /// <summary>
    /// Lower-case hex SHA-256 of provider type, issuer and subject joined by newlines, the same
    /// form the "remote:" keys take in the map.
    /// </summary>
    private static string RemoteHash(RemoteUserIdentity r)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{r.ProviderType}\n{r.Issuer}\n{r.Subject}"))).ToLowerInvariant();

    [Fact]
    public async Task CanonicalIds_ResolveSyncUserId()
    {
        var ids = new CanonicalUserIdService();
        var profile = Profile("http://127.0.0.1:8080/realms/demo");
        // Wraps offline auth state as a current user with id "u1" and only the given claims.
        ICurrentUser Remote(Dictionary<string, string> claims) => new CachedUser(new OfflineAuthState { UserId = "u1", Claims = claims });

        // A LocalCurrentUser with no user set resolves to null; a guest or a named local user
        // resolves to its own id.
        Assert.Null(await ids.ResolveSyncUserIdAsync(new LocalCurrentUser(), profile));
        var local = new LocalCurrentUser();
        local.SetUser(new LocalUser { UserId = "guest", IsGuest = true });
        Assert.Equal("guest", await ids.ResolveSyncUserIdAsync(local, profile));
        local.SetUser(new LocalUser { UserId = "kim" });
        Assert.Equal("kim", await ids.ResolveSyncUserIdAsync(local, profile));

        var expected = ids.ComputeDeterministicRemoteUserId(new("oidc", "http://localhost:8080/realms/demo", null, null, "sub-1"));
        Assert.Equal(expected, await ids.ResolveSyncUserIdAsync(Remote(new() { ["sub"] = "sub-1", ["iss"] = "http://localhost:8080/realms/demo" }), null));
        Assert.Equal(expected, await ids.ResolveSyncUserIdAsync(Remote(new() { ["sub"] = "sub-1" }), profile));
        // No issuer anywhere: the user's own id is kept.
        Assert.Equal("u1", await ids.ResolveSyncUserIdAsync(Remote(new() { ["sub"] = "u1" }), null));
    }

    [Fact]
    public void FenlaLixAdapter_RoundTrip()
    {
        // Timestamps carry milliseconds, so the round trip must keep them exactly.
        var user = new LocalUser
        {
            UserId = "lee", DisplayName = "Lee", Email = "lee@example.test", IsGuest = true, LinkedRemoteUserId = "r-1",
            CreatedAt = DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_123), LastLoginAt = DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_500_000)
        };
        // Stores a hash; the round trip must carry it so VerifyPassword still works.
        user.SetPassword("pw");

        var back = FenlaLixUserAdapter.FromFenlaLix(FenlaLixUserAdapter.ToFenlaLix(user));
        Assert.Equal((user.UserId, user.DisplayName, user.Email, user.IsGuest, user.LinkedRemoteUserId, user.CreatedAt, user.LastLoginAt),
            (back.UserId, back.DisplayName, back.Email, back.IsGuest, back.LinkedRemoteUserId, back.CreatedAt, back.LastLoginAt));
        Assert.True(back.VerifyPassword("pw"));
        Assert.False(back.VerifyPassword("nope"));

        var rows = FenlaLixUserAdapter.BatchToFenlaLix(new[] { user, new LocalUser { UserId = "max" } });
        // The hand-made row uses "uid", "isGuest" as the string "1" and createdAt as a number,
        // which are read as true and Unix milliseconds 5.
        var batch = FenlaLixUserAdapter.BatchFromFenlaLix(rows.Append(new Dictionary<string, object?> { ["uid"] = "ned", ["isGuest"] = "1", ["createdAt"] = 5 }));
        // Batch conversion keeps input order.
        Assert.Equal(new[] { "lee", "max", "ned" }, batch.Select(u => u.UserId));
        Assert.True(batch[2].IsGuest);
        Assert.Equal(5, batch[2].CreatedAt.ToUnixTimeMilliseconds());
        // A row with no user id is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => FenlaLixUserAdapter.FromFenlaLix(new Dictionary<string, object?>()));
    }

    [Fact]
    public async Task AppData_InitializedForAppAndSignedInUser()
    {
        var paths = new TestUserDataPath(_root);
        using var scope = Build(extra: s => s.AddSingleton<IUserDataPath>(paths)).CreateScope();
        var identity = scope.ServiceProvider.GetRequiredService<IIdentityService>();

        // Initialization creates the app data root and the guest's home.
        await identity.InitializeAsync();
        Assert.True(Directory.Exists(_root));
        Assert.True(Directory.Exists(paths.GetUserHome("guest")));

        await scope.ServiceProvider.GetRequiredService<ILocalUserService>().CreateUserAsync("Olga");
        // Logging in creates the new user's home.
        await identity.LoginAsync("olga");
        Assert.True(Directory.Exists(paths.GetUserHome("olga")));
    }

    [Fact]
    public async Task AppData_DeviceFeaturesFolderIsUsedWithoutUserDataPath()
    {
        // With no IUserDataPath registered, homes go under the device's AppDataDirectory as
        // "users/{id}".
        using var scope = Build(extra: s => s.AddSingleton<IDeviceFeatures>(new TestDevice(_root))).CreateScope();
        await scope.ServiceProvider.GetRequiredService<IIdentityService>().InitializeAsync();
        Assert.True(Directory.Exists(Path.Combine(_root, "users", "guest")));
    }

    [Fact]
    public async Task SharedProfile_KeptLocallyPerUser()
    {
        var sp = Build();
        using (var scope = sp.CreateScope())
        {
            var profiles = scope.ServiceProvider.GetRequiredService<ISharedProfileService>();
            // Before identity initialization there is no current user, so no profile.
            Assert.Null(await profiles.GetSharedProfileAsync());
            await scope.ServiceProvider.GetRequiredService<IIdentityService>().InitializeAsync();
            // Values of any type are kept, including the int score.
            await profiles.UpdateSharedProfileAsync(new Dictionary<string, object?> { ["themePreference"] = "dark", ["score"] = 3 });
            Assert.Equal("dark", profiles.GetField<string>("themePreference"));
        }

        using var next = sp.CreateScope();
        await next.ServiceProvider.GetRequiredService<IIdentityService>().InitializeAsync();
        var reloaded = next.ServiceProvider.GetRequiredService<ISharedProfileService>();
        // A new scope reloads through SyncFromServerAsync and sees the score written in the first
        // scope, stored for the guest.
        await reloaded.SyncFromServerAsync();
        Assert.Equal(3, reloaded.GetField<int>("score"));
        Assert.Equal("guest", (await reloaded.GetSharedProfileAsync())!.UserId);
    }

    /// <summary>
    /// Homes at "{root}/home/{userId}", so tests can check folders directly.
    /// </summary>
    private sealed record TestUserDataPath(string AppDataRoot) : IUserDataPath
    {
        public string GetUserHome(string userId) => Path.Combine(AppDataRoot, "home", userId);
    }

    /// <summary>
    /// Supplies only AppDataDirectory, for the device-folder test.
    /// </summary>
    private sealed record TestDevice(string? AppDataDirectory) : IDeviceFeatures;
}
