namespace Peldera.Logging.Apm;

/// <summary>
/// The serialized trace of the current span or transaction, to hand to another process.
/// </summary>
public class TracingData
{
    public TracingData(string traceData)
    {
        TraceData = traceData;
    }

    public string TraceData { get; }
}
