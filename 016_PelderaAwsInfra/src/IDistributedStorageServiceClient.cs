using DormeVia.Storage.Abstractions;

namespace Peldera.AwsInfra;

/// <summary>
/// The storage client shared by distributed services, for payloads too large to travel in a
/// message.
/// </summary>
public interface IDistributedStorageServiceClient : IStorageClient
{
}
