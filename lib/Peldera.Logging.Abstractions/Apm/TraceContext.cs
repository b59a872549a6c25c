namespace Peldera.Logging.Apm;

/// <summary>
/// The serialized trace of a caller, handed on so that a transaction continues its trace.
/// </summary>
public class TraceContext
{
    public TraceContext(string traceData)
    {
        TraceData = traceData;
    }

    public string TraceData { get; }
}
