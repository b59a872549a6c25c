using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Nuget.Proxy
{
    /// <summary>
    /// Turns the scan's proxies into the environment variables (http_proxy, https_proxy) that the
    /// restore command runs with.
    /// </summary>
    public interface INugetProxyBuilder : IProxyBuilder<IDictionary<string, string>>
    {
    }
}
