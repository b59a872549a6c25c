/*
 * Builds a RequestContext snapshot for the current request from two sources: authentication values
 * from the injected provider and raw request headers. Every call reads the current values again
 * and returns a new object. Header-based fields are empty strings when their header is missing.
 * The Authorization header uses the single-value helper instead, so it is null without a context.
 */
using Peldera.MicroserviceCommunication.Mvc.Auth;
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc.RequestContext;

public class HttpRequestContextCreator : IHttpRequestContextCreator
{
    private IHttpCurrentAuthenticationProvider currentAuthenticationProvider;
    private IHttpContextAccessor httpContextAccessor;

    public HttpRequestContextCreator(
        IHttpCurrentAuthenticationProvider currentAuthenticationProvider,
        IHttpContextAccessor httpContextAccessor)
    {
        this.currentAuthenticationProvider = currentAuthenticationProvider;
        this.httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Properties are assigned in the order written. Two Authorization values make the single-value
    /// helper throw InvalidOperationException, which makes Create fail.
    /// </summary>
    public Peldera.MicroserviceCommunication.RequestContext Create()
    {
        return new Peldera.MicroserviceCommunication.RequestContext
        {
            AuthenticationType = currentAuthenticationProvider.GetAuthenticationType(),
            TenantId = currentAuthenticationProvider.GetTenantId(),
            UserId = currentAuthenticationProvider.GetUserId(),
            Permissions = currentAuthenticationProvider.GetPermissions(),
            Teams = currentAuthenticationProvider.GetUserTeams(),
            Platform = httpContextAccessor.GetRequestHeaderValue("Cx-Platform"),
            AccountType = httpContextAccessor.GetRequestHeaderValue("Cx-Account-Type"),
            RequestId = httpContextAccessor.GetRequestHeaderValue("Cx-Request-Id"),
            RequestOrigin = httpContextAccessor.GetRequestHeaderValue("cxorigin"),
            CallerName = httpContextAccessor.GetRequestHeaderValue("Cx-Caller-Name"),
            LicenseExpirationDate = httpContextAccessor.GetRequestHeaderValue("Cx-License-Expiration-Date"),
            Username = httpContextAccessor.GetRequestHeaderValue("Cx-Username"),
            AstDomain = httpContextAccessor.GetRequestHeaderValue("Cx-AstDomain"),
            AuthorizationHeader = httpContextAccessor.GetRequestAuthenticationHeaderValue("Authorization"),
            Token = currentAuthenticationProvider.GetToken(),
            AllowedEngines = currentAuthenticationProvider.GetAllowedEnginesFromAstLicense(), 
            Issuer = currentAuthenticationProvider.GetIssuer()
        };
    }
}
