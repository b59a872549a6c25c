/*
 * Acts as an ASP.NET Core IExceptionHandler. It logs the unhandled exception with the request
 * path, asks IErrorsResolver for the error body, and writes that body as camel-case JSON with the
 * resolved status.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using System.Text.Json;

namespace Peldera.MicroserviceCommunication.Mvc.ErrorHandling;

public class DefaultExceptionHandler : IExceptionHandler
{
    private const string ContentType = "application/json";
    /// <summary>
    /// One shared static instance, so a property such as RequestId is written as requestId on every
    /// response.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly IErrorsResolver _errorsResolver;
    private readonly IExtendedLogger _logger;

    public DefaultExceptionHandler(IErrorsResolver errorsResolver, IExtendedLogger logger)
    {
        _errorsResolver = errorsResolver;
        _logger = logger;
    }

    public async ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception, CancellationToken cancellationToken)
    {
        _logger.Error(exception.Message, exception, new
        {
            httpContext.Request.Path
        });

        var errorObject = _errorsResolver.GetMatchingError(httpContext, exception);

        httpContext.Response.StatusCode = errorObject.Status;
        httpContext.Response.ContentType = ContentType;

        await httpContext.Response.WriteAsync(JsonSerializer.Serialize(errorObject, SerializerOptions));

        // Returning true tells the exception-handling middleware that the response is written, so
        // no later handler is tried.
        return true;
    }
}
