using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc.ErrorHandling;

/// <summary>
/// Provides a way to register error responses based on exceptions produced.
/// </summary>
public interface IErrorsResolver
{
    /// <summary>
    /// Returns an <see cref="ErrorObject"/> based on an <see cref="Exception"/> returning
    /// the default if there's none registered.
    /// </summary>
    /// <param name="context">The HTTP context.</param>
    /// <param name="exception">The exception that occurred.</param>
    /// <returns>An <see cref="ErrorObject"/> instance.</returns>
    ErrorObject GetMatchingError(HttpContext context, Exception exception);
}
