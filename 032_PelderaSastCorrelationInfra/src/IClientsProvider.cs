using System.Net.Http;

using RestSharp;

namespace Peldera.SastCorrelationInfra
{
    /// <summary>
    /// Clients are bound to one host each. Anyone caching them must key the cache by baseUrl and
    /// dispose every client it holds.
    /// </summary>
    public interface IClientsProvider
    {
        /// <summary>
        /// Returns a configured REST api client for <paramref name="baseUrl"/>
        /// </summary>
        /// <remarks>
        /// The API client is meant to be used for a single host only. If a different host is needed, get a new client.
        /// The client is not disposed. The code that obtains the client instance is responsible for disposing the client when done using it.
        /// It is OK for the caller to cache it for further use. The client is thread safe.
        /// </remarks>
        /// <returns>
        /// RestSharp client
        /// </returns>
        RestClient GetRestApiClient(string baseUrl);

        /// <summary>
        /// Returns a configured WCF client for <paramref name="baseUrl"/>.
        /// </summary>
        /// <remarks>
        /// The API client is meant to be used for a single host only. If a different host is needed, get a new client.
        /// The client is not disposed. The code that obtains the client instance is responsible for disposing the client when done using it.
        /// It is OK for the caller to cache it for further use. The client is thread safe.
        /// </remarks>
        /// <returns>WCF client</returns>
        ResultsServiceReference.CxAuditWebServiceSoap GetWcfClient(string baseUrl);
    }
}
