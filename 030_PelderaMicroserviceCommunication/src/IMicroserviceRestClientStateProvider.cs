/*
 * Lets implementers hand out their client state through GetState.
 */
namespace Peldera.MicroserviceCommunication.ApiClient
{
    public interface IMicroserviceRestClientStateProvider
    {
        IMicroserviceRestClientState GetState();
    }
}
