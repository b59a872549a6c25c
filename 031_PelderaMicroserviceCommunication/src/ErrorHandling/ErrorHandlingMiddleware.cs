/*
 * Middleware form of the same error handling. It wraps the rest of the pipeline in a try block. On
 * any exception it logs it, resolves an ErrorObject, and writes that object as camel-case JSON
 * with its status.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Microsoft.AspNetCore.Http;
using System.Text.Json;

namespace Peldera.MicroserviceCommunication.Mvc.ErrorHandling;

[Obsolete("Use IExceptionHandler pattern instead", false)]
public class ErrorHandlingMiddleware : IMiddleware
{
    private const string ContentType = "application/json";
    private static readonly JsonSerializerOptions SerializerOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly IErrorsResolver _errorsResolver;
    private readonly IExtendedLogger _logger;

    public ErrorHandlingMiddleware(IErrorsResolver errorsResolver, IExtendedLogger logger)
    {
        _errorsResolver = errorsResolver;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        try
        {
            // Only exceptions thrown by later middleware and endpoints reach the catch below, so
            // middleware registered ahead of this one is not covered.
            await next(context);
        }
        catch (Exception exception)
        {
            _logger.Error(exception.Message, exception, new
            {
                context.Request.Path
            });
            var errorObject = _errorsResolver.GetMatchingError(context, exception);

            context.Response.StatusCode = errorObject.Status;
            context.Response.ContentType = ContentType;

            await context.Response.WriteAsync(JsonSerializer.Serialize(errorObject, SerializerOptions));
        }
    }
}
