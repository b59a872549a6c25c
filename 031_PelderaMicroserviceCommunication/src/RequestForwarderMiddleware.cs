/*
 * Acts as a simple reverse proxy. Requests chosen by ShouldForwardRequest are rebuilt with the
 * same method, path, query, headers and body, and sent to the configured Url. The downstream
 * status, headers and body are copied back. All other requests continue down the pipeline.
 */
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc;

public class RequestForwarderMiddleware : IMiddleware
{
    private readonly HttpClient _httpClient;
    private readonly RequestForwarderOptions _options;

    public RequestForwarderMiddleware(HttpClient httpClient, RequestForwarderOptions options)
    {
        _httpClient = httpClient;
        _options = options;
    }

    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        if (!_options.ShouldForwardRequest(context.Request))
        {
            await next(context);
            return;
        }

        var requestMessage = CreateHttpRequestMessage(context.Request, _options.Url);
        // The downstream response is read fully into memory, and forwarded requests never reach
        // later middleware.
        var responseMessage = await _httpClient.SendAsync(requestMessage);

        context.Response.StatusCode = (int)responseMessage.StatusCode;

        foreach (var header in responseMessage.Headers)
        {
            // Transfer-Encoding is dropped because the body is written back here as one buffered
            // array, and the server picks its own framing.
            if (!header.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.Headers[header.Key] = header.Value.ToArray();
            }
        }

        foreach (var header in responseMessage.Content.Headers)
        {
            if (!header.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.Headers[header.Key] = header.Value.ToArray();
            }
        }

        var bytesContent = await responseMessage.Content.ReadAsByteArrayAsync();
        await context.Response.BodyWriter.WriteAsync(bytesContent);
    }

    /// <summary>
    /// Url and path are joined with no added separator. A base Url plus path /api/x and query ?y=1
    /// gives Url + "/api/x?y=1", so Url must not end with a slash.
    /// </summary>
    private static HttpRequestMessage CreateHttpRequestMessage(HttpRequest request, string url)
    {
        var requestMessage = new HttpRequestMessage
        {
            Method = new HttpMethod(request.Method),
            RequestUri = new Uri(url + request.Path + request.QueryString.ToString()),
        };

        // A body is attached only when Content-Length is positive, or when there is no
        // Content-Length and the request is chunked.
        if (request.ContentLength > 0 || (request.ContentLength == null && request.Headers.ContainsKey("Transfer-Encoding")))
        {
            requestMessage.Content = new StreamContent(request.Body);
        }

        foreach (var header in request.Headers)
        {
            // Headers the request collection rejects, such as Content-Type, are retried on the
            // content headers; when there is no body they are dropped.
            if (!requestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()))
            {
                requestMessage.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
            }
        }

        return requestMessage;
    }
}
