/*
 * Per-delivery state passed to the message processor: the message, the consumer identity, the
 * global flag, the one-based attempt and the previous error.
 */
using Peldera.Distributed.Queue;

namespace Peldera.Distributed.Redis.Consumer;

public class RedisConsumptionContext : IConsumptionContext
{
    public RedisStreamMessage Message { get; set; }
    public RedisConsumerContext ConsumerContext { get; set; }
    public bool IsGlobal { get; set; }
    public int Attempt { get; set; }
    public Exception PreviousError { get; set; }
}
