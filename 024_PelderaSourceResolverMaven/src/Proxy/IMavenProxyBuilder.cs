using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Maven.Proxy
{
    /// <summary>
    /// Proxy builder whose result is the proxy entries written into the Maven settings file.
    /// </summary>
    public interface IMavenProxyBuilder : IProxyBuilder<IEnumerable<Models.Proxy>>
    {
    }
}
