/*
 * Turns the current request context, read from the injected accessor, into a RedisRequestContext.
 * A context that already is one is returned as is. Any other context is copied field by field into
 * a new record whose ApmTraceContext comes from the logger's tracing data.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.MicroserviceCommunication;

namespace Peldera.Distributed.Redis.Common.Request;

internal class RedisRequestProvider : IRedisRequestProvider
{
    private readonly IRequestContextAccessor _requestContextAccessor;
    private readonly IExtendedLogger _logger;

    public RedisRequestProvider(IExtendedLogger logger, IRequestContextAccessor requestContextAccessor)
    {
        _logger = logger;
        _requestContextAccessor = requestContextAccessor;
    }

    public RedisRequestContext GetCurrentRedisRequestContext()
    {
        var current = _requestContextAccessor.RequestContext;

        // Trace data is read only on the copy path, and ApmTraceContext is null when
        // GetTracingData returns null. The accessor must hold a context: a null one reaches the
        // copy branch and its first property read throws.
        return current as RedisRequestContext ?? new RedisRequestContext
        {
            Permissions = current.Permissions,
            Platform = current.Platform,
            Teams = current.Teams,
            AccountType = current.AccountType,
            AuthenticationType = current.AuthenticationType,
            AuthorizationHeader = current.AuthorizationHeader,
            CallerName = current.CallerName,
            RequestId = current.RequestId,
            RequestOrigin = current.RequestOrigin,
            TenantId = current.TenantId,
            UserId = current.UserId,
            LicenseExpirationDate = current.LicenseExpirationDate,
            ApmTraceContext = _logger.GetTracingData()?.TraceData,
            Username = current.Username,
            AllowedEngines = current.AllowedEngines
        };
    }
}
