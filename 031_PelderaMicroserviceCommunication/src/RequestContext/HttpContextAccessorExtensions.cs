/*
 * Extension methods on IHttpContextAccessor that read request headers and tolerate the absence of
 * a current HttpContext.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc.RequestContext;

public static class HttpContextAccessorExtensions
{
    /// <summary>
    /// Returns an empty string when there is no context or no such header. Several values are
    /// joined with commas by StringValues.ToString.
    /// </summary>
    public static string GetRequestHeaderValue(this IHttpContextAccessor httpContextAccessor, string headerName) =>
        httpContextAccessor.HttpContext?.Request.Headers[headerName].ToString() ?? string.Empty;

    public static string? GetRequestAuthenticationHeaderValue(this IHttpContextAccessor httpContextAccessor,
        string headerName)
    {
        // The value is null only when there is no HttpContext. A missing header gives empty
        // StringValues, which then converts to a null string.
        var value = httpContextAccessor.HttpContext?.Request.Headers[headerName];
        if (value is null) return null;
        // More than one value throws. "Cx-Teams" is HTML-decoded, so "a &amp; b" becomes "a & b",
        // and every other header is returned as is.
        return value.Value.Count > 1
            ? throw new InvalidOperationException($"Authentication header {headerName} has multiple values")
            : headerName switch
            {
                "Cx-Teams" => System.Web.HttpUtility.HtmlDecode(value),
                _ => value
            };
    }
}
