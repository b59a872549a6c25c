/*
 * Opens a logging scope holding the request path, method and full display URL for the rest of the
 * pipeline. Log entries written downstream through loggers that honour scopes then carry these
 * values.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace Peldera.MicroserviceCommunication.Mvc.RequestContext;

    public class LogContextEnrichmentMiddleware : IMiddleware
    {
        private ILogger<LogContextEnrichmentMiddleware> logger;
        private IHttpContextAccessor httpContextAccessor;

        public LogContextEnrichmentMiddleware(
            ILogger<LogContextEnrichmentMiddleware> logger,
            IHttpContextAccessor httpContextAccessor)
        {
            this.logger = logger;
            this.httpContextAccessor = httpContextAccessor;
        }

        public async Task InvokeAsync(HttpContext context, RequestDelegate next)
        {
            // The scope values come from the accessor's HttpContext, not the context parameter.
            // When the accessor has none, the request passes through without a scope.
            if (httpContextAccessor.HttpContext is null) {
                await next.Invoke(context);
                return;
            }

            var scopeItems = new Dictionary<string, object>
            {
                { "RequestPath", httpContextAccessor.HttpContext.Request.Path.ToString() },
                { "RequestMethod", httpContextAccessor.HttpContext.Request.Method },
                { "RequestUrl", UriHelper.GetDisplayUrl(httpContextAccessor.HttpContext.Request) }
            };

            // The scope stays open until the downstream pipeline has completed, including its
            // asynchronous work, and is disposed afterwards.
            using (logger.BeginScope(scopeItems))
            {
                await next.Invoke(context);
            }
        }
    }
