namespace Peldera.Distributed.Serialization;

/// <summary>
/// Turns a message into the text carried by a queue, and back.
/// </summary>
public interface IDistributedSerializer
{
    string SerializeMessage<T>(T message);

    T DeserializeMessage<T>(string payload);
}
