/*
 * Tests the browser-backed identity pieces against BrowserJSRuntime and BrowserNavigationManager:
 * plain and encrypted identity storage, the clipboard service, and each tenant resolver. Each test
 * builds its own runtime or navigation manager and seeds browser state through JS interop calls
 * such as setItem, eval and NavigateTo. It then checks both the service's answer and the raw
 * browser state. Storage tests plant unrelated keys first, so that clearing can be shown to touch
 * only the library's own prefixed keys.
 */
using BrinoRex.Identity;
using BrinoRex.Identity.Storage;
using BrinoRex.Identity.Tenants;
using BrinoRex.Stubs.Browser;
using Microsoft.JSInterop;

namespace BrinoRex.Identity.Tests;

public class BrowserTests
{
    /// <summary>
    /// Positional record, so Assert.Equal compares by value; the storage test shows it serialized
    /// as camelCase JSON, {"userId":"u1","level":3}.
    /// </summary>
    private record Session(string UserId, int Level);

    /// <summary>
    /// Reads the raw string straight from window storage, bypassing the identity storage classes,
    /// so tests see the exact key and serialized form; the result is null when the key is absent.
    /// </summary>
    private static ValueTask<string?> Item(IJSRuntime js, string storage, string key)
        => js.InvokeAsync<string?>($"{storage}.getItem", key);

    /// <summary>
    /// Runs the plain-storage theory once for each of the two browser storages.
    /// </summary>
    public static TheoryData<string> PlainStorages => new() { "localStorage", "sessionStorage" };

    [Theory]
    [MemberData(nameof(PlainStorages))]
    public async Task Browser_storage_keeps_its_prefixed_keys_and_clears_only_them(string storage)
    {
        var js = new BrowserJSRuntime();
        // A conditional needs one result type, so the sessionStorage branch is cast to dynamic;
        // the whole expression becomes dynamic and SetAsync, GetAsync<T> and the rest bind at run
        // time on whichever class was built.
        var store = storage == "localStorage"
            ? new LocalStorageIdentityStorage(js)
            : (dynamic)new SessionStorageIdentityStorage(js);
        // The other storage gets a key with the same prefixed name, which must survive, proving
        // each class writes and clears only its own storage.
        var other = storage == "localStorage" ? "sessionStorage" : "localStorage";
        // An unprefixed key in the same storage must also survive ClearAllAsync.
        await js.InvokeVoidAsync($"{storage}.setItem", "app_theme", "dark");
        await js.InvokeVoidAsync($"{other}.setItem", "brinorex_identity_session", "kept");

        await store.SetAsync("session", new Session("u1", 3));
        await store.SetAsync("token", "abc");
        // Key "session" is stored under "brinorex_identity_session": the class adds a fixed prefix
        // and stores the value as JSON.
        Assert.Equal("""{"userId":"u1","level":3}""", await Item(js, storage, "brinorex_identity_session"));
        Assert.Equal(new Session("u1", 3), await store.GetAsync<Session>("session"));

        await store.RemoveAsync("token");
        Assert.Null(await store.GetAsync<string>("token"));

        await store.ClearAllAsync();
        Assert.Null(await store.GetAsync<Session>("session"));
        // Counts every key still in this storage that starts with the prefix; after ClearAllAsync
        // it must be 0.
        Assert.Equal(0, await js.InvokeAsync<int>("eval", $"Object.keys({storage}).filter(k => k.startsWith('brinorex_identity_')).length"));
        Assert.Equal("dark", await Item(js, storage, "app_theme"));
        Assert.Equal("kept", await Item(js, other, "brinorex_identity_session"));
    }

