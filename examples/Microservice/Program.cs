using System.Text.Json;
using Microservice;
using Peldera.MicroserviceCommunication;
using Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions;

// A reports service that the example service forwards /api/reports to.
var reportsBuilder = WebApplication.CreateBuilder();
reportsBuilder.WebHost.UseUrls("http://127.0.0.1:0");
reportsBuilder.Logging.ClearProviders();
var reports = reportsBuilder.Build();
reports.MapGet("/api/reports/{id}", (string id, HttpRequest request) =>
    new { id, requestId = request.Headers["Cx-Request-Id"].ToString() });
await reports.StartAsync();

var service = ExampleService.Create("http://127.0.0.1:0", reports.Urls.First());
await service.StartAsync();
var serviceUrl = service.Urls.First();

// Outside a request the caller sets the context that the outgoing headers are made from, as a
// queue consumer does.
service.Services.GetRequiredService<IRequestContextAccessor>().RequestContext = new RequestContext
{
    RequestId = Guid.NewGuid().ToString(),
    RequestOrigin = "example",
};
var client = ExampleService.CreateRestClient(service.Services);

var context = await client.UseUserAuthentication("tenant-1", "user-1", "scan", "view")
    .WithRetries(2)
    .Get<RequestContext>(serviceUrl, "api/context");
Console.WriteLine($"context seen by the service: {JsonSerializer.Serialize(context)}");

var report = await client.UseServiceAuthentication().Get<JsonElement>(serviceUrl, "api/reports/42");
Console.WriteLine($"report through the forwarder: {report}");

await service.StopAsync();
await reports.StopAsync();
