/*
 * Calls the example's rest client against the shared service and against a small local server
 * started for each test. xUnit builds a new instance for each test, so the hit counters start at
 * zero. InitializeAsync starts a fresh server whose two routes count their calls, and DisposeAsync
 * stops it. The constructor puts a RequestContext on the service's accessor;
 * UseCurrentContextHeaders sends that context, and the service echoes it back.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Peldera.MicroserviceCommunication;
using Peldera.MicroserviceCommunication.ApiClient;
using Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions;
using Xunit;

namespace Microservice.Tests;

/// <summary>
/// Calls through the example's MicroserviceRestClient, to the example service and to a local server
/// that fails on purpose.
/// </summary>
public class RestClientTests : IClassFixture<ServiceFixture>, IAsyncLifetime
{
    private readonly ServiceFixture _fixture;
    private readonly IMicroserviceRestClient _client;
    private WebApplication _flakyServer;
    private string _flakyUrl;
    private int _flakyHits;
    private int _brokenHits;

    public RestClientTests(ServiceFixture fixture)
    {
        _fixture = fixture;
        _client = ExampleService.CreateRestClient(fixture.Service.Services);
        // Set on the accessor in the service's provider, where the client built from the same
        // provider finds it; the first test compares the echo against this context.
        fixture.Service.Services.GetRequiredService<IRequestContextAccessor>().RequestContext = new RequestContext
        {
            AuthenticationType = "user",
            TenantId = "t-9",
            UserId = "u-9",
            Permissions = ["scan", "view"],
            Teams = ["R&D"],
            RequestId = Guid.NewGuid().ToString(),
            RequestOrigin = "cli",
        };
    }

    public async Task InitializeAsync()
    {
        _flakyServer = await ServiceFixture.StartLocalServer(app =>
        {
            // Worked example: calls 1 and 2 get 503 because ++_flakyHits gives 1 and 2, both under
            // 3. Call 3 gets the JSON with Count 3.
            app.MapGet("/flaky", () => ++_flakyHits < 3
                ? Results.StatusCode(503)
                : Results.Json(new { Name = "report", Count = _flakyHits }));
            app.MapGet("/broken", () =>
            {
                _brokenHits++;
                // Always answers 503 with an error body, so no number of retries can succeed.
                return Results.Json(new { status = 503, error = "Service Unavailable", message = "down" }, statusCode: 503);
            });
        });
        _flakyUrl = _flakyServer.Urls.First();
    }

    public Task DisposeAsync() => _flakyServer.StopAsync();

    [Fact]
    public async Task SendsTheCurrentContextHeadersAndDeserializesTheAnswer()
    {
        var seen = await _client.UseCurrentContextHeaders().Get<RequestContext>(_fixture.Url, "api/context");

        var sent = _fixture.Service.Services.GetRequiredService<IRequestContextAccessor>().RequestContext;
        Assert.Equal("user", seen.AuthenticationType);
        Assert.Equal("t-9", seen.TenantId);
        Assert.Equal("u-9", seen.UserId);
        Assert.Equal(["scan", "view"], seen.Permissions);
        Assert.Equal(["R&D"], seen.Teams);
        Assert.Equal(sent.RequestId, seen.RequestId);
        Assert.Equal("cli", seen.RequestOrigin);
        // CallerName is expected to be the calling service's own name, which the context set above
        // does not hold.
        Assert.Equal(ServiceFixture.ServiceName, seen.CallerName);
    }

    [Fact]
    public async Task RetriesAsConfiguredUntilTheAnswerIsSuccessful()
    {
        // Two retries after the first call make three requests, just enough to reach the first
        // success.
        var report = await _client.WithRetries(2, 1.0, TimeSpan.FromMilliseconds(10)).Get<Report>(_flakyUrl, "flaky");

        Assert.Equal(3, _flakyHits);
        Assert.Equal("report", report.Name);
        Assert.Equal(3, report.Count);
    }

    [Fact]
    public async Task ThrowsMicroserviceRestClientExceptionOnceTheRetriesRunOut()
    {
        // One retry means two requests, both 503. The exception keeps the status, the resource
        // path and the response body.
        var exception = await Assert.ThrowsAsync<MicroserviceRestClientException>(() =>
            _client.WithRetries(1, 1.0, TimeSpan.FromMilliseconds(10)).Get<Report>(_flakyUrl, "broken"));

        Assert.Equal(2, _brokenHits);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, exception.ResponseStatusCode);
        Assert.Equal("broken", exception.RequestResource);
        Assert.Contains("down", exception.ResponseContent);
    }

    public record Report(string Name, int Count);
}
