using System.Threading.Tasks;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient
{
    /// <summary>
    /// Service-to-service client whose calls resolve the target from baseUrl plus resource.
    /// </summary>
    public interface IMicroserviceRestClient : IMicroserviceRestClientStateProvider
    {
        /// <summary>
        /// Returns deserialized data, or default when the response was accepted but not successful.
        /// </summary>
        Task<T> Execute<T>(Method method, string baseUrl, string resource, object body, MicroserviceRestRequestOptions options);
        
        /// <summary>
        /// Executes the request and returns the raw byte response.
        /// </summary>
        Task<byte[]> Execute(Method method, string baseUrl, string resource, object body, MicroserviceRestRequestOptions options);
    }
}
