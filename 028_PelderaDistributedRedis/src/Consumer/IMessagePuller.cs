/*
 * Contract pulling a raw RedisStreamMessage for a consumer context, given a maximum attempt count.
 */
namespace Peldera.Distributed.Redis.Consumer;

internal interface IMessagePuller
{
    Task<RedisStreamMessage> PullMessage(RedisConsumerContext consumerContext, int maxAttempts);
}
