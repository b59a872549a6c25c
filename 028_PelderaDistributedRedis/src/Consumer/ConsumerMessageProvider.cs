/*
 * Fetches the next message for a consumer and turns it into a typed message. It pulls a raw stream
 * entry, loads its payload through the deferred payload provider, and deserializes it with the
 * caller's serializer. If Redis reports that the consumer group is missing, the group is created
 * and the read is tried once more. Every other failure is logged and returned as null, so callers
 * see null both when no message is waiting and when reading failed.
 */
using Peldera.Distributed.Redis.Storage;
using Peldera.Distributed.Serialization;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Distributed.Redis.Consumer;

internal class ConsumerMessageProvider : IConsumerMessageProvider
{
    private readonly IMessagePuller _messagePuller;
    private readonly IDeferredPayloadProvider _deferredPayloadProvider;
    private readonly IExtendedLogger _logger;
    private readonly IConsumerGroupCreator _consumerGroupCreator;

    public ConsumerMessageProvider(
        IMessagePuller messagePuller,
        IDeferredPayloadProvider deferredPayloadProvider,
        IExtendedLogger logger,
        IConsumerGroupCreator consumerGroupCreator
        )
    {
        _messagePuller = messagePuller;
        _deferredPayloadProvider = deferredPayloadProvider;
        _logger = logger;
        _consumerGroupCreator = consumerGroupCreator;
    }

    public async Task<DeserializedRedisStreamMessage<TMessage>?> GetMessage<TMessage>(
        RedisConsumerContext consumerContext,
        IDistributedSerializer serializer,
        int maxAttempts)
    {
        try
        {
            return await GetMessageInternal<TMessage>(consumerContext, serializer, maxAttempts);
        }
        catch (StackExchange.Redis.RedisServerException ex) when (ex.Message.StartsWith("NOGROUP"))
        {
            // A NOGROUP server error means the stream or group does not exist yet; the group
            // creator can also terminate the process if it cannot reach Redis.
            await _consumerGroupCreator.CreateConsumerGroupIfNeeded(consumerContext.Stream,
                consumerContext.Group);

            // Next attempt (only one try)
            try
            {
                // Exactly one retry follows group creation; if this attempt also fails, including
                // with NOGROUP again, it is logged and null is returned.
                return await GetMessageInternal<TMessage>(consumerContext, serializer, maxAttempts);
            }
            catch (Exception innerEx)
            {
                _logger.Error("Failed to get a message from stream", innerEx, new { stream = consumerContext.Stream });
                return null;
            }
        }
        catch (Exception ex)
        {
            // Errors of every other kind, including deserialization failures, end up here and
            // become null instead of propagating.
            _logger.Error("Failed to get a message from stream", ex, new { stream = consumerContext.Stream });
            return null;
        }
    }

    private async Task<DeserializedRedisStreamMessage<TMessage>?> GetMessageInternal<TMessage>(
        RedisConsumerContext consumerContext,
        IDistributedSerializer serializer,
        int maxAttempts)
    {
        // maxAttempts is passed through to the puller; a null result means no message is available
        // and short-circuits before any payload lookup.
        var message = await _messagePuller.PullMessage(consumerContext, maxAttempts);

        if (message == null)
        {
            return null;
        }

        var rawPayload = await _deferredPayloadProvider.GetPayload(message);

        // A null payload leaves Content at the default for TMessage, for example null for a
        // reference type, instead of calling the serializer.
        var payload = rawPayload == null ? default : serializer.DeserializeMessage<TMessage>(rawPayload);

        return new DeserializedRedisStreamMessage<TMessage>(message)
        {
            Content = payload
        };
    }
}
