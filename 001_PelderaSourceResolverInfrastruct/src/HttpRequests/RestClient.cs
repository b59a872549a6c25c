/*
 * Sends RestSharp requests through one underlying client whose proxy comes from
 * IClientProxyService. The proxy is resolved once, when the wrapper is constructed.
 */
namespace Peldera.SourceResolver.Infrastructure.HttpRequests
{
    using System.Threading.Tasks;
    using RestSharp;
    using RestSharp.Authenticators;

    /// <summary>
    /// Represents a thin wrapper around RestSharp classes to abstract the real implementation
    /// </summary>
    public sealed class RestClient : IRestClient
    {
        private readonly IClientProxyService _clientProxy;
        private readonly RestSharp.IRestClient _httpClient;

        public RestClient(IClientProxyService clientProxy)
        {
            this._clientProxy = clientProxy;
            // Any exception from GetClientProxy propagates out of this constructor, so a bad proxy
            // configuration stops construction.
            this._httpClient  = this.CreateHttpClient();
        }

        /// <inheritdoc />
        public IRestResponse Execute(IRestRequest request) => this._httpClient.Execute(request);

        /// <inheritdoc />
        public Task<IRestResponse> ExecuteAsync(IRestRequest request) => this._httpClient.ExecuteAsync(request);

        /// <inheritdoc />
        public Task<IRestResponse> ExecuteAsync(
            IRestRequest request,
            string username,
            string password)
        {
            // The authenticator puts basic credentials on the request object itself, so reusing
            // that request carries them along.
            new HttpBasicAuthenticator(username, password).Authenticate(this._httpClient, request);
            return this.ExecuteAsync(request);
        }

        private RestSharp.IRestClient CreateHttpClient() =>
            new RestSharp.RestClient { Timeout = 15000, Proxy = this._clientProxy.GetClientProxy() };
    }
}
