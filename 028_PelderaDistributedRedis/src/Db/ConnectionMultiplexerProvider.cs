/*
 * Opens a StackExchange.Redis connection with the given options; the connection is made
 * immediately, before the returned Lazy is read.
 */
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Db;

/// <inheritdoc/>
public class ConnectionMultiplexerProvider : IConnectionMultiplexerProvider
{
    /// <inheritdoc/>
    public Lazy<IConnectionMultiplexer> Connect(ConfigurationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        return new Lazy<IConnectionMultiplexer>(ConnectionMultiplexer.Connect(options));
    }
}
