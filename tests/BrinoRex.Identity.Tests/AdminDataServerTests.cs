/*
 * Tests the data server admin service, the admin service registration and Keycloak client
 * provisioning against stub servers started in-process for each test. Each test starts a
 * StubServer, builds a DI container around the Mock identity with latency turned off, and asserts
 * on what the services return. DataAdmin, AdminHost and KeycloakAdmin are the shared helpers.
 * Order matters: the Mock identity must log in as demo-admin before data server calls succeed, and
 * a refused call sets HasAuthorizationError until ClearRequestState resets it. KeycloakAdmin reads
 * the stub's clients directly, so provisioning results can be checked independently of the
 * provisioner.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Admin;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Identity.Mock;
using BrinoRex.Stubs.Browser;
using BrinoRex.Stubs.Servers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace BrinoRex.Identity.Tests;

public class AdminDataServerTests
{
    /// <summary>
    /// A DataServerAdminService wired as AddBrinoRexIdentityAdmin wires it, over the Mock identity.
    /// </summary>
    private static (DataServerAdminService Admin, MockIdentityService Identity, IServiceScope Scope) DataAdmin()
    {
        // Turning latency off keeps the mock's calls immediate. The scope is returned so the
        // caller can dispose it. The admin service gets the scope's IIdentityService, so logging
        // in through the returned MockIdentityService decides whether its requests are accepted.
        var scope = new ServiceCollection().AddBrinoRexIdentityMock(o => o.SimulateLatency = false)
            .BuildServiceProvider().CreateScope();
        var identity = scope.ServiceProvider.GetRequiredService<MockIdentityService>();
        return (new DataServerAdminService(new HttpClient(), scope.ServiceProvider.GetService<IIdentityService>()), identity, scope);
    }

    /// <summary>
    /// Every call targets the same crm/contacts definition with one text column "name". Only the
    /// display name and the optional version vary, so repeated calls update one definition instead
    /// of creating new ones.
    /// </summary>
    private static ManagedTableUpsertRequest Contacts(string displayName, int? version = null) => new(
        "crm", "contacts", "app", "read", displayName, "People", "lww", true, false, "name", ["name"], [], "name", false,
        "", "", "full", [new TableColumnInfo("name", "name", "text", true, true)], [], version);

    [Fact]
    public async Task Data_server_admin_reads_and_manages_tables_schemas_rows_and_users()
    {
        // One stub server serves the data server, shared profile and Keycloak stubs, each under
        // its own base path.
        await using var server = await StubServer.StartAsync();
        var url = server.Url(DataServerStub.BasePath);
        var (admin, identity, scope) = DataAdmin();
        using var _ = scope;
        // Logging in must come before the first request; the refused-request test shows that an
        // anonymous call throws.
        await identity.LoginAsAsync("demo-admin");

        var overview = await admin.GetOverviewAsync(url);
        // These counts come from the stub's seeded data: one namespace ("notes") holding one
        // table, with four user rows and no app rows.
        Assert.Equal((1, 1, 1, 4L, 0L), (overview.TotalProfiles, overview.TotalNamespaces, overview.TotalTables,
            overview.TotalUserDataRows, overview.TotalAppDataRows));
        Assert.Equal(("notes", 1, 4L), (await admin.GetNamespacesAsync(url)).Select(n => (n.Namespace, n.TableCount, n.UserDataRows)).Single());
        var table = Assert.Single(await admin.GetTablesAsync(url, "notes"));
        Assert.Equal(("notes", 2, 4L), (table.TableName, table.UserCount, table.UserDataRows));
        // The four notes rows split two and two between u1 and u2.
        Assert.Equal([("u1", 2), ("u2", 2)], (await admin.GetTableUsersAsync(url, "notes", "notes")).Select(u => (u.UserId, u.RowCount)));

        // Managed table definitions: created, versioned on upsert, read back, deleted.
        Assert.Equal(1, (await admin.UpsertManagedTableAsync(url, Contacts("Contacts")))!.SchemaVersion);
        // A second upsert with the same namespace and table raises SchemaVersion from 1 to 2 and
        // keeps the original CreatedAt.
        var updated = await admin.UpsertManagedTableAsync(url, Contacts("People"));
        var read = await admin.GetManagedTableDefinitionAsync(url, "crm", "contacts");
        // The physical table name joins namespace and table with an underscore: "crm" and
        // "contacts" give "crm_contacts".
        Assert.Equal((2, "People", "crm_contacts", "name"), (read!.SchemaVersion, read.DisplayName, read.PhysicalTable, read.ColumnDefinitions![0].FieldKey));
        Assert.Equal(updated!.CreatedAt, read.CreatedAt);
        Assert.Equal(1, (await admin.GetNamespacesAsync(url)).Single(n => n.Namespace == "crm").TableCount);
        // After the delete, reading the definition returns null rather than throwing.
        await admin.DeleteManagedTableAsync(url, "crm", "contacts");
        Assert.Null(await admin.GetManagedTableDefinitionAsync(url, "crm", "contacts"));

        // Sync schemas: the catalog shows what is installed; installing twice applies the tables once.
        Assert.Equal([("notes", true), ("tasks", false)], (await admin.GetSyncSchemaCatalogAsync(url)).Select(c => (c.ManifestId, c.Installed)));
        // Installing "tasks" applies two tables, "items" and "lists", as the table listing below
        // shows. A second install reports AlreadyCurrent and applies none. An unknown manifest
        // returns null.
        var installed = await admin.InstallSyncSchemaAsync(url, new SyncSchemaInstallRequest("tasks"));
        Assert.Equal((true, 2, false), (installed!.InstalledNew, installed.TablesApplied, installed.AlreadyCurrent));
        var again = await admin.InstallSyncSchemaAsync(url, new SyncSchemaInstallRequest("tasks"));
        Assert.Equal((false, 0, true), (again!.InstalledNew, again.TablesApplied, again.AlreadyCurrent));
        Assert.Null(await admin.InstallSyncSchemaAsync(url, new SyncSchemaInstallRequest("unknown")));
        Assert.Equal(["notes", "tasks"], (await admin.GetInstalledSyncSchemasAsync(url)).Select(i => i.ManifestId));
        // Index 1 is "tasks", following the catalog order asserted above, and its fingerprint
        // matches the one the install returned.
        Assert.Equal(installed.Fingerprint, (await admin.GetSyncSchemaCatalogAsync(url))[1].InstalledFingerprint);
        Assert.Equal(["items", "lists"], (await admin.GetTablesAsync(url, "tasks")).Select(t => t.TableName));

        // Paged queries: filters, sort, paging, deleted rows.
        var page = await admin.GetDataAsync(url, "notes", "notes", new DataQueryOptions(
            FieldFilters: [new("priority", "gt", "1")], SortField: "priority", SortDescending: true, Take: 2));
        // The priority > 1 filter matches three rows, so TotalCount is 3. Sorting by priority
        // descending and taking 2 returns n2 and n3, so the total counts every match, not just the
        // page.
        Assert.Equal((3L, "n2,n3"), (page.TotalCount, string.Join(",", page.Items.Select(r => r.RowId))));
        // n4 shows up only because IncludeDeleted is set; its history below ends in a delete.
        Assert.Equal(["n4"], (await admin.GetDataAsync(url, "notes", "notes", new DataQueryOptions(
            UserId: "u2", IncludeDeleted: true, FieldFilters: [new("title", "eq", "old")]))).Items.Select(r => r.RowId));
        // The only row titled "old" is the deleted n4, so a query that does not set IncludeDeleted
        // counts zero.
        Assert.Equal(0L, (await admin.GetDataAsync(url, "notes", "notes", new DataQueryOptions(SearchText: "old"))).TotalCount);
        Assert.Equal(["n1", "n2"], (await admin.GetDataAsync(url, "notes", "notes", new DataQueryOptions(
            UserId: "u1", FieldFilters: [new("title", "contains", "r")]))).Items.Select(r => r.RowId));

        // A row and its history; an unknown row.
        Assert.Contains("\"priority\":2", (await admin.GetDataRowAsync(url, "notes", "notes", "n1", "u1"))!.DataJson);
        // A row is looked up by row id and user together, so n1 under u2 finds nothing.
        Assert.Null(await admin.GetDataRowAsync(url, "notes", "notes", "n1", "u2"));
        var history = await admin.GetDataHistoryAsync(url, "notes", "notes", "n4", "u2");
        Assert.Equal(["insert", "delete"], history.Select(h => h.Operation));
        // The delete carries a higher server revision than the insert and sets DeletedTs.
        Assert.True(history[1].ServerRevision > history[0].ServerRevision && history[1].DeletedTs != null);

        // Shared profiles and the user summary.
        var sharedUrl = server.Url(SharedProfileServerStub.BasePath);
        // A profile is written for u2 so the lookup finds one; "nobody" has no profile and is left
        // out of the result instead of raising an error.
        await new SharedProfileAdminService(new IdentityOptions { SharedProfile = new() { ApiEndpoint = sharedUrl } }, new HttpClient())
            .UpdateProfileAsync("u2", new SharedProfile { DisplayName = "Grace" });
        var profiles = await admin.LookupSharedProfilesAsync(sharedUrl, ["u2", "nobody"]);
        Assert.Equal(("u2", "Grace"), profiles.Select(p => (p.UserId, p.DisplayName)).Single());
        var summary = await admin.GetUserSummaryAsync(url, "u1");
        Assert.Equal("Ada", summary.Profile!.DisplayName);
        // After the earlier install, u1's summary lists the "tasks" namespace with zero rows next
        // to its two notes rows.
        Assert.Equal([("notes", 2), ("tasks", 0)], summary.Namespaces.Select(n => (n.Namespace, n.Rows.Count)));
        // u2 has a shared profile but no profile in the data server summary, so that summary's
        // Profile is null.
        Assert.Null((await admin.GetUserSummaryAsync(url, "u2")).Profile);

        // Export: CSV of every matching row, quoted where needed.
        var csv = Encoding.UTF8.GetString(await admin.ExportDataAsync(url, "notes", "notes", new DataQueryOptions(SearchText: "trip", Take: 0)));
        // Each line ends in '\n', so trimming the last one before splitting keeps an empty final
        // entry out of the array.
        var lines = csv.TrimEnd('\n').Split('\n');
        Assert.Equal("RowId,UserId,Source,Ts,DeletedTs,DataJson", lines[0]);
        Assert.StartsWith("n2,u1,device,", lines[1]);
        // DataJson contains commas and quotes, so the field is wrapped in quotes and each inner
        // quote is doubled.
        Assert.EndsWith("\"{\"\"title\"\":\"\"Trip\"\",\"\"priority\"\":5}\"", lines[1]);
        // None of the successful calls above set the authorization flag.
        Assert.False(admin.HasAuthorizationError);
    }

    [Fact]
    public async Task Data_server_admin_flags_refused_requests_until_cleared()
    {
        await using var server = await StubServer.StartAsync();
        var url = server.Url(DataServerStub.BasePath);
        var (admin, identity, scope) = DataAdmin();
        using var _ = scope;

        // With nobody logged in, the request is refused and throws HttpRequestException, which
        // also raises the flag.
        await Assert.ThrowsAsync<HttpRequestException>(() => admin.GetNamespacesAsync(url));
        Assert.True(admin.HasAuthorizationError);
        await identity.LoginAsAsync("demo-admin");
        Assert.Single(await admin.GetNamespacesAsync(url));
        // The flag stays raised after a successful call and is lowered only by ClearRequestState.
        Assert.True(admin.HasAuthorizationError);
        admin.ClearRequestState();
        Assert.False(admin.HasAuthorizationError);

        // Deleting a table that does not exist fails, but not as a refusal, so the flag stays
        // lowered.
        await Assert.ThrowsAsync<HttpRequestException>(() => admin.DeleteManagedTableAsync(url, "crm", "none"));
        Assert.False(admin.HasAuthorizationError);
    }

    /// <summary>
    /// A host with the browser stand-in, an HttpClient, the Mock identity and the admin services <paramref name="register"/> adds.
    /// </summary>
    private static ServiceProvider AdminHost(Func<IServiceCollection, IServiceCollection> register) =>
        register(new ServiceCollection().AddSingleton<IJSRuntime>(new BrowserJSRuntime()).AddSingleton(new HttpClient())
            .AddBrinoRexIdentityMock(o => o.SimulateLatency = false)).BuildServiceProvider();

    [Fact]
    public async Task Admin_registration_lists_selects_provides_and_tests_the_configured_and_demo_servers()
    {
        await using var server = await StubServer.StartAsync();
        using var sp = AdminHost(s => s.AddBrinoRexIdentityAdmin(o =>
        {
            // The configured data server is added first; demo servers are added only because
            // AddDemoServers is set, and their URLs point at the stubs.
            o.AddDataServer("Data", server.Url(DataServerStub.BasePath));
            o.AddDemoServers = true;
            o.DemoKeycloakUrl = server.Url(KeycloakStub.BasePath);
            o.DemoSharedProfileUrl = server.Url(SharedProfileServerStub.BasePath);
        }));
        using var scope = sp.CreateScope();
        var s = scope.ServiceProvider;

        var servers = await s.GetRequiredService<IServerRegistry>().GetAllServersAsync();
        // The registry lists the configured data server first, then the demo Keycloak and shared
        // profile servers.
        Assert.Equal([ServerType.DataServer, ServerType.Keycloak, ServerType.SharedProfile], servers.Select(x => x.Type));
        var context = s.GetRequiredService<AdminContextService>();
        await context.InitializeAsync();
        // Initialization picks servers[1], the demo Keycloak server with realm "brinorex", not the
        // first server listed.
        Assert.Equal((servers[1].Id, "brinorex"), (context.CurrentServer!.Id, context.CurrentRealm));
        var factory = s.GetRequiredService<IAdminProviderFactory>();
        var tester = s.GetRequiredService<ServerConnectionTester>();
        foreach (var configured in servers)
        {
            await context.SelectServerAsync(configured);
            // The factory builds a provider bound to the same server instance that was selected.
            Assert.Same(configured, factory.CreateProvider(context.CurrentServer!).Server);
            // The server name is passed as the assertion message, so a failed connection test
            // reports which server failed.
            Assert.True((await tester.TestConnectionAsync(context.CurrentServer!)).Success, configured.Name);
        }

        await s.GetRequiredService<MockIdentityService>().LoginAsAsync("demo-admin");
        Assert.Single(await s.GetRequiredService<IDataServerAdminService>().GetNamespacesAsync(servers[0].BaseUrl));
        // The provisioner is registered once in the scope and is resolved through both of its
        // interfaces.
        Assert.Same(s.GetRequiredService<BrinoRexClientProvisioner>(), s.GetRequiredService<IBrinoRexClientProvisioner>());
        Assert.Same(s.GetRequiredService<BrinoRexClientProvisioner>(), s.GetRequiredService<IBrinoRexNativeClientRedirectRepairService>());

        // AddBrinoRexIdentityAdminWithDemo registers only the two demo servers and no data server.
        using var demo = AdminHost(s => s.AddBrinoRexIdentityAdminWithDemo());
        var demoServers = await demo.CreateScope().ServiceProvider.GetRequiredService<IServerRegistry>().GetAllServersAsync();
        Assert.Equal([ServerType.Keycloak, ServerType.SharedProfile], demoServers.Select(x => x.Type));
        // The demo Keycloak manages the "brinorex" realm but signs in as "admin" in "master".
        Assert.Equal(("brinorex", "admin", "master"), (demoServers[0].DefaultRealm, demoServers[0].Auth.Username, demoServers[0].Auth.Realm));
    }

    /// <summary>
    /// Sends a Keycloak admin request as the master realm's administrator, the way an operator's script would.
    /// </summary>
    private static async Task<JsonNode?> KeycloakAdmin(StubServer server, HttpMethod method, string path, object? body = null)
    {
        using var http = new HttpClient();
        var baseUrl = server.Url(KeycloakStub.BasePath).TrimEnd('/');
        // Requests a token with the password grant for admin-cli in the master realm, using the
        // stub's administrator credentials.
        var token = await http.PostAsync($"{baseUrl}/realms/master/protocol/openid-connect/token", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["grant_type"] = "password", ["client_id"] = "admin-cli",
                ["username"] = KeycloakStub.AdminUsername, ["password"] = KeycloakStub.AdminPassword }));
        using var request = new HttpRequestMessage(method, $"{baseUrl}/admin/realms/{path}")
        {
            Content = body == null ? null : JsonContent.Create(body)
        };
        // The bearer token is the access_token field of the token response.
        request.Headers.Authorization = new("Bearer", (string?)JsonNode.Parse(await token.Content.ReadAsStringAsync())!["access_token"]);
        var response = await http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync();
        // Responses with an empty body return null, so POST calls can ignore the result.
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    [Fact]
    public async Task Client_provisioning_creates_updates_and_repairs_clients_in_the_selected_keycloak_realm()
    {
        await using var server = await StubServer.StartAsync();
        var keycloakUrl = server.Url(KeycloakStub.BasePath);
        using var sp = AdminHost(s => s.AddBrinoRexIdentityAdmin(o => o
            .AddDataServer("Data", server.Url(DataServerStub.BasePath), isDefault: true)
            .AddKeycloakServer("Keycloak", keycloakUrl, "brinorex", false, KeycloakStub.AdminUsername, KeycloakStub.AdminPassword)));
        var s = sp.CreateScope().ServiceProvider;
        var provisioner = s.GetRequiredService<IBrinoRexClientProvisioner>();

        // The selection is the data server: the registry's Keycloak server and its default realm serve.
        var web = await provisioner.ProvisionAsync(new("portal", BrinoRexClientAppType.Web, "https://portal.example:8443/console/"));
        Assert.Equal((true, "brinorex", "https://portal.example:8443/console/authentication/login-callback"), (web.Created, web.Realm, web.RedirectUris.Single()));
        var native = new BrinoRexClientProvisioningRequest("desk", BrinoRexClientAppType.Native);
        Assert.True((await provisioner.ProvisionAsync(native)).Created);
        // Provisioning the same client id again reports Created false, and the next query confirms
        // there is still only one "desk" client.
        Assert.False((await provisioner.ProvisionAsync(native)).Created);
        Assert.Single((await KeycloakAdmin(server, HttpMethod.Get, "brinorex/clients?clientId=desk"))!.AsArray());
        var portal = (await KeycloakAdmin(server, HttpMethod.Get, "brinorex/clients?clientId=portal"))!.AsArray().Single()!;
        Assert.Equal(("https://portal.example:8443", "https://portal.example:8443/console/authentication/logout-callback"),
            ((string?)portal["webOrigins"]![0], (string?)portal["attributes"]!["post.logout.redirect.uris"]));

        // A native client with a stale redirect is repaired; a web client and a right native client are left alone.
        await KeycloakAdmin(server, HttpMethod.Post, "brinorex/clients", new
        {
            clientId = "legacy", publicClient = true, redirectUris = new[] { "brinorex://callback" },
            attributes = new Dictionary<string, string> { ["brinorex.app.type"] = "Native", ["owner"] = "ops" }
        });
        // "legacy" is created directly in Keycloak with a stale redirect and an extra "owner"
        // attribute, so the repair has a client to fix.
        var repair = s.GetRequiredService<IBrinoRexNativeClientRedirectRepairService>();
        // The repair runs in the realm of the current selection, "brinorex", and changes only
        // "legacy", whose redirect does not match.
        var repaired = await repair.RepairNativeClientRedirectsAsync();
        Assert.Equal(("brinorex", "legacy"), (repaired.Realm, repaired.RepairedClientIds.Single()));
        var legacy = (await KeycloakAdmin(server, HttpMethod.Get, "brinorex/clients?clientId=legacy"))!.AsArray().Single()!;
        // The stored redirects are replaced by exactly the ones the repair reported, while other
        // attributes such as "owner" are kept.
        Assert.Equal(repaired.RedirectUris, legacy["redirectUris"]!.AsArray().Select(u => (string)u!));
        Assert.Equal("ops", (string?)legacy["attributes"]!["owner"]);
        // A second pass finds nothing to repair.
        Assert.Empty((await repair.RepairNativeClientRedirectsAsync()).RepairedClientIds);

        // Selecting the Keycloak server and another realm moves provisioning there.
        var context = s.GetRequiredService<AdminContextService>();
        // Index 1 is the Keycloak server, in registration order.
        await context.SelectServerAsync((await s.GetRequiredService<IServerRegistry>().GetAllServersAsync())[1]);
        await context.SelectRealmAsync("master");
        // Clients belong to a realm, so "desk" is created anew in "master" even though it already
        // exists in "brinorex".
        var inMaster = await provisioner.ProvisionAsync(native);
        Assert.Equal(("master", true), (inMaster.Realm, inMaster.Created));

        // With no Keycloak server registered, provisioning throws InvalidOperationException.
        using var none = AdminHost(s => s.AddBrinoRexIdentityAdmin(o => o.AddDataServer("Data", server.Url(DataServerStub.BasePath))));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            none.CreateScope().ServiceProvider.GetRequiredService<IBrinoRexClientProvisioner>().ProvisionAsync(native));
    }
}
