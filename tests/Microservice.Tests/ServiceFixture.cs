using Microservice;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Microservice.Tests;

/// <summary>
/// The example service on 127.0.0.1, forwarding /api/reports to a second local server.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    public const string ServiceName = "tests-service";

    public WebApplication Reports { get; private set; }
    public WebApplication Service { get; private set; }
    public string Url { get; private set; }
    public HttpClient Http { get; } = new();

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("SERVICENAME", ServiceName);
        Reports = await StartLocalServer(app =>
        {
            app.MapGet("/api/reports/{id}", (string id, HttpRequest request) =>
                new { id, requestId = request.Headers["Cx-Request-Id"].ToString() });
            app.MapPost("/api/reports", (Report report) => report);
        });
        Service = ExampleService.Create("http://127.0.0.1:0", Reports.Urls.First());
        await Service.StartAsync();
        Url = Service.Urls.First();
    }

    public async Task DisposeAsync()
    {
        Http.Dispose();
        await Service.StopAsync();
        await Reports.StopAsync();
    }

    public static async Task<WebApplication> StartLocalServer(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return app;
    }
}

public record Report(string Id);
