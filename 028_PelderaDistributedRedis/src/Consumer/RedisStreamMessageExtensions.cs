/*
 * Maps between Redis stream entries and RedisStreamMessage. Reading turns field/value pairs into a
 * dictionary, supplies defaults for missing fields, and parses the JSON request and trace
 * contexts. Writing serializes the same fields back under the same keys and drops any field whose
 * value is null, so a round trip of an absent field yields its default again. Expiration is stored
 * as Unix seconds.
 */
using Peldera.Distributed.Redis.Common.Request;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using Entry = StackExchange.Redis.NameValueEntry;

namespace Peldera.Distributed.Redis.Consumer;

internal static class RedisStreamMessageExtensions
{
    private const string PublisherKey = "Publisher";
    private const string PayloadKey = "Payload";
    private const string InStorageKey = "InStorage";
    private const string RedisRequestContextKey = "RedisRequestContext";
    private const string TraceContextKey = "TraceContext";
    private const string ExpirationDateTime = "ExpirationDateTime";
    /// <summary>
    /// deliveryCount becomes Attempts, so callers pass the delivery count from the pending list
    /// when they have one.
    /// </summary>
    public static RedisStreamMessage ToRedisStreamMessage(this StackExchange.Redis.StreamEntry entry, int deliveryCount = 0)
    {
        // ToDictionary throws if an entry has the same field name twice.
        var dict = entry.Values.ToDictionary(x => x.Name, x => x.Value);

        // A missing context field becomes "{}", which deserializes to an empty object rather than
        // null.
        var redisRequestContext = dict.GetValueOrDefault(RedisRequestContextKey, "{}");

        var traceContext = dict.GetValueOrDefault(TraceContextKey, "{}");
        
        return new RedisStreamMessage
        {
            Id = entry.Id,
            Publisher = dict.GetValueOrDefault(PublisherKey),
            Payload = dict.GetValueOrDefault(PayloadKey),
            IsInStorage = dict.GetValueOrDefault(InStorageKey) == 1,
            Attempts = deliveryCount,
            RedisRequestContext = Parse<RedisRequestContext>(redisRequestContext),
            TraceContext = Parse<Dictionary<string, string>>(traceContext),
            Expiration = dict.GetValueOrDefault(ExpirationDateTime).GetDateTimeFromUnixTimeSeconds()
        };
    }

    public static Entry[] ToNameValueEntries(this RedisStreamMessage redisStreamMessage)
    {
        // An Unspecified kind is treated as UTC, which matches the Unspecified UTC value produced
        // when reading, so expirations round-trip; sub-second precision is dropped by
        // ToUnixTimeSeconds.
        var expValue = redisStreamMessage.Expiration.HasValue
            ? new DateTimeOffset(redisStreamMessage.Expiration.Value.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(redisStreamMessage.Expiration.Value, DateTimeKind.Utc)
                : redisStreamMessage.Expiration.Value).ToUnixTimeSeconds()
            : StackExchange.Redis.RedisValue.Null;

        var redisRequestContext = JsonSerializer.Serialize(redisStreamMessage.RedisRequestContext,
            new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });

        var traceContext = JsonSerializer.Serialize(redisStreamMessage.TraceContext,
            new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
        
        return new List<Entry>
            {
                new(PublisherKey, redisStreamMessage.Publisher),
                new(PayloadKey, redisStreamMessage.Payload),
                new(InStorageKey, redisStreamMessage.IsInStorage ? 1 : 0),
                new(RedisRequestContextKey, redisRequestContext),
                new(TraceContextKey, traceContext),
                new(ExpirationDateTime, expValue)
            }
            .Where(w => w.Value.HasValue)
            .ToArray();
    }

    /// <summary>
    /// Empty input or JSON that fails to deserialize both fall back to a new empty instance instead
    /// of throwing.
    /// </summary>
    private static T Parse<T>(string payload) where T : new()
    {
        if (string.IsNullOrEmpty(payload))
        {
            return new T();
        }
        
        try
        {
            return JsonSerializer.Deserialize<T>(payload);
        }
        catch
        {
            return new T();
        }
    }
}
