// Stand-in for the BrinoRex servers a client app talks to. One in-process ASP.NET Core minimal app on
// 127.0.0.1 (port 0); each backend sits under its own base path and keeps its data in memory.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrinoRex.Stubs.Servers;

/// <summary>
/// A running server stand-in. Start with <see cref="StartAsync"/>, stop with <see cref="DisposeAsync"/>.
/// </summary>
public sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StubServer(WebApplication app, Uri baseAddress)
    {
        _app = app;
        BaseAddress = baseAddress;
    }

    /// <summary>
    /// The address the server listens on (e.g. http://127.0.0.1:43125/).
    /// </summary>
    public Uri BaseAddress { get; }

    /// <summary>
    /// Starts the server on 127.0.0.1 with a port chosen by the system.
    /// </summary>
    public static async Task<StubServer> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();

        var app = builder.Build();
        app.Urls.Add("http://127.0.0.1:0");

        AuthServerStub.Map(app.MapGroup(AuthServerStub.BasePath));
        ProfileServerStub.Map(app.MapGroup(ProfileServerStub.BasePath));
        DataServerStub.Map(app.MapGroup(DataServerStub.BasePath));
        SharedProfileServerStub.Map(app.MapGroup(SharedProfileServerStub.BasePath));
        TenantServerStub.Map(app.MapGroup(TenantServerStub.BasePath));
        KeycloakStub.Map(app.MapGroup(KeycloakStub.BasePath));
        BrinoRexAppServerStub.Map(app.MapGroup(BrinoRexAppServerStub.BasePath));

        await app.StartAsync();

        var address = app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First();
        return new StubServer(app, new Uri(address + "/"));
    }

    /// <summary>
    /// The URL of a backend under this server (e.g. <c>Url(AuthServerStub.BasePath)</c>).
    /// </summary>
    public string Url(string basePath) => new Uri(BaseAddress, basePath).ToString();

    /// <summary>
    /// Stops the server.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
