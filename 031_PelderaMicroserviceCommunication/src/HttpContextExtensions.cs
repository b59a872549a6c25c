/*
 * Reads headers and the path from an HttpContext. Each reader accepts a null context: the plain
 * readers give an empty string, and the authentication reader gives null.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System.Text.Encodings.Web;
using System.Web;

namespace Peldera.MicroserviceCommunication.Mvc;

public static class HttpContextExtensions
{
    public static string GetRequestHeaderValue(this HttpContext httpContext, string headerName)
    {
        return httpContext?.Request.Headers[headerName].ToString() ?? string.Empty;
    }

    public static string GetAndValidateRequestId(this HttpContext httpContext, string headerName)
    {
        // Any format Guid.TryParse accepts is rewritten as lower-case hyphenated text.
        // "{6F9619FF-8B86-D011-B42D-00CF4FC964FF}" becomes "6f9619ff-8b86-d011-b42d-00cf4fc964ff",
        // and anything else gives an empty string.
        return Guid.TryParse(httpContext?.Request.Headers[headerName].ToString(), out var guid)
            ? guid.ToString()
            : string.Empty;
    }

    public static string GetRequestPath(this HttpContext httpContext)
    {
        // The path is HTML-encoded, e.g. "/a<b" becomes "/a&lt;b".
        return httpContext?.Request.Path is { } path
            ? HtmlEncoder.Default.Encode(path)
            : string.Empty;
    }

    public static string GetRequestAuthenticationHeaderValue(
        this HttpContext httpContext,
        string headerName)
    {
        var headerValues = httpContext?.Request.Headers[headerName];

        if (headerValues is null)
        {
            return StringValues.Empty;
        }

        // Same rules as the accessor version: more than one value throws, and only Cx-Teams is
        // HTML-decoded.
        if (headerValues.Value.Count > 1)
        {
            // Multiple values means invalid http request.
            throw new InvalidOperationException($"Authentication header {headerName} has multiple values");
        }

        return headerName == "Cx-Teams"
            ? HttpUtility.HtmlDecode(headerValues.Value)
            : headerValues.Value;
    }
}
