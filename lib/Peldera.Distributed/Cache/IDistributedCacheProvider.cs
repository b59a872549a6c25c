namespace Peldera.Distributed.Cache;

/// <summary>
/// A key/value cache shared between processes.
/// </summary>
public interface IDistributedCacheProvider
{
    /// <summary>
    /// The value stored under the key, or the type's default when there is none.
    /// </summary>
    Task<T> GetValue<T>(string key);

    Task<bool> PutValue<T>(string key, T value, TimeSpan keyExpirationTime);

    Task<bool> RemoveKey(string key);
}
