/*
 * Contract that creates a DeferredPayload from a service name and payload, and resolves any
 * IDeferredPayload back to its string.
 */
using System.Threading.Tasks;
using Peldera.Distributed.Redis.Common;

namespace Peldera.Distributed.Redis.Storage;

public interface IDeferredPayloadProvider
{
    Task<string> GetPayload(IDeferredPayload deferredPayload);
    Task<DeferredPayload> CreateDeferredPayload(string serviceName, string payload);
}
