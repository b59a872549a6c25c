/*
 * Contract that consumes one already deserialized stream message for a typed consumer and reports
 * a ConsumptionResult, with a token that lets the call be cancelled.
 */
using System.Threading;
using Peldera.Distributed.Queue;

namespace Peldera.Distributed.Redis.Consumer;

internal interface INextMessageConsumer<TConsumerImplementer, TMessage>
    where TConsumerImplementer : IDistributedConsumer<TMessage>
{
    Task<ConsumptionResult> ConsumeNextMessage(
        RedisConsumerContext consumerContext,
        DeserializedRedisStreamMessage<TMessage> message,
        CancellationToken cancellationToken);
}
