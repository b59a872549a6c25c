/*
 * Contract returning a lazily created connection multiplexer for the given StackExchange.Redis
 * options.
 */
using System;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Db;

public interface IConnectionMultiplexerProvider
{
    Lazy<IConnectionMultiplexer> Connect(ConfigurationOptions options);
}
