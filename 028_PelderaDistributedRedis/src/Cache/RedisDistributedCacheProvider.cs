/*
 * Implements IDistributedCacheProvider on Redis string keys. It fetches the database from
 * IRedisDatabaseProvider on every call and converts values with DefaultSerializer.
 */
using Peldera.Distributed.Cache;
using Peldera.Distributed.Redis.Db;
using Peldera.Distributed.Serialization;

namespace Peldera.Distributed.Redis.Cache;

/// <summary>
/// Keeps each value as a JSON string under its key, with the key's expiry set in Redis.
/// </summary>
public class RedisDistributedCacheProvider : IDistributedCacheProvider
{
    private readonly IRedisDatabaseProvider _redisDatabaseProvider;
    private readonly IDistributedSerializer _serializer = new DefaultSerializer();

    public RedisDistributedCacheProvider(IRedisDatabaseProvider redisDatabaseProvider)
    {
        _redisDatabaseProvider = redisDatabaseProvider;
    }

    public async Task<T> GetValue<T>(string key)
    {
        var value = await _redisDatabaseProvider.GetDatabase().StringGetAsync(key);
        // A missing or expired key gives default(T), for example null or 0, which looks the same
        // as a stored default.
        return value.IsNull ? default : _serializer.DeserializeMessage<T>(value);
    }

    public Task<bool> PutValue<T>(string key, T value, TimeSpan keyExpirationTime)
    {
        // The expiry counts from this write; the bool is Redis's result for the set.
        return _redisDatabaseProvider.GetDatabase().StringSetAsync(key, _serializer.SerializeMessage(value), keyExpirationTime);
    }

    public Task<bool> RemoveKey(string key)
    {
        // True only when a key existed and was removed.
        return _redisDatabaseProvider.GetDatabase().KeyDeleteAsync(key);
    }
}
