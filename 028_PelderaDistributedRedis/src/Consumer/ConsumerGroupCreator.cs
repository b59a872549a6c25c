/*
 * Makes sure a named consumer group exists on a Redis stream before it is read. It first asks
 * Redis which groups the stream has, treating a missing stream key as having none. It retries that
 * check only on connection errors, and terminates the process when the check cannot be completed.
 * If no group with that exact name is found, it creates one, then sends a creation metric and logs
 * the result. Failures during creation are logged and swallowed rather than thrown.
 */
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Redis.Db;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics.Extensions;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Consumer;

/// <inheritdoc cref="IConsumerGroupCreator" />
public class ConsumerGroupCreator : IConsumerGroupCreator
{
    private readonly IExtendedLogger _logger;
    private readonly IDatabase _redisDatabase;

    public ConsumerGroupCreator(IRedisDatabaseProvider redisDatabaseProvider, IExtendedLogger logger)
    {
        _redisDatabase = redisDatabaseProvider.GetDatabase();
        _logger = logger;
    }

    public async Task CreateConsumerGroupIfNeeded(string streamName, string consumerGroupName)
    {
        // Counts total attempts, not retries: starting at 3, the check runs at most three times
        // back to back with no delay, and the third consecutive RedisConnectionException ends the
        // process.
        var connectionTries = 3;
        StreamGroupInfo[] streamGroupInfo;
        while (true)
        {
            try
            {
                // Group info is requested only when the key exists; for a missing stream the
                // result is an empty array, which leads to creation below.
                streamGroupInfo = await _redisDatabase.KeyExistsAsync(streamName)
                    ? await _redisDatabase.StreamGroupInfoAsync(streamName)
                    : [];
            }
            catch (RedisConnectionException ex) // connections and timeout issues
            {
                connectionTries -= 1;
                _logger.Warning("Failed to check if consumer group exists for stream. Will try again.", ex, new
                {
                    consumerGroupName,
                    streamName
                });
                if (connectionTries == 0)
                {
                    _logger.Error("Failed to check if consumer group exists for stream 3 consecutive times. The app will terminate.", ex, new
                    {
                        consumerGroupName,
                        streamName
                    });

                    Environment.Exit(exitCode: 1);
                }

                continue;
            }
            catch (Exception ex)
            {
                // Any error other than a connection problem gets no retry and terminates the
                // process at once with exit code 1.
                _logger.Error("Failed to check if consumer group exists for stream. The app will terminate.", ex, new
                {
                    consumerGroupName,
                    streamName
                });

                Environment.Exit(exitCode: 1);
                
                continue;
            }

            break;
        }

        var additionalInfo = new
        {
            streamName,
            consumerGroupName,
            groupsCount = streamGroupInfo.Length
        };

        // Groups are matched by exact name, and an existing group is left untouched, so its
        // current read position is kept.
        if (streamGroupInfo.Any(a=>a.Name == consumerGroupName))
        {
            _logger.Debug("Consumer group already exists for stream", additionalInfo);
            return;
        }

        try
        {
            // StreamPosition.Beginning starts the new group before the first entry, so entries
            // already in the stream are delivered to it; a false reply is logged and ends the call
            // without a metric.
            if (!await _redisDatabase.StreamCreateConsumerGroupAsync(streamName, consumerGroupName, StreamPosition.Beginning))
            {
                _logger.Error("Failed to create consumer group for stream - request returned false", null, additionalInfo);
                return;
            }

            _logger.BuildMetric("RedisConsumerGroupCreated")
                .WithDimension("stream", streamName)
                .WithDimension("group", consumerGroupName)
                .WithCountValue(1)
                .Send();

            _logger.Info("Created a consumer group for stream", additionalInfo);
        }
        catch (Exception ex)
        {
            // Creation errors are only logged, so the caller continues, and a later read against
            // the group may fail again.
            _logger.Error("Failed to create consumer group for stream", ex, additionalInfo);
        }
    }
}
