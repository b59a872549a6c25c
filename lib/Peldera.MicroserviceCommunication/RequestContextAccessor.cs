namespace Peldera.MicroserviceCommunication;

/// <summary>
/// Holds the request context for the current asynchronous flow, so each request or message being
/// handled sees its own.
/// </summary>
public class RequestContextAccessor : IRequestContextAccessor
{
    private static readonly AsyncLocal<RequestContext> Current = new();

    public RequestContext RequestContext
    {
        get => Current.Value;
        set => Current.Value = value;
    }
}
