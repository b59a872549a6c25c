/*
 * Produces a resolver by invoking the injected pipeline factory with the given context provider on
 * each Create call and wrapping the returned pipeline in a SourceResolver.
 */
using System;

namespace Peldera.SourceResolver
{
    public sealed class SourceResolverFactory : ISourceResolverFactory
    {
        private readonly Func<ISourceResolverContextProvider, Pipeline.Local.IDependenciesResolutionPipeline> _pipelineCreator;

        public SourceResolverFactory(Func<ISourceResolverContextProvider, Pipeline.Local.IDependenciesResolutionPipeline> pipelineCreator)
        {
            _pipelineCreator = pipelineCreator;
        }

        public ISourceResolver Create(ISourceResolverContextProvider contextProvider)
        {
            return new SourceResolver(_pipelineCreator(contextProvider));
        }
    }
}
