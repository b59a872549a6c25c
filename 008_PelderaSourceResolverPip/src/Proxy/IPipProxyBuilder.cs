/*
 * The pip proxy builder, whose result is a dictionary of names to values.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Pip.Proxy
{
    public interface IPipProxyBuilder : IProxyBuilder<IDictionary<string, string>>
    {
    }
}
