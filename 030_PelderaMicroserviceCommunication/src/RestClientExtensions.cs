/*
 * Verb shortcuts on a raw RestSharp client that bypass the options, retry and logging pipeline.
 * Each builds a JSON-format request for the resource and runs it asynchronously, returning the
 * typed RestSharp response.
 */
using System.Threading.Tasks;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient;

public static class RestClientExtensions
{
    public static Task<IRestResponse<T>> Get<T>(this IRestClient restClient, string resource) =>
        restClient.Execute<T>(Method.GET, resource);

    public static Task<IRestResponse<T>> Post<T>(this IRestClient restClient, string resource, object body) =>
        restClient.Execute<T>(Method.POST, resource, body);

    public static Task<IRestResponse<T>> Put<T>(this IRestClient restClient, string resource, object body) =>
        restClient.Execute<T>(Method.PUT, resource, body);

    public static Task<IRestResponse<T>> Delete<T>(this IRestClient restClient, string resource, object body = null) =>
        restClient.Execute<T>(Method.DELETE, resource, body);

    public static Task<IRestResponse<T>> Patch<T>(this IRestClient restClient, string resource, object body = null) =>
        restClient.Execute<T>(Method.PATCH, resource, body);

    private static Task<IRestResponse<T>> Execute<T>(
        this IRestClient restClient, Method method, string resource, object body = null)
    {
        var restRequest = new RestRequest(resource, method, DataFormat.Json);
        // The body is attached as JSON only when it is non-null, so GET requests and DELETE or
        // PATCH calls without a body send none.
        if (body != null)
            restRequest.AddJsonBody(body);

        return restClient.ExecuteAsync<T>(restRequest);
    }
}
