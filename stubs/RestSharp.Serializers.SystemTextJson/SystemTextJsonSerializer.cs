// Replacement for the RestSharp.Serializers.SystemTextJson package (not served by the registry):
// a RestSharp 106 serializer on System.Text.Json, with only the members that
// 030_PelderaMicroserviceCommunication calls. Written from its callers.
using System.Text.Json;
using RestSharp.Serialization;

namespace RestSharp.Serializers.SystemTextJson;

/// <summary>
/// Writes request bodies and reads JSON answers with System.Text.Json.
/// </summary>
public class SystemTextJsonSerializer : IRestSerializer
{
    private readonly JsonSerializerOptions _options;

    public SystemTextJsonSerializer(JsonSerializerOptions options)
    {
        _options = options;
    }

    public string ContentType { get; set; } = "application/json";

    public string[] SupportedContentTypes { get; } =
        { "application/json", "text/json", "text/x-json", "text/javascript", "*+json" };

    public DataFormat DataFormat => DataFormat.Json;

    public string Serialize(object obj) => obj == null ? null : JsonSerializer.Serialize(obj, obj.GetType(), _options);

    public string Serialize(Parameter parameter) => Serialize(parameter.Value);

    public T Deserialize<T>(IRestResponse response) =>
        string.IsNullOrEmpty(response.Content) ? default : JsonSerializer.Deserialize<T>(response.Content, _options);
}
