using Peldera.Distributed.Serialization;

namespace Peldera.Distributed.Queue;

/// <summary>
/// Zero and null values are unset: the consumer's host fills in its defaults.
/// </summary>
public record DistributedConsumerSettings : DistributedQueueSettings
{
    public uint DegreeOfParallelism { get; set; }

    public int? MaxAttempts { get; set; }

    public IDistributedSerializer Serializer { get; set; }
}
