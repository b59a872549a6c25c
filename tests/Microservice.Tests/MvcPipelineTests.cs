/*
 * Sends HTTP requests to the example service held by the shared ServiceFixture and checks status
 * codes, headers and JSON bodies. Request builds a GET to the fixture's base URL with raw headers,
 * and Send wraps it to return the status and the parsed body, so every path sent through Send has
 * to answer with JSON. The tests cover the request context built from headers and a bearer token,
 * authentication failures, error mapping, security and deprecation headers, the health routes and
 * the forwarder. Tokens come from CreateToken, which signs them with HMAC-SHA256 and sets the
 * issuer that the context test expects back.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Microservice.Tests;

/// <summary>
/// Requests to the example service, through the pipeline that UsePelderaMicroserviceCommunication builds.
/// </summary>
public class MvcPipelineTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture _fixture;

    public MvcPipelineTests(ServiceFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task RequestWithContextHeadersAndTokenReachesControllerWithRequestContext()
    {
        var requestId = Guid.NewGuid().ToString();
        // The claims are expected to come back reshaped. The tenant_id value gives t-1, the part
        // after ::. The two permissions claims become one array. groups red,blue is split on
        // commas into teams. The ast-license JSON supplies allowedEngines.
        var token = CreateToken(
            new Claim("tenant_id", "acme::t-1"),
            new Claim("sub", "u-1"),
            new Claim("permissions", "scan"),
            new Claim("permissions", "view"),
            new Claim("groups", "red,blue"),
            new Claim("ast-license", """{"LicenseData":{"allowedEngines":["sca","sast"]}}"""));

        // No Cx-Authentication-Type header is sent, so the user type has to come from the bearer
        // token. Username, request id, origin, platform and account type come from their own
        // headers.
        var (status, body) = await Send("/api/context", ("Authorization", "Bearer " + token), ("Cx-Request-Id", requestId),
            ("cxorigin", "ui"), ("Cx-Platform", "cloud"), ("Cx-Account-Type", "enterprise"), ("Cx-Username", "ana"));

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("user", body.GetProperty("authenticationType").GetString());
        Assert.Equal("t-1", body.GetProperty("tenantId").GetString());
        Assert.Equal("u-1", body.GetProperty("userId").GetString());
        Assert.Equal(["scan", "view"], Strings(body.GetProperty("permissions")));
        Assert.Equal(["red", "blue"], Strings(body.GetProperty("teams")));
        Assert.Equal("ana", body.GetProperty("username").GetString());
        Assert.Equal(["sca", "sast"], Strings(body.GetProperty("allowedEngines")));
        Assert.Equal("https://iam.test", body.GetProperty("issuer").GetString());
        // The raw token string is expected back unchanged.
        Assert.Equal(token, body.GetProperty("token").GetString());
        Assert.Equal(requestId, body.GetProperty("requestId").GetString());
        Assert.Equal("ui", body.GetProperty("requestOrigin").GetString());
        Assert.Equal("cloud", body.GetProperty("platform").GetString());
        Assert.Equal("enterprise", body.GetProperty("accountType").GetString());
    }

    /// <summary>
    /// The rows walk the checks in order: no type at all, an unknown type, a token without a tenant
    /// claim, and a user type with a tenant but no user header. Each row expects its own message.
    /// </summary>
    public static TheoryData<string, string, string, string, string> Unauthenticated => new()
    {
        // authentication type header, tenant header, user header, token, expected message
        { null, null, null, null, "Header [Cx-Authentication-Type] is required" },
        { "robot", null, null, null, "Header [Cx-Authentication-Type] must equal to [service] or [user]" },
        { null, null, null, "no-tenant", "Header [Cx-Tenant-Id] is required when authentication type is [user]" },
        { "user", "t-1", null, null, "Header [Cx-User-Id] is required when authentication type is [user]" },
    };

    [Theory]
    [MemberData(nameof(Unauthenticated))]
    public async Task MissingOrIncompleteCredentialsGetTheAuthenticationFailureJson(
        string authenticationType, string tenantId, string userId, string token, string message)
    {
        var headers = new List<(string, string)>();
        if (authenticationType != null) headers.Add(("Cx-Authentication-Type", authenticationType));
        if (tenantId != null) headers.Add(("Cx-Tenant-Id", tenantId));
        if (userId != null) headers.Add(("Cx-User-Id", userId));
        // The token column only decides whether a bearer token holding just a sub claim is added,
        // and its text is never used. Without tenant_id, that token leads to the missing-tenant
        // message.
        if (token != null) headers.Add(("Authorization", "Bearer " + CreateToken(new Claim("sub", "u-1"))));

        var (status, body) = await Send("/api/context", headers.ToArray());

        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Equal("authentication-failure", body.GetProperty("error").GetString());
        Assert.Equal(message, body.GetProperty("message").GetString());
    }

    [Fact]
    public async Task ExceptionInAControllerMapsToTheErrorJson()
    {
        var requestId = Guid.NewGuid().ToString();

        // The service authentication type needs no tenant or user header, so the request reaches
        // the controller that throws.
        var (status, body) = await Send("/api/failure", ("Cx-Authentication-Type", "service"), ("Cx-Request-Id", requestId));

        // The thrown exception is expected to become a 500 JSON body that echoes the request path
        // and the Cx-Request-Id.
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Equal(500, body.GetProperty("status").GetInt32());
        Assert.Equal("Internal Server Error", body.GetProperty("error").GetString());
        Assert.Equal("The example service failed on purpose", body.GetProperty("message").GetString());
        Assert.Equal("/api/failure", body.GetProperty("path").GetString());
        Assert.Equal(requestId, body.GetProperty("requestId").GetString());
    }

    [Fact]
    public async Task MalformedTokenIsABadRequestAndARequestIdThatIsNoGuidIsDropped()
    {
        // A bearer value that is not a JWT gets 400 rather than 401. A request id of 42 is not a
        // GUID, so it is reported as an empty string.
        var (status, body) = await Send("/api/context", ("Authorization", "Bearer not-a-jwt"), ("Cx-Request-Id", "42"));

        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("Bad Request", body.GetProperty("error").GetString());
        Assert.Equal("", body.GetProperty("requestId").GetString());
    }

    [Fact]
    public async Task AnswersCarryTheSecurityHeadersAndHealthEndpointsAnswerWithoutCredentials()
    {
        // The response is expected to carry the four security headers, checked here on an
        // authenticated request.
        using var response = await _fixture.Http.SendAsync(Request("/api/context", ("Cx-Authentication-Type", "service")));

        Assert.Equal("max-age=63072000; includeSubDomains; preload", response.Headers.GetValues("Strict-Transport-Security").Single());
        Assert.Equal("nosniff", response.Headers.GetValues("X-Content-Type-Options").Single());
        Assert.Equal("geolocation=(); microphone=(); camera=()", response.Headers.GetValues("Permissions-Policy").Single());
        Assert.Equal("default-src 'self'", response.Headers.GetValues("Content-Security-Policy").Single());

        // The health routes are fetched with no authentication header and still have to answer.
        // The detailed route returns JSON with a status field.
        Assert.Equal("Healthy", await _fixture.Http.GetStringAsync(_fixture.Url + "/health"));
        Assert.Equal("Healthy", await _fixture.Http.GetStringAsync(_fixture.Url + "/_monitoring/health/ready"));
        var detailed = JsonDocument.Parse(await _fixture.Http.GetStringAsync(_fixture.Url + "/_monitoring/health/detailed"));
        Assert.Equal("Healthy", detailed.RootElement.GetProperty("status").GetString());
    }

    [Fact]
    public async Task DeprecatedEndpointAddsTheWarningHeader()
    {
        using var deprecated = await _fixture.Http.SendAsync(Request("/api/legacy-context", ("Cx-Authentication-Type", "service")));
        using var current = await _fixture.Http.SendAsync(Request("/api/context", ("Cx-Authentication-Type", "service")));

        Assert.Equal(HttpStatusCode.OK, deprecated.StatusCode);
        Assert.Equal("299 - \"Endpoint is deprecated\"", deprecated.Headers.GetValues("Warning").Single());
        // The Warning header appears only on the deprecated route, not on the current route called
        // with the same credentials.
        Assert.False(current.Headers.Contains("Warning"));
    }

    [Fact]
    public async Task ForwarderProxiesToTheOtherLocalEndpointWithTheRequestHeaders()
    {
        var requestId = Guid.NewGuid().ToString();

        // The forwarder has to carry both the route id 42 and the request id header through to the
        // other endpoint, which echoes them back.
        var (status, body) = await Send("/api/reports/42", ("Cx-Authentication-Type", "service"), ("Cx-Request-Id", requestId));

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("42", body.GetProperty("id").GetString());
        Assert.Equal(requestId, body.GetProperty("requestId").GetString());
    }

    [Fact]
    public async Task RouteThatOnlyStartsWithHealthStillNeedsCredentials()
    {
        using var response = await _fixture.Http.SendAsync(Request("/api/health-records"));

        // No headers at all: /api/health-records must not pass as a health route, so it is refused
        // like any other route.
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task ForwarderPassesAChunkedJsonBodyWithItsContentType()
    {
        var request = Request("/api/reports", ("Cx-Authentication-Type", "service"));
        request.Method = HttpMethod.Post;
        request.Content = new StreamContent(new MemoryStream("{\"id\":\"7\"}"u8.ToArray()));
        request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        // The body is sent chunked, with no Content-Length; the body and its application/json type
        // still have to reach the target for the id 7 to come back.
        request.Headers.TransferEncodingChunked = true;

        using var response = await _fixture.Http.SendAsync(request);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("7", JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString());
    }

    private async Task<(HttpStatusCode, JsonElement)> Send(string path, params (string Name, string Value)[] headers)
    {
        using var response = await _fixture.Http.SendAsync(Request(path, headers));
        var content = await response.Content.ReadAsStringAsync();
        // Clone detaches the element from the JsonDocument, so it stays valid after this method
        // returns.
        return (response.StatusCode, JsonDocument.Parse(content).RootElement.Clone());
    }

    private HttpRequestMessage Request(string path, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, _fixture.Url + path);
        foreach (var (name, value) in headers)
        {
            // TryAddWithoutValidation skips typed header parsing, so values such as Bearer
            // not-a-jwt go out exactly as given.
            request.Headers.TryAddWithoutValidation(name, value);
        }

        return request;
    }

    /// <summary>
    /// Turns a JSON array of strings into an array that can be compared with the expected values.
    /// </summary>
    private static string[] Strings(JsonElement array) => array.EnumerateArray().Select(e => e.GetString()).ToArray();

    private static string CreateToken(params Claim[] claims)
    {
        var key = new SymmetricSecurityKey(new byte[32]);
        // JwtSecurityTokenHandler writes the compact header.payload.signature form that the
        // service reads from the Authorization header.
        return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
            issuer: "https://iam.test",
            claims: claims,
            signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256)));
    }
}
