/*
 * Exception for a failed publish that records the target stream, whether it is global and its
 * priority, with the underlying error kept as the inner exception.
 */
namespace Peldera.Distributed.Queue;

public class DistributedPublisherException : Exception
{
    public DistributedPublisherException(string stream, bool isGlobal, int priority, string message, Exception innerException)
        : base(message, innerException)
    {
        Stream = stream;
        IsGlobal = isGlobal;
        Priority = priority;
    }

    public string Stream { get; }

    public bool IsGlobal { get; }

    public int Priority { get; }
}
