/*
 * Contract acknowledging a message id in a stream's consumer group, returning a bool.
 */
namespace Peldera.Distributed.Redis.Consumer;

public interface IRedisStreamConsumerAcknowledger
{
    Task<bool> AcknowledgeConsumedMessage(string messageId, string streamName, string consumerGroup);
}
