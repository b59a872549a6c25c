/*
 * Creates a RestSharp client for a base URL with the given factory, registers serializers, and
 * then passes the client through each adapter in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MoreLinq.Extensions;
using RestSharp;
using RestSharp.Serialization;
using RestSharp.Serializers.SystemTextJson;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals;

public class RestSharpClientCreator : IRestSharpClientCreator
{
    public IRestClient CreateClient(
        Func<string, IRestClient> factory,
        ICollection<Func<IRestSerializer>> serializers,
        ICollection<Action<IRestClient>> adapters,
        string url)
    {
        var client = factory(url);

        // If the serializer list is null or empty, the fallback is System.Text.Json, which omits
        // null properties when writing and matches property names case-insensitively.
        if (serializers != null && serializers.Any())
            serializers.ForEach(f => client.UseSerializer(f));
        else
            client.UseSystemTextJson(new JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                PropertyNameCaseInsensitive = true
            });
        
        // Adapters run after the serializers are set, so they receive a client that is already
        // configured.
        adapters.ForEach(a => a(client));

        return client;
    }
}
