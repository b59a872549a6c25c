/*
 * Turns off logging of successful or failed requests for this chain by clearing flags in the
 * state's options, both of which default to true.
 */
namespace Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions;

public static class MicroserviceRestClientStateProviderTelemetryExtensions
{
    public static IMicroserviceRestClientState WithoutSuccessLogs(this IMicroserviceRestClientStateProvider stateProvider)
    {
        var state = stateProvider.GetState();
        state.Options.LogSuccessfulRequests = false;
        return state;
    }    
    
    public static IMicroserviceRestClientState WithoutErrorLogs(this IMicroserviceRestClientStateProvider stateProvider)
    {
        var state = stateProvider.GetState();
        state.Options.LogFailedRequests = false;
        return state;
    }    
}
