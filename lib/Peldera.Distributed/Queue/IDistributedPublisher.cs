/*
 * Publishes a message of any type, with optional per-call queue settings.
 */
namespace Peldera.Distributed.Queue;

public interface IDistributedPublisher
{
    Task Publish<TMessage>(TMessage message, DistributedPublisherSettings settings = null);
}
