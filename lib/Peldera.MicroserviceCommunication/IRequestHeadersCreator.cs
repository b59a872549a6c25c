namespace Peldera.MicroserviceCommunication;

/// <summary>
/// Makes the headers that carry the current request context on an outgoing call.
/// </summary>
public interface IRequestHeadersCreator
{
    /// <summary>
    /// The correlation headers plus the caller's identity and authorization.
    /// </summary>
    Dictionary<string, string> CreateAllHeaders();

    /// <summary>
    /// Request id, origin, caller name and tenant: what ties calls together, without credentials.
    /// </summary>
    Dictionary<string, string> CreateCorrelationHeaders();
}
