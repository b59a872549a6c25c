using Peldera.Distributed.Redis.Common;
using Peldera.Distributed.Redis.Common.Request;

namespace Peldera.Distributed.Redis.Consumer;

/// <summary>
/// One stream entry as read from Redis; Attempts holds earlier deliveries, not counting the current
/// one.
/// </summary>
public record RedisStreamMessage : IDeferredPayload
{
    public string Id { get; init; }
    public string Publisher { get; init; }
    public long PayloadSize { get; init; }
    public int Attempts { get; init; }
    /// <summary>
    /// Is set to <see langword="true"/>, when this message was pushed to the deferred data storage
    /// </summary>
    public bool IsInStorage { get; init; }
    /// <summary>
    /// The serialized content of the message.
    /// </summary>
    public string Payload { get; init; }
    /// <summary>
    /// Unix seconds on the wire; null when the field is absent or not a number.
    /// </summary>
    public DateTime? Expiration { get; set; }
    public RedisRequestContext RedisRequestContext { get; init; }
    public Dictionary<string, string> TraceContext { get; init; }
}
