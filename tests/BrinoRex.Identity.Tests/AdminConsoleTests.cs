/*
 * Exercises the admin console services against a BrowserJSRuntime and the in-process stub servers.
 * Build assembles a service provider for each scenario, Get resolves each service from a new
 * scope, and the Exercise helpers run one shared script of user, role and group operations against
 * whichever IAdminProvider a test hands them. Browser state lives only in the BrowserJSRuntime
 * instance, so providers built over the same runtime see each other's localStorage writes; the
 * seeding and persistence tests rely on that. Tests that need a backend start their own StubServer
 * on a system-chosen port and stop it with await using.
 */
using System.Net;
using System.Net.Sockets;
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Admin;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Stubs.Browser;
using BrinoRex.Stubs.Servers;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace BrinoRex.Identity.Tests;

public class AdminConsoleTests
{
    // The admin services as AddBrinoRexIdentityAdmin registers them. With sharedProfileApi, AddBrinoRexIdentity
    // registers the shared-profile admin service over that API.
    private static ServiceProvider Build(IJSRuntime js, Action<IdentityAdminOptions>? configure = null, string? sharedProfileApi = null)
    {
        var services = new ServiceCollection().AddSingleton(js).AddSingleton(new HttpClient())
            .AddSingleton<NavigationManager>(new BrowserNavigationManager("https://admin.test/", "https://admin.test/"));
        // Without sharedProfileApi, AddBrinoRexIdentity is not called at all. The shared-profile
        // test depends on that to show the factory refusing the SharedProfile type.
        if (sharedProfileApi != null)
            services.AddBrinoRexIdentity(o =>
            {
                o.Mode = AuthenticationMode.Mock;
                o.SharedProfile = new SharedProfileOptions { Enabled = true, EnableAdmin = true, ApiEndpoint = sharedProfileApi };
            });
        // configure may be null; tests that pass none still resolve the storage, registry,
        // context, tester and factory services.
        return services.AddBrinoRexIdentityAdmin(configure).BuildServiceProvider();
    }

    /// <summary>
    /// Each call opens a new scope, so scoped services come back as new instances. Tests use that
    /// to show state surviving in browser storage rather than in one service object, as with the
    /// second IServerRegistry and each new AdminContextService.
    /// </summary>
    private static T Get<T>(ServiceProvider sp) where T : notnull => sp.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// By default this signs in as the stub's admin against the master realm while managing realm
    /// (brinorex unless given). Passing auth replaces that whole AuthConfig, realm included.
    /// </summary>
    private static AdminServer Keycloak(StubServer stub, string realm = "brinorex", AuthConfig? auth = null) => new()
    {
        Name = "Keycloak",
        Type = ServerType.Keycloak,
        BaseUrl = stub.Url(KeycloakStub.BasePath),
        DefaultRealm = realm,
        Auth = auth ?? new AuthConfig
        {
            Method = AuthMethod.Password, Username = KeycloakStub.AdminUsername, Password = KeycloakStub.AdminPassword, Realm = "master"
        }
    };

    /// <summary>
    /// Has no auth settings; url is taken as is, even an invalid string, which the connection tests
    /// use.
    /// </summary>
    private static AdminServer App(string url) => new() { Name = "App", Type = ServerType.BrinoRexApp, BaseUrl = url };

