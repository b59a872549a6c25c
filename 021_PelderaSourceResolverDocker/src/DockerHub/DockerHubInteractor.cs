/*
 * Fetches data for one image from a Docker registry over HTTP. It first gets a bearer token from
 * the configured auth endpoint, then uses that token to download a manifest as text or a layer
 * blob as an in-memory stream. Requests go through the injected rest client, and configuration
 * supplies the auth and registry base URLs plus optional credentials. Manifest and layer fetches
 * retry with one-second pauses and request a fresh token when a response is 401. A non-OK final
 * response ends in a WebException.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Newtonsoft.Json;
using RestSharp;

namespace Peldera.SourceResolver.Docker.DockerHub
{
    public sealed class DockerHubInteractor : IDockerHubInteractor
    {
        private readonly Peldera.SourceResolver.Infrastructure.HttpRequests.IRestClient _httpClient;
        private readonly IDockerHubConfiguration _dockerhubConfig;
        private readonly IExtendedLogger _logger;

        public DockerHubInteractor(Peldera.SourceResolver.Infrastructure.HttpRequests.IRestClient httpClient,
            IDockerHubConfiguration dockerhubConfig,
            IExtendedLogger logger)
        {
            _httpClient = httpClient;
            _dockerhubConfig = dockerhubConfig;
            _logger = logger;
        }

        public async Task<BearerTokenDto> GetBearerToken(string imageName,
            string service = "registry.docker.io",
            string action = "pull")
        {
            var queryBuilder = new StringBuilder();
            // Builds the registry scope. For example, image "library/nginx" with the default
            // action gives "repository:library/nginx:pull".
            var scope = string.Join(':', new[] {"repository", imageName, action});

            queryBuilder.Append($"service={service}");
            // Only the scope is URL-encoded, because it contains ':' and '/'. The service value is
            // inserted as given.
            queryBuilder.Append($"&scope={HttpUtility.UrlEncode(scope)}");

            var uri = new Uri($"{_dockerhubConfig.DockerhubAuthUrl}/token?{queryBuilder}");
            _logger.Info("Get access token for " + imageName);

            var request = new RestRequest(uri);
            // Credentials are used only when both the username and the token are non-blank. If
            // either is missing, the request is anonymous.
            var useAuthentication = !string.IsNullOrWhiteSpace(_dockerhubConfig.DockerhubUsername) &&
                                    !string.IsNullOrWhiteSpace(_dockerhubConfig.DockerhubToken);
            IRestResponse response;
            if (useAuthentication)
            {
                _logger.Info($"Using {_dockerhubConfig.DockerhubUsername} to generate access token");
                response = await _httpClient.ExecuteAsync(request, _dockerhubConfig.DockerhubUsername,
                    _dockerhubConfig.DockerhubToken);
            }
            else
            {
                _logger.Warning(
                    "DockerhubUsername or DockerhubToken was not configured, rate limits are applied for anonymous requests");
                response = await _httpClient.ExecuteAsync(request);
            }

            // A 401 with credentials gets its own message naming the user. An anonymous 401 falls
            // through to the generic error below.
            if (response.StatusCode == HttpStatusCode.Unauthorized && useAuthentication)
            {
                throw new WebException(
                    $"The user {_dockerhubConfig.DockerhubUsername} does not have permissions to get a token");
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new WebException(
                    $"Could not retrieve bearer token for imageName: {imageName}. StatusCode: {response.StatusCode}");
            }

            // A body that deserializes to null, such as an empty one, yields an empty-token
            // instance instead of null, so callers can still read AccessToken.
            return JsonConvert.DeserializeObject<BearerTokenDto>(response.Content) ?? new BearerTokenDto();
        }

        public async Task<string> DownloadManifest(string imageName,
            string imageTag,
            BearerTokenDto token)
        {
            var uri = new Uri($"{_dockerhubConfig.DockerhubRegistryUrl}/v2/{imageName}/manifests/{imageTag}");
            _logger.Info($"Downloading manifest for {imageName}:{imageTag}");
            // GetManifest returns only an OK response or throws, so the body returned here is the
            // manifest text.
            return (await GetManifest(imageName, imageTag, token, uri)).Content;
        }

        public async Task<Stream> DownloadLayer(string imageName,
            string layerDigest,
            BearerTokenDto token)
        {
            var uri = new Uri($"{_dockerhubConfig.DockerhubRegistryUrl}/v2/{imageName}/blobs/{layerDigest}");
            _logger.Info($"Downloading layer {layerDigest} for {imageName}");
            // A HEAD request first learns the expected byte count, which GetLayer uses to detect
            // an incomplete download.
            var layerLength = await GetTargetLayerSize(token, uri);

            var layerResponse = await GetLayer(imageName, layerDigest, token, uri, layerLength);
            // The whole blob is held in memory before it is wrapped as a stream.
            return new MemoryStream(layerResponse.RawBytes);
        }

        private async Task<IRestResponse> GetManifest(string imageName,
            string imageTag,
            BearerTokenDto token,
            Uri uri,
            int retries = 6)
        {
            var response = await _httpClient.ExecuteAsync(new RestRequest(uri).AuthorizeRequestBearer(token.AccessToken));
            // With the default of 6, a failing endpoint is requested at most seven times. Each
            // level makes one request, and the nested call takes over with one fewer retry until
            // the count reaches 0 and the method throws.
            while (response.StatusCode != HttpStatusCode.OK && retries > 0)
            {
                // On a 401 the token is replaced and the refreshed one is passed to the next
                // attempt. For other statuses the same token is reused.
                var (handled, newToken) = await HandleBadResponses(response, token, imageName);
                token = newToken;

                if (!handled)
                {
                    _logger.Warning(
                        $"Retrying to retrieve manifest for image {imageName} with tag {imageTag}. Because: {response.Content}");
                }

                retries--;
                await Task.Delay(1000);

                // The nested call either returns an OK response or throws, so after it returns
                // this loop's condition is false and the loop ends.
                response = await GetManifest(imageName, imageTag, token, uri, retries);
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new WebException(
                    $"Could not retrieve manifest for imageName: {imageName} with tag {imageTag}. Because: {response.Content}");
            }

            return response;
        }

        private async Task<IRestResponse> GetLayer(string imageName,
            string layerDigest,
            BearerTokenDto token,
            Uri uri,
            long targetLayerSize,
            int retries = 6)
        {
            var layerResponse = await _httpClient.ExecuteAsync(new RestRequest(uri).AuthorizeRequestBearer(token.AccessToken));
            // The body length is compared to the size reported by HEAD. A 200 response whose body
            // is shorter or longer still triggers up to six more requests.
            while (layerResponse.RawBytes.Length != targetLayerSize && retries > 0)
            {
                var (handled, newToken) = await HandleBadResponses(layerResponse, token, imageName);
                token = newToken;

                if (!handled)
                {
                    _logger.Info(
                        $"Retrying to retrieve layer {layerDigest} for image {imageName} did not match expected length. Because: {layerResponse.Content}");
                }

                retries--;
                await Task.Delay(1000);

                layerResponse =
                    await _httpClient.ExecuteAsync(new RestRequest(uri).AuthorizeRequestBearer(token.AccessToken));
            }

            // After the retries, the status code of the last response decides whether to throw.
            if (layerResponse.StatusCode != HttpStatusCode.OK)
            {
                throw new WebException(
                    $"Could not retrieve layer: {layerDigest} for imageName {imageName}. Because: {layerResponse.Content}");
            }

            return layerResponse;
        }

        /// <summary>
        /// Returns true with a new token only for 401 responses. Any other status returns false and
        /// the unchanged token, and the caller then logs the body.
        /// </summary>
        private async Task<(bool, BearerTokenDto)> HandleBadResponses(IRestResponse response,
            BearerTokenDto token,
            string imageName)
        {
            var handled = true;

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _logger.Info($"Unauthorized request for image {imageName}, requesting for a new token");
                // The new token is requested with the default service and the pull action,
                // whatever the original request used.
                token = await GetBearerToken(imageName);
            }
            else
            {
                handled = false;
            }

            return (handled, token);
        }

        private async Task<long> GetTargetLayerSize(BearerTokenDto token, Uri uri)
        {
            var headRequest = new RestRequest(uri, Method.HEAD).AuthorizeRequestBearer(token.AccessToken);
            var headResponse = await _httpClient.ExecuteAsync(headRequest);

            if (headResponse.StatusCode != HttpStatusCode.OK)
            {
                throw new WebException($"Error while finding layer size: {headResponse.Content}");
            }

            // The value comes from the HEAD response's Content-Length and is the byte count
            // GetLayer expects.
            return headResponse.ContentLength;
        }
    }
}
