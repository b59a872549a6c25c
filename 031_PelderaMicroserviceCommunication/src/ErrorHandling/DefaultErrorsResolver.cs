/*
 * Turns an exception into the ErrorObject sent back to the client. The exception type picks the
 * HTTP status, and that status's standard reason phrase becomes Error. The request id and path
 * come from the current HttpContext.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using System.Security.Authentication;
using Peldera.MicroserviceCommunication.Mvc.RequestContext;

namespace Peldera.MicroserviceCommunication.Mvc.ErrorHandling;

public class DefaultErrorsResolver : IErrorsResolver
{
    public ErrorObject GetMatchingError(HttpContext context, Exception exception)
    {
        var httpStatusCode = GetStatusCode(exception);

        return new ErrorObject
        {
            Timestamp = DateTime.UtcNow,
            RequestId = context.GetAndValidateRequestId("Cx-Request-Id"),
            Path = context.GetRequestPath(),
            Status = httpStatusCode,
            Error = ReasonPhrases.GetReasonPhrase(httpStatusCode),
            Message = exception.Message,
        };
    }

    private static int GetStatusCode(Exception exception)
    {
        // Arms are tried in order and subclasses match their base type, so ArgumentNullException
        // gives 400. A ScaCommunicationException carries its own status, so NotFound gives 404.
        return exception switch
        {
            AuthenticationException => StatusCodes.Status401Unauthorized,
            ArgumentException => StatusCodes.Status400BadRequest,
            ScaCommunicationException communicationException => (int)communicationException.StatusCode,
            _ => StatusCodes.Status500InternalServerError,
        };
    }
}