    /// <summary>
    /// Asks the system for a free loopback port and releases it at once. The returned URL then most
    /// likely points at a port nothing listens on, which provokes the unreachable-server errors.
    /// </summary>
    private static string ClosedPortUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    [Fact]
    public async Task Preconfigured_servers_are_seeded_into_browser_storage_and_follow_later_configuration()
    {
        var js = new BrowserJSRuntime();
        // Returns the options for one start. Between the two starts, only the Keycloak URL and
        // whether a mock server is added differ.
        Action<IdentityAdminOptions> Configured(string keycloakUrl, bool withMock) => o =>
        {
            o.AddKeycloakServer("KC", keycloakUrl, "brinorex", adminUsername: "admin", adminPassword: "admin")
                .AddSharedProfileServer("Profiles", "http://127.0.0.1:1/api/profiles")
                .AddBrinoRexAppServer("App", "http://127.0.0.1:1/app", isDefault: true)
                .AddDataServer("Data", "http://127.0.0.1:1/data");
            if (withMock) o.AddMockServer("Mock");
        };

        using var firstStart = Build(js, Configured("http://127.0.0.1:1/kc", true));
        var first = Get<IAdminConfigStorage>(firstStart);
        // The test expects seeded ids made of a type prefix plus the 1-based position in
        // configuration order. For example, the fourth configured server becomes dataserver-4, and
        // the BrinoRex app server gets the nextuiapp prefix. isDefault makes nextuiapp-3 the
        // default.
        Assert.Equal(["keycloak-1", "sharedprofile-2", "nextuiapp-3", "dataserver-4", "mock-5"], (await first.GetServersAsync()).Select(s => s.Id));
        Assert.Equal("nextuiapp-3", (await first.GetDefaultServerAsync())!.Id);
        // The hand-added server and the default switch to it go into the shared runtime's
        // localStorage before the next start.
        await first.SaveServerAsync(new AdminServer { Id = "mine", Name = "Added by hand", BaseUrl = "http://127.0.0.1:2" });
        await first.SetDefaultServerAsync("mine");

        // Next start: the Keycloak URL changed and the mock server is gone from the configuration.
        using var nextStart = Build(js, Configured("http://127.0.0.1:9/kc", false));
        var next = Get<IAdminConfigStorage>(nextStart);
        // After the second start, the configured entries keep their ids and take the new Keycloak
        // URL. The mock entry is gone because it is no longer configured, and the hand-added entry
        // stays at the end. The default goes back to nextuiapp-3 even though mine was chosen. The
        // password admin is back as well; the next test shows passwords never reach localStorage,
        // so it comes from configuration again.
        var servers = await next.GetServersAsync();
        Assert.Equal(["keycloak-1", "sharedprofile-2", "nextuiapp-3", "dataserver-4", "mine"], servers.Select(s => s.Id));
        Assert.Equal("http://127.0.0.1:9/kc", servers[0].BaseUrl);
        Assert.Equal("admin", servers[0].Auth.Password);
        Assert.Equal("nextuiapp-3", (await next.GetDefaultServerAsync())!.Id);
    }

