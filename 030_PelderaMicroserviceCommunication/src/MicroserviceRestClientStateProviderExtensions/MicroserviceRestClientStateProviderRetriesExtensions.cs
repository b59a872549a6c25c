/*
 * Sets the retry options that the chain passes to the executor. All three methods change the
 * state's single retry object, so later calls override earlier ones field by field.
 */
using System;

namespace Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions;

public static class MicroserviceRestClientStateProviderRetriesExtensions
{
    public static IMicroserviceRestClientState WithRetries(this IMicroserviceRestClientStateProvider stateProvider,
        int retryCount,
        double sleepDurationMultiplier,
        TimeSpan sleepDuration)
    {
        var state = stateProvider.GetState();
        state.Options.Retries.RetryCount = retryCount;
        state.Options.Retries.SleepDurationMultiplier = sleepDurationMultiplier;
        state.Options.Retries.SleepDuration = sleepDuration;

        return state;
    }

    public static IMicroserviceRestClientState WithRetries(this IMicroserviceRestClientStateProvider stateProvider,
        int retryCount)
    {
        var state = stateProvider.GetState();
        // Multiplier and delay keep their current values, which are 1.7 and 500 ms unless they
        // were changed.
        state.Options.Retries.RetryCount = retryCount;

        return state;
    }

    public static IMicroserviceRestClientState WithoutRetries(this IMicroserviceRestClientStateProvider stateProvider)
    {
        var state = stateProvider.GetState();
        // Only the count is reset; the delay settings are left unchanged.
        state.Options.Retries.RetryCount = 0;

        return state;
    }
}
