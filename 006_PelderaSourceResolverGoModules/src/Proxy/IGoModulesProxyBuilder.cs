using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.GoModules.Proxy
{
    /// <summary>
    /// Turns the scan proxies into the environment variables of the go command.
    /// </summary>
    public interface IGoModulesProxyBuilder : IProxyBuilder<IDictionary<string, string>>
    {
    }
}
