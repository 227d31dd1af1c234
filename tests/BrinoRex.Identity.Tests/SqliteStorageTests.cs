/*
 * Tests for the SQLite-backed identity storage, user preferences and app data store, each run
 * against its own temporary directory. Most tests register storage on one database file with
 * AddBrinoRexIdentitySqliteStorage, write through one scope or instance, then read back through a
 * new provider, another scope or a reopened instance. The theory cases run with shared set to
 * false and to true, and the preference test ties that flag to whether scopes share one
 * IUserPreferences instance. Further tests cover the legacy classes, one-time migration of a
 * legacy app-storage.db file, and synced keys that go through a host IUserPreferenceSyncStore.
 */
using BrinoRex.Core;
using BrinoRex.Core.Storage;
using BrinoRex.Core.Sync;
using BrinoRex.Identity;
using BrinoRex.Identity.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Identity.Tests;

public sealed class SqliteStorageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the GUID gives every test its own folder and
    /// database files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "brx-sqlite-" + Guid.NewGuid().ToString("N"));

    public SqliteStorageTests() => Directory.CreateDirectory(_dir);

    /// <summary>
    /// The delete is recursive because tests leave database files and, in the migration test, a
    /// .migrated file in the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The default app.db is the same file that Provider registers, so a store built directly with
    /// Db() reads the provider's data.
    /// </summary>
    private string Db(string name = "app.db") => Path.Combine(_dir, name);

    private ServiceProvider Provider(bool shared, Action<IServiceCollection>? more = null)
    {
        var services = new ServiceCollection();
        // Host registrations from more are added before the storage registration.
        more?.Invoke(services);
        services.AddBrinoRexIdentitySqliteStorage(Db(), shared);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// A record compares by value, so Assert.Equal can check a Token read back from storage against
    /// a new one.
    /// </summary>
    private sealed record Token(string Value, int Expires);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task IdentityStorage_SurvivesNewProviderOnSameFile(bool shared)
    {
        // The first provider and scope are disposed before the second provider is built, so the
        // later reads must come from the file.
        using (var sp = Provider(shared))
        using (var scope = sp.CreateScope())
        {
            var storage = scope.ServiceProvider.GetRequiredService<IIdentityStorage>();
            await storage.SetAsync("identity.access_token", "abc");
            await storage.SetAsync("identity.token", new Token("t", 42));
            await storage.SetAsync("identity.gone", "x");
            await storage.RemoveAsync("identity.gone");
            // Writing null over an existing value must clear it, so the key reads back as null
            // just like the removed key.
            await storage.SetAsync<string?>("identity.nulled", "y");
            await storage.SetAsync<string?>("identity.nulled", null);
        }

        using var newProvider = Provider(shared);
        using var newScope = newProvider.CreateScope();
        var again = newScope.ServiceProvider.GetRequiredService<IIdentityStorage>();
        Assert.Equal("abc", await again.GetAsync<string>("identity.access_token"));
        Assert.Equal(new Token("t", 42), await again.GetAsync<Token>("identity.token"));
        Assert.Null(await again.GetAsync<string>("identity.gone"));
        Assert.Null(await again.GetAsync<string>("identity.nulled"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Preferences_TypedValues_ScopedPerUser(bool shared)
    {
        using var sp = Provider(shared);
        using var scope = sp.CreateScope();
        var prefs = scope.ServiceProvider.GetRequiredService<IUserPreferences>();
        var asyncPrefs = scope.ServiceProvider.GetRequiredService<IAsyncUserPreferences>();
        // Counts ScopeChanged events; the three SetUserId calls below (alice, bob, null) each
        // raise one, which gives the 3 asserted later.
        var scopeChanges = 0;
        prefs.ScopeChanged += () => scopeChanges++;

        prefs.SetUserId("alice");
        prefs.Set("theme", "dark");
        prefs.Set("compact", true);
        prefs.Set("fontSize", 14);
        prefs.Set("zoom", 1.25);
        await asyncPrefs.SetAsync("lang", "fr");
        await asyncPrefs.SetAsync("count", 3);

        Assert.Equal("dark", prefs.Get("theme", "light"));
        Assert.True(prefs.Get("compact", false));
        Assert.Equal(14, prefs.Get("fontSize", 0));
        Assert.Equal(1.25, prefs.Get("zoom", 1.0));
        Assert.Equal("fr", prefs.Get("lang", "en"));
        Assert.Equal(1.25, await asyncPrefs.GetAsync("zoom", 1.0));
        Assert.True(await asyncPrefs.GetAsync("compact", false));
        Assert.Equal(3, await asyncPrefs.GetAsync("count", 0));

        // Switching to bob hides alice's values, so every read falls back to the default passed
        // in.
        prefs.SetUserId("bob");
        Assert.Equal("light", prefs.Get("theme", "light"));
        Assert.Equal("en", await asyncPrefs.GetAsync("lang", "en"));
        // With no user id, fontSize stored under alice is not visible and 0 comes back.
        prefs.SetUserId(null);
        Assert.Equal(0, prefs.Get("fontSize", 0));
        Assert.Equal(3, scopeChanges);

        // Another scope sees the same file; scoped registrations are new instances, shared ones are not.
        using var other = sp.CreateScope();
        var otherPrefs = other.ServiceProvider.GetRequiredService<IUserPreferences>();
        // With shared true both scopes resolve the same preferences instance; with false each
        // scope gets a new one.
        Assert.Equal(shared, ReferenceEquals(prefs, otherPrefs));
        // A separate instance selecting alice again still reads dark, because it uses the same
        // database file.
        otherPrefs.SetUserId("alice");
        Assert.Equal("dark", otherPrefs.Get("theme", "light"));
    }

    [Fact]
    public async Task AsyncPreferences_AdaptAHostRegisteredSyncImplementation()
    {
        var services = new ServiceCollection();
        services.AddBrinoRexIdentitySqliteStorage(Db());
        services.AddScoped<IUserPreferences>(_ => new SqliteUserPreferences(Db("legacy.db")));
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        var prefs = scope.ServiceProvider.GetRequiredService<IUserPreferences>();
        var asyncPrefs = scope.ServiceProvider.GetRequiredService<IAsyncUserPreferences>();
        Assert.IsNotAssignableFrom<IUserPreferences>(asyncPrefs);

        prefs.SetUserId("alice");
        await asyncPrefs.SetAsync("zoom", 2.5);
        await asyncPrefs.SetAsync("theme", "dark");
        // A value written through the async side shows up in the host's sync instance, so both use
        // one store and one user id.
        Assert.Equal(2.5, prefs.Get("zoom", 1.0));
        Assert.Equal("dark", await asyncPrefs.GetAsync("theme", "light"));
        prefs.SetUserId("bob");
        // The user switch made on the sync instance also applies to async reads, so alice's zoom
        // is hidden and the default 1.0 is returned.
        Assert.Equal(1.0, await asyncPrefs.GetAsync("zoom", 1.0));
    }

    /// <summary>
    /// This empty entity exists only to call the table APIs, which this store rejects with
    /// NotSupportedException.
    /// </summary>
    private sealed class Note : ISyncableEntity
    {
    }

    [Fact]
    public async Task AppDataStore_NamespacedKeyValueStores()
    {
        var store = new IdentitySqliteAppDataStore(Db(), _dir);
        // GetKeyValue before InitializeAsync throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => store.GetKeyValue("core"));
        await store.InitializeAsync();
        Assert.True(store.IsInitialized);

        var core = store.GetKeyValue("core");
        var other = store.GetKeyValue("other");
        core.Set("a", "raw text");
        core.Set("token", new Token("t", 7));
        await core.SetAsync("b", "async");
        await core.SetAsync("obj", new Token("u", 8));
        other.Set("a", "other ns");

        Assert.Equal("raw text", core.Get("a"));
        Assert.Equal("other ns", other.Get("a"));
        Assert.Equal(new Token("t", 7), core.Get<Token>("token"));
        Assert.Equal(new Token("u", 8), await core.GetAsync<Token>("obj"));
        Assert.Equal("async", await core.GetAsync("b"));
        // Only the core namespace's keys are listed, so the "a" in other does not appear; Order
        // makes the check independent of enumeration order.
        Assert.Equal(["a", "b", "obj", "token"], core.GetKeys().Order());
        // "raw text" was stored as a plain string, so the typed read returns null instead of
        // throwing.
        Assert.Null(core.Get<Token>("a")); // not JSON

        core.Remove("a");
        await core.RemoveAsync("b");
        // Setting null removes the key like Remove does, so only obj remains.
        core.Set<Token>("token", null);
        Assert.Equal(["obj"], core.GetKeys());
        Assert.Null(await core.GetAsync<string>("b"));

        Assert.Throws<NotSupportedException>(() => store.RegisterTable<Note>("notes"));
        Assert.Throws<NotSupportedException>(() => store.GetStore<Note>());
        await store.DisposeAsync();
    }

    [Fact]
    public async Task LegacyAppStorage_IsMigratedOnce()
    {
        // Both legacy classes write into this one file, next to app.db in the same folder.
        var legacy = Path.Combine(_dir, "app-storage.db");
        using (var oldIdentity = new SqliteIdentityStorage(legacy))
        {
            await oldIdentity.SetAsync("access_token", "old-token");
        }
        using (var oldPrefs = new SqliteUserPreferences(legacy))
        {
            oldPrefs.SetUserId("alice");
            oldPrefs.Set("theme", "dark");
        }

        // After the shared provider is built and used, the legacy values appear in the new store,
        // the legacy file is gone and a .migrated file exists.
        using var sp = Provider(shared: true);
        var prefs = sp.GetRequiredService<IUserPreferences>();
        prefs.SetUserId("alice");
        Assert.Equal("dark", prefs.Get("theme", "light"));
        Assert.Equal("old-token", await sp.GetRequiredService<IIdentityStorage>().GetAsync<string>("access_token"));
        Assert.False(File.Exists(legacy));
        Assert.True(File.Exists(legacy + ".migrated"));

        // Values already in the new store win over a legacy file found later.
        prefs.Set("theme", "blue");
        // Writes a new legacy file holding a conflicting theme and a key, lang, that the new store
        // does not have yet.
        using (var oldPrefs = new SqliteUserPreferences(legacy))
        {
            oldPrefs.SetUserId("alice");
            oldPrefs.Set("theme", "green");
            oldPrefs.Set("lang", "de");
        }
        // A second store on the same app.db and folder picks up the new legacy file: theme keeps
        // blue, the missing lang is filled with de, and the legacy file is left in place because
        // .migrated already exists.
        var store = new IdentitySqliteAppDataStore(Db(), _dir);
        await store.InitializeAsync();
        Assert.Equal("blue", store.GetKeyValue("core").Get("user:alice:theme"));
        Assert.Equal("de", store.GetKeyValue("core").Get("user:alice:lang"));
        Assert.True(File.Exists(legacy)); // .migrated already there: left in place
    }

    [Fact]
    public async Task LegacyClasses_StoreAndScopePerUser()
    {
        using (var storage = new SqliteIdentityStorage(Db("legacy.db")))
        {
            await storage.SetAsync("token", new Token("t", 1));
            await storage.SetAsync("name", "n");
            await storage.SetAsync("gone", "g");
            await storage.RemoveAsync("gone");
        }
        using (var storage = new SqliteIdentityStorage(Db("legacy.db")))
        {
            Assert.Equal(new Token("t", 1), await storage.GetAsync<Token>("token"));
            Assert.Equal("n", await storage.GetAsync<string>("name"));
            Assert.Null(await storage.GetAsync<string>("gone"));
        }

        // A Set before SetUserId writes a value with no user, which reads back after reopening
        // while no user is selected.
        using (var prefs = new SqliteUserPreferences(Db("prefs.db")))
        {
            prefs.Set("theme", "global");
            prefs.SetUserId("alice");
            prefs.Set("theme", "dark");
            prefs.Set("size", 12);
            prefs.Set("zoom", 0.5);
            prefs.Set("on", true);
        }
        using var reopened = new SqliteUserPreferences(Db("prefs.db"));
        Assert.Equal("global", reopened.Get("theme", "x"));
        reopened.SetUserId("alice");
        Assert.Equal("dark", reopened.Get("theme", "x"));
        Assert.Equal(12, reopened.Get("size", 0));
        Assert.Equal(0.5, reopened.Get("zoom", 1.0));
        Assert.True(reopened.Get("on", false));
        reopened.SetUserId("bob");
        // Bob gets the default x rather than global, so user-scoped reads do not fall back to the
        // value stored without a user.
        Assert.Equal("x", reopened.Get("theme", "x"));
    }

    /// <summary>A host's synced preference store, as a caller would register one.</summary>
    private sealed class MemorySyncStore : IUserPreferenceSyncStore
    {
        /// <summary>
        /// Keyed by user id and slot; Set stores the value first and then raises Changed.
        /// </summary>
        public readonly Dictionary<(string, UserPreferenceSyncSlot), string> Values = new();

        public event Action<string, UserPreferenceSyncSlot>? Changed;

        public string? Get(string userId, UserPreferenceSyncSlot slot) => Values.GetValueOrDefault((userId, slot));

        public void Set(string userId, UserPreferenceSyncSlot slot, string value)
        {
            Values[(userId, slot)] = value;
            Changed?.Invoke(userId, slot);
        }
    }

    [Fact]
    public async Task UnifiedPreferences_SyncedKeysGoThroughTheHostSyncStore()
    {
        var sync = new MemorySyncStore();
        using var sp = Provider(shared: false, s => s.AddSingleton<IUserPreferenceSyncStore>(sync));
        using var scope = sp.CreateScope();
        var prefs = scope.ServiceProvider.GetRequiredService<IUserPreferences>();
        var changed = new List<string>();
        ((IUserPreferencesChangeNotifier)prefs).PreferenceChanged += changed.Add;
        var local = scope.ServiceProvider.GetRequiredService<IAppDataStore>().GetKeyValue("core");
        var theme = new UserPreferenceSyncSlot("theme", UserPreferenceSyncScopeKind.Global, "");

        // Signed out: local only.
        prefs.Set("theme", "light");
        Assert.Equal("light", local.Get("theme"));
        Assert.Empty(sync.Values);

        // A value cached locally for the user is pushed to the sync store on first read.
        local.Set("user:alice:lang", "de");
        prefs.SetUserId("alice");
        Assert.Equal("de", await ((IAsyncUserPreferences)prefs).GetAsync("lang", "en"));
        Assert.Equal("de", sync.Values[("alice", theme with { Key = "lang" })]);

        // Once signed in, setting theme writes to the sync store and leaves no local
        // user:alice:theme entry.
        prefs.Set("theme", "dark");
        Assert.Equal("dark", sync.Values[("alice", theme)]);
        Assert.Null(local.Get("user:alice:theme"));
        Assert.Equal("dark", prefs.Get("theme", "x"));

        // Changes from the store reach listeners only for the current user.
        sync.Set("bob", theme, "red");
        sync.Set("alice", theme, "blue");
        // The four entries follow the set at 264, the lang read at 271, the set at 274 and alice's
        // change at 281; bob's change at 280 adds none.
        Assert.Equal(["theme", "lang", "theme", "theme"], changed);
        Assert.Equal("blue", prefs.Get("theme", "x"));
    }
}
