using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.SwiftPm.Proxy
{
    /// <summary>
    /// Turns the scan proxies into the environment variables of the swift command.
    /// </summary>
    public interface ISwiftPmProxyBuilder : IProxyBuilder<IDictionary<string, string>>
    {
    }
}
