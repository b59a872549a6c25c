/*
 * Contract returning the next stream message deserialized to TMessage by a given serializer, given
 * a maximum attempt count.
 */
using Peldera.Distributed.Serialization;

namespace Peldera.Distributed.Redis.Consumer;

public interface IConsumerMessageProvider
{
    Task<DeserializedRedisStreamMessage<TMessage>> GetMessage<TMessage>(
        RedisConsumerContext consumerContext,
        IDistributedSerializer serializer,
        int maxAttempts);
}
