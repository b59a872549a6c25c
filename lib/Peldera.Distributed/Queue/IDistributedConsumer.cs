namespace Peldera.Distributed.Queue;

/// <summary>
/// Handles the messages of one queue; a message whose handling throws is delivered again until its
/// attempts run out.
/// </summary>
public interface IDistributedConsumer<TMessage>
{
    /// <summary>
    /// Null takes the host's defaults.
    /// </summary>
    DistributedConsumerSettings Settings { get; }

    Task Consume(TMessage message, IConsumptionContext context);
}
