    /*
     * Builds the headers to forward on an outgoing service call from the current incoming HTTP
     * request. Both public methods use one copier that takes only the named headers with non-empty
     * values. It ensures a request id by generating a GUID when none was received, and adds the
     * configured service name as the caller header. With no current HTTP context, only the
     * generated request id and the optional caller name are returned.
     */
    using System;
    using System.Collections.Generic;
    using Peldera.MicroserviceCommunication.Configuration;
    using Microsoft.AspNetCore.Http;
    using System.Linq;

    namespace Peldera.MicroserviceCommunication.Mvc
    {
        public class HttpContextRequestHeadersCreator : IRequestHeadersCreator
        {
            private readonly IHttpContextAccessor _httpContextAccessor;
            private readonly IMicroserviceCommunicationConfiguration _microserviceCommunicationConfiguration;

            /// <summary>
            /// Allow-list used by CreateAllHeaders: incoming headers not named here are never
            /// forwarded, and matching against it ignores case.
            /// </summary>
            private static readonly string[] HeaderNames =
            {
                MicroserviceCommunicationHeaders.AuthenticationType,
                MicroserviceCommunicationHeaders.RequestId,
                MicroserviceCommunicationHeaders.RequestOrigin,
                MicroserviceCommunicationHeaders.TenantId,
                MicroserviceCommunicationHeaders.UserId,
                MicroserviceCommunicationHeaders.Permissions,
                MicroserviceCommunicationHeaders.Username,
                MicroserviceCommunicationHeaders.Teams,
                MicroserviceCommunicationHeaders.AccountType,
                MicroserviceCommunicationHeaders.Platform,
                MicroserviceCommunicationHeaders.LicenseExpirationDate,
                "Authorization"
            };

            public HttpContextRequestHeadersCreator(IHttpContextAccessor httpContextAccessor, IMicroserviceCommunicationConfiguration microserviceCommunication)
            {
                _httpContextAccessor = httpContextAccessor;
                _microserviceCommunicationConfiguration = microserviceCommunication;
            }

            public Dictionary<string, string> CreateAllHeaders()
            {
                return CreateHeaders(HeaderNames);
            }

            public Dictionary<string, string> CreateCorrelationHeaders()
            {
                // Forwards only the request id, so the result holds just that id (received or
                // newly generated) and, if configured, the caller name.
                return CreateHeaders(MicroserviceCommunicationHeaders.RequestId);
            }

            private Dictionary<string, string> CreateHeaders(params string[] headerNamesToCopy)
            {
                var headers = new Dictionary<string, string>();
                var httpContext = _httpContextAccessor.HttpContext;

                if (httpContext != null)
                {
                    // Names match case-insensitively, so a header arriving in lower case still
                    // matches its listed name, and a header with several values is joined into one
                    // comma-separated string by the StringValues cast.
                    headers = httpContext.Request.Headers
                        .Where(x => headerNamesToCopy.Contains(x.Key, StringComparer.OrdinalIgnoreCase) && !string.IsNullOrEmpty(x.Value))
                        .ToDictionary(x => x.Key, x => (string)x.Value, StringComparer.OrdinalIgnoreCase);
                }

                // A received id is kept so correlation carries through the call chain; otherwise a
                // fresh GUID starts a new one.
                if (!headers.ContainsKey(MicroserviceCommunicationHeaders.RequestId))
                {
                    headers.Add(MicroserviceCommunicationHeaders.RequestId, Guid.NewGuid().ToString());
                }

                // Skipped when the service name is null or empty, so no blank caller header is
                // sent.
                if (!string.IsNullOrEmpty(_microserviceCommunicationConfiguration.ServiceName))
                {
                    headers.Add(MicroserviceCommunicationHeaders.CallerName, _microserviceCommunicationConfiguration.ServiceName);
                }

                return headers;
            }
        }
    }
