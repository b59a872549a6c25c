/*
 * Captures the request's identity and correlation data once, at the start of the request, and
 * stores it in IRequestContextAccessor. Later middleware and outgoing-header creation then read
 * that same snapshot, so this middleware must run before them.
 */
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc;

public class RequestContextMiddleware : IMiddleware
{
    private readonly IHttpRequestContextCreator _httpRequestContextCreator;
    private readonly IRequestContextAccessor _requestContextAccessor;

    public RequestContextMiddleware(IHttpRequestContextCreator httpRequestContextCreator, IRequestContextAccessor requestContextAccessor)
    {
        _httpRequestContextCreator = httpRequestContextCreator;
        _requestContextAccessor = requestContextAccessor;
    }

    public Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        _requestContextAccessor.RequestContext = _httpRequestContextCreator.Create();

        return next(context);
    }
}
