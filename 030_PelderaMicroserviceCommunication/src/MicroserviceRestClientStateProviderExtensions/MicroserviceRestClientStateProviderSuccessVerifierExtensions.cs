/*
 * Sets the rule that decides which responses count as success. Only one verifier is kept, so
 * AllowStatusCodes replaces any earlier verifier instead of combining with it.
 */
using System;
using System.Linq;
using System.Net;
using Peldera.Infra;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions;

public static class MicroserviceRestClientStateProviderSuccessVerifierExtensions
{
    public static IMicroserviceRestClientState AllowStatusCodes(this IMicroserviceRestClientStateProvider stateProvider, params HttpStatusCode[] statusCodes) =>
        stateProvider.WithSuccessVerifier(r => r.IsSuccessful || statusCodes.Contains(r.StatusCode));

    public static IMicroserviceRestClientState WithSuccessVerifier(
        this IMicroserviceRestClientStateProvider stateProvider,
        Func<IRestResponse, bool> successVerifier)
    {
        var state = stateProvider.GetState();
        state.Options.SuccessVerifier = successVerifier;

        return state;
    }
}
