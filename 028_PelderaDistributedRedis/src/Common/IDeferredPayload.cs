/*
 * Pairs a string payload with a flag telling whether it is held in storage.
 */
namespace Peldera.Distributed.Redis.Common;

public interface IDeferredPayload
{
    bool IsInStorage { get; init; }
    string Payload { get; init; }
}
