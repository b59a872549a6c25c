using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Peldera.MicroserviceCommunication.Mvc;

public static class ServiceCollectionExtensions
{
    [Obsolete("Use IHostApplicationBuilder extension methods.")]
    public static IServiceCollection AddMicroserviceCommunication(this IServiceCollection services, bool addResponseCompression = true, bool addResponseCompressionEnableForHttps = false)
    {
        if (addResponseCompression)
        {
            services.AddResponseCompression(options =>
            {
                options.EnableForHttps = addResponseCompressionEnableForHttps;
            });
        }

        services
            .AddOpenApiDocument()
            .AddHealthChecks();

        return services;
    }

    private static IServiceCollection AddOpenApiDocument(this IServiceCollection services)
    {
        var serviceName = Environment.GetEnvironmentVariable("SERVICENAME") ?? "Unknown Service";
        return services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("openapi", new OpenApiInfo
            {
                Title = $"CxSCA {serviceName}",
                Description = $"CxSCA {serviceName} REST API",
            });
            c.EnableAnnotations();
        });
    }
}
