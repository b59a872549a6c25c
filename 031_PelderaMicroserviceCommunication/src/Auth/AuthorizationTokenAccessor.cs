/*
 * Turns the current request's Authorization header into a Token object and caches it in
 * HttpContext.Items, so repeated calls within one request parse the header only once. A "bearer "
 * prefix gives a JwtToken, a "basic " prefix gives a BasicToken, any other value is parsed as a
 * JWT, and a missing header gives an EmptyToken. An EmptyToken is not cached, but a has-token flag
 * is stored for every outcome. GetClaimValue and HasToken both build on GetToken, and the tenant
 * claim gets its own parsing.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using Peldera.Infra;
using Peldera.MicroserviceCommunication.Mvc.Tokens;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Peldera.MicroserviceCommunication.Mvc.Auth;

public class AuthorizationTokenAccessor : IAuthorizationTokenAccessor
{
    private IHttpContextAccessor httpContextAccessor;

    /// <summary>
    /// Both prefixes include the trailing space and are compared ignoring case. For example,
    /// "Bearer abc.def.ghi" yields "abc.def.ghi".
    /// </summary>
    private const string BearerPrefix = "bearer ";

    private const string BasicPrefix = "basic ";

    // HttpContext.Items is a dictionary specific for request. We can put items where the request flow
    // goes through with no worries for multi-threading. These items are also scoped. It will be disposed
    // at the end of the request processing

    private const string ContextItemsKeysToken = "jwt-security-token";
    /// <summary>
    /// This flag is stored as false when there is no header, which lets HasToken answer from Items
    /// even though an EmptyToken is never cached.
    /// </summary>
    private const string ContextItemsKeysHasToken = "has-token";

    public AuthorizationTokenAccessor(IHttpContextAccessor httpContextAccessor)
    {
        this.httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Every claim of the requested type is collected. For example, two "role" claims "a" and "b"
    /// return "a,b". The result is null when there are no matching claims or the token is not a
    /// JWT.
    /// </summary>
    public string GetClaimValue(string claimName)
    {
        Ensure.NotNull(nameof(claimName), claimName);
        if (claimName == AuthorizationTokenClaims.TenantId) return GetTenantFromClaims();

        if (GetToken() is not JwtToken token) return null;
        var claims = token.ParsedToken.Claims
            .Where(x => x.Type == claimName)
            .Select(x => x.Value).ToArray();

        return claims.Length == 0 ? null : string.Join(",", claims);
    }

    public bool HasToken()
    {
        // When the flag is already stored, it answers without touching the token. Otherwise
        // GetToken computes the token and records the flag as a side effect.
        if (httpContextAccessor.HttpContext?.Items.TryGetValue(ContextItemsKeysHasToken, out var hasToken) ?? false)
            return (bool)hasToken;

        return GetToken() is not EmptyToken;
    }

    public Token GetToken()
    {
        // Returns null when no request is in progress.
        if (httpContextAccessor.HttpContext is null) return null;

        if (httpContextAccessor.HttpContext.Items.TryGetValue(ContextItemsKeysToken, out var cachedToken))
            return (Token)cachedToken;

        var token = ExtractToken(httpContextAccessor.HttpContext.Request);

        // The empty result is not cached under the token key, so later calls run ExtractToken
        // again for a request with no header.
        if (token is EmptyToken)
        {
            httpContextAccessor.HttpContext.Items[ContextItemsKeysHasToken] = false;
            return token;
        }

        // Items.Add is used here because the lookup above has just missed, so the key is not yet
        // present.
        httpContextAccessor.HttpContext.Items.Add(ContextItemsKeysToken, token);
        httpContextAccessor.HttpContext.Items[ContextItemsKeysHasToken] = true;

        return token;
    }

    private string GetTenantFromClaims()
    {
        if (GetToken() is not JwtToken token) return null;
        var claim = token.ParsedToken.Claims.FirstOrDefault(x => x.Type == AuthorizationTokenClaims.TenantId);

        if (claim is null) return null;

        // Only the first "::" splits the value. For example, "a::b::c" returns "b::c", and a value
        // with no "::" is returned whole.
        var firstColonColon = claim.Value.IndexOf("::", StringComparison.InvariantCulture);
        if (firstColonColon >= 0)
        {
            var claimValue = claim.Value.AsSpan();
            // NOTE: Could not find information as to why the format of tenant claim value is 1234::42
            return claimValue[(firstColonColon + 2)..].ToString();
        }

        return claim.Value;
    }

    private static Token ExtractToken(HttpRequest request)
    {
        var headerValues = request.Headers.Authorization;

        // A missing or empty header produces an EmptyToken instead of an error.
        if (StringValues.IsNullOrEmpty(headerValues)) return new EmptyToken();

        // This throws InvalidOperationException, not AuthenticationException.
        if (headerValues.Count > 1) throw new InvalidOperationException("Authorization header has multiple values");

        var value = headerValues[0];

        // A value with no recognised prefix is treated as a bare JWT. The JwtToken constructor
        // parses it at once, so a malformed value throws here.
        return value switch
        {
            var x when x.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase) => (Token)new JwtToken(
                x[BearerPrefix.Length..]),
            var x when x.StartsWith(BasicPrefix, StringComparison.OrdinalIgnoreCase) => new BasicToken(
                x[BasicPrefix.Length..]),
            _ => new JwtToken(value)
        };
    }
}
