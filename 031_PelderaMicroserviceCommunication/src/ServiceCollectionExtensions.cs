/*
 * Registers what the microservice pipeline needs: optional response compression, an OpenAPI
 * document, health checks, configuration objects, request-context and authentication services, the
 * exception handler and the middleware classes. Nearly every service goes through TryAdd, so one
 * the application registered earlier is kept. Middlewares are singletons, so one instance serves
 * all requests and their dependencies are captured once.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Peldera.Infra;
using Peldera.MicroserviceCommunication.Configuration;
using Peldera.MicroserviceCommunication.Mvc.Auth;
using Peldera.MicroserviceCommunication.Mvc.Configuration;
using Peldera.MicroserviceCommunication.Mvc.ErrorHandling;
using Peldera.MicroserviceCommunication.Mvc.RequestContext;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Peldera.MicroserviceCommunication.Mvc;

public static class ServiceCollectionExtensions
{
    [Obsolete("Use IHostApplicationBuilder extension methods.")]
    public static IServiceCollection AddMicroserviceCommunication(this IServiceCollection services, bool addResponseCompression = true, bool addResponseCompressionEnableForHttps = false)
    {
        // Compression of HTTPS responses stays off unless the caller opts in with the second flag.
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

        // Passes the compression flags on so they are also recorded in
        // PelderaMicroserviceConfiguration.
        return services.AddPipelineServices(addResponseCompression, addResponseCompressionEnableForHttps);
    }

    /// <summary>
    /// What UsePelderaMicroserviceCommunication builds its middlewares and error handler from. A
    /// service the application registered before is kept.
    /// </summary>
    private static IServiceCollection AddPipelineServices(this IServiceCollection services, bool addResponseCompression, bool addResponseCompressionEnableForHttps)
    {
        // The instance is built now, so SERVICENAME is read at registration time; when it is unset
        // the name is "Unknown Service".
        services.TryAddSingleton(new PelderaMicroserviceConfiguration
        {
            ServiceName = Environment.GetEnvironmentVariable("SERVICENAME") ?? "Unknown Service",
            EnableResponseCompression = addResponseCompression,
            EnableResponseCompressionForHttps = addResponseCompressionEnableForHttps,
        });
        // Loaded from environment variables only when first resolved.
        services.TryAddSingleton(_ => ConfigurationProvider.LoadFromEnvironmentVariables<IMicroserviceCommunicationConfiguration>());
        services.AddHttpContextAccessor();
        services.TryAddSingleton<IRequestContextAccessor, RequestContextAccessor>();
        services.TryAddSingleton<IAuthorizationTokenAccessor, AuthorizationTokenAccessor>();
        services.TryAddSingleton<IHttpCurrentAuthenticationProvider, HttpCurrentAuthenticationProvider>();
        // Points the general interface at the same singleton instead of creating a second
        // provider.
        services.TryAddSingleton<ICurrentAuthenticationProvider>(p => p.GetRequiredService<IHttpCurrentAuthenticationProvider>());
        services.TryAddSingleton<IHttpRequestContextCreator, HttpRequestContextCreator>();
        services.TryAddSingleton<IRequestHeadersCreator, RequestContextHeadersCreator>();
        services.TryAddSingleton<IErrorsResolver, DefaultErrorsResolver>();
        // IExceptionHandler implementations take effect only through the exception-handler
        // middleware added with UseExceptionHandler.
        services.AddExceptionHandler<DefaultExceptionHandler>();

        // Types implementing IMiddleware must be in the container, because UseMiddleware resolves
        // them through IMiddlewareFactory instead of constructing them.
        services.TryAddSingleton<RequestContextMiddleware>();
        services.TryAddSingleton<AuthenticationMiddleware>();
        services.TryAddSingleton<LogContextEnrichmentMiddleware>();
        services.TryAddSingleton<ApmContextEnrichmentMiddleware>();
        services.TryAddSingleton<SecurityHeadersMiddleware>();

        return services;
    }

    private static IServiceCollection AddOpenApiDocument(this IServiceCollection services)
    {
        // Read separately from PelderaMicroserviceConfiguration, with the same fallback name.
        var serviceName = Environment.GetEnvironmentVariable("SERVICENAME") ?? "Unknown Service";
        return services.AddSwaggerGen(c =>
        {
            // The document is registered under the name "openapi", which the JSON endpoint and
            // Swagger UI must use to find it.
            c.SwaggerDoc("openapi", new OpenApiInfo
            {
                Title = $"CxSCA {serviceName}",
                Description = $"CxSCA {serviceName} REST API",
            });
            // Lets Swashbuckle annotation attributes on controllers and actions feed the generated
            // document.
            c.EnableAnnotations();
        });
    }
}
