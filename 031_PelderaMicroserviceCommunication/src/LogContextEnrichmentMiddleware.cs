/*
 * Adds the request path, method and full URL as properties to log entries written while the rest
 * of the pipeline runs. It opens an enrichment scope before calling the next middleware and closes
 * it afterwards.
 */
using Peldera.Logging.Abstractions.Enriching;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace Peldera.MicroserviceCommunication.Mvc;

public class LogContextEnrichmentMiddleware : IMiddleware
{
    private readonly IExtendedLoggerEnricher _loggerEnricher;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public LogContextEnrichmentMiddleware(IExtendedLoggerEnricher loggerEnricher, IHttpContextAccessor httpContextAccessor)
    {
        _loggerEnricher = loggerEnricher;
        _httpContextAccessor = httpContextAccessor;
    }

    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        // The using declaration keeps the scope open until next completes, including all of its
        // awaited work, and disposes it even when next throws.
        using var logcontext = this.EnrichLogWithRequestContext();
        await next(context);
    }

    private IDisposable EnrichLogWithRequestContext()
    {
        var properties = new Dictionary<string, object?>
        {
            { "RequestPath", this._httpContextAccessor.HttpContext?.Request.Path.ToString() },
            { "RequestMethod", this._httpContextAccessor.HttpContext?.Request.Method },
            { "RequestUrl", this._httpContextAccessor.HttpContext?.Request.GetDisplayUrl() },
        };

        return _loggerEnricher.Enrich(properties);
    }
}
