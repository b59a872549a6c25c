/*
 * Ivy's proxy builder contract produces a string map, which its implementation fills with Ant
 * environment variables.
 */
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using System.Collections.Generic;

namespace Peldera.SourceResolver.Ivy.Proxy
{
    public interface IIvyProxyBuilder : IProxyBuilder<IDictionary<string, string>>
    {

    }
}
