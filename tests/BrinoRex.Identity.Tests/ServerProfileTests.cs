/*
 * These tests cover the server profile service: adding, listing, updating, activating and deleting
 * profiles, plus connection probing and endpoint discovery. Build registers one in-memory storage
 * and one HttpClient, and NewService resolves a service from a new scope on each call. When a
 * fresh instance sees an earlier change, that shows the profiles and the active choice live in the
 * shared storage, not in the service instance. Network tests run against an in-process stub
 * server, or against a local port with no listener.
 */
using System.Net;
using System.Net.Sockets;
using BrinoRex.Identity.ServerProfile;
using BrinoRex.Stubs.Servers;
using Microsoft.Extensions.DependencyInjection;
using Profile = BrinoRex.Identity.ServerProfile.ServerProfile;

namespace BrinoRex.Identity.Tests;

public class ServerProfileTests
{
    /// <summary>
    /// The storage and HttpClient are singletons, so every scoped service built from this provider
    /// shares them.
    /// </summary>
    private static ServiceProvider Build() =>
        new ServiceCollection()
            .AddSingleton<IIdentityStorage>(new InMemoryIdentityStorage())
            .AddSingleton(new HttpClient())
            .AddBrinoRexServerProfiles()
            .BuildServiceProvider();

    private static IServerProfileService NewService(ServiceProvider sp) =>
        sp.CreateScope().ServiceProvider.GetRequiredService<IServerProfileService>();

    /// <summary>
    /// Binding to port 0 lets the operating system pick a free port. Stopping the listener right
    /// away leaves nothing listening there, so connection attempts to it fail.
    /// </summary>
    private static string ClosedPortUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>
    /// The nested initializer sets Url and ClientId on the AuthServer object the profile already
    /// holds. A null profile or data URL leaves that endpoint unset.
    /// </summary>
    private static Profile ProfileAt(string auth, string? profile, string? data) => new()
    {
        Name = "Test",
        AuthServer = { Url = auth, ClientId = "app" },
        ProfileServer = profile == null ? null : new EndpointConfig { Url = profile },
        DataServer = data == null ? null : new EndpointConfig { Url = data },
    };

    [Fact]
    public async Task Profiles_AreAddedListedUpdatedActivatedAndDeleted()
    {
        using var sp = Build();
        var service = NewService(sp);
        var changes = 0;
        service.ProfilesChanged += () => changes++;

        // An empty Id, or none at all, gets a generated one. The listing keeps the order of
        // insertion.
        var dev = await service.AddProfileAsync(new Profile { Id = "", Name = "Dev" });
        var prod = await service.AddProfileAsync(new Profile { Name = "Prod" });
        Assert.False(string.IsNullOrEmpty(dev.Id));
        Assert.Equal(["Dev", "Prod"], (await service.GetAllProfilesAsync()).Select(p => p.Name));

        await service.UpdateProfileAsync(new Profile { Id = dev.Id, Name = "Development" });
        Assert.Equal("Development", (await service.GetProfileAsync(dev.Id))!.Name);

        await service.ActivateProfileAsync(prod.Id);
        // A fresh service instance reports the activation, so the active choice is persisted.
        var active = await NewService(sp).GetActiveProfileAsync();
        Assert.Equal(prod.Id, active!.Id);
        Assert.True(active.IsActive);

        await service.DeleteProfileAsync(prod.Id);
        // Deleting the active profile leaves no active profile.
        Assert.Null(await service.GetActiveProfileAsync());
        Assert.Equal([dev.Id], (await NewService(sp).GetAllProfilesAsync()).Select(p => p.Id));
        // Add, add, update, activate and delete each raise ProfilesChanged once, for five in
        // total.
        Assert.Equal(5, changes);
    }

    [Fact]
    public async Task UpdateAndActivate_OfUnknownProfile_Throw()
    {
        using var sp = Build();
        var service = NewService(sp);
        await service.AddProfileAsync(new Profile { Name = "Dev" });

        // Unknown ids throw KeyNotFoundException instead of creating a new profile.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => service.UpdateProfileAsync(new Profile { Id = "nope" }));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => service.ActivateProfileAsync("nope"));
    }

