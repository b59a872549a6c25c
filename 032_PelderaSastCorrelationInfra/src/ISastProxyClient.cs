using System.Threading.Tasks;

using Peldera.SastCorrelationInfra.Model;

namespace Peldera.SastCorrelationInfra
{
    /// <summary>
    /// Callers supply already-zipped bytes. Path handling and zipping happen outside this
    /// interface.
    /// </summary>
    public interface ISastProxyClient
    {
        /// <summary>
        /// Runs proxy scan
        /// </summary>
        /// <param name="zipFile">Zip file binary content</param>
        /// <param name="sastSupportedLanguage">The supported languages to scan for by Sast</param>
        /// <returns>The id of the launched scan process</returns>
        Task<string> RunSastProxyScanAsync(
            byte[] zipFile,
            SastSupportedLanguages[] sastSupportedLanguage);

        /// <summary>
        /// Runs proxy scan
        /// </summary>
        Task CreateSastProxyPackageScanAsync(
            byte[] scanZipFile,
            string packageId,
            SastSupportedLanguages[] languages);
    }
}
