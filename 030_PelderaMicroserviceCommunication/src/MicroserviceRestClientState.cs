/*
 * Holds the client and one mutable options object for a single fluent chain. Because GetState
 * returns this same instance, every extension called on the state edits these options until an
 * Execute consumes them.
 */
using Peldera.Infra;

namespace Peldera.MicroserviceCommunication.ApiClient;

public class MicroserviceRestClientState : IMicroserviceRestClientState, IMicroserviceRestClientStateProvider
{
    public IMicroserviceRestClient MicroserviceRestClient { get; }
    public MicroserviceRestRequestOptions Options { get; } = new();

    public MicroserviceRestClientState(IMicroserviceRestClient microserviceRestClient)
    {
        Ensure.NotNull(nameof(microserviceRestClient), microserviceRestClient);

        MicroserviceRestClient = microserviceRestClient;
    }

    public IMicroserviceRestClientState GetState() => this;
}
