/*
 * Exception for a failed call that carries the RestSharp request and, optionally, the response. It
 * exposes the method, resource, response URI, status, body and attempt count. Response-based
 * properties return null when no response was given.
 */
using System;
using System.Net;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient;

public class MicroserviceRestClientException : WebException
{
    private readonly IRestRequest _restRequest;
    private readonly IRestResponse _restResponse;

    public Method? RequestMethod => _restRequest?.Method;
    public string RequestResource => _restRequest?.Resource;

    public Uri ResponseUri => _restResponse?.ResponseUri;
    public HttpStatusCode? ResponseStatusCode => _restResponse?.StatusCode;
    public string ResponseContent => _restResponse?.Content;

    public int Attempts => _restRequest.Attempts;

    public MicroserviceRestClientException(
        string message,
        Exception innerException,
        IRestRequest restRequest,
        IRestResponse restResponse = null)
        : base(message, innerException)
    {
        _restRequest = restRequest;
        _restResponse = restResponse;
    }
}
