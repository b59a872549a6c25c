/*
 * Contract to create a stream's consumer group only when needed.
 */
namespace Peldera.Distributed.Redis.Consumer;

public interface IConsumerGroupCreator
{
    Task CreateConsumerGroupIfNeeded(string streamName, string consumerGroupName);
}
