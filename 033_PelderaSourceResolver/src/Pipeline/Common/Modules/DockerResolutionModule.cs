/*
 * Registers with Autofac the services that analyze Docker images (image extraction, HTTP access,
 * layer download and analysis, package resolution per distribution, distribution-file parsing),
 * then registers DockerAnalyzer as a pipeline step for the given scan context type. The same step
 * type is exposed through BranchInputStepTypes as this module's branch input.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Peldera.SourceResolver.DependencyManagerServices.Docker;
using Peldera.SourceResolver.DependencyManagerServices.Docker.DistributionExtractor;
using Peldera.SourceResolver.DependencyManagerServices.Docker.DistributionExtractor.Strategies;
using Peldera.SourceResolver.DependencyManagerServices.Docker.DockerHub;
using Peldera.SourceResolver.DependencyManagerServices.Docker.ImageExtractor;
using Peldera.SourceResolver.DependencyManagerServices.Docker.LayerAnalyzer;
using Peldera.SourceResolver.DependencyManagerServices.Docker.LayerAnalyzer.Strategies;
using Peldera.SourceResolver.DependencyManagerServices.Docker.LayerDownloader;
using Peldera.SourceResolver.HttpClient;
using Peldera.SourceResolver.Infra;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Local;
using Peldera.SourceResolver.Pipeline.Common.Steps;

namespace Peldera.SourceResolver.Pipeline.Common.Modules
{
    public sealed class DockerResolutionModule<TContext> : Module, IBranchModule where TContext : IScanContext
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Every registration here is InstancePerDependency, so each resolution gets a fresh
            // instance and no instance is shared between consumers.
            builder.RegisterType<ImageExtractor>().As<IImageExtractor>().InstancePerDependency();
            builder.RegisterType<HttpClientHandler>().As<IHttpClient>().InstancePerDependency();
            builder.RegisterType<LayerDownloaderService>().As<ILayerDownloader>().InstancePerDependency();
            builder.RegisterType<DockerHubInteractor>().As<IDockerHubInteractor>().InstancePerDependency();
            builder.RegisterType<LayerAnalyzer>().As<ILayerAnalyzer>().InstancePerDependency();
            // DpkgResolver and AlpineResolver both serve ILayerPackageResolver: an
            // IEnumerable<ILayerPackageResolver> dependency receives both, while a single
            // ILayerPackageResolver resolves to the later registration, AlpineResolver.
            builder.RegisterType<DpkgResolver>().As<ILayerPackageResolver>().InstancePerDependency();
            builder.RegisterType<AlpineResolver>().As<ILayerPackageResolver>().InstancePerDependency();
            builder.RegisterType<DistributionExtractor>().As<IDistributionExtractor>().InstancePerDependency();
            // OsReleaseParser and LsbReleaseParser follow the same rule for
            // IDistributionFileParser, with LsbReleaseParser winning a single resolution.
            builder.RegisterType<OsReleaseParser>().As<IDistributionFileParser>().InstancePerDependency();
            builder.RegisterType<LsbReleaseParser>().As<IDistributionFileParser>().InstancePerDependency();
            builder.RegisterPipelineStep<DockerAnalyzer<TContext>, ManifestResolvingConfiguration, TContext>();
        }

        /// <summary>
        /// Builds a new one-element array on each access, closed over the same TContext as the step
        /// registered in Load.
        /// </summary>
        public IEnumerable<Type> BranchInputStepTypes => new[] { typeof(DockerAnalyzer<TContext>) };
    }
}
