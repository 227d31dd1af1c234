using System.Net;
using System.Net.Sockets;
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Admin;
using BrinoRex.Identity.Mock;
using BrinoRex.Stubs.Servers;

namespace BrinoRex.Identity.Tests;

public class OidcRemoteServicesTests
{
    private static readonly HttpClient Http = new();

    private static string ClosedPortUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    private static IdentityOptions Options(StubServer server) => new()
    {
        ProfileApiEndpoint = server.Url(ProfileServerStub.BasePath),
        SharedProfile = new SharedProfileOptions
        {
            Enabled = true,
            EnableAdmin = true,
            ApiEndpoint = server.Url(SharedProfileServerStub.BasePath),
            SyncOnLogin = false
        },
        MultiTenant = new MultiTenantOptions { Enabled = true, TenantApiEndpoint = server.Url(TenantServerStub.BasePath) }
    };

    private static async Task<MockIdentityService> SignedIn(string userId = "demo-user")
    {
        var identity = new MockIdentityService(new MockIdentityOptions(), new MockCurrentUser());
        await identity.LoginAsAsync(userId);
        return identity;
    }

    [Fact]
    public async Task Profile_is_read_and_updated_in_each_storage_mode()
    {
        await using var server = await StubServer.StartAsync();
        var options = Options(server);
        var user = (await SignedIn()).CurrentUser;
        var storage = new InMemoryIdentityStorage();
        var local = new LocalUserProfileService(user, storage);
        var remote = new RemoteUserProfileService(options, user, Http);
        var hybrid = new HybridUserProfileService(local, remote);

        var fresh = await local.GetProfileAsync();
        Assert.Equal(("demo-user", user.DisplayName), (fresh!.UserId, fresh.DisplayName));
        await local.UpdateProfileAsync(new SharedProfile { DisplayName = "Local", Timezone = "UTC" });
        Assert.Equal("Local", (await local.GetProfileAsync())!.DisplayName);
        Assert.Null(await remote.GetProfileAsync());

        await remote.UpdateProfileAsync(new SharedProfile { DisplayName = "Remote" });
        Assert.Equal(("demo-user", "Remote"), ((await remote.GetProfileAsync())!.UserId, (await remote.GetProfileAsync())!.DisplayName));

        // Hybrid: the newer server copy replaces the older local one, and an update reaches both.
        Assert.Equal("Remote", (await hybrid.GetProfileAsync())!.DisplayName);
        Assert.Equal("Remote", (await local.GetProfileAsync())!.DisplayName);
        await hybrid.UpdateProfileAsync(new SharedProfile { DisplayName = "Both" });
        Assert.Equal("Both", (await remote.GetProfileAsync())!.DisplayName);

        // Server unreachable: the local copy is written and read, and goes up once the server answers.
        var endpoint = options.ProfileApiEndpoint;
        options.ProfileApiEndpoint = ClosedPortUrl();
        await hybrid.UpdateProfileAsync(new SharedProfile { DisplayName = "Offline" });
        Assert.Equal("Offline", (await hybrid.GetProfileAsync())!.DisplayName);
        await Assert.ThrowsAsync<HttpRequestException>(() => remote.GetProfileAsync());
        options.ProfileApiEndpoint = endpoint;
        Assert.Equal("Offline", (await hybrid.GetProfileAsync())!.DisplayName);
        Assert.Equal("Offline", (await remote.GetProfileAsync())!.DisplayName);

        await (await SignedIn()).LogoutAsync();
        var signedOut = new MockCurrentUser();
        Assert.Null(await new HybridUserProfileService(new LocalUserProfileService(signedOut, storage),
            new RemoteUserProfileService(options, signedOut, Http)).UpdateProfileAsync(new SharedProfile()));
    }

    [Fact]
    public async Task Preferences_sync_both_ways_and_the_last_write_wins()
    {
        await using var server = await StubServer.StartAsync();
        var options = Options(server);
        var user = (await SignedIn()).CurrentUser;
        var laptop = new UserPreferencesSync(options, user, new InMemoryIdentityStorage(), Http);
        var phone = new UserPreferencesSync(options, user, new InMemoryIdentityStorage(), Http);

        await laptop.SetPreferenceAsync("theme", "dark");
        await laptop.SetPreferenceAsync("language", "en-US");
        var first = await laptop.SyncAsync();
        Assert.Equal((true, 2, 0), (first.Success, first.ItemsSyncedToServer, first.ItemsSyncedFromServer));

        await phone.SetPreferenceAsync("theme", "light");
        var second = await phone.SyncAsync();
        Assert.Equal((true, 1, 1), (second.Success, second.ItemsSyncedToServer, second.ItemsSyncedFromServer));
        Assert.Equal("en-US", await phone.GetPreferenceAsync("language"));

        var back = await laptop.SyncAsync();
        Assert.Equal((0, 1), (back.ItemsSyncedToServer, back.ItemsSyncedFromServer));
        Assert.Equal("light", await laptop.GetPreferenceAsync("theme"));
        var idle = await laptop.SyncAsync();
        Assert.Equal((0, 0), (idle.ItemsSyncedToServer, idle.ItemsSyncedFromServer));

        // Both change "font"; the older write syncs last and loses, the newer one wins whichever syncs first.
        await laptop.SetPreferenceAsync("font", "serif");
        await phone.SetPreferenceAsync("font", "mono");
        await phone.SyncAsync();
        var older = await laptop.SyncAsync();
        Assert.Equal((0, 1, "mono"), (older.ItemsSyncedToServer, older.ItemsSyncedFromServer, await laptop.GetPreferenceAsync("font")));
        await phone.SetPreferenceAsync("size", "s");
        await laptop.SetPreferenceAsync("size", "l");
        await phone.SyncAsync();
        var newer = await laptop.SyncAsync();
        Assert.Equal((1, 0), (newer.ItemsSyncedToServer, newer.ItemsSyncedFromServer));
        var caughtUp = await phone.SyncAsync();
        Assert.Equal((0, 1, "l"), (caughtUp.ItemsSyncedToServer, caughtUp.ItemsSyncedFromServer, await phone.GetPreferenceAsync("size")));

        options.ProfileApiEndpoint = ClosedPortUrl();
        var failed = await laptop.SyncAsync();
        Assert.False(failed.Success);
        Assert.NotNull(failed.ErrorMessage);
    }
}
