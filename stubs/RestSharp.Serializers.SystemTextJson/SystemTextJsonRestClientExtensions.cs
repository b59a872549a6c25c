// Part of the replacement for the RestSharp.Serializers.SystemTextJson package (see SystemTextJsonSerializer.cs).
using System.Text.Json;

namespace RestSharp.Serializers.SystemTextJson;

public static class SystemTextJsonRestClientExtensions
{
    /// <summary>
    /// Makes System.Text.Json the client's JSON serializer and the handler of JSON answers.
    /// </summary>
    public static IRestClient UseSystemTextJson(this IRestClient client, JsonSerializerOptions options) =>
        client.UseSerializer(() => new SystemTextJsonSerializer(options));
}
