/*
 * Declares a factory that builds an ISourceResolver from a context provider.
 */
using SourceResolver.Common;

namespace Peldera.SourceResolver
{
    public interface ISourceResolverFactory
    {
        ISourceResolver Create(ISourceResolverContextProvider contextProvider);
    }
}
