/*
 * Starts SAST proxy scans from a request or a sources path, or creates a package scan for a
 * package id.
 */
using System.Threading.Tasks;

using Peldera.SastCorrelationInfra.Model;

namespace Peldera.SastCorrelationInfra
{
    public interface ISastProxyProvider
    {
        Task<string> RunSastProxyScanAsync(SastProxyScanRequest scanRequest);

        Task<string> RunSastProxyScanAsync(string sourcesPath);

        Task CreateSastProxyPackageScanAsync(string sourcesPath, string packageId);
    }
}