    [Fact]
    public async Task Protected_storage_encrypts_in_localStorage_with_the_key_in_sessionStorage()
    {
        var js = new BrowserJSRuntime();
        // This class keeps the encrypted value in localStorage and its key material in
        // sessionStorage.
        var store = new ProtectedBrowserStorageIdentityStorage(js);
        await js.InvokeVoidAsync("localStorage.setItem", "app_theme", "dark");

        await store.SetAsync("refresh", new Session("u1", 3));
        await store.SetAsync("other", "x");
        var stored = await Item(js, "localStorage", "brinorex_identity_protected_refresh");
        Assert.NotNull(stored);
        // The stored value is Base64; decoding it and reading each byte as a Latin-1 char gives a
        // string in which the plaintext user id "u1" must not appear.
        Assert.DoesNotContain("u1", System.Text.Encoding.Latin1.GetString(Convert.FromBase64String(stored)));
        // The sessionStorage entry decodes to exactly 32 bytes.
        Assert.Equal(32, Convert.FromBase64String((await Item(js, "sessionStorage", "__brinorex_dek__"))!).Length);
        // A fresh instance over the same runtime decrypts the value, so reading needs only what is
        // in browser storage.
        Assert.Equal(new Session("u1", 3), await new ProtectedBrowserStorageIdentityStorage(js).GetAsync<Session>("refresh"));

        await store.RemoveAsync("other");
        Assert.Null(await store.GetAsync<string>("other"));

        // A new tab session loses the key: the data can no longer be read, and that is no error.
        await js.InvokeVoidAsync("sessionStorage.clear");
        Assert.Null(await new ProtectedBrowserStorageIdentityStorage(js).GetAsync<Session>("refresh"));

        // Even with the key gone, ClearAllAsync removes the encrypted entry and leaves the
        // unrelated localStorage key alone.
        await store.ClearAllAsync();
        Assert.Null(await Item(js, "localStorage", "brinorex_identity_protected_refresh"));
        Assert.Equal("dark", await Item(js, "localStorage", "app_theme"));
    }

    [Fact]
    public async Task Clipboard_writes_then_reads_text()
    {
        var clipboard = new BrowserClipboardService(new BrowserJSRuntime());

        await clipboard.SetTextAsync("invite-code-42");

        Assert.Equal("invite-code-42", await clipboard.GetTextAsync());
    }

    [Fact]
    public async Task Storage_tenant_resolver_saves_resolves_and_clears()
    {
        var js = new BrowserJSRuntime();
        var resolver = new StorageTenantResolver(new LocalStorageIdentityStorage(js));

        await resolver.SaveCurrentTenantAsync("acme");
        Assert.Equal("acme", await resolver.ResolveTenantIdAsync());
        // The resolver saves through the identity storage under its own key
        // "brinorex_current_tenant", so the raw key carries the storage prefix in front, and the
        // value is a JSON string with its quotes.
        Assert.Equal("\"acme\"", await Item(js, "localStorage", "brinorex_identity_brinorex_current_tenant"));

        await resolver.ClearCurrentTenantAsync();
        Assert.Null(await resolver.ResolveTenantIdAsync());
    }

    /// <summary>
    /// Only the "tenant" query parameter counts; its value is URL-decoded, so "a%20b" gives "a b",
    /// and a URL without it gives null.
    /// </summary>
    [Theory]
    [InlineData("https://app.example.com/home?tenant=acme&x=1", "acme")]
    [InlineData("https://app.example.com/home?tenant=a%20b", "a b")]
    [InlineData("https://app.example.com/home?org=acme", null)]
    public async Task Query_string_tenant_resolver_reads_the_parameter(string uri, string? expected)
    {
        var resolver = new QueryStringTenantResolver(new BrowserNavigationManager("https://app.example.com/", uri));

        Assert.Equal(expected, await resolver.ResolveTenantIdAsync());
    }

    /// <summary>
    /// With default options, "www", a bare two-label domain and an IP address give no tenant, while
    /// a label before "localhost" does, port and all.
    /// </summary>
    [Theory]
    [InlineData("https://acme.example.com/dashboard", "acme")]
    [InlineData("https://www.example.com/", null)]
    [InlineData("https://example.com/", null)]
    [InlineData("http://acme.localhost:5000/", "acme")]
    [InlineData("http://127.0.0.1:5000/", null)]
    public async Task Subdomain_tenant_resolver_takes_the_first_label_unless_reserved(string uri, string? expected)
    {
        var navigation = new BrowserNavigationManager(new Uri(new Uri(uri), "/").AbsoluteUri, uri);
        var resolver = new SubdomainTenantResolver(navigation, new MultiTenantOptions());

        Assert.Equal(expected, await resolver.ResolveTenantIdAsync());
    }

