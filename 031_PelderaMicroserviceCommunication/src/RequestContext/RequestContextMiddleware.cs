/*
 * Creates the RequestContext once per request and stores it in the accessor before later
 * middleware runs. Components read it from there, such as the tenant dimensions provider, so they
 * see it only if they run after this middleware.
 */
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc.RequestContext
{
    public class RequestContextMiddleware : IMiddleware
    {
        private IHttpRequestContextCreator httpRequestContextCreator;
        private IRequestContextAccessor requestContextAccessor;

        public RequestContextMiddleware(IHttpRequestContextCreator httpRequestContextCreator, IRequestContextAccessor requestContextAccessor)
        {
            this.httpRequestContextCreator = httpRequestContextCreator;
            this.requestContextAccessor = requestContextAccessor;
        }

        public Task InvokeAsync(HttpContext context, RequestDelegate next)
        {
            var requestContext = httpRequestContextCreator.Create();
            requestContextAccessor.RequestContext = requestContext;

            // The Task from next is returned directly without awaiting it, because no work follows
            // the call.
            return next.Invoke(context);
        }
    }
}
