/*
 * Exposes a connection multiplexer and a database getter whose db defaults to -1; disposable.
 */
using System;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Db;

public interface IRedisDatabaseProvider : IDisposable
{
    IDatabase GetDatabase(int db = -1, object asyncState = null);
    IConnectionMultiplexer ConnectionMultiplexer { get; }
}
