/*
 * Header helpers that take an HttpContext directly and accept a null context. Besides plain and
 * single-value header reads, they include a request-id check that keeps only GUID-shaped values
 * and a path reader that HTML-encodes its result.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Text.Encodings.Web;

namespace Peldera.MicroserviceCommunication.Mvc.RequestContext
{
    public static class HttpContextExtensions
    {
        public static string GetRequestHeaderValue(this HttpContext httpContext, string headerName) =>
        httpContext?.Request.Headers[headerName].ToString() ?? string.Empty;

        /// <summary>
        /// The header must parse as a GUID, and the result is its default hyphenated lowercase
        /// form. For example, "{0A1B...}" with braces is normalised to "0a1b...". Anything else,
        /// including a missing header or context, returns an empty string.
        /// </summary>
        public static string GetAndValidateRequestId(this HttpContext httpContext, string headerName)
        {
            var headerValue = httpContext?.Request.Headers[headerName];
            // With a null context, headerValue is a null Nullable, whose ToString gives an empty
            // string, so parsing simply fails.
            if (!Guid.TryParse(headerValue.ToString(), out var requestId))
                return string.Empty;
            return requestId.ToString();
        }

        public static string GetRequestPath(this HttpContext httpContext)
        {
            // The path is HTML-encoded, so a "<" in it becomes "&lt;". A null context returns an
            // empty string.
            var path = httpContext?.Request.Path;
            if (path == null) return string.Empty;
            return HtmlEncoder.Default.Encode(path.ToString()!);
        }

        /// <summary>
        /// Same rules as the IHttpContextAccessor version: null without a context, an exception for
        /// several values, and HTML decoding only for "Cx-Teams".
        /// </summary>
        public static string? GetRequestAuthenticationHeaderValue(this HttpContext httpContext, string headerName)
        {
            var value = httpContext?.Request.Headers[headerName];
            if (value is null) return null;

            if (value.Value.Count > 1)
            {
                throw new InvalidOperationException($"Authentication header {headerName} has multiple values");
            }

            return headerName switch
            {
                "Cx-Teams" => System.Web.HttpUtility.HtmlDecode(value),
                _ => value
            };
        }
    }
}
