/*
 * Adds APM transaction labels for the caller's user and tenant ids and for four request headers,
 * then hands the request to the rest of the pipeline. The ids come from the authentication
 * provider. The headers are read through the accessor extension, which gives an empty string when
 * the header or the HttpContext is missing. All labels are set before next runs.
 */
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc;

public class ApmContextEnrichmentMiddleware : IMiddleware
{
    private readonly IExtendedLogger _logger;
    private readonly ICurrentAuthenticationProvider _currentAuthenticationProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public ApmContextEnrichmentMiddleware(
        IExtendedLogger logger,
        ICurrentAuthenticationProvider currentAuthenticationProvider,
        IHttpContextAccessor httpContextAccessor
        )
    {
        _logger = logger;
        _currentAuthenticationProvider = currentAuthenticationProvider;
        _httpContextAccessor = httpContextAccessor;
    }

    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        _logger.AddTransactionLabel("user_id", _currentAuthenticationProvider.GetUserId());
        _logger.AddTransactionLabel("tenant_id", _currentAuthenticationProvider.GetTenantId());
        // Header lookups ignore case, so callers need not match the casing of "cxorigin" or
        // "Cx-Platform". A missing header becomes an empty label value, not null.
        _logger.AddTransactionLabel("request_origin", _httpContextAccessor.GetRequestHeaderValue("cxorigin"));
        _logger.AddTransactionLabel("platform", _httpContextAccessor.GetRequestHeaderValue("Cx-Platform"));
        _logger.AddTransactionLabel("account_type", _httpContextAccessor.GetRequestHeaderValue("Cx-Account-Type"));
        _logger.AddTransactionLabel("caller_name", _httpContextAccessor.GetRequestHeaderValue("Cx-Caller-Name"));

        await next.Invoke(context);
    }
}
