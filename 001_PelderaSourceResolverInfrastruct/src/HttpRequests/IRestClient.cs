/*
 * Contract over RestSharp request execution: synchronous, asynchronous, and asynchronous with a
 * username and password given per call.
 */
using System.Threading.Tasks;
using RestSharp;

namespace Peldera.SourceResolver.Infrastructure.HttpRequests
{
    public interface IRestClient
    {
        IRestResponse Execute(IRestRequest request);

        Task<IRestResponse> ExecuteAsync(IRestRequest request);

        Task<IRestResponse> ExecuteAsync(IRestRequest request, string username, string password);
    }
}
