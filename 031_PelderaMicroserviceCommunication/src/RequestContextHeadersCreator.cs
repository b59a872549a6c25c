/*
 * Turns the current RequestContext back into Cx-* headers for outgoing calls to other services,
 * the reverse of HttpRequestContextCreator. Correlation headers carry tracing and tenant data, and
 * CreateAllHeaders adds identity, permission and Authorization headers on top. Null or empty
 * string values are left out rather than sent blank.
 */
using Peldera.MicroserviceCommunication.Configuration;
using System.Web;

namespace Peldera.MicroserviceCommunication.Mvc;

public class RequestContextHeadersCreator : IRequestHeadersCreator
{
    private readonly IMicroserviceCommunicationConfiguration _microserviceCommunicationConfiguration;
    private readonly IRequestContextAccessor _requestContextAccessor;

    public RequestContextHeadersCreator(IMicroserviceCommunicationConfiguration microserviceCommunication, IRequestContextAccessor requestContextAccessor)
    {
        _microserviceCommunicationConfiguration = microserviceCommunication;
        _requestContextAccessor = requestContextAccessor;
    }

    /// <summary>
    /// Starts from the correlation set, so every header CreateCorrelationHeaders makes is also
    /// present here.
    /// </summary>
    public Dictionary<string, string> CreateAllHeaders()
    {
        var headers = CreateCorrelationHeaders();
        var request = _requestContextAccessor.RequestContext;

        AddHeaderIfHasValue(headers, "Cx-Authentication-Type", request.AuthenticationType);
        AddHeaderIfHasValue(headers, "Cx-Permissions", request.Permissions, p => string.Join(",", p));
        // Teams are HTML-encoded after joining, while permissions are joined as is. For example,
        // teams "R&D" and "QA" go out as "R&amp;D,QA".
        AddHeaderIfHasValue(headers, "Cx-Teams", request.Teams, p => HttpUtility.HtmlEncode(string.Join(",", p)));
        AddHeaderIfHasValue(headers, "Cx-Username", request.Username);
        AddHeaderIfHasValue(headers, "Cx-License-Expiration-Date", request.LicenseExpirationDate);
        AddHeaderIfHasValue(headers, "Authorization", request.AuthorizationHeader);

        return headers;
    }

    public Dictionary<string, string> CreateCorrelationHeaders()
    {
        var headers = new Dictionary<string, string>();
        var request = _requestContextAccessor.RequestContext;
        AddHeaderIfHasValue(headers, "cxorigin", request.RequestOrigin);
        AddHeaderIfHasValue(headers, "Cx-Account-Type", request.AccountType);
        AddHeaderIfHasValue(headers, "Cx-Platform", request.Platform);
        // A missing request id is replaced by a fresh GUID on each call, so separate calls within
        // one request then carry different ids.
        AddHeaderIfHasValue(headers, "Cx-Request-Id", request.RequestId ?? Guid.NewGuid().ToString());
        AddHeaderIfHasValue(headers, "Cx-Caller-Name", _microserviceCommunicationConfiguration.ServiceName);
        AddHeaderIfHasValue(headers, "Cx-Tenant-Id", request.TenantId);
        AddHeaderIfHasValue(headers, "Cx-User-Id", request.UserId);
        return headers;
    }

    /// <summary>
    /// Only null or an empty string is skipped. An empty collection still passes and is sent as an
    /// empty header value.
    /// </summary>
    private void AddHeaderIfHasValue<T>(Dictionary<string, string> headers, string key, T value, Func<T, string>? converter = null)
    {
        if (value is null || value as string == string.Empty)
        {
            return;
        }

        headers[key] = converter?.Invoke(value) ?? value.ToString()!;
    }
}
