namespace BrinoRex.Identity.Tenants;

/// <summary>
/// Resolves tenant ID from persistent storage (localStorage, SQLite, etc).
/// </summary>
public class StorageTenantResolver : ITenantResolver
{
    private const string STORAGE_KEY = "brinorex_current_tenant";
    private readonly IIdentityStorage _storage;

    public StorageTenantResolver(IIdentityStorage storage)
    {
        _storage = storage;
    }

    /// <inheritdoc />
    public int Priority => 100;

    /// <inheritdoc />
    public async Task<string?> ResolveTenantIdAsync()
    {
        // Priority 100 is the highest shown, so the stored tenant is used only when all other
        // sources return nothing.
        try
        {
            return await _storage.GetAsync<string>(STORAGE_KEY);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] Storage resolver error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Saves the current tenant ID to storage.
    /// </summary>
    public async Task SaveCurrentTenantAsync(string tenantId)
    {
        // Save and clear let storage errors propagate, unlike resolve, which logs them and returns
        // null.
        await _storage.SetAsync(STORAGE_KEY, tenantId);
    }

    /// <summary>
    /// Clears the current tenant from storage.
    /// </summary>
    public async Task ClearCurrentTenantAsync()
    {
        await _storage.RemoveAsync(STORAGE_KEY);
    }
}
