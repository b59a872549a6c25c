/*
 * Records one RestSharp call for logging. The request-only constructor fills in the method, the
 * full URL and a request id. The full constructor chains to it, then adds the status, content
 * length, RestSharp's error text, the response exception, the attempt number and the duration.
 * GetSummary joins method, URL, status and duration into a single line.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals;

public class ApiCallLogInfo
{
    private readonly Exception _responseException;

    public ApiCallLogInfo(IRestClient client, IRestRequest request)
    {
        // With a null request, every request field stays null; the full constructor still records
        // the attempt and the duration.
        if (request == null)
            return;

        RequestMethod = request.Method.ToString();
        RequestId = ExtractRequestId(client, request);
        if (client != null)
            RequestUrl = client.BuildUri(request).ToString();
    }

    public ApiCallLogInfo(IRestClient client, IRestRequest request, IRestResponse response, int attempt, long durationMilliseconds)
        : this(client, request)
    {
        if (response != null)
        {
            RestSharpResponseMessage = response.ErrorMessage;
            // With a null response, the status stays 0 and the error fields stay null.
            ResponseStatusCode = (int)response.StatusCode;
            _responseException = response.ErrorException;
            ResponseContentLength = response.ContentLength;
            
            TryParseErrorObject(response);
        }
        
        Attempt = attempt;
        DurationMilliseconds = durationMilliseconds;
    }

    private void TryParseErrorObject(IRestResponse response)
    {
        // Only a response of 400 or more with a body is parsed, so a status of 0 (no response) is
        // skipped. Bodies that are not JSON, such as an HTML error page, make DeserializeObject
        // throw, and that exception is discarded.
        if (ResponseStatusCode >= 400 && !string.IsNullOrEmpty(response.Content))
        {
            try
            {
                var errorObject = JsonConvert.DeserializeObject<ErrorObject>(response.Content);
                ResponseErrorMessage = errorObject?.Message;
                ResponseError = errorObject?.Error;
            }
            catch
            {
                // ignored
            }
        }
    }

    public int Attempt { get; }
    public long DurationMilliseconds { get; }
    public string RequestId { get; }
    public string RequestMethod { get; }
    public string RequestUrl { get; }
    public string RestSharpResponseMessage { get; }
    public string ResponseErrorMessage { get; private set; }
    public string ResponseError { get; private set; }
    public string ResponseExceptionMessage => _responseException?.Message;
    public string ResponseExceptionStackTrace => _responseException?.StackTrace;
    public string ResponseException => _responseException?.ToString();
    public int ResponseStatusCode { get; }
    public long ResponseContentLength { get; }

    public string GetSummary() => $"{RequestMethod} {RequestUrl} {ResponseStatusCode} {DurationMilliseconds}ms";

    public Exception GetResponseException() => _responseException;

    private string ExtractRequestId(IRestClient client, IRestRequest request)
    {
        // Looks first for a client default parameter named Cx-Request-Id, then for a request
        // parameter of that name; if both are absent, a new Guid is used. So a request-scoped id
        // is always produced.
        return (client?.DefaultParameters?.FirstOrDefault(p => p.Name == "Cx-Request-Id")?.Value
                ?? request.Parameters?.FirstOrDefault(p => p.Name == "Cx-Request-Id")?.Value
                ?? Guid.NewGuid()).ToString();
    }
}