    [Fact]
    public async Task Browser_server_storage_keeps_credentials_in_memory_and_never_overwrites_what_it_cannot_read()
    {
        var js = new BrowserJSRuntime();
        using var sp = Build(js);
        var storage = Get<IAdminConfigStorage>(sp);
        // Four secret values are saved through the config storage, and a fifth through the
        // separate server config storage. Every secret contains the text secret, which the raw
        // check below searches for.
        await storage.SaveServerAsync(new AdminServer
        {
            Id = "kc", Name = "KC",
            Auth = new AuthConfig { Method = AuthMethod.Password, Username = "admin", Password = "secret-1", ClientSecret = "secret-2", Token = "secret-3" }
        });
        await Get<IServerConfigStorage>(sp).AddServerAsync(new AdminServer { Id = "s2", Auth = new AuthConfig { Password = "secret-4" } });
        // brinorex_admin_servers is the localStorage key both storages write; reading it raw shows
        // exactly what is persisted.
        var stored = await js.InvokeAsync<string>("localStorage.getItem", "brinorex_admin_servers");
        Assert.Contains("\"username\":\"admin\"", stored);
        // The username is persisted but no password, client secret or token. GetServerAsync still
        // returns the password, so credentials are kept in memory rather than in the browser.
        Assert.DoesNotContain("secret", stored);
        Assert.Equal("secret-1", (await storage.GetServerAsync("kc"))!.Auth.Password);

        // Once the key is corrupted, both storages throw JsonException on save instead of
        // replacing the list, and the unreadable text is left exactly as it was.
        await js.InvokeVoidAsync("localStorage.setItem", "brinorex_admin_servers", "[{not json");
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => Get<IAdminConfigStorage>(sp).SaveServerAsync(new AdminServer { Id = "new" }));
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => Get<IServerConfigStorage>(sp).AddServerAsync(new AdminServer { Id = "new" }));
        Assert.Equal("[{not json", await js.InvokeAsync<string>("localStorage.getItem", "brinorex_admin_servers"));
    }

    [Fact]
    public async Task Registry_server_storage_and_context_keep_their_state_in_the_browser()
    {
        var js = new BrowserJSRuntime();
        using var sp = Build(js);
        var registry = Get<IServerRegistry>(sp);
        // changes counts ServersChanged events raised over everything below; the test expects five
        // by the end.
        var changes = 0;
        registry.ServersChanged += () => changes++;

        // An empty Id is replaced with a generated one. The first server added becomes the
        // default; the second does not.
        var kc = await registry.AddServerAsync(new AdminServer { Id = "", Name = "KC", Type = ServerType.Keycloak, BaseUrl = "http://127.0.0.1:1", DefaultRealm = "brinorex" });
        var app = await registry.AddServerAsync(new AdminServer { Name = "App", Type = ServerType.BrinoRexApp, BaseUrl = "http://127.0.0.1:2" });
        Assert.False(string.IsNullOrEmpty(kc.Id));
        Assert.True(kc.IsDefault);
        Assert.False(app.IsDefault);
        app.Name = "My app";
        await registry.UpdateServerAsync(app);
        // Updating an id that is not registered throws InvalidOperationException instead of adding
        // the server.
        await Assert.ThrowsAsync<InvalidOperationException>(() => registry.UpdateServerAsync(new AdminServer { Id = "nope" }));
        await registry.SetDefaultServerAsync(app.Id);
        // A second registry from a new scope reads back both the default and the rename, so they
        // were stored in the browser and not only in the first instance.
        var again = Get<IServerRegistry>(sp);
        Assert.Equal(app.Id, (await again.GetDefaultServerAsync())!.Id);
        Assert.Equal("My app", (await again.GetServerAsync(app.Id)).Name);

        // The context remembers the selected server and, for Keycloak, the realm per server.
        var context = Get<AdminContextService>(sp);
        // A new context starts on the default server, the app. SelectRealmAsync throws while that
        // non-Keycloak server is selected.
        await context.InitializeAsync();
        Assert.Equal(app.Id, context.CurrentServer!.Id);
        await Assert.ThrowsAsync<InvalidOperationException>(() => context.SelectRealmAsync("other"));
        // Selecting Keycloak returns true and starts on its DefaultRealm. The realm chosen next is
        // stored for that server, so a new context restores both kc and sales.
        Assert.True(await context.SelectServerAsync(kc.Id));
        Assert.Equal("brinorex", context.CurrentRealm);
        await context.SelectRealmAsync("sales");
        var restored = Get<AdminContextService>(sp);
        await restored.InitializeAsync();
        Assert.Equal((kc.Id, "sales"), (restored.CurrentServer!.Id, restored.CurrentRealm));

        // Removing the selected server clears the selection: the next context falls back to the default.
        await registry.RemoveServerAsync(kc.Id);
        var fallback = Get<AdminContextService>(sp);
        await fallback.InitializeAsync();
        Assert.Equal(app.Id, fallback.CurrentServer!.Id);
        Assert.Equal([app.Id], (await Get<IServerRegistry>(sp).GetAllServersAsync()).Select(s => s.Id));
        Assert.Equal(5, changes);

        // The plain server config storage reads and writes the same browser key.
        var storage = Get<IServerConfigStorage>(sp);
        Assert.Equal([app.Id], (await storage.LoadServersAsync()).Select(s => s.Id));
        await storage.AddServerAsync(new AdminServer { Id = "s2", Name = "Second" });
        // A duplicate id on add throws InvalidOperationException. Updating a missing id throws
        // KeyNotFoundException, unlike the registry, which throws InvalidOperationException for
        // the same case.
        await Assert.ThrowsAsync<InvalidOperationException>(() => storage.AddServerAsync(new AdminServer { Id = "s2" }));
        await storage.UpdateServerAsync(new AdminServer { Id = "s2", Name = "Renamed" });
        await Assert.ThrowsAsync<KeyNotFoundException>(() => storage.UpdateServerAsync(new AdminServer { Id = "none" }));
        await storage.RemoveServerAsync(app.Id);
        // Removing the app leaves only s2, under its new name.
        Assert.Equal(["Renamed"], (await Get<IServerConfigStorage>(sp).LoadServersAsync()).Select(s => s.Name));
    }

    // Users: create three, search/sort/page, update, reset password, disable, delete. Returns a kept user's id.
    private static async Task<string> ExerciseUsers(IAdminProvider provider, Func<string, string, Task>? checkPassword = null)
    {
        var ids = new List<string>();
        // Users are created out of name order, so the sorted reads below show sorting rather than
        // insertion order. ids[0] is zed-b, ids[1] is zed-a and ids[2] is zed-c.
        foreach (var name in new[] { "zed-b", "zed-a", "zed-c" })
            ids.Add((await provider.CreateUserAsync(new AdminUser { Username = name, Email = $"{name}@zed.test", FirstName = name }))!);

        // The search is case-insensitive: ZED finds all three users. Sorted by username,
        // descending, they run zed-c, zed-b, zed-a. With two per page, Page 1 holds only zed-a, so
        // Page counts from zero, and TotalCount counts every match, not just the page.
        var page = await provider.GetUsersAsync(new UserQuery { Search = "ZED", SortBy = "username", SortDescending = true, PageSize = 2, Page = 1 });
        Assert.Equal(3, page.TotalCount);
        Assert.Equal(["zed-a"], page.Items.Select(u => u.Username));
        // With no SortDescending, email order is ascending: zed-a@, zed-b@, zed-c@.
        var sorted = await provider.GetUsersAsync(new UserQuery { Search = "zed", SortBy = "email" });
        Assert.Equal(["zed-a", "zed-b", "zed-c"], sorted.Items.Select(u => u.Username));

        // zed-b's email and last name are changed on a fetched copy, written back with
        // UpdateUserAsync, and then fetched again.
        var user = (await provider.GetUserAsync(ids[0]))!;
        user.Email = "b@new.test";
        user.LastName = "Zulu";
        await provider.UpdateUserAsync(ids[0], user);
        Assert.Equal(("b@new.test", "Zulu"), ((await provider.GetUserAsync(ids[0]))!.Email, (await provider.GetUserAsync(ids[0]))!.LastName));

        // checkPassword lets a caller whose provider supports sign-in verify the reset password;
        // ids[0] is zed-b, hence that name.
        await provider.ResetPasswordAsync(ids[0], "s3cret!");
        if (checkPassword != null)
            await checkPassword("zed-b", "s3cret!");
        // This disables zed-a (ids[1]), so the Enabled filter returns it alone among the zed
        // users.
        await provider.SetUserEnabledAsync(ids[1], false);
        var disabled = await provider.GetUsersAsync(new UserQuery { Search = "zed", Enabled = false });
        Assert.Equal(["zed-a"], disabled.Items.Select(u => u.Username));
        Assert.False((await provider.GetUserAsync(ids[1]))!.Enabled);

        // A deleted user reads back as null rather than throwing, and the count drops to two.
        // zed-b's id is returned as the kept user for the role and group steps.
        await provider.DeleteUserAsync(ids[2]);
        Assert.Null(await provider.GetUserAsync(ids[2]));
        Assert.Equal(2, (await provider.GetUsersAsync(new UserQuery { Search = "zed" })).TotalCount);
        return ids[0];
    }

    // Roles: create, read, update, assign to and remove from a user, delete.
    private static async Task ExerciseRoles(IAdminProvider provider, string userId)
    {
        await provider.CreateRoleAsync(new AdminRole { Name = "zed-editor", DisplayName = "Editor", Description = "edits" });
        // The id is looked up by name from the role list; the result of CreateRoleAsync is not
        // used.
        var id = (await provider.GetRolesAsync()).Single(r => r.Name == "zed-editor").Id;
        // The update sends no DisplayName; only Description is checked afterwards.
        await provider.UpdateRoleAsync(id, new AdminRole { Name = "zed-editor", Description = "edits all" });
        Assert.Equal("edits all", (await provider.GetRoleAsync(id))!.Description);

        // Assigning and then removing the role is checked by role name on the user's role list.
        await provider.AssignUserRolesAsync(userId, [id]);
        Assert.Contains("zed-editor", (await provider.GetUserRolesAsync(userId)).Select(r => r.Name));
        await provider.RemoveUserRolesAsync(userId, [id]);
        Assert.DoesNotContain("zed-editor", (await provider.GetUserRolesAsync(userId)).Select(r => r.Name));

        await provider.DeleteRoleAsync(id);
        Assert.Null(await provider.GetRoleAsync(id));
    }

    // Groups: a parent and a child, rename, members, group roles, delete with children.
    private static async Task ExerciseGroups(IAdminProvider provider, string userId)
    {
        // CreateGroupAsync returns the new group's id. Passing the parent id nests the child,
        // which the group list then reports with path /Zed/Team and that ParentId.
        var parent = (await provider.CreateGroupAsync(new AdminGroup { Name = "Zed" }))!;
        var child = (await provider.CreateGroupAsync(new AdminGroup { Name = "Team" }, parent))!;
        Assert.Contains(await provider.GetGroupsAsync(), g => g.Id == child && g.Path == "/Zed/Team" && g.ParentId == parent);
        Assert.Equal([child], (await provider.GetGroupChildrenAsync(parent)).Select(g => g.Id));
        // Renaming the child also changes its path, to /Zed/Crew.
        await provider.UpdateGroupAsync(child, new AdminGroup { Name = "Crew" });
        Assert.Equal("/Zed/Crew", (await provider.GetGroupAsync(child))!.Path);

        await provider.AddUserToGroupAsync(child, userId);
        Assert.Equal([userId], (await provider.GetGroupMembersAsync(child)).Select(u => u.Id));
        await provider.RemoveUserFromGroupAsync(child, userId);
        Assert.Empty(await provider.GetGroupMembersAsync(child));

        // This role is only for group assignment, and it stays in place after the groups are
        // deleted.
        await provider.CreateRoleAsync(new AdminRole { Name = "zed-crew" });
        var role = (await provider.GetRolesAsync()).Single(r => r.Name == "zed-crew").Id;
        await provider.AssignGroupRolesAsync(child, [role]);
        Assert.Equal(["zed-crew"], (await provider.GetGroupRolesAsync(child)).Select(r => r.Name));
        await provider.RemoveGroupRolesAsync(child, [role]);
        Assert.Empty(await provider.GetGroupRolesAsync(child));

        // Deleting the parent also removes the child, whose lookup then returns null.
        await provider.DeleteGroupAsync(parent);
        Assert.Null(await provider.GetGroupAsync(child));
    }

    [Fact]
    public async Task Mock_provider_manages_the_builtin_demo_users_roles_and_groups()
    {
        using var sp = Build(new BrowserJSRuntime());
        // A Mock-type server yields BuiltinAdminProvider, which comes with its own demo data.
        var provider = Get<IAdminProviderFactory>(sp).CreateProvider(new AdminServer { Type = ServerType.Mock, BaseUrl = "mock://localhost" });
        Assert.IsType<BuiltinAdminProvider>(provider);

        // The builtin data already has admin and user roles, an /Engineering/Frontend group whose
        // only member is demo-dev, and demo-admin holding the admin role. The script's zed names
        // avoid clashing with them.
        Assert.Superset(new HashSet<string> { "admin", "user" }, (await provider.GetRolesAsync()).Select(r => r.Name).ToHashSet());
        var frontend = (await provider.GetGroupsAsync()).Single(g => g.Path == "/Engineering/Frontend");
        Assert.Equal(["demo-dev"], (await provider.GetGroupMembersAsync(frontend.Id)).Select(u => u.Id));
        Assert.Contains("admin", (await provider.GetUserRolesAsync("demo-admin")).Select(r => r.Name));

        var userId = await ExerciseUsers(provider);
        await ExerciseRoles(provider, userId);
        await ExerciseGroups(provider, userId);
        // zed-b still exists after the script, so creating it again fails. Assigning an unknown
        // role name fails too; both raise AdminProviderException.
        await Assert.ThrowsAsync<AdminProviderException>(() => provider.CreateUserAsync(new AdminUser { Username = "zed-b" }));
        await Assert.ThrowsAsync<AdminProviderException>(() => provider.AssignUserRolesAsync(userId, ["no-such-role"]));
    }

    [Fact]
    public async Task Keycloak_provider_manages_a_realm_on_the_stand_in()
    {
        await using var stub = await StubServer.StartAsync();
        using var sp = Build(new BrowserJSRuntime());
        var factory = Get<IAdminProviderFactory>(sp);
        // GetKeycloakProvider returns a Keycloak-typed provider directly; given a non-Keycloak
        // server it throws ArgumentException, as the shared-profile test checks.
        var provider = factory.GetKeycloakProvider(Keycloak(stub));

        var userId = await ExerciseUsers(provider, async (username, password) =>
        {
            // The new password signs the user in to their realm.
            var asUser = factory.CreateProvider(Keycloak(stub, auth: new AuthConfig { Method = AuthMethod.Password, Username = username, Password = password, Realm = "brinorex" }));
            Assert.NotNull(await asUser.GetUserAsync((await provider.GetUsersAsync(new UserQuery { Search = username })).Items[0].Id));
        });
        await ExerciseRoles(provider, userId);
        await ExerciseGroups(provider, userId);

        // Client credentials and bearer tokens sign in too; a wrong secret or an unknown realm is an error.
        var service = factory.CreateProvider(Keycloak(stub, auth: new AuthConfig { Method = AuthMethod.ClientCredentials, ClientId = KeycloakStub.ServiceClientId, ClientSecret = KeycloakStub.ServiceClientSecret }));
        Assert.Equal(2, (await service.GetUsersAsync(new UserQuery())).TotalCount);
        // A wrong client secret and a forged bearer token both give IsAuthenticationError. An
        // unknown realm gives IsNotFoundError, and a duplicate username gives IsConflictError.
        var wrong = factory.CreateProvider(Keycloak(stub, auth: new AuthConfig { Method = AuthMethod.ClientCredentials, ClientId = KeycloakStub.ServiceClientId, ClientSecret = "nope" }));
        Assert.True((await Assert.ThrowsAsync<AdminProviderException>(() => wrong.GetRolesAsync())).IsAuthenticationError);
        var bearer = factory.CreateProvider(Keycloak(stub, auth: new AuthConfig { Method = AuthMethod.Bearer, Token = "forged" }));
        Assert.True((await Assert.ThrowsAsync<AdminProviderException>(() => bearer.GetGroupsAsync())).IsAuthenticationError);
        Assert.True((await Assert.ThrowsAsync<AdminProviderException>(() => factory.CreateProvider(Keycloak(stub, "nowhere")).GetRolesAsync())).IsNotFoundError);
        Assert.True((await Assert.ThrowsAsync<AdminProviderException>(() => provider.CreateUserAsync(new AdminUser { Username = "zed-b" }))).IsConflictError);
    }

    [Fact]
    public async Task BrinoRexApp_provider_manages_users_and_roles_through_the_standard_admin_api()
    {
        await using var stub = await StubServer.StartAsync();
        using var sp = Build(new BrowserJSRuntime());
        var provider = Get<IAdminProviderFactory>(sp).CreateProvider(App(stub.Url(BrinoRexAppServerStub.BasePath)));

        var userId = await ExerciseUsers(provider);
        await ExerciseRoles(provider, userId);
        // A new app stub already holds one user; searching admin finds it, and its only role is
        // admin.
        Assert.Equal(["admin"], (await provider.GetUserRolesAsync((await provider.GetUsersAsync(new UserQuery { Search = "admin" })).Items[0].Id)).Select(r => r.Name));
        // GetServerInfoAsync exists only on BrinoRexAppAdminProvider, hence the cast.
        Assert.True((await ((BrinoRexAppAdminProvider)provider).GetServerInfoAsync()).Features.Users);

        var system = (await provider.GetRolesAsync()).Single(r => r.Name == "admin");
        Assert.True(system.IsSystem);
        // The admin role is a system role. Deleting it raises BrinoRexAppApiException with status
        // 400 and code SYSTEM_ROLE, and a duplicate username gives code USERNAME_EXISTS.
        var error = await Assert.ThrowsAsync<BrinoRexAppApiException>(() => provider.DeleteRoleAsync(system.Id));
        Assert.Equal((HttpStatusCode.BadRequest, "SYSTEM_ROLE"), (error.StatusCode, error.ErrorCode));
        Assert.Equal("USERNAME_EXISTS", (await Assert.ThrowsAsync<BrinoRexAppApiException>(() => provider.CreateUserAsync(new AdminUser { Username = "zed-b" }))).ErrorCode);
        // An unknown user id and any group creation raise AdminProviderException; ExerciseGroups
        // is not run against this provider.
        await Assert.ThrowsAsync<AdminProviderException>(() => provider.SetUserEnabledAsync("gone", true));
        await Assert.ThrowsAsync<AdminProviderException>(() => provider.CreateGroupAsync(new AdminGroup { Name = "g" }));
    }

    [Fact]
    public async Task SharedProfile_and_DataServer_providers_manage_profiles_on_the_stand_in_and_unknown_types_are_refused()
    {
        await using var stub = await StubServer.StartAsync();
        // sharedProfileApi is needed for SharedProfile providers; the plain provider further down
        // shows the type refused without it.
        using var sp = Build(new BrowserJSRuntime(), sharedProfileApi: stub.Url(SharedProfileServerStub.BasePath));
        var factory = Get<IAdminProviderFactory>(sp);
        var profiles = factory.CreateProvider(new AdminServer { Type = ServerType.SharedProfile, BaseUrl = stub.Url(SharedProfileServerStub.BasePath) });
        var data = factory.CreateProvider(new AdminServer { Type = ServerType.DataServer, BaseUrl = stub.Url(DataServerStub.BasePath) });
        // A DataServer-type server also yields SharedProfileAdminProvider, pointed at the data
        // server path. The test expects profiles written through the shared-profile path to be
        // found through that path.
        Assert.IsType<SharedProfileAdminProvider>(data);

        foreach (var id in new[] { "zed-b", "zed-a", "zed-c", "other" })
        {
            // Each profile's id is the user id. Each also gets an upper-case DisplayName, a
            // timezone attribute and a team metadata entry.
            var user = new AdminUser { Id = id, DisplayName = id.ToUpperInvariant() };
            user.SetAttribute("timezone", "UTC");
            user.Metadata["team"] = "zed";
            await profiles.CreateUserAsync(user);
        }
        // Paging works as in ExerciseUsers: descending by userId, the users run zed-c, zed-b,
        // zed-a. The zero-based page 1 of size 2 holds only zed-a, and other does not match ZED.
        var page = await data.GetUsersAsync(new UserQuery { Search = "ZED", SortBy = "userId", SortDescending = true, PageSize = 2, Page = 1 });
        Assert.Equal(3, page.TotalCount);
        Assert.Equal(["zed-a"], page.Items.Select(u => u.Id));

        var read = (await profiles.GetUserAsync("zed-b"))!;
        read.DisplayName = "Zed B";
        // An update that changes only DisplayName keeps the timezone attribute and the team
        // metadata, as read back through the data server.
        await profiles.UpdateUserAsync("zed-b", read);
        read = (await data.GetUserAsync("zed-b"))!;
        Assert.Equal(("Zed B", "UTC", "zed"), (read.DisplayName, read.GetAttribute("timezone"), read.Metadata["team"]?.ToString()));
        await profiles.DeleteUserAsync("zed-b");
        Assert.Null(await profiles.GetUserAsync("zed-b"));
        await Assert.ThrowsAsync<AdminProviderException>(() => profiles.ResetPasswordAsync("zed-a", "x"));

        using var plain = Build(new BrowserJSRuntime());
        // Without sharedProfileApi, asking for a SharedProfile provider throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => Get<IAdminProviderFactory>(plain).CreateProvider(new AdminServer { Type = ServerType.SharedProfile }));
        // An undefined enum value is reported as unavailable and refused with
        // NotSupportedException.
        Assert.False(factory.IsProviderAvailable((ServerType)42));
        Assert.Throws<NotSupportedException>(() => factory.CreateProvider(new AdminServer { Type = (ServerType)42 }));
        Assert.Throws<ArgumentException>(() => factory.GetKeycloakProvider(new AdminServer { Type = ServerType.Mock }));
    }

    [Fact]
    public async Task Connection_tests_succeed_against_the_stand_in_and_explain_each_failure()
    {
        await using var stub = await StubServer.StartAsync();
        using var sp = Build(new BrowserJSRuntime(), sharedProfileApi: stub.Url(SharedProfileServerStub.BasePath));
        var tester = Get<ServerConnectionTester>(sp);
        var registry = Get<IServerRegistry>(sp);
        var closed = ClosedPortUrl();
        // noPassword lacks a password. wrongPassword is complete but does not match the stub's
        // master admin.
        var noPassword = new AuthConfig { Method = AuthMethod.Password, Username = "admin" };
        var wrongPassword = new AuthConfig { Method = AuthMethod.Password, Username = "admin", Password = "wrong", Realm = "master" };

        var kc = await tester.TestConnectionAsync(Keycloak(stub));
        Assert.True(kc.Success, kc.ErrorMessage);
        Assert.Equal("brinorex", kc.Info!["realm"]);
        Assert.Equal(1, (await tester.TestConnectionAsync(App(stub.Url(BrinoRexAppServerStub.BasePath)))).Info!["userCount"]);
        var sharedProfiles = new AdminServer { Type = ServerType.SharedProfile, BaseUrl = stub.Url(SharedProfileServerStub.BasePath) };
        // The stub's profile store starts empty on each start, so after writing one profile the
        // tester's profileCount is 1.
        await Get<ISharedProfileAdminService>(sp).UpdateProfileAsync("zed", new SharedProfile { DisplayName = "Zed" });
        Assert.Equal(1, (await tester.TestConnectionAsync(sharedProfiles)).Info!["profileCount"]);

        async Task<string?> Fails(AdminServer server)
        {
            var result = await tester.TestConnectionAsync(server);
            Assert.False(result.Success);
            return result.ErrorMessage;
        }
        // The tester gives a distinct message per failure: an invalid URL, a missing password, a
        // rejected client secret quoted with its 401 status, Keycloak unreachable, a network error
        // for the app, and an unsupported type.
        Assert.Equal("Server URL must be a valid HTTP or HTTPS URL.", await Fails(App("not a url")));
        Assert.Equal("Username and password are required for password authentication.", await Fails(Keycloak(stub, auth: noPassword)));
        Assert.StartsWith("Authentication failed: Keycloak sign-in failed: 401", await Fails(Keycloak(stub, auth: new AuthConfig
            { Method = AuthMethod.ClientCredentials, ClientId = KeycloakStub.ServiceClientId, ClientSecret = "wrong" })));
        Assert.StartsWith("Cannot reach Keycloak: ", await Fails(new AdminServer { Type = ServerType.Keycloak, BaseUrl = closed, Auth = wrongPassword }));
        Assert.StartsWith("Network error: ", await Fails(App(closed)));
        Assert.StartsWith("Server type '42' is not supported", await Fails(new AdminServer { Type = (ServerType)42, BaseUrl = closed }));
        // A wrong Keycloak password still finds the realm: reachable, but not signed in.
        var reachable = await tester.TestConnectionAsync(Keycloak(stub, auth: wrongPassword));
        Assert.True(reachable.Success);
        Assert.StartsWith("Keycloak is reachable.", (string)reachable.Info!["message"]);

        // The registry tests stored servers (and records the success) or the server it is given.
        var saved = await registry.AddServerAsync(Keycloak(stub));
        // Testing by id records LastConnectedAt on the stored server. Info carries the issuer,
        // which ends in the realm path under the stub's keycloak base.
        var ok = await registry.TestConnectionAsync(saved.Id);
        Assert.True(ok.Success, ok.ErrorMessage);
        Assert.EndsWith("/keycloak/realms/brinorex", ok.Info!["issuer"].ToString());
        Assert.NotNull((await registry.GetServerAsync(saved.Id)).LastConnectedAt);
        Assert.True((await registry.TestConnectionAsync(Keycloak(stub, "nowhere"))).Success); // the admin API answers
        Assert.True((await registry.TestConnectionAsync(App(stub.Url(BrinoRexAppServerStub.BasePath)))).Success);
        Assert.True((await registry.TestConnectionAsync(sharedProfiles)).Success);
        Assert.True((await registry.TestConnectionAsync(new AdminServer { Type = ServerType.DataServer, BaseUrl = stub.Url(DataServerStub.BasePath) })).Success);

        async Task<string?> RegistryFails(AdminServer server)
        {
            var result = await registry.TestConnectionAsync(server);
            Assert.False(result.Success);
            return result.ErrorMessage;
        }
        // The registry words the same faults differently from the tester: an unknown id,
        // Connection failed for a bad URL, and Unauthorized for missing or wrong Keycloak
        // credentials on an unknown realm. It uses a Cannot reach prefix per type, reports a
        // DataServer as the SharedProfile API, and refuses Mock as an unknown type.
        Assert.Equal("Server with ID 'gone' not found.", (await registry.TestConnectionAsync("gone")).ErrorMessage);
        Assert.StartsWith("Connection failed: ", await RegistryFails(App("not a url")));
        Assert.Equal("Keycloak connection failed: Unauthorized", await RegistryFails(Keycloak(stub, "nowhere", noPassword)));
        Assert.Equal("Keycloak connection failed: Unauthorized", await RegistryFails(Keycloak(stub, "nowhere", wrongPassword)));
        Assert.StartsWith("Cannot reach Keycloak server: ", await RegistryFails(new AdminServer { Type = ServerType.Keycloak, BaseUrl = closed }));
        Assert.StartsWith("Cannot reach BrinoRex App: ", await RegistryFails(App(closed)));
        Assert.StartsWith("Cannot reach SharedProfile API: ", await RegistryFails(new AdminServer { Type = ServerType.DataServer, BaseUrl = closed }));
        Assert.Equal("Unknown server type: Mock", await RegistryFails(new AdminServer { Type = ServerType.Mock }));
    }
}
