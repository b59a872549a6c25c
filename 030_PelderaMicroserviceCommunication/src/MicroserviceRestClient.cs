/*
 * Runs one HTTP call. Each Execute builds a new client from the options for the base URL and a
 * request from the method, resource, body, header factory and request adapters. It then hands both
 * to the executor, together with the retry, success and logging settings. The generic overload
 * yields a deserialized T; the other yields raw bytes. As a state provider, the class returns a
 * new state from GetState, holding this client and default options, which the fluent extensions
 * change before one of these methods runs.
 */
using System;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.MicroserviceCommunication.ApiClient.Internals;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient;

public class MicroserviceRestClient : IMicroserviceRestClient, IMicroserviceRestClientStateProvider
{
    private readonly IRestSharpClientCreator _restSharpClientCreator;
    private readonly IRestSharpRequestFactory _restSharpRequestFactory;
    private readonly IRestSharpRequestExecutor _restSharpRequestExecutor;

    public MicroserviceRestClient(
        [NotNull] IRestSharpClientCreator restSharpClientCreator,
        [NotNull] IRestSharpRequestFactory restSharpRequestFactory,
        [NotNull] IRestSharpRequestExecutor restSharpRequestExecutor)
    {
        _restSharpClientCreator = restSharpClientCreator ?? throw new ArgumentNullException(nameof(restSharpClientCreator));
        _restSharpRequestFactory = restSharpRequestFactory ?? throw new ArgumentNullException(nameof(restSharpRequestFactory));
        _restSharpRequestExecutor = restSharpRequestExecutor ?? throw new ArgumentNullException(nameof(restSharpRequestExecutor));
    }

    public Task<T> Execute<T>(
        [NotNull] Method method,
        [NotNull] string baseUrl,
        string resource,
        object body,
        MicroserviceRestRequestOptions options)
    {
        Ensure.NotNull(nameof(method), method);
        Ensure.NotNull(nameof(baseUrl), baseUrl);

        // Null options means the defaults from MicroserviceRestRequestOptions.
        options ??= new MicroserviceRestRequestOptions();

        // A fresh client is built on every call, so client adapters from one call never touch
        // another.
        var restClient = _restSharpClientCreator.CreateClient(
            options.RestClientFactory,
            options.Serializers,
            options.RestClientAdapters,
            baseUrl);

        var restRequest = _restSharpRequestFactory.CreateRequest(
            method,
            resource,
            body,
            options.AuthenticationHeadersFactory,
            options.RestRequestAdapters);

        return _restSharpRequestExecutor.Execute<T>(
            restClient,
            restRequest,
            options.Retries,
            options.SuccessVerifier,
            options.LogSuccessfulRequests,
            options.LogFailedRequests);
    }

    /// <summary>
    /// Same steps as Execute&lt;T&gt;, but the executor returns the body as bytes.
    /// </summary>
    public Task<byte[]> Execute(
        [NotNull] Method method,
        [NotNull] string baseUrl,
        string resource,
        object body,
        MicroserviceRestRequestOptions options)
    {
        Ensure.NotNull(nameof(method), method);
        Ensure.NotNull(nameof(baseUrl), baseUrl);

        options ??= new MicroserviceRestRequestOptions();

        var restClient = _restSharpClientCreator.CreateClient(
            options.RestClientFactory,
            options.Serializers,
            options.RestClientAdapters,
            baseUrl);

        var restRequest = _restSharpRequestFactory.CreateRequest(
            method,
            resource,
            body,
            options.AuthenticationHeadersFactory,
            options.RestRequestAdapters);

        return _restSharpRequestExecutor.Execute(
            restClient,
            restRequest,
            options.Retries,
            options.SuccessVerifier,
            options.LogSuccessfulRequests,
            options.LogFailedRequests);
    }

    /// <summary>
    /// Each call creates a new state, so settings from an earlier chain do not carry over to a new
    /// chain started from the client.
    /// </summary>
    public IMicroserviceRestClientState GetState() => new MicroserviceRestClientState(this);
}
