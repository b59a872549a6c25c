/*
 * As an MVC action filter, logs a warning and adds a Warning response header before each action it
 * applies to runs, and does nothing afterwards. Logging or header failures are logged as errors
 * and swallowed, so the request still proceeds.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Peldera.MicroserviceCommunication.Mvc.Deprecation;

/// <summary>
/// A filter that based on the method they're attributed to, they will warn a client using a request isn't considered anymore.
/// </summary>
public class DeprecatedEndpointFilter : IActionFilter
{
    private readonly IExtendedLogger _logger;


    /// <summary>
    /// Creates an instance of <see cref="DeprecatedEndpointFilter"/>
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    public DeprecatedEndpointFilter(IExtendedLogger logger)
    {
        _logger = logger;
    }
    

    /// <inheritdoc/>
    public void OnActionExecuting(ActionExecutingContext context)
    {
        // Logging runs first, so the request is recorded even if adding the header fails.
        LogDeprecatedRequest(context);
        try
        {
            // The value uses warn-code 299, a persistent miscellaneous warning in the HTTP Warning
            // header format.
            context.HttpContext.Response.Headers
                .Add("Warning", "299 - \"Endpoint is deprecated\"");
        }
        catch (Exception e)
        {
            _logger.Error("Could not add a warning header", e);
        }
    }

    private void LogDeprecatedRequest(ActionExecutingContext context)
    {
        try
        {
            var actionTemplate = context.ActionDescriptor.AttributeRouteInfo?.Template;
            // Prefers the attribute route template, then the route name, then the raw request
            // path; e.g. a conventionally routed action falls back to a path like /orders/5.
            var actionName = actionTemplate
                             ?? context.ActionDescriptor.AttributeRouteInfo?.Name
                             ?? context.HttpContext.Request.Path;
               
            _logger.Warning($"Received a request for a deprecated endpoint [{actionName}]",
                args: new
                {
                    action = context.RouteData.Values["action"],
                    controller = context.Controller.GetType().Name,
                    path = actionName
                }
            );
        }
        catch (Exception e)
        {
            _logger.Error("Couldn't log a request to a deprecated method", e);
        }
    }


    /// <inheritdoc/>
    public void OnActionExecuted(ActionExecutedContext context)
    {
    }
}
