/*
 * Turns a serialized message into a RedisStreamMessage. The body goes through the deferred payload
 * provider, which keeps it inline or stores it and returns a reference. That result is combined
 * with the publishing service name, the current request context, the trace context and the
 * absolute expiry.
 */
using Peldera.Distributed.Redis.Common.Request;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Redis.Consumer;
using Peldera.Distributed.Redis.Storage;

namespace Peldera.Distributed.Redis.Publisher;

internal class RedisMessageCreator : IRedisMessageCreator
{
    private readonly IRedisStreamsConfiguration _configuration;
    private readonly IRedisRequestProvider _redisRequestProvider;
    private readonly IDeferredPayloadProvider _deferredPayloadProvider;

    public RedisMessageCreator(IRedisStreamsConfiguration configuration,
        IDeferredPayloadProvider deferredPayloadProvider, IRedisRequestProvider redisRequestProvider)
    {
        _configuration = configuration;
        _redisRequestProvider = redisRequestProvider;
        _deferredPayloadProvider = deferredPayloadProvider;
    }

    public async Task<RedisStreamMessage> Create(string message, string stream, DateTime expirationDateTimeUtc,
        Dictionary<string, string> traceContext)

    {
        // The stream name is passed where the provider names its parameter serviceName, so stored
        // bodies are keyed under the stream name.
        var deferredPayload = await _deferredPayloadProvider.CreateDeferredPayload(stream, message);
        // PayloadSize is measured on the original message at 2 bytes per character, not on the
        // inline text or reference that ends up in Payload.
        return new RedisStreamMessage
        {
            Publisher = _configuration.ServiceName,
            Payload = deferredPayload.Payload,
            IsInStorage = deferredPayload.IsInStorage,
            PayloadSize = message.SizeInBytes(),
            RedisRequestContext = _redisRequestProvider.GetCurrentRedisRequestContext(),
            TraceContext = traceContext,
            Expiration = expirationDateTimeUtc
        };
    }
}
