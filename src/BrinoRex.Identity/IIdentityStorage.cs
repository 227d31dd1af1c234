namespace BrinoRex.Identity;

/// <summary>
/// Key-value storage for identity state (sessions, tokens, cached users).
/// </summary>
public interface IIdentityStorage
{
    /// <summary>
    /// BuiltinIdentityService treats a null or empty result as no stored value.
    /// </summary>
    ValueTask<T?> GetAsync<T>(string key);
    ValueTask SetAsync<T>(string key, T value);
    ValueTask RemoveAsync(string key);
}
