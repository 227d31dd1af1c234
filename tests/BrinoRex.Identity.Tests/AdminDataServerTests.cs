using System.Text;
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Admin;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Identity.Mock;
using BrinoRex.Stubs.Servers;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Identity.Tests;

public class AdminDataServerTests
{
    /// <summary>
    /// A DataServerAdminService wired as AddBrinoRexIdentityAdmin wires it, over the Mock identity.
    /// </summary>
    private static (DataServerAdminService Admin, MockIdentityService Identity, IServiceScope Scope) DataAdmin()
    {
        var scope = new ServiceCollection().AddBrinoRexIdentityMock(o => o.SimulateLatency = false)
            .BuildServiceProvider().CreateScope();
        var identity = scope.ServiceProvider.GetRequiredService<MockIdentityService>();
        return (new DataServerAdminService(new HttpClient(), scope.ServiceProvider.GetService<IIdentityService>()), identity, scope);
    }

    private static ManagedTableUpsertRequest Contacts(string displayName, int? version = null) => new(
        "crm", "contacts", "app", "read", displayName, "People", "lww", true, false, "name", ["name"], [], "name", false,
        "", "", "full", [new TableColumnInfo("name", "name", "text", true, true)], [], version);

    [Fact]
    public async Task Data_server_admin_reads_and_manages_tables_schemas_rows_and_users()
    {
        await using var server = await StubServer.StartAsync();
        var url = server.Url(DataServerStub.BasePath);
        var (admin, identity, scope) = DataAdmin();
        using var _ = scope;
        await identity.LoginAsAsync("demo-admin");

        var overview = await admin.GetOverviewAsync(url);
        Assert.Equal((1, 1, 1, 4L, 0L), (overview.TotalProfiles, overview.TotalNamespaces, overview.TotalTables,
            overview.TotalUserDataRows, overview.TotalAppDataRows));
        Assert.Equal(("notes", 1, 4L), (await admin.GetNamespacesAsync(url)).Select(n => (n.Namespace, n.TableCount, n.UserDataRows)).Single());
        var table = Assert.Single(await admin.GetTablesAsync(url, "notes"));
        Assert.Equal(("notes", 2, 4L), (table.TableName, table.UserCount, table.UserDataRows));
        Assert.Equal([("u1", 2), ("u2", 2)], (await admin.GetTableUsersAsync(url, "notes", "notes")).Select(u => (u.UserId, u.RowCount)));

        // Managed table definitions: created, versioned on upsert, read back, deleted.
        Assert.Equal(1, (await admin.UpsertManagedTableAsync(url, Contacts("Contacts")))!.SchemaVersion);
        var updated = await admin.UpsertManagedTableAsync(url, Contacts("People"));
        var read = await admin.GetManagedTableDefinitionAsync(url, "crm", "contacts");
        Assert.Equal((2, "People", "crm_contacts", "name"), (read!.SchemaVersion, read.DisplayName, read.PhysicalTable, read.ColumnDefinitions![0].FieldKey));
        Assert.Equal(updated!.CreatedAt, read.CreatedAt);
        Assert.Equal(1, (await admin.GetNamespacesAsync(url)).Single(n => n.Namespace == "crm").TableCount);
        await admin.DeleteManagedTableAsync(url, "crm", "contacts");
        Assert.Null(await admin.GetManagedTableDefinitionAsync(url, "crm", "contacts"));

        // Sync schemas: the catalog shows what is installed; installing twice applies the tables once.
        Assert.Equal([("notes", true), ("tasks", false)], (await admin.GetSyncSchemaCatalogAsync(url)).Select(c => (c.ManifestId, c.Installed)));
        var installed = await admin.InstallSyncSchemaAsync(url, new SyncSchemaInstallRequest("tasks"));
        Assert.Equal((true, 2, false), (installed!.InstalledNew, installed.TablesApplied, installed.AlreadyCurrent));
        var again = await admin.InstallSyncSchemaAsync(url, new SyncSchemaInstallRequest("tasks"));
        Assert.Equal((false, 0, true), (again!.InstalledNew, again.TablesApplied, again.AlreadyCurrent));
        Assert.Null(await admin.InstallSyncSchemaAsync(url, new SyncSchemaInstallRequest("unknown")));
        Assert.Equal(["notes", "tasks"], (await admin.GetInstalledSyncSchemasAsync(url)).Select(i => i.ManifestId));
        Assert.Equal(installed.Fingerprint, (await admin.GetSyncSchemaCatalogAsync(url))[1].InstalledFingerprint);
        Assert.Equal(["items", "lists"], (await admin.GetTablesAsync(url, "tasks")).Select(t => t.TableName));

        // Paged queries: filters, sort, paging, deleted rows.
        var page = await admin.GetDataAsync(url, "notes", "notes", new DataQueryOptions(
            FieldFilters: [new("priority", "gt", "1")], SortField: "priority", SortDescending: true, Take: 2));
        Assert.Equal((3L, "n2,n3"), (page.TotalCount, string.Join(",", page.Items.Select(r => r.RowId))));
        Assert.Equal(["n4"], (await admin.GetDataAsync(url, "notes", "notes", new DataQueryOptions(
            UserId: "u2", IncludeDeleted: true, FieldFilters: [new("title", "eq", "old")]))).Items.Select(r => r.RowId));
        Assert.Equal(0L, (await admin.GetDataAsync(url, "notes", "notes", new DataQueryOptions(SearchText: "old"))).TotalCount);
        Assert.Equal(["n1", "n2"], (await admin.GetDataAsync(url, "notes", "notes", new DataQueryOptions(
            UserId: "u1", FieldFilters: [new("title", "contains", "r")]))).Items.Select(r => r.RowId));

        // A row and its history; an unknown row.
        Assert.Contains("\"priority\":2", (await admin.GetDataRowAsync(url, "notes", "notes", "n1", "u1"))!.DataJson);
        Assert.Null(await admin.GetDataRowAsync(url, "notes", "notes", "n1", "u2"));
        var history = await admin.GetDataHistoryAsync(url, "notes", "notes", "n4", "u2");
        Assert.Equal(["insert", "delete"], history.Select(h => h.Operation));
        Assert.True(history[1].ServerRevision > history[0].ServerRevision && history[1].DeletedTs != null);

        // Shared profiles and the user summary.
        var sharedUrl = server.Url(SharedProfileServerStub.BasePath);
        await new SharedProfileAdminService(new IdentityOptions { SharedProfile = new() { ApiEndpoint = sharedUrl } }, new HttpClient())
            .UpdateProfileAsync("u2", new SharedProfile { DisplayName = "Grace" });
        var profiles = await admin.LookupSharedProfilesAsync(sharedUrl, ["u2", "nobody"]);
        Assert.Equal(("u2", "Grace"), profiles.Select(p => (p.UserId, p.DisplayName)).Single());
        var summary = await admin.GetUserSummaryAsync(url, "u1");
        Assert.Equal("Ada", summary.Profile!.DisplayName);
        Assert.Equal([("notes", 2), ("tasks", 0)], summary.Namespaces.Select(n => (n.Namespace, n.Rows.Count)));
        Assert.Null((await admin.GetUserSummaryAsync(url, "u2")).Profile);

        // Export: CSV of every matching row, quoted where needed.
        var csv = Encoding.UTF8.GetString(await admin.ExportDataAsync(url, "notes", "notes", new DataQueryOptions(SearchText: "trip", Take: 0)));
        var lines = csv.TrimEnd('\n').Split('\n');
        Assert.Equal("RowId,UserId,Source,Ts,DeletedTs,DataJson", lines[0]);
        Assert.StartsWith("n2,u1,device,", lines[1]);
        Assert.EndsWith("\"{\"\"title\"\":\"\"Trip\"\",\"\"priority\"\":5}\"", lines[1]);
        Assert.False(admin.HasAuthorizationError);
    }

    [Fact]
    public async Task Data_server_admin_flags_refused_requests_until_cleared()
    {
        await using var server = await StubServer.StartAsync();
        var url = server.Url(DataServerStub.BasePath);
        var (admin, identity, scope) = DataAdmin();
        using var _ = scope;

        await Assert.ThrowsAsync<HttpRequestException>(() => admin.GetNamespacesAsync(url));
        Assert.True(admin.HasAuthorizationError);
        await identity.LoginAsAsync("demo-admin");
        Assert.Single(await admin.GetNamespacesAsync(url));
        Assert.True(admin.HasAuthorizationError);
        admin.ClearRequestState();
        Assert.False(admin.HasAuthorizationError);

        var anonymous = new DataServerAdminService(new HttpClient(), null);
        await Assert.ThrowsAsync<HttpRequestException>(() => anonymous.GetOverviewAsync(url));
        Assert.True(anonymous.HasAuthorizationError);
        await Assert.ThrowsAsync<HttpRequestException>(() => admin.DeleteManagedTableAsync(url, "crm", "none"));
        Assert.False(admin.HasAuthorizationError);
    }
}
