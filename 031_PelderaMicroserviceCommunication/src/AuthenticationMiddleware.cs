/*
 * Rejects requests that lack valid authentication headers. InvokeAsync verifies the headers and
 * then calls next inside the same try. An AuthenticationException thrown by the check, or further
 * down the pipeline, becomes a logged warning and a 401 with a JSON error body. Service callers
 * pass on the authentication type alone; user callers must also carry tenant and user ids.
 */
using System.Security.Authentication;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc;

public partial class AuthenticationMiddleware : IMiddleware
{
    private readonly IExtendedLogger _logger;
    private readonly ICurrentAuthenticationProvider _currentAuthenticationProvider;

    public AuthenticationMiddleware(
        IExtendedLogger logger,
        ICurrentAuthenticationProvider currentAuthenticationProvider)
    {
        _logger = logger;
        _currentAuthenticationProvider = currentAuthenticationProvider;
    }

    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        try
        {
            VerifyAuthentication(context);
            await next.Invoke(context);
        }
        catch (AuthenticationException e)
        {
            _logger.Warning($"Unauthenticated request: {e.Message}", e);
            // The body is {"error":"authentication-failure","description":...}, where the
            // description is the exception message, such as the name of the missing header.
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsync(JsonSerializer.Serialize(new
            {
                error = "authentication-failure",
                description = e.Message
            }));
        }
    }

    private void VerifyAuthentication(HttpContext context)
    {
        // Health probes and OPTIONS requests are let through without any header checks.
        if (IsHealthEndpoint(context) || context.Request.Method == "OPTIONS")
        {
            return;
        }

        var authenticationType = _currentAuthenticationProvider.GetAuthenticationType();

        // A whitespace-only value counts as missing.
        if (authenticationType.IsNullOrWhitespace())
        {
            throw new AuthenticationException($"Header [{RequestContextKeys.AuthenticationType}] is required");
        }

        if (authenticationType == AuthenticationTypes.User)
        {
            VerifyUserAuthentication();
        }
        else if (authenticationType != AuthenticationTypes.Service)
        {
            // Any other value fails here, including either valid type in different casing, because
            // == compares ordinally.
            throw new AuthenticationException($"Header [{RequestContextKeys.AuthenticationType}] must equal to" +
                                              $" [{AuthenticationTypes.Service}] or [{AuthenticationTypes.User}]");
        }
    }

    private static bool IsHealthEndpoint(HttpContext context)
    {
        return HealthcheckEndpointPattern().IsMatch(context.Request.Path);
    }

    /// <summary>
    /// Matches "/health" or "/api/health" as a whole segment, with or without further segments.
    /// "/api/health/live" matches, while "/healthz" and "/_monitoring/health" do not. The
    /// /_monitoring paths are answered by the health middleware earlier in the pipeline.
    /// </summary>
    [GeneratedRegex(@"^(?:/api)?/health(?:/|$)")]
    private static partial Regex HealthcheckEndpointPattern();

    private void VerifyUserAuthentication()
    {
        // The tenant is checked before the user, so a request missing both reports only the tenant
        // header.
        if (_currentAuthenticationProvider.GetTenantId().IsNullOrEmpty())
        {
            throw new AuthenticationException($"Header [{RequestContextKeys.TenantId}] is required when " + $"authentication type is [{AuthenticationTypes.User}]");
        }

        if (_currentAuthenticationProvider.GetUserId().IsNullOrEmpty())
        {
            throw new AuthenticationException($"Header [{RequestContextKeys.UserId}] is required when " + $"authentication type is [{AuthenticationTypes.User}]");
        }
    }
}
