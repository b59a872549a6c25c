/*
 * Extends the shared request context record with a settable APM trace context string.
 */
using Peldera.MicroserviceCommunication;

namespace Peldera.Distributed.Redis.Common.Request;

public record RedisRequestContext : RequestContext
{
    public string ApmTraceContext { get; set; }
}
