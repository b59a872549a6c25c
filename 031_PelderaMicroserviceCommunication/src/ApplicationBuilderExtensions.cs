/*
 * Builds the shared request pipeline for a service. Optional pieces depend on what is registered
 * in the service container: response compression runs when its provider exists. The custom error
 * middleware runs when it is registered; otherwise the framework exception handler runs. Health
 * endpoints come next, then the OpenAPI pages when enabled. After them come the request-context,
 * authentication, log-enrichment, APM-enrichment and security-header middlewares, in that order.
 */
using System;
using System.Linq;
using Peldera.MicroserviceCommunication.Mvc.Auth;
using Peldera.MicroserviceCommunication.Mvc.Configuration;
using Peldera.MicroserviceCommunication.Mvc.ErrorHandling;
using Peldera.MicroserviceCommunication.Mvc.RequestContext;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.DependencyInjection;

namespace Peldera.MicroserviceCommunication.Mvc;

public static class ApplicationBuilderExtensions
{

    [Obsolete("Use UsePelderaMicroserviceCommunication.")]
    public static IApplicationBuilder UseMicroserviceCommunicationMiddlewares(
        this IApplicationBuilder app,
        bool useResponseCompression = true)
    {
        return app.UsePelderaMicroserviceCommunication();
    }

    public static IApplicationBuilder UsePelderaMicroserviceCommunication(this IApplicationBuilder app)
    {
        // The provider only exists when response compression was added to the services, and the
        // compression middleware needs it.
        if (app.ApplicationServices.GetService<IResponseCompressionProvider>() != null)
        {
            app.UseResponseCompression();
        }

        // The custom error middleware is resolved from the container, so it is added only when
        // registered. Otherwise the built-in exception handler is used with an empty handler
        // branch.
        if (app.ApplicationServices.GetService<ErrorHandlingMiddleware>() == null)
        {
            app.UseExceptionHandler(_ => { });
        }
        else
        {
            app.UseMiddleware<ErrorHandlingMiddleware>();
        }

        // Health endpoints and the OpenAPI pages answer their own paths and end the request there,
        // so those paths never reach authentication. Authentication runs after the request-context
        // step and before the log and APM labelling steps.
        return app
            .MapHealthCheckEndpoints()
            .UseOpenApiDocumentation()
            .UseMiddleware<RequestContextMiddleware>()
            .UseMiddleware<AuthenticationMiddleware>()
            .UseMiddleware<LogContextEnrichmentMiddleware>()
            .UseMiddleware<ApmContextEnrichmentMiddleware>()
            .UseMiddleware<SecurityHeadersMiddleware>();
    }

    /// <summary>
    /// The route template and the UI endpoint must agree. The document named "openapi" is served at
    /// /api-docs/openapi.json, and that is the URL the UI at /api-docs loads, titled with the
    /// service name.
    /// </summary>
    private static IApplicationBuilder UseOpenApiDocumentation(this IApplicationBuilder app)
    {
        var configs = app.ApplicationServices.GetRequiredService<PelderaMicroserviceConfiguration>();

        if (!configs.EnableOpenApi)
            return app;

        return app
            .UseSwagger(c => { c.RouteTemplate = "api-docs/{documentName}.json"; })
            .UseSwaggerUI(c =>
            {
                c.RoutePrefix = "api-docs";
                c.SwaggerEndpoint("/api-docs/openapi.json", configs.ServiceName);
            });
    }

    /// <summary>
    /// /health and /_monitoring/health/live run only checks tagged "live", and the ready and start
    /// paths run checks with their own tags. /_monitoring/health runs no checks, so it reports
    /// healthy whenever the app answers. The detailed path has no predicate, so it runs every
    /// registered check and writes the health-UI JSON format.
    /// </summary>
    private static IApplicationBuilder MapHealthCheckEndpoints(this IApplicationBuilder app)
    {
        app.UseHealthChecks(
            new PathString("/health"),
            new HealthCheckOptions
            {
                Predicate = x => x.Tags.Contains("live")
            });

        app.UseHealthChecks(
            new PathString("/_monitoring/health"),
            new HealthCheckOptions { Predicate = _ => false }
        );

        app.UseHealthChecks(
            new PathString("/_monitoring/health/live"),
            new HealthCheckOptions
            {
                Predicate = x => x.Tags.Contains("live")
            });

        app.UseHealthChecks(
            new PathString("/_monitoring/health/ready"),
            new HealthCheckOptions
            {
                Predicate = x => x.Tags.Contains("ready")
            });

        app.UseHealthChecks(
            new PathString("/_monitoring/health/start"),
            new HealthCheckOptions
            {
                Predicate = x => x.Tags.Contains("start")
            });

        app.UseHealthChecks(
            new PathString("/_monitoring/health/detailed"),
            new HealthCheckOptions
            {
                ResponseWriter = HealthChecks.UI.Client.UIResponseWriter.WriteHealthCheckUIResponse
            }
        );

        return app;
    }
}
