/*
 * Answers who the caller is. Claims from the bearer token are read first, and Cx-* request headers
 * are the fallback; RequestContextHeadersCreator writes those same headers on outgoing calls. The
 * raw token and the license engines come only from the token. Origin and domain come only from
 * headers.
 */
using Peldera.Infra;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peldera.MicroserviceCommunication.Mvc
{
    public class HttpCurrentAuthenticationProvider : IHttpCurrentAuthenticationProvider
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public HttpCurrentAuthenticationProvider(
            IHttpContextAccessor httpContextAccessor,
            IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        /// <summary>
        /// If any token is present the type is always User. Otherwise the Cx-Authentication-Type
        /// header decides, and the result is null when that header is absent.
        /// </summary>
        public string? GetAuthenticationType() => _authorizationTokenAccessor.HasToken() ?
            AuthenticationTypes.User :
            _httpContextAccessor.GetRequestAuthenticationHeaderValue("Cx-Authentication-Type");

        public string? GetTenantId() => _authorizationTokenAccessor.GetClaimValue(AuthorizationTokenClaims.TenantId) ??
            _httpContextAccessor.GetRequestAuthenticationHeaderValue("Cx-Tenant-Id");

        public string? GetUserId() => _authorizationTokenAccessor.GetClaimValue(AuthorizationTokenClaims.UserId) ??
            _httpContextAccessor.GetRequestAuthenticationHeaderValue("Cx-User-Id");

        /// <summary>
        /// Reads the claim first, then the header, each as a comma-separated list. With neither
        /// present the result is an empty collection. Empty entries are kept, so "a,,b" yields
        /// three items.
        /// </summary>
        public IReadOnlyCollection<string> GetPermissions() => _authorizationTokenAccessor.GetClaimValue(AuthorizationTokenClaims.Permissions)?
            .Split(",") ?? _httpContextAccessor.GetRequestAuthenticationHeaderValue("Cx-Permissions")?
            .Split(",") ?? [];

        public IReadOnlyCollection<string> GetUserTeams()
        {
            var teams = _authorizationTokenAccessor.GetClaimValue(AuthorizationTokenClaims.Teams) ?? _httpContextAccessor.GetRequestAuthenticationHeaderValue("Cx-Teams");
            // Unlike permissions, a whitespace-only value gives no teams rather than one blank
            // entry. Because a non-null claim is never replaced, a blank claim also hides the
            // header.
            return !teams.IsNullOrWhitespace()
                ? teams!.Split(',')
                : [];
        }

        public string GetUsername() => _authorizationTokenAccessor.GetClaimValue(AuthorizationTokenClaims.Username) ??
            _httpContextAccessor.GetRequestAuthenticationHeaderValue("Cx-Username")!;

        public string? GetRequestOrigin() => _httpContextAccessor.GetRequestHeaderValue("cxorigin");

        public string? GetAstDomain() => _httpContextAccessor.GetRequestHeaderValue("Cx-AstDomain");

        public string? GetToken() => _authorizationTokenAccessor.GetToken()?.RawData;

        /// <summary>
        /// A missing license claim gives null, while a present but unreadable claim gives an empty
        /// list, so callers can tell the two cases apart.
        /// </summary>
        public IReadOnlyCollection<string>? GetAllowedEnginesFromAstLicense()
        {
            var licenseJson = _authorizationTokenAccessor.GetClaimValue(AuthorizationTokenClaims.AstLicense);
            if (licenseJson is null)
            {
                return null;
            }
            return TryExtractAllowedEngines(licenseJson);
        }

        /// <summary>
        /// Expects JSON shaped like {"LicenseData":{"allowedEngines":[...]}}, with case-sensitive
        /// names. A blank string, a parse error, a wrong shape or a non-array value all end in an
        /// empty list, because the catch swallows every failure.
        /// </summary>
        private static IReadOnlyCollection<string> TryExtractAllowedEngines(string licenseJson)
        {
            if (string.IsNullOrWhiteSpace(licenseJson))
            {
                return [];
            }

            try
            {
                dynamic? license = JsonConvert.DeserializeObject(licenseJson);
                if (license is not null)
                {
                    dynamic? allowedEngines = license.LicenseData?.allowedEngines;
                    if (allowedEngines is not null)
                    {
                        return ((JArray)allowedEngines).ToObject<List<string>>() ?? [];
                    }
                }
            }
            catch
            {
            }

            return [];
        }
    }
}
