/*
 * Serializes queue messages to JSON text and back with System.Text.Json, using one options
 * instance for both directions.
 */
using System.Text.Json;

namespace Peldera.Distributed.Serialization;

/// <summary>
/// JSON with System.Text.Json; without options, the serializer's defaults.
/// </summary>
public class DefaultSerializer : IDistributedSerializer
{
    private readonly JsonSerializerOptions _options;

    public DefaultSerializer(JsonSerializerOptions options = null)
    {
        // Null options fall back to a new default instance, so _options is never null.
        _options = options ?? new JsonSerializerOptions();
    }

    public string SerializeMessage<T>(T message) => JsonSerializer.Serialize(message, _options);

    public T DeserializeMessage<T>(string payload) => JsonSerializer.Deserialize<T>(payload, _options);
}