    [Fact]
    public async Task DeletingAnInactiveProfile_KeepsTheActiveOne()
    {
        using var sp = Build();
        var service = NewService(sp);
        var dev = await service.AddProfileAsync(new Profile { Name = "Dev" });
        var prod = await service.AddProfileAsync(new Profile { Name = "Prod" });
        await service.ActivateProfileAsync(prod.Id);

        await service.DeleteProfileAsync(dev.Id);

        Assert.Equal(prod.Id, (await service.GetActiveProfileAsync())!.Id);
    }

    [Fact]
    public async Task TestConnection_ReportsEachServerReachable()
    {
        await using var server = await StubServer.StartAsync();
        using var sp = Build();

        // A trailing slash on the data URL still probes as reachable. The assertion message
        // carries all three errors, to help diagnose a failure.
        var result = await NewService(sp).TestConnectionAsync(ProfileAt(
            server.Url(AuthServerStub.BasePath),
            server.Url(ProfileServerStub.BasePath),
            server.Url(DataServerStub.BasePath) + "/"));

        Assert.True(result.AllConnected, $"{result.AuthError} {result.ProfileError} {result.DataError}");
    }

    [Fact]
    public async Task TestConnection_ReportsAClosedPortUnreachable()
    {
        var closed = ClosedPortUrl();
        using var sp = Build();

        // A refused connection is reported as Error, with a non-empty message for each of the
        // three servers.
        var result = await NewService(sp).TestConnectionAsync(ProfileAt(closed, closed, closed));

        Assert.Equal(
            [ConnectionStatus.Error, ConnectionStatus.Error, ConnectionStatus.Error],
            [result.AuthStatus, result.ProfileStatus, result.DataStatus]);
        Assert.All([result.AuthError, result.ProfileError, result.DataError], e => Assert.False(string.IsNullOrEmpty(e)));
    }

    [Fact]
    public async Task TestConnection_ReportsHttpErrors_AndLeavesUnsetServersUnknown()
    {
        await using var server = await StubServer.StartAsync();
        using var sp = Build();

        // The data server has no discovery document: the auth probe gets a 404.
        var result = await NewService(sp).TestConnectionAsync(ProfileAt(server.Url(DataServerStub.BasePath), null, ""));

        Assert.Equal(ConnectionStatus.Error, result.AuthStatus);
        Assert.Equal("HTTP 404", result.AuthError);
        // A null profile endpoint and an empty data URL are both treated as unset and left
        // Unknown. AllConnected is false here.
        Assert.Equal(ConnectionStatus.Unknown, result.ProfileStatus);
        Assert.Equal(ConnectionStatus.Unknown, result.DataStatus);
        Assert.False(result.AllConnected);
    }

    [Fact]
    public async Task AutoDiscover_FindsTheProfileAndDataServers()
    {
        await using var server = await StubServer.StartAsync();
        using var sp = Build();

        // Discovery fetches the auth server's discovery document (a trailing slash on the auth URL
        // is accepted) and returns the profile and data URLs from it. Both match the stub URLs
        // exactly.
        var found = await NewService(sp).AutoDiscoverEndpointsAsync(server.Url(AuthServerStub.BasePath) + "/");

        Assert.True(found.Success, found.Error);
        Assert.Equal(server.Url(ProfileServerStub.BasePath), found.ProfileServerUrl);
        Assert.Equal(server.Url(DataServerStub.BasePath), found.DataServerUrl);
    }

    [Fact]
    public async Task AutoDiscover_WithoutADiscoveryDocument_GivesAFailureResult()
    {
        await using var server = await StubServer.StartAsync();
        using var sp = Build();
        var service = NewService(sp);

        // Failures come back as results, not exceptions. A missing discovery document gives a
        // fixed message with the HTTP status, and an unreachable host gives a non-empty error with
        // no endpoint URLs.
        var notFound = await service.AutoDiscoverEndpointsAsync(server.Url(ProfileServerStub.BasePath));
        var closed = await service.AutoDiscoverEndpointsAsync(ClosedPortUrl());

        Assert.False(notFound.Success);
        Assert.Equal("Auth server returned HTTP 404", notFound.Error);
        Assert.False(closed.Success);
        Assert.False(string.IsNullOrEmpty(closed.Error));
        Assert.Null(closed.ProfileServerUrl);
    }
}
