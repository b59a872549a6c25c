/*
 * Registers in Autofac the pipeline steps and services that all resolution pipelines share for one
 * project context type. Each step is paired with the payload type it is registered for: a folder
 * analyzer, a generator over file metadata, and a resolving service over manifest configurations.
 * An aggregation step then gathers optional resolution results.
 */
using System.Collections.Generic;
using Autofac;
using Autofac.Builder;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.Pipeline;
using Peldera.SourceResolver.DI;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.PipelineSteps;
using Peldera.SourceResolver.Pipeline.Common.Steps;
using Peldera.SourceResolver.Pipeline.Local;
using Peldera.SourceResolver.Services;
using PelderaConst = Peldera.SourceResolver.Pipeline.Common.PipelineConsts;

namespace Peldera.SourceResolver.Pipeline.Common.Modules
{
    public sealed class SharedPipelineModule<TContext> : Module
        where TContext : IProjectContext
    {
        protected override void Load(ContainerBuilder builder)
        {
            // SingleInstance makes the container hand every consumer this same factory object.
            builder.RegisterType<ScanContextualPayloadFactory>()
                .AsImplementedInterfaces()
                .WithILoggerParameter()
                .SingleInstance(); 

            // Legacy File analyzer.
            builder.RegisterPipelineStep<FolderAnalyzer<TContext>, FolderAnalyzerParameters, TContext>()
                .WithParameter(new PositionalParameter(0, PelderaConst.AnalyzedFilesKey));

            // Manifest Generator
            builder.RegisterPipelineStep<ResolutionConfigurationGenerator<TContext>, ICollection<FileMetadata>, TContext>();
            // Registered for ManifestResolvingConfiguration, the same payload type that the Swift
            // PM activator in SwiftPmResolutionModule takes.
            builder.RegisterPipelineStep<DependencyResolvingService<TContext>, ManifestResolvingConfiguration, TContext>();

            // Results are wrapped in OptionalValue, so a branch that resolves nothing can still
            // pass a value to the aggregator.
            builder.RegisterAggregationPipelineStep<
                ResolutionResultsAggregator<TContext>, OptionalValue<ResolutionResults>, TContext>();

            // The logger is fetched once while the module loads. Every IExtendedLogger resolved
            // from this container is then that single instance.
            builder.RegisterInstance(LogManager.GetCurrentClassLogger())
                .As<IExtendedLogger>();
        }
    }
}
