/*
 * Carries a single settable string, RemoteStorageUrl.
 */
namespace Peldera.SastCorrelationInfra.Model
{
    public class SastResultsFromRemoteStorageDto
    {
        public string RemoteStorageUrl { get; set; }
    }
}
