using Peldera.Distributed.Serialization;

namespace Peldera.Distributed.Queue;

/// <summary>
/// Zero and null values are unset: the publisher fills in its defaults.
/// </summary>
public record DistributedPublisherSettings : DistributedQueueSettings
{
    public int Priority { get; set; }

    public IDistributedSerializer Serializer { get; set; }

    public TimeSpan? Expiration { get; set; }

    public int MaxItems { get; set; }
}
