/*
 * Holds the fields that publisher, consumer and heartbeat code attach to log entries and metrics.
 * Each constructor chains to a simpler one, starting from the stream name, and adds what its input
 * knows: message fields, then group and consumer, then attempt and previous error. Properties the
 * chosen constructor does not set keep their defaults, null or 0.
 */
using Peldera.Distributed.Redis.Consumer;

namespace Peldera.Distributed.Redis;

internal record RedisStreamLogInfo
{
    internal RedisStreamLogInfo(string streamName)
    {
        StreamName = streamName;
    }

    public RedisStreamLogInfo(RedisStreamMessage message, string streamName) : this(streamName)
    {
        MessageId = message.Id;
        RequestId = message.RedisRequestContext?.RequestId;
        // This counts the characters of the Payload field as stored on the entry. When the body
        // was moved to storage, that is the length of the reference, not the message size.
        PayloadSize = message.Payload?.Length ?? 0;
        Publisher = message.Publisher;
    }

    internal RedisStreamLogInfo(RedisConsumerContext redisConsumerContext)
        : this(redisConsumerContext.Stream)
    {
        GroupName = redisConsumerContext.Group;
        ConsumerName = redisConsumerContext.Name;
    }

    internal RedisStreamLogInfo(RedisConsumerContext redisConsumerContext, RedisStreamMessage message)
        : this(message, redisConsumerContext.Stream)
    {
        GroupName = redisConsumerContext.Group;
        ConsumerName = redisConsumerContext.Name;
    }

    internal RedisStreamLogInfo(RedisConsumptionContext redisConsumptionContext)
        : this(redisConsumptionContext.Message, redisConsumptionContext.ConsumerContext.Stream)
    {
        Attempt = redisConsumptionContext.Attempt;
        GroupName = redisConsumptionContext.ConsumerContext.Group;
        ConsumerName = redisConsumptionContext.ConsumerContext.Name;
        // The previous error is kept only as its string form, not as an exception object.
        PreviousError = redisConsumptionContext.PreviousError?.ToString();
    }


    public int Attempt { get; }

    public string Publisher { get; }

    public int PayloadSize { get; }

    public string StreamName { get; }

    public string? GroupName { get; }

    public string? ConsumerName { get; }

    public string MessageId { get; }

    public string? RequestId { get; }

    public string? PreviousError { get; }
}
