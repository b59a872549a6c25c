/*
 * Declares a state that pairs request options with the rest client using them.
 */
namespace Peldera.MicroserviceCommunication.ApiClient
{
    public interface IMicroserviceRestClientState : IMicroserviceRestClientStateProvider
    {
        MicroserviceRestRequestOptions Options { get; }
        IMicroserviceRestClient MicroserviceRestClient { get; }
    }
}
