/*
 * Verb shortcuts that end a fluent chain. Overloads that take only a full URL pass it as the base
 * URL with a null resource. Overloads that return a plain Task apply IgnoreResponse first and then
 * run the typed variant with string, so the body is never deserialized. Every path ends in
 * Execute, which reads the state and passes its options to the client, so all settings made
 * earlier on the same state apply. Method and base URL are checked by the client's Execute, not
 * here.
 */
using System.Threading.Tasks;
using Peldera.Infra;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions;

public static class MicroserviceRestClientStateProviderHttpExecutionExtensions
{
    public static Task<T> Get<T>(
        [NotNull] this IMicroserviceRestClientStateProvider stateProvider,
        string fullUrl)
        => stateProvider.Get<T>(fullUrl, null);

    public static Task<T> Get<T>(
        [NotNull] this IMicroserviceRestClientStateProvider stateProvider,
        string baseUrl,
        string resource)
        => stateProvider.Execute<T>(Method.GET, baseUrl, resource);

    /// <summary>
    /// Returns the raw body bytes with no deserialization.
    /// </summary>
    public static Task<byte[]> Get(
        [NotNull] this IMicroserviceRestClientStateProvider stateProvider,
        string baseUrl,
        string resource)
        => stateProvider.Execute(Method.GET, baseUrl, resource);

    public static Task Post(
        [NotNull] this IMicroserviceRestClientStateProvider stateProvider,
        string fullUrl,
        object body)
        => stateProvider.Post(fullUrl, null, body);

    public static Task Post(
        [NotNull] this IMicroserviceRestClientStateProvider stateProvider,
        string baseUrl,
        string resource,
        object body)
        => stateProvider.IgnoreResponse().Post<string>(baseUrl, resource, body);

    public static Task<T> Post<T>(
        [NotNull] this IMicroserviceRestClientStateProvider stateProvider,
        string fullUrl,
        object body)
        => stateProvider.Post<T>(fullUrl, null, body);

    public static Task<T> Post<T>(
        [NotNull] this IMicroserviceRestClientStateProvider stateProvider,
        string baseUrl,
        string resource,
        object body)
        => stateProvider.Execute<T>(Method.POST, baseUrl, resource, body);

    public static Task Put(
        [NotNull] this IMicroserviceRestClientStateProvider stateProvider,
        string fullUrl,
        object body)
        => stateProvider.Put(fullUrl, null, body);

    public static Task Put(
        [NotNull] this IMicroserviceRestClientStateProvider stateProvider,
        string baseUrl,
        string resource,
        object body)
        => stateProvider.IgnoreResponse().Put<string>(baseUrl, resource, body);

    public static Task<T> Put<T>(
        [NotNull] this IMicroserviceRestClientStateProvider stateProvider,
        string fullUrl,
        object body)
        => stateProvider.Put<T>(fullUrl, null, body);

    public static Task<T> Put<T>(
        [NotNull] this IMicroserviceRestClientStateProvider stateProvider,
        string baseUrl,
        string resource,
        object body)
        => stateProvider.Execute<T>(Method.PUT, baseUrl, resource, body);

    /// <summary>
    /// Resource and body are optional for PATCH; a null body is passed on as is.
    /// </summary>
    public static Task<T> Patch<T>(
        [NotNull] this IMicroserviceRestClientStateProvider stateProvider,
        string baseUrl,
        string resource = null,
        object body = null)
        => stateProvider.Execute<T>(Method.PATCH, baseUrl, resource, body);

    public static Task Patch(
        [NotNull] this IMicroserviceRestClientStateProvider stateProvider,
        string baseUrl,
        string resource = null,
        object body = null)
        => stateProvider.IgnoreResponse().Patch<string>(baseUrl, resource, body);

    /// <summary>
    /// DELETE, like PATCH, may carry a body.
    /// </summary>
    public static Task<T> Delete<T>(
        [NotNull] this IMicroserviceRestClientStateProvider stateProvider,
        string baseUrl,
        string resource = null,
        object body = null)
        => stateProvider.Execute<T>(Method.DELETE, baseUrl, resource, body);

    public static Task Delete(
        [NotNull] this IMicroserviceRestClientStateProvider stateProvider,
        string baseUrl,
        string resource = null,
        object body = null)
        => stateProvider.IgnoreResponse().Delete<string>(baseUrl, resource, body);

    public static Task<T> Execute<T>(
        [NotNull] this IMicroserviceRestClientStateProvider stateProvider,
        Method method,
        string baseUrl,
        string resource,
        object body = null)
    {
        // For a client, GetState creates new default options; for a state, it returns the options
        // built up by the chain.
        var state = stateProvider.GetState();

        return state.MicroserviceRestClient.Execute<T>(
            method,
            baseUrl,
            resource,
            body,
            state.Options);
    }

    /// <summary>
    /// Same as Execute&lt;T&gt; but yields the body as bytes.
    /// </summary>
    public static Task<byte[]> Execute(
        [NotNull] this IMicroserviceRestClientStateProvider stateProvider,
        Method method,
        string baseUrl,
        string resource,
        object body = null)
    {
        var state = stateProvider.GetState();

        return state.MicroserviceRestClient.Execute(
            method,
            baseUrl,
            resource,
            body,
            state.Options);
    }
}
