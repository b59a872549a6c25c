/*
 * Reads request headers through IHttpContextAccessor. Both readers treat a missing HttpContext as
 * an absent header instead of throwing.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System.Web;

namespace Peldera.MicroserviceCommunication.Mvc;

public static class HttpContextAccessorExtensions
{
    public static string GetRequestHeaderValue(this IHttpContextAccessor httpContextAccessor, string headerName)
    {
        return httpContextAccessor.HttpContext?.Request.Headers[headerName].ToString() ?? string.Empty;
    }

    public static string GetRequestAuthenticationHeaderValue(
        this IHttpContextAccessor httpContextAccessor,
        string headerName)
    {
        var headerValues = httpContextAccessor.HttpContext?.Request.Headers[headerName];

        if (headerValues is null)
        {
            // StringValues.Empty converts to a null string, unlike GetRequestHeaderValue, which
            // gives an empty string. A missing header also gives null here.
            return StringValues.Empty;
        }

        if (headerValues.Value.Count > 1)
        {
            // Multiple values means invalid http request.
            throw new InvalidOperationException($"Authentication header {headerName} has multiple values");
        }

        // Only Cx-Teams is HTML-decoded, e.g. "a&amp;b" becomes "a&b". The name comparison is
        // ordinal, so "cx-teams" comes back raw.
        return headerName == "Cx-Teams"
            ? HttpUtility.HtmlDecode(headerValues.Value)
            : headerValues.Value;
    }
}
