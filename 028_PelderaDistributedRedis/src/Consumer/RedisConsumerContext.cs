/*
 * Identifies one consumer by name, together with the stream and group it reads.
 */
namespace Peldera.Distributed.Redis.Consumer;

public record RedisConsumerContext
{
    public string Name { get; init; }
    public string Stream { get; init; }
    public string Group { get; init; }
}
