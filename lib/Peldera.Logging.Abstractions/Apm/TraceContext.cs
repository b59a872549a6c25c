namespace Peldera.Logging.Apm;

/// <summary>
/// A serialized trace: GetTracingData gives the current one to hand to another process, and a
/// transaction given the caller's continues its trace.
/// </summary>
public class TraceContext
{
    public TraceContext(string traceData)
    {
        TraceData = traceData;
    }

    public string TraceData { get; }
}
