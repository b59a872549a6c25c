/*
 * Stream-message record that keeps the base entry's fields and adds the deserialized payload,
 * which is set once through init.
 */
namespace Peldera.Distributed.Redis.Consumer;

public record DeserializedRedisStreamMessage<TMessage> : RedisStreamMessage
{
    private readonly TMessage _content;

    public DeserializedRedisStreamMessage(RedisStreamMessage redisStreamMessage) : base(redisStreamMessage)
    {
    }

    public TMessage Content
    {
        get => _content;
        init => _content = value;
    }
}
