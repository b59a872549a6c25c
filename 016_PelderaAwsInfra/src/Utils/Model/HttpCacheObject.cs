/*
 * Keeps a captured HTTP response for caching: status code, raw body bytes, entity tag, creation
 * time and headers split into general and content collections; every property is read-only after
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Peldera.AwsInfra.Utils.Model;

public sealed class HttpCacheObject
{
    public ETag ETag { get; }

    public IDictionary<string,
        IEnumerable<string>> Headers { get; }

    public IDictionary<string,
        IEnumerable<string>> ContentHeaders { get; }

    public DateTime CreatedTime { get; }
    public byte[] ResponseContent { get; }

    public HttpStatusCode StatusCode { get; }

    public HttpCacheObject(ETag eTag,
                           DateTime createdTime,
                           byte[] responseContent,
                           HttpStatusCode statusCode,
                           IDictionary<string,
                               IEnumerable<string>> headers,
                           IDictionary<string,
                               IEnumerable<string>> contentHeaders
                          )
    {
        // References are stored as passed, with no null checks or copies, so later edits to the
        // byte array or header dictionaries show through.
        ETag = eTag;
        CreatedTime = createdTime;
        ResponseContent = responseContent;
        StatusCode = statusCode;
        Headers = headers;
        ContentHeaders = contentHeaders;
    }
}
