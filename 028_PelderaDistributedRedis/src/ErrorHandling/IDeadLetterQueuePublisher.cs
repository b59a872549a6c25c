/*
 * Contract sending a stream message, together with its consumer context, to the dead letter queue.
 */
using System.Threading.Tasks;
using Peldera.Distributed.Redis.Consumer;

namespace Peldera.Distributed.Redis.ErrorHandling;

internal interface IDeadLetterQueuePublisher
{
    Task SendMessageToDeadLettersQueue(RedisConsumerContext consumerContext, 
        RedisStreamMessage redisStreamMessage);
}
