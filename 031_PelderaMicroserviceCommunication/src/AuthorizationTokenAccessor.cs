/*
 * Reads a JWT from the Authorization header and exposes its claims. GetToken parses the header at
 * most once per request and stores the parsed token and a has-token flag in HttpContext.Items.
 * GetClaimValue, HasToken and the tenant lookup all read through GetToken. Tenant claims get
 * special handling that strips a name prefix.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using Peldera.Infra;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Peldera.MicroserviceCommunication.Mvc;

public class AuthorizationTokenAccessor : IAuthorizationTokenAccessor
{
    /// <summary>
    /// Compared with OrdinalIgnoreCase, so "Bearer " and "BEARER " also match.
    /// </summary>
    private const string BearerPrefix = "bearer ";
    private const string ContextItemsKeysToken = "jwt-security-token";
    private const string ContextItemsKeysHasToken = "has-token";

    private readonly IHttpContextAccessor _httpContextAccessor;

    public AuthorizationTokenAccessor(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Several claims of the same type are joined with commas: two "role" claims "admin" and
    /// "viewer" give "admin,viewer". No token, or no matching claim, gives null.
    /// </summary>
    public string GetClaimValue(string claimName)
    {
        Ensure.NotNull(nameof(claimName), claimName);

        // The tenant claim goes its own way: only the first such claim is used, and any name
        // prefix is stripped.
        if (claimName == AuthorizationTokenClaims.TenantId)
        {
            return GetTenantFromClaims();
        }

        var jwtToken = GetToken();

        if (jwtToken == null)
        {
            return null;
        }

        var claims = jwtToken.Claims.Where(x => x.Type == claimName).Select(x => x.Value).ToArray();

        return claims.Length == 0
            ? null
            : string.Join(",", claims);
    }

    public bool HasToken()
    {
        // GetToken sets this flag, so once the header has been read, an absent token is answered
        // without parsing again.
        if (_httpContextAccessor.HttpContext?.Items.TryGetValue(ContextItemsKeysHasToken, out var hasToken) == true)
        {
            return (bool)hasToken;
        }

        return GetToken() != null;
    }

    public JwtSecurityToken GetToken()
    {
        if (_httpContextAccessor.HttpContext == null) return null;

        if (_httpContextAccessor.HttpContext.Items.TryGetValue(ContextItemsKeysToken, out var result))
            return (JwtSecurityToken)result;

        string tokenString = ExtractTokenString(_httpContextAccessor.HttpContext.Request);

        // Only the false flag is stored here. A later GetToken call reads the header again, while
        // HasToken answers from the flag.
        if (tokenString.IsNullOrWhitespace())
        {
            _httpContextAccessor.HttpContext.Items[ContextItemsKeysHasToken] = false;
            return null;
        }

        // ReadJwtToken throws on a string that is not a well-formed JWT, and nothing is cached in
        // that case.
        var token = new JwtSecurityTokenHandler().ReadJwtToken(tokenString);
        // Add cannot meet an existing key here, because the TryGetValue above found none.
        _httpContextAccessor.HttpContext.Items.Add(ContextItemsKeysToken, token);
        _httpContextAccessor.HttpContext.Items[ContextItemsKeysHasToken] = true;
        return token;
    }

    private string GetTenantFromClaims()
    {
        var token = GetToken();
        if (token == null)
        {
            return null;
        }

        var claim = token.Claims.FirstOrDefault(x => x.Type == AuthorizationTokenClaims.TenantId);
        if (claim == null)
        {
            return null;
        }

        // "acme::42" gives "42", and a value without "::", such as "42", is returned whole. Only
        // the first "::" counts, so "a::b::c" gives "b::c".
        var indexOfSeparator = claim.Value.IndexOf("::", StringComparison.InvariantCulture);
        if (indexOfSeparator >= 0)
        {
            var result = claim.Value.AsSpan();
            // tenantId contains tenant name, extract the id
            return result[(indexOfSeparator + 2)..].ToString();
        }

        // tenant without name
        return claim.Value;
    }

    /// <summary>
    /// "Bearer abc" gives "abc" and a bare "abc" gives "abc". "Basic xyz" gives null, and so does a
    /// missing or empty header. Two header values throw.
    /// </summary>
    private static string ExtractTokenString(HttpRequest request)
    {
        var authorizationHeader = request.Headers.Authorization;
        if (StringValues.IsNullOrEmpty(authorizationHeader))
        {
            return null;
        }

        if (authorizationHeader.Count > 1)
        {
            // RFC 7235, Section 4.2 : "The server SHOULD NOT process more than one authorization header field".
            throw new InvalidOperationException("Authorization header has multiple values");
        }

        string authorization = authorizationHeader[0];
        // A value naming another scheme ("Basic ...") holds no JWT; a bare value is read as one.
        return authorization?.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase) != true
            ? (authorization?.Contains(' ') == true ? null : authorization)
            : authorization[BearerPrefix.Length..]; //remove 'bearer ' from the value
    }
}
