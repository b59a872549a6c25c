/*
 * Contract for handing one message and its consumption context to a typed distributed consumer.
 */
using Peldera.Distributed.Queue;

namespace Peldera.Distributed.Redis.Consumer;

internal interface IConsumerMessageProcessor<TConsumerImplementer, TMessage>
    where TConsumerImplementer : IDistributedConsumer<TMessage>
{
    Task ConsumeMessage(RedisConsumptionContext context, TMessage message);
}
