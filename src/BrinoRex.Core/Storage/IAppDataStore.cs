using BrinoRex.Core.Sync;

namespace BrinoRex.Core.Storage;

/// <summary>
/// The application's local data store: typed syncable tables and namespaced key-value stores.
/// </summary>
public interface IAppDataStore
{
    bool IsInitialized { get; }

    Task InitializeAsync();

    void RegisterTable<T>(string ns, TableOptions? options = null) where T : class, ISyncableEntity, new();

    ISyncableStore<T> GetStore<T>() where T : class, ISyncableEntity, new();

    IKeyValueStore GetKeyValue(string ns);
}

/// <summary>
/// Options of a registered table.
/// </summary>
public class TableOptions
{
}

/// <summary>
/// A typed store of syncable entities.
/// </summary>
public interface ISyncableStore<T> where T : class, ISyncableEntity, new()
{
}
