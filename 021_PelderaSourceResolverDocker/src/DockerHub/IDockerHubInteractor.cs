/*
 * Contract for talking to the registry: get a bearer token for an image, then use it to download
 * the image's manifest as text and each layer as a stream, looked up by its blob sum.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.DockerHub
{
    public interface IDockerHubInteractor
    {
        /// <summary>
        /// By default, the token requests pull access for the registry.docker.io service.
        /// </summary>
        Task<BearerTokenDto> GetBearerToken(
            string imageName,
            string service = "registry.docker.io",
            string action = "pull");

        Task<string> DownloadManifest(string imageName, string imageTag, BearerTokenDto token);

        Task<Stream> DownloadLayer(string imageName, string layerBlobSum, BearerTokenDto token);
    }
}
