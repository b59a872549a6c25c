/*
 * Rejects requests that lack the required authentication data and answers them with a 401 status
 * and a JSON error body. Health-check paths, OPTIONS requests and endpoints marked allow-anonymous
 * skip all checks. Otherwise the authentication type from the injected provider decides the rules:
 * a user request must also carry a tenant id and a user id, and a service request needs nothing
 * more. Checks signal failure by throwing AuthenticationException, and InvokeAsync turns that
 * exception into the 401 response.
 */
using System.Security.Authentication;
using System.Text.Json;
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc.Auth;

public partial class AuthenticationMiddleware : IMiddleware
{
    private IExtendedLogger logger;
    private ICurrentAuthenticationProvider currentAuthenticationProvider;

    public AuthenticationMiddleware(IExtendedLogger logger, ICurrentAuthenticationProvider currentAuthenticationProvider)
    {
        this.currentAuthenticationProvider = currentAuthenticationProvider;
        this.logger = logger;
    }

    /// <summary>
    /// The try block also wraps next.Invoke, so an AuthenticationException thrown by later
    /// middleware or a handler also becomes a 401 with the same body.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        try
        {
            VerifyAuthentication(context);
            await next.Invoke(context);
        }
        catch (AuthenticationException e)
        {
            logger.Warning($"Unauthenticated request: {e.Message}", e);
            context.Response.StatusCode = 401;
            await context.Response.WriteAsync(JsonSerializer.Serialize(new { error = "authentication-failure", message = e.Message }));
        }
    }

    private void VerifyAuthentication(HttpContext context)
    {
        // The bypass checks run before the provider is consulted, so health probes, CORS
        // preflights and anonymous endpoints never need authentication headers.
        if (IsHealthEndpoint(context) || context.Request.Method == HttpMethods.Options || HasAllowAnonymous(context)) return;

        // Only three cases are possible here: a blank type throws, the user type gets extra
        // checks, and the service type is accepted as is. Any other value throws.
        var authenticationType = currentAuthenticationProvider.GetAuthenticationType();
        if (authenticationType.IsNullOrWhitespace())
        {
            throw new AuthenticationException("Header [Cx-Authentication-Type] is required");
        }
        else if (authenticationType == AuthenticationTypes.User)
        {
            VerifyUserAuthentication();
        } else if (authenticationType != AuthenticationTypes.Service)
        {
            throw new AuthenticationException("Header [Cx-Authentication-Type] must equal to" +
                                              $" [{AuthenticationTypes.Service}] or [{AuthenticationTypes.User}]");
        }
    }

    private static bool IsHealthEndpoint(HttpContext context)
    {
        // For example, "/health", "/api/health" and "/api/health/ready" match, but "/healthz" and
        // "/v1/health" do not.
        return HealthcheckEndpointPattern().IsMatch(context.Request.Path);
    }

    private static bool HasAllowAnonymous(HttpContext context)
    {
        // GetEndpoint returns null when no endpoint has been selected for the request; in that
        // case the result is false and the checks still run.
        return context
            .GetEndpoint()?.Metadata.GetMetadata<IAllowAnonymous>() is not null;
    }

    private void VerifyUserAuthentication()
    {
        // The tenant is checked before the user, so a request missing both reports only the tenant
        // header.
        if (currentAuthenticationProvider.GetTenantId().IsNullOrEmpty())
        {
            throw new AuthenticationException("Header [Cx-Tenant-Id] is required when " +
                                              $"authentication type is [{AuthenticationTypes.User}]");
        }

        if (currentAuthenticationProvider.GetUserId().IsNullOrEmpty())
        {
            throw new AuthenticationException("Header [Cx-User-Id] is required when " +
                                              $"authentication type is [{AuthenticationTypes.User}]");
        }
    }

    /// <summary>
    /// The pattern allows an optional "/api" prefix, then "/health", then either a slash or the end
    /// of the path.
    /// </summary>
    [GeneratedRegex(@"^(?:/api)?/health(?:/|$)")]
    private static partial Regex HealthcheckEndpointPattern();
}
