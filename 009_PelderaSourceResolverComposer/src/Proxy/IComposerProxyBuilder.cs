/*
 * The Composer proxy builder, whose result is a dictionary of names to values.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Composer.Proxy
{
    public interface IComposerProxyBuilder : IProxyBuilder<IDictionary<string, string>>
    {
    }
}
