    /*
     * Rejects requests that lack valid authentication headers before they reach the rest of the
     * pipeline. InvokeAsync runs the check and then the next delegate inside one try, and turns
     * any AuthenticationException into a 401 with a JSON body carrying the exception message. The
     * check reads values through the authentication provider. Health and OPTIONS requests pass
     * unchecked, and user-type requests also need a tenant id and a user id. Service-type requests
     * pass, and any other type is refused.
     */
    using System.Text.Json;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using Peldera.Infra;
    using Peldera.Logging.Abstractions.Interfaces;
    using Microsoft.AspNetCore.Http;
    using System.Security.Authentication;

    namespace Peldera.MicroserviceCommunication.Mvc
    {
        public class MicroserviceCommunicationMiddleware : IMiddleware
        {
            private readonly IExtendedLogger _logger;
            private readonly ICurrentAuthenticationProvider _currentAuthenticationProvider;

            public MicroserviceCommunicationMiddleware(IExtendedLogger logger, ICurrentAuthenticationProvider currentAuthenticationProvider)
            {
                _logger = logger;
                _currentAuthenticationProvider = currentAuthenticationProvider;
            }

            public async Task InvokeAsync(HttpContext context, RequestDelegate next)
            {
                // Because next runs inside the try, an AuthenticationException thrown further down
                // the pipeline is also answered with 401 here; other exceptions propagate
                // unchanged.
                try
                {
                    VerifyAuthentication(context);
                    await next.Invoke(context);
                }
                catch (AuthenticationException exception)
                {
                    _logger.Warning($"Unauthenticated request: {exception.Message}", exception);
                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsync(JsonSerializer.Serialize(new { error = "authentication-failure", message = exception.Message }));
                }
            }

            private void VerifyAuthentication(HttpContext context)
            {
                // Health probes and OPTIONS requests are let through without any authentication
                // headers.
                if (IsHealthEndpoint(context) || context.Request.Method == "OPTIONS")
                {
                    return;
                }

                string authenticationTypeHeaderValue = _currentAuthenticationProvider.GetAuthenticationType();
                if (authenticationTypeHeaderValue.IsNullOrWhitespace())
                {
                    throw new AuthenticationException($"Header [{MicroserviceCommunicationHeaders.AuthenticationType}] is required");
                }

                // The comparison is exact and case-sensitive, so a type written in different
                // casing falls through to the final rejection.
                if (authenticationTypeHeaderValue == AuthenticationTypes.User)
                {
                    VerifyUserAuthentication(context);
                    return;
                }
                
                if (authenticationTypeHeaderValue == AuthenticationTypes.Service)
                {
                    // The provider reported service even though the raw header is empty, which
                    // means it supplied a default; the request is still allowed but a warning is
                    // logged.
                    if (context.Request.Headers[MicroserviceCommunicationHeaders.AuthenticationType].IsNullOrEmpty())
                    {
                        _logger.Warning("Missing authentication type, defaulting to \"service\" - fix the client code ASAP");
                    }

                    return;
                }

                throw new AuthenticationException($"Header [{MicroserviceCommunicationHeaders.AuthenticationType}] must equal to [{AuthenticationTypes.Service}] or [{AuthenticationTypes.User}]");
            }

            private bool IsHealthEndpoint(HttpContext context)
            {
                // Matches /health or /api/health either alone or followed by a slash, e.g.
                // /api/health/live; /healthz and /api/healthcheck do not match.
                return Regex.IsMatch(context.Request.Path, @"^(?:/api)?/health(?:/|$)");
            }

            private void VerifyUserAuthentication(HttpContext context)
            {
                // Tenant is checked before user, so a request missing both gets an error naming
                // only the tenant header.
                if (_currentAuthenticationProvider.GetTenantId().IsNullOrEmpty())
                {
                    throw new AuthenticationException($"Header [{MicroserviceCommunicationHeaders.TenantId}] is required when authentication type is [{AuthenticationTypes.User}]");
                }
                
                if (_currentAuthenticationProvider.GetUserId().IsNullOrEmpty())
                {
                    throw new AuthenticationException($"Header [{MicroserviceCommunicationHeaders.UserId}] is required when authentication type is [{AuthenticationTypes.User}]");
                }
            }
        }
    }
