/*
 * Queues actions that run on each built RestSharp request, timeouts among them. Adapters run in
 * the order they were added, so with two timeouts in one chain the later one wins.
 */
using System;
using Peldera.Infra;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions;

public static class RestSharpRequestExtensions
{
    public static IMicroserviceRestClientState TimeoutAfter(this IMicroserviceRestClientStateProvider stateProvider, TimeSpan timeout)
        => stateProvider.AddRestRequestAdapter(r => { r.Timeout = (int)timeout.TotalMilliseconds; });

    public static IMicroserviceRestClientState TimeoutAfter(this IMicroserviceRestClientStateProvider stateProvider, int timeout)
        => stateProvider.AddRestRequestAdapter(r => { r.Timeout = timeout; });

    public static IMicroserviceRestClientState AddRestRequestAdapter(
        this IMicroserviceRestClientStateProvider stateProvider,
        Action<IRestRequest> restRequestAdapter)
    {
        Ensure.NotNull(nameof(restRequestAdapter), restRequestAdapter);

        var state = stateProvider.GetState();
        state.Options.RestRequestAdapters.Add(restRequestAdapter);
        return state;
    }
}
