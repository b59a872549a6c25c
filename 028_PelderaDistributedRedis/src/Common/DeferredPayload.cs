/*
 * Holds a payload string and a flag for whether it was placed in deferred storage.
 */
namespace Peldera.Distributed.Redis.Common;

public class DeferredPayload : IDeferredPayload
{
    public bool IsInStorage { get; init; }
    public string Payload { get; init; }
}
