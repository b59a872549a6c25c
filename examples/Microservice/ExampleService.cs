using Microsoft.Extensions.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Extensions;
using Peldera.Logging.Logger;
using Peldera.MicroserviceCommunication;
using Peldera.MicroserviceCommunication.ApiClient;
using Peldera.MicroserviceCommunication.ApiClient.Internals;
using Peldera.MicroserviceCommunication.Mvc;

namespace Microservice;

/// <summary>
/// A service set up the way the library expects: Peldera logging, AddMicroserviceCommunication,
/// UsePelderaMicroserviceCommunication and one controller. Requests under /api/reports go on to
/// reportsUrl when one is given.
/// </summary>
public static class ExampleService
{
    public static WebApplication Create(string url, string reportsUrl = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Host.ConfigureExtendedLogger(new CustomLoggerConfiguration(), LogLevel.Information);
        builder.Services.AddSingleton<IExtendedLogger>(_ => LogManager.GetLogger(typeof(ExampleService)));
        builder.Services.AddControllers().AddApplicationPart(typeof(ContextController).Assembly);
        builder.Services.AddMicroserviceCommunication();
        if (reportsUrl != null)
        {
            builder.Services.AddSingleton(new RequestForwarderOptions
            {
                Url = reportsUrl,
                ShouldForwardRequest = request => request.Path.StartsWithSegments("/api/reports"),
            });
            builder.Services.AddHttpClient<RequestForwarderMiddleware>();
        }

        var app = builder.Build();
        app.UsePelderaMicroserviceCommunication();
        if (reportsUrl != null)
        {
            app.UseMiddleware<RequestForwarderMiddleware>();
        }

        app.MapControllers();
        return app;
    }

    /// <summary>
    /// The REST client for calls to other services, with the headers made from the current request
    /// context.
    /// </summary>
    public static IMicroserviceRestClient CreateRestClient(IServiceProvider services) =>
        new MicroserviceRestClient(
            new RestSharpClientCreator(),
            new RestSharpRequestFactory(services.GetRequiredService<IRequestHeadersCreator>()),
            new RestSharpRequestExecutor(services.GetRequiredService<IExtendedLogger>()));
}
