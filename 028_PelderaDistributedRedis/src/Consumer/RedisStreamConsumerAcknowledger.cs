/*
 * Acknowledges a processed entry for a consumer group with XACK and turns Redis's count of
 * acknowledged entries into a boolean. When nothing was acknowledged, it logs a warning with the
 * message, stream and group.
 */
using Peldera.Distributed.Redis.Db;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Distributed.Redis.Consumer;

public class RedisStreamConsumerAcknowledger : IRedisStreamConsumerAcknowledger
{
    private readonly StackExchange.Redis.IDatabase _redisDatabase;
    private readonly IExtendedLogger _logger;

    public RedisStreamConsumerAcknowledger(IRedisDatabaseProvider redisDatabaseProvider, IExtendedLogger logger)
    {
        // The database handle is fetched once and reused for every acknowledgement.
        _redisDatabase = redisDatabaseProvider.GetDatabase();
        _logger = logger;
    }

    public async Task<bool> AcknowledgeConsumedMessage(string messageId, string streamName, string consumerGroup)
    {
        var acknowledged =
            await _redisDatabase.StreamAcknowledgeAsync(streamName, consumerGroup, messageId);

        // XACK returns how many IDs it removed from the group's pending list; 0 means this ID was
        // not pending for the group.
        if (acknowledged == 0)
        {
            var logInfo = new
            {
                MessageId = messageId,
                StreamName = streamName,
                ConsumerGroup = consumerGroup
            };

            _logger.Warning("Couldn't acknowledge a message. The message was probably already acknowledged.",
                null, logInfo);

            // NextMessageConsumer reports this case as Postponed.
            return false;
        }

        return true;
    }
}
