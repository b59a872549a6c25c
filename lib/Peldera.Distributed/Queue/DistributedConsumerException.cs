/*
 * Wraps an inner exception with a message, adding the stream name and IsGlobal flag passed to the
 * constructor, both read-only.
 */
namespace Peldera.Distributed.Queue;

public class DistributedConsumerException : Exception
{
    public DistributedConsumerException(string stream, bool isGlobal, string message, Exception innerException)
        : base(message, innerException)
    {
        Stream = stream;
        IsGlobal = isGlobal;
    }

    public string Stream { get; }

    public bool IsGlobal { get; }
}
