/*
 * Yarn-specific proxy builder contract whose result is an (HTTP, HTTPS) URL pair.
 */
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Yarn.Proxy
{
    public interface IYarnProxyBuilder : IProxyBuilder<(string, string)>
    {
    }
}
