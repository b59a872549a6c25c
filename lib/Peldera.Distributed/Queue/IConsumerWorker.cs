namespace Peldera.Distributed.Queue;

/// <summary>
/// Runs a consumer in the background from Start until disposed.
/// </summary>
public interface IConsumerWorker<TConsumer, TMessage> : IAsyncDisposable
    where TConsumer : IDistributedConsumer<TMessage>
{
    void Start();
}