    /// <summary>
    /// The default pattern only matches "/t/{id}" or "/org/{id}" at the start of the path, so
    /// "/dashboard/t/acme" gives null; a custom regex yields its first capture group.
    /// </summary>
    [Theory]
    [InlineData(null, "/t/acme/dashboard", "acme")]
    [InlineData(null, "/org/acme", "acme")]
    [InlineData(null, "/dashboard/t/acme", null)]
    [InlineData(@"^/w/([^/]+)", "/w/beta/home", "beta")]
    public async Task Path_segment_tenant_resolver_follows_the_pattern(string? pattern, string path, string? expected)
    {
        var navigation = new BrowserNavigationManager("https://app.example.com/");
        var resolver = new PathSegmentTenantResolver(navigation, new MultiTenantOptions { PathPattern = pattern });

        navigation.NavigateTo(path);

        Assert.Equal(expected, await resolver.ResolveTenantIdAsync());
    }

    [Fact]
    public async Task Header_tenant_resolver_reads_meta_tag_then_window_global_then_data_attribute()
    {
        var js = new BrowserJSRuntime();
        var resolver = new HeaderTenantResolver(js);
        // With no source set, the resolver returns null; each later step adds a higher-ranked
        // source while the lower ones stay set, so the changed answer shows the order meta tag,
        // then window global, then body data attribute.
        Assert.Null(await resolver.ResolveTenantIdAsync());

        await js.InvokeVoidAsync("document.body.setAttribute", "data-tenant-id", "from-body");
        Assert.Equal("from-body", await resolver.ResolveTenantIdAsync());

        await js.InvokeVoidAsync("eval", "window.__tenantId__ = 'from-window'");
        Assert.Equal("from-window", await resolver.ResolveTenantIdAsync());

        // A value with an apostrophe must round-trip through the meta tag unchanged.
        await resolver.SetTenantMetaAsync("it's-meta");
        Assert.Equal("it's-meta", await resolver.ResolveTenantIdAsync());
        // SetTenantMetaAsync added exactly one element to an empty head.
        Assert.Equal(1, await js.InvokeAsync<int>("eval", "document.head.children.length"));
    }

    [Fact]
    public async Task Cookie_tenant_resolver_reads_sets_and_clears_its_cookie()
    {
        var js = new BrowserJSRuntime();
        var resolver = new CookieTenantResolver(js);
        await js.InvokeVoidAsync("eval", "document.cookie = 'theme=dark; path=/'");

        // The value contains a space and still reads back unchanged.
        await resolver.SetTenantCookieAsync("acme corp");
        Assert.Equal("acme corp", await resolver.ResolveTenantIdAsync());

        await resolver.ClearTenantCookieAsync();
        Assert.Null(await resolver.ResolveTenantIdAsync());
        // Clearing removes only the tenant cookie; the unrelated cookie set first is all that
        // remains.
        Assert.Equal("theme=dark", await js.InvokeAsync<string>("eval", "document.cookie"));
    }

    [Fact]
    public async Task Composite_tenant_resolver_takes_the_first_answer_by_priority()
    {
        var js = new BrowserJSRuntime();
        var navigation = new BrowserNavigationManager("https://app.example.com/", "https://app.example.com/t/from-path");
        var storage = new StorageTenantResolver(new LocalStorageIdentityStorage(js));
        var cookie = new CookieTenantResolver(js);
        var query = new QueryStringTenantResolver(navigation);
        // Array order is storage, cookie, path, query, yet the path answer beats storage and
        // cookie; the expected results rank path and query over cookie, and cookie over storage,
        // regardless of array position.
        var composite = new CompositeTenantResolver(new ITenantResolver[]
        {
            storage, cookie, new PathSegmentTenantResolver(navigation, new MultiTenantOptions()), query
        });
        await storage.SaveCurrentTenantAsync("from-storage");
        await cookie.SetTenantCookieAsync("from-cookie");

        Assert.Equal("from-path", await composite.ResolveTenantIdAsync());

        // "/home" no longer matches the path pattern, so the query parameter now answers ahead of
        // the still-set cookie.
        navigation.NavigateTo("/home?tenant=from-query");
        Assert.Equal("from-query", await composite.ResolveTenantIdAsync());

        // With neither path nor query and the cookie cleared, only the stored tenant is left.
        navigation.NavigateTo("/home");
        await cookie.ClearTenantCookieAsync();
        Assert.Equal("from-storage", await composite.ResolveTenantIdAsync());
    }
}
