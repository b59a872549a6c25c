/*
 * Fluent settings for response content. The handler changes are queued as client adapters and run
 * when the client is built. AddSerializer instead appends a factory, and once any factory is
 * present the default System.Text.Json setup is skipped.
 */
using System;
using System.Text.Json;
using Peldera.Infra;
using RestSharp.Deserializers;
using RestSharp.Serialization;
using RestSharp.Serializers.SystemTextJson;

namespace Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions;

public static class MicroserviceRestClientStateProviderContentExtensions
{
    public static IMicroserviceRestClientState IgnoreResponse(this IMicroserviceRestClientStateProvider stateProvider)
        => stateProvider.GetState().AddRestClientAdapter(c =>
        {
            // Clears all handlers and registers the wildcard "*" with a factory that yields null.
            // Deserialization errors are set neither to fail nor to throw. Together these leave
            // the body unparsed.
            c.ClearHandlers();
            c.AddHandler("*", () => null);
            c.FailOnDeserializationError = false;
            c.ThrowOnDeserializationError = false;
        });

    public static IMicroserviceRestClientState AddSerializer(
        this IMicroserviceRestClientStateProvider stateProvider,
        Func<IRestSerializer> serializerFactory)
    {
        Ensure.NotNull(nameof(serializerFactory), serializerFactory);

        var state = stateProvider.GetState();
        // Factories are kept in order and all of them are registered on the client when it is
        // built.
        state.Options.Serializers.Add(serializerFactory);

        return state;
    }

    public static IMicroserviceRestClientState SetDefaultContentHandler(
        this IMicroserviceRestClientStateProvider stateProvider,
        Func<IDeserializer> deserializerFactory)
    {
        Ensure.NotNull(nameof(deserializerFactory), deserializerFactory);

        // "*" is the wildcard content type key.
        return SetContentHandler(stateProvider.GetState(), "*", deserializerFactory);
    }

    public static IMicroserviceRestClientState SetContentHandler(
        this IMicroserviceRestClientStateProvider stateProvider,
        string contentType,
        Func<IDeserializer> deserializerFactory)
    {
        Ensure.NotNullOrWhitespace(nameof(contentType), contentType);
        Ensure.NotNull(nameof(deserializerFactory), deserializerFactory);

        // Client adapters run in the order they were added. A handler added after IgnoreResponse
        // in the same chain is therefore registered after the clear and survives it.
        return stateProvider.GetState().AddRestClientAdapter(c => { c.AddHandler(contentType, deserializerFactory); });
    }
}
