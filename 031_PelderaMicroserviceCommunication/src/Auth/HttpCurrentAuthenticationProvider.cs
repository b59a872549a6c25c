/*
 * Resolves who is calling in the current HTTP request. Tenant, user, permissions, teams and
 * username come from a token claim when one is present, and otherwise from an authentication
 * header. Origin and domain are read only from headers, while token, issuer and licensed engines
 * come only from the token. The two injected accessors are the only state, so each call reads the
 * current request afresh.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Peldera.Infra;
using Peldera.MicroserviceCommunication.Mvc.RequestContext;

namespace Peldera.MicroserviceCommunication.Mvc.Auth;

public class HttpCurrentAuthenticationProvider(
    IHttpContextAccessor httpContextAccessor,
    IAuthorizationTokenAccessor authorizationTokenAccessor) : IHttpCurrentAuthenticationProvider
{
    public string GetAuthenticationType()
    {
        //when someone is in api key authentication (e.g. login is using api-key auth), we want to make sure
        //the user will not be considered as in api key authetication because the user-profile will not be created
        if(authorizationTokenAccessor.HasToken())
        {
            return AuthenticationTypes.User;
        }

        // Without a token, the type is whatever the caller sent in this header.
        return httpContextAccessor.GetRequestAuthenticationHeaderValue("Cx-Authentication-Type");
    }

    public string? GetTenantId()
    {
        // A claim wins even over a header sent alongside it, because the header is read only when
        // the claim is null.
        return authorizationTokenAccessor.GetClaimValue(AuthorizationTokenClaims.TenantId) ?? httpContextAccessor.GetRequestAuthenticationHeaderValue("Cx-Tenant-Id");
    }

    public string? GetUserId()
    {
        return authorizationTokenAccessor.GetClaimValue(AuthorizationTokenClaims.UserId) ?? httpContextAccessor.GetRequestAuthenticationHeaderValue("Cx-User-Id");
    }

    public IReadOnlyCollection<string> GetPermissions()
    {
        string permissions = authorizationTokenAccessor.GetClaimValue(AuthorizationTokenClaims.Permissions) ?? httpContextAccessor.GetRequestAuthenticationHeaderValue("Cx-Permissions");

        if(permissions is not null)
        {
            // Entries are not trimmed, so "a, b" yields "a" and " b", and an empty string yields
            // one empty entry.
            return permissions.Split(",");
        }

        return Array.Empty<string>();
    }

    public IReadOnlyCollection<string> GetUserTeams()
    {
        var teams = authorizationTokenAccessor.GetClaimValue(AuthorizationTokenClaims.Teams) ??
                    httpContextAccessor.GetRequestAuthenticationHeaderValue("Cx-Teams");

        // Unlike permissions, an empty or whitespace value gives no entries here.
        if(!teams.IsNullOrWhitespace())
        {
            return teams.Split(',');
        }
        return Array.Empty<string>();
    }

    public string? GetUsername()
    {
        return authorizationTokenAccessor.GetClaimValue(AuthorizationTokenClaims.Username) ??
               httpContextAccessor.GetRequestAuthenticationHeaderValue("Cx-Username");
    }

    public string GetRequestOrigin()
    {
        return httpContextAccessor.GetRequestHeaderValue("cxorigin");
    }

    public string? GetAstDomain()
    {
        return httpContextAccessor.GetRequestHeaderValue("Cx-AstDomain");
    }

    public string GetToken()
    {
        // Gives null when no token object is returned, rather than throwing.
        return authorizationTokenAccessor.GetToken()?.Value;
    }

    public string? GetIssuer()
    {
        return authorizationTokenAccessor.GetClaimValue(AuthorizationTokenClaims.Issuer);
    }

    /// <summary>
    /// Gets the engine allowlist from the JWT license claim.
    /// </summary>
    public IReadOnlyCollection<string>? GetAllowedEnginesFromAstLicense()
    {
        var licenseJson = authorizationTokenAccessor.GetClaimValue(AuthorizationTokenClaims.AstLicense);
        // Null means there is no license claim, while an empty collection from the helper means
        // the claim was present but could not be read.
        if (licenseJson is null)
            return null;
        return TryExtractAllowedEngines(licenseJson);
    }

    private static IReadOnlyCollection<string> TryExtractAllowedEngines(string licenseJson)
    {
        if (string.IsNullOrWhiteSpace(licenseJson))
            return Array.Empty<string>();
        try
        {
            // Any failure below is swallowed by the empty catch and ends in an empty result, such
            // as malformed JSON, a missing LicenseData or allowedEngines, or a value that is not
            // an array. For example {"LicenseData":{"allowedEngines":["a","b"]}} yields a and b.
            var license = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(licenseJson);
            if (license != null)
            {
                return ((Newtonsoft.Json.Linq.JArray)license.LicenseData.allowedEngines).ToObject<List<string>>();
            }
        }
        catch
        {
        }
        return Array.Empty<string>();
    }
}
