/*
 * Exception that carries the HTTP status of a failed call. DefaultErrorsResolver sends StatusCode
 * as the response status instead of 500.
 */
using System.Net;

namespace Peldera.MicroserviceCommunication.Mvc.ErrorHandling;

[Serializable]
public class ScaCommunicationException : Exception
{
    /// <summary>
    /// Cast to int by DefaultErrorsResolver, so HttpStatusCode.BadGateway becomes 502.
    /// </summary>
    public HttpStatusCode StatusCode { get; }

    public ScaCommunicationException(HttpStatusCode statusCode)
    {
        StatusCode = statusCode;
    }

    public ScaCommunicationException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public ScaCommunicationException(HttpStatusCode statusCode, string message, Exception inner) : base(message, inner)
    {
        StatusCode = statusCode;
    }
}
