/*
 * Lets a chain customise the RestSharp client. Adapters accumulate in order and run on the new
 * client after serializers are registered. The factory replaces the default, which creates a plain
 * RestClient for the base URL.
 */
using System;
using Peldera.Infra;
using RestSharp;
using RestSharp.Deserializers;

namespace Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions;

public static class MicroserviceRestClientStateProviderRestSharpClientExtensions
{
    public static IMicroserviceRestClientState AddRestClientAdapter(
        this IMicroserviceRestClientStateProvider stateProvider,
        [NotNull] Action<IRestClient> restClientAdapter)
    {
        Ensure.NotNull(nameof(restClientAdapter), restClientAdapter);

        var state = stateProvider.GetState();
        state.Options.RestClientAdapters.Add(restClientAdapter);
        return state;
    }

    public static IMicroserviceRestClientState SetRestClientFactory(
        this IMicroserviceRestClientStateProvider stateProvider,
        [NotNull] Func<string, IRestClient> restClientFactory)
    {
        Ensure.NotNull(nameof(restClientFactory), restClientFactory);

        var state = stateProvider.GetState();
        // Only one factory is held, so the last call in a chain wins.
        state.Options.RestClientFactory = restClientFactory;
        return state;
    }
}
