using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Gradle.Proxy
{
    /// <summary>
    /// The scan proxy as JVM arguments of the Gradle command.
    /// </summary>
    public interface IGradleProxyBuilder : IProxyBuilder<string>
    {
    }
}
