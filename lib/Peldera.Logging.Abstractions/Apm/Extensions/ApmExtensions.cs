using Elastic.Apm;
using Elastic.Apm.Api;
using Microsoft.AspNetCore.Builder;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging.Apm.Extensions;

/// <summary>
/// Spans, transactions and labels on the Elastic APM agent. Until UseApm has set the agent up, every
/// call runs its work without tracing.
/// </summary>
public static class ApmExtensions
{
    private const string DefaultSpanType = "custom";

    /// <summary>
    /// Sets the agent up when the logger settings (environment variables) enable APM; the agent
    /// reads its own ELASTIC_APM_* settings.
    /// </summary>
    public static IApplicationBuilder UseApm(this IApplicationBuilder app)
    {
        var configuration = ConfigurationProvider.LoadFromEnvironmentVariables<ICustomLoggerConfiguration>();
        if (configuration.EnableApm && !Agent.IsConfigured)
        {
            Agent.Setup(new AgentComponents());
        }

        return app;
    }

    public static T CaptureSpan<T>(this IExtendedLogger logger, string name, Func<T> func, string type = null)
    {
        var segment = CurrentSegment();
        return segment == null ? func() : segment.CaptureSpan(name, type ?? DefaultSpanType, func);
    }

    public static Task<T> CaptureSpanAsync<T>(this IExtendedLogger logger, string name, Func<Task<T>> func,
        string type = null, string subType = null)
    {
        var segment = CurrentSegment();
        return segment == null ? func() : segment.CaptureSpan(name, type ?? DefaultSpanType, func, subType);
    }

    public static Task CaptureSpanAsync(this IExtendedLogger logger, string name, Func<Task> func,
        string type = null, string subType = null)
    {
        var segment = CurrentSegment();
        return segment == null ? func() : segment.CaptureSpan(name, type ?? DefaultSpanType, func, subType);
    }

    /// <summary>
    /// Runs the work as a transaction that continues the given trace, when there is one.
    /// </summary>
    public static Task CaptureTransactionAsync(this IExtendedLogger logger, string name, Func<Task> func, string type,
        TraceContext traceContext)
    {
        if (!Agent.IsConfigured)
        {
            return func();
        }

        var tracingData = traceContext?.TraceData.IsNullOrEmpty() == false
            ? DistributedTracingData.TryDeserializeFromString(traceContext.TraceData)
            : null;
        return Agent.Tracer.CaptureTransaction(name, type, func, tracingData);
    }

    public static void AddTransactionLabel(this IExtendedLogger logger, string key, string value)
    {
        if (Agent.IsConfigured)
        {
            Agent.Tracer.CurrentTransaction?.SetLabel(key, value);
        }
    }

    /// <summary>
    /// The current trace, serialized, or null outside a traced transaction.
    /// </summary>
    public static TraceContext GetTracingData(this IExtendedLogger logger)
    {
        var data = CurrentSegment()?.OutgoingDistributedTracingData?.SerializeToString();
        return data == null ? null : new TraceContext(data);
    }

    private static IExecutionSegment CurrentSegment() =>
        Agent.IsConfigured ? (IExecutionSegment)Agent.Tracer.CurrentSpan ?? Agent.Tracer.CurrentTransaction : null;
}
