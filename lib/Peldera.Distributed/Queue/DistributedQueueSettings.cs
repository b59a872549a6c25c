namespace Peldera.Distributed.Queue;

/// <summary>
/// Names a queue: by default after the message type, under the service's name unless it is global.
/// </summary>
public record DistributedQueueSettings
{
    public string CustomName { get; set; }

    public bool IsGlobal { get; set; }
}
