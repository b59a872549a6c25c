/*
 * Adds user, tenant and request-header tags to the current tracing Activity, then passes the
 * request on. Tags are set only when an Activity exists and only for non-empty values. A missing
 * header reads as an empty string and is therefore skipped instead of being recorded as a blank
 * tag.
 */
using System.Diagnostics;
using Peldera.Logging.Abstractions.Interfaces;
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc.RequestContext;

public class ApmContextEnrichmentMiddleware : IMiddleware
{
    private ICurrentAuthenticationProvider currentAuthenticationProvider;
    private IHttpContextAccessor httpContextAccessor;

    public ApmContextEnrichmentMiddleware(
        ICurrentAuthenticationProvider currentAuthenticationProvider,
        IHttpContextAccessor httpContextAccessor)
    {
        this.currentAuthenticationProvider = currentAuthenticationProvider;
        this.httpContextAccessor = httpContextAccessor;
    }

    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        // Activity.Current is null when no tracing activity is active for this request; then no
        // tags are added.
        var currentActivity = Activity.Current;

        if (currentActivity is not null)
        {
            AddTagIfNotNull(currentActivity, "user_id", currentAuthenticationProvider.GetUserId());
            AddTagIfNotNull(currentActivity, "tenant_id", currentAuthenticationProvider.GetTenantId());

            AddTagIfNotNull(currentActivity, "request_origin", httpContextAccessor.GetRequestHeaderValue("cxorigin"));
            AddTagIfNotNull(currentActivity, "platform", httpContextAccessor.GetRequestHeaderValue("Cx-Platform"));
            AddTagIfNotNull(currentActivity, "account_type", httpContextAccessor.GetRequestHeaderValue("Cx-Account-Type"));
            AddTagIfNotNull(currentActivity, "caller_name", httpContextAccessor.GetRequestHeaderValue("Cx-Caller-Name"));
        }

        await next.Invoke(context);
    }

    private static void AddTagIfNotNull(Activity activity, string key, string value)
    {
        // Both null and empty are skipped, so a missing header never overwrites an existing tag
        // with a blank value.
        if (string.IsNullOrEmpty(value)) return;
        activity.SetTag(key, value);
    }
}
