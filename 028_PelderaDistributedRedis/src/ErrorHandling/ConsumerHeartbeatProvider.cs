/*
 * Keeps a consumer's claim on one in-flight stream message alive. ProduceHeartbeat starts a timer
 * that re-claims the message for the same group and consumer on every tick and then reports a
 * heartbeat metric. The returned Timer is the only handle on this loop, so heartbeats continue
 * until the caller disposes it.
 */
using Peldera.Distributed.Redis.Consumer;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Redis.Db;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics.Extensions;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.ErrorHandling;

public class ConsumerHeartbeatProvider : IConsumerHeartbeatProvider
{
    private readonly IDatabase _redisDatabase;
    private readonly IRedisStreamsConfiguration _redisStreamsConfiguration;
    private readonly IExtendedLogger _logger;

    public ConsumerHeartbeatProvider(
        IRedisDatabaseProvider redisDatabaseProvider, IRedisStreamsConfiguration redisStreamsConfiguration, IExtendedLogger logger)
    {
        _redisStreamsConfiguration = redisStreamsConfiguration;
        _redisDatabase = redisDatabaseProvider.GetDatabase();
        _logger = logger;
    }

    public Timer ProduceHeartbeat(RedisConsumptionContext context)
    {
        // The lambda captures the context, so every tick re-claims the same message ID for the
        // same stream, group and consumer.
        TimerCallback callback = _ => SendHeartbeat(context);
        var interval = TimeSpan.FromMilliseconds(_redisStreamsConfiguration.HeartbeatInterval);
        // A zero due time sends the first heartbeat at once. With HeartbeatInterval 5000, the next
        // ones follow every 5 seconds. Ticks do not wait for each other, so a slow claim can run
        // alongside the next one.
        return new Timer(callback, null, TimeSpan.Zero, interval);
    }

    /// <summary>
    /// This is async void because TimerCallback returns void. Every exception is caught inside, so
    /// a failed claim becomes a warning and the timer keeps ticking.
    /// </summary>
    private async void SendHeartbeat(RedisConsumptionContext context)
    {
        try
        {
            // Claiming with a minimum idle time of 0 resets the entry's idle time in the group's
            // pending list. The IDs-only form returns just the ID, not the message body.
            await _redisDatabase.StreamClaimIdsOnlyAsync(context.ConsumerContext.Stream,
                context.ConsumerContext.Group,
                context.ConsumerContext.Name,
                minIdleTimeInMs: 0, messageIds: new RedisValue[] { context.Message.Id }
            );
            _logger.BuildMetric("DistributedConsumerHeartbeat")
                .WithRedisStreamDimensions(new RedisStreamLogInfo(context))
                .WithCountValue(1)
                .Send();
        }
        catch (Exception e)
        {
            _logger.Warning("Couldn't send heartbeat", e,
                new RedisStreamLogInfo(context) );
        }
    }
}
