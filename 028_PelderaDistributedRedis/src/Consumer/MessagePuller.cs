/*
 * Gets at most one message for a consumer of a Redis stream group. It first pages through the
 * group's pending entries, looking for ones idle longer than the heartbeat threshold. It claims
 * those for this consumer and returns the first one still under the attempt limit; entries at or
 * over the limit go to the dead-letter queue. Only when no such entry is found does it read a
 * never-delivered entry. Either result is checked for expiry, and an expired message is
 * acknowledged and reported as no message.
 */
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Redis.Db;
using Peldera.Distributed.Redis.ErrorHandling;
using Peldera.Logging.Abstractions.Interfaces;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Consumer;

internal class MessagePuller : IMessagePuller
{
    private readonly IDeadLetterQueuePublisher _deadLetterQueuePublisher;
    private readonly IDatabase _redisDatabase;
    private readonly IExtendedLogger _logger;
    private readonly IRedisStreamsConfiguration _redisStreamsConfiguration;
    private readonly IRedisStreamConsumerAcknowledger _acknowledger;

    public MessagePuller(IRedisDatabaseProvider redisDatabaseProvider,
        IDeadLetterQueuePublisher deadLetterQueuePublisher, IExtendedLogger logger, IRedisStreamsConfiguration redisStreamsConfiguration, IRedisStreamConsumerAcknowledger acknowledger)
    {
        _redisDatabase = redisDatabaseProvider.GetDatabase();
        _deadLetterQueuePublisher = deadLetterQueuePublisher;
        _logger = logger;
        _redisStreamsConfiguration = redisStreamsConfiguration;
        _acknowledger = acknowledger;
    }

    public async Task<RedisStreamMessage?> PullMessage(RedisConsumerContext consumerContext, int maxAttempts)
    {
        RedisStreamMessage? pendingMessage = await ClaimOverduePendingMessage(consumerContext, maxAttempts);
        // An expired claimed message makes this call return null without reading a new entry, so
        // the caller sees an empty round.
        if (await IsMessageExpired(consumerContext, pendingMessage))
        {
            return null;
        }

        if (pendingMessage is not null)
        {
            return pendingMessage;
        }

        // With no position given, the group read returns only entries never delivered to this
        // group, at most one.
        var entries = await _redisDatabase.StreamReadGroupAsync(
            consumerContext.Stream,
            consumerContext.Group,
            consumerContext.Name,
            count: 1);

        // A fresh entry gets a delivery count of 0; a claimed entry gets the count from its
        // pending info instead.
        var message = entries.Length == 0 ? null : entries[0].ToRedisStreamMessage(0);
        if (await IsMessageExpired(consumerContext, message))
        {
            return null;
        }

        return message;
    }

    private async Task<bool> IsMessageExpired(RedisConsumerContext consumerContext, RedisStreamMessage? message)
    {
        if (message is not null)
        {
            if (message.Expiration.HasValue)
            {
                // Compared with UTC now; a message whose expiry equals the current instant counts
                // as expired.
                if (message.Expiration.Value <= DateTime.UtcNow)
                {
                    _logger.Warning("Message in stream has expired", null, new
                    {
                        message.Id,
                        consumerContext.Stream,
                        consumerContext.Group,
                        consumerContext.Name
                    });
                    // Acknowledging removes it from the pending list, so it is not claimed again.
                    await _acknowledger.AcknowledgeConsumedMessage(message.Id, consumerContext.Stream, consumerContext.Group);
                    return true;
                }
            }
        }

        return false;
    }

    private async Task<RedisStreamMessage?> ClaimOverduePendingMessage(RedisConsumerContext consumerContext, int maxAttempts)
    {
        // Used both as the idle filter and as the claim's minimum idle time, so an entry whose
        // idle time has since fallen below the threshold is not taken.
        var unhealthyDuration = _redisStreamsConfiguration.HeartbeatUnhealthyThreshold;
        RedisValue? messageId = null;

        while (true)
        {
            // Reads pages of up to 100 pending entries for all consumers of the group, starting at
            // messageId. On the first page, where messageId is null, it starts from the beginning.
            var pendingMessages = await _redisDatabase.StreamPendingMessagesAsync(consumerContext.Stream, consumerContext.Group, 100, RedisValue.Null, messageId);
            if (pendingMessages.Length == 0)
            {
                break;
            }

            // Within a page, the longest-idle entries are tried first.
            var unhealthyMessages = pendingMessages.Where(w => w.IdleTimeInMilliseconds > unhealthyDuration).OrderByDescending(o => o.IdleTimeInMilliseconds);
            foreach (var info in unhealthyMessages)
            {
                var claimedMessages = await _redisDatabase.StreamClaimAsync(consumerContext.Stream, consumerContext.Group, consumerContext.Name, unhealthyDuration, [info.MessageId]);

                // An empty claim result is treated as a deleted entry and is left to
                // RemoveDeletedMessageFromPendingList.
                if (claimedMessages.Length == 0)
                {
                    RemoveDeletedMessageFromPendingList(consumerContext, info, unhealthyDuration);
                    continue;
                }

                var claimedMessageEntry = claimedMessages[0];
                var message = claimedMessageEntry.ToRedisStreamMessage(info.DeliveryCount);

                // An entry with no id is acknowledged so it leaves the pending list; the scan
                // continues whether or not the acknowledgment succeeds.
                if (string.IsNullOrEmpty(message.Id))
                {
                    _logger.Warning("Received a null message entry for message", null, new
                    {
                        MessageId = info.MessageId,
                        consumerContext.Stream,
                        consumerContext.Group,
                        consumerContext.Name
                    });

                    try
                    {
                        await _acknowledger.AcknowledgeConsumedMessage(info.MessageId, consumerContext.Stream, consumerContext.Group);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning("Failed to acknowledge deleted message", ex, new
                        {
                            MessageId = info.MessageId,
                            consumerContext.Stream,
                            consumerContext.Group,
                            consumerContext.Name
                        });
                        continue;
                    }
                }

                // With maxAttempts 3, an entry already delivered 3 times is dead-lettered and the
                // scan goes on, while one delivered twice is returned for another try.
                if (info.DeliveryCount >= maxAttempts)
                {
                    await _deadLetterQueuePublisher.SendMessageToDeadLettersQueue(consumerContext, message);
                }
                else
                {
                    return message;
                }
            }

            // The next page starts just after this page's last entry, for example "123-4" becomes
            // "123-5".
            messageId = GetNextId(pendingMessages.Last().MessageId);
        }

        return null;
    }

    private void RemoveDeletedMessageFromPendingList(RedisConsumerContext consumerContext, StreamPendingMessageInfo info, long heartbeatUnhealthyThreshold)
    {

        // Only entries idle more than ten times the threshold are acknowledged; with a threshold
        // of 30000 ms that means more than 300000 ms. Younger entries are left for a later scan,
        // and acknowledgment errors are ignored.
        if (heartbeatUnhealthyThreshold * 10 < info.IdleTimeInMilliseconds)
        {
            try
            {
                _acknowledger.AcknowledgeConsumedMessage(info.MessageId, consumerContext.Stream, consumerContext.Group);
            }
            catch
            {

            }
        }


    }

    private static string? GetNextId(string messageId)
    {
        // Splits on the first dash only. An id without a dash throws FormatException, and a
        // non-numeric sequence makes long.Parse throw.
        var parts = messageId.Split("-", 2);
        if (parts.Length != 2)
        {
            throw new FormatException("Invalid message ID format: " + messageId + ". Expected format is 'timestamp-sequence'.");
        }

        return $"{parts[0]}-{long.Parse(parts[1]) + 1}";
    }
}
