using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Sbt.Proxy
{
    /// <summary>
    /// The scan proxy as JVM options for .sbtopts.
    /// </summary>
    public interface ISbtProxyBuilder : IProxyBuilder<string>
    {
    }
}
