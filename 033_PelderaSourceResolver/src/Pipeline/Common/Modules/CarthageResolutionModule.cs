/*
 * Registers the Carthage hierarchy builder, package downloader and the GitHub, binary and Git
 * package services with Autofac, then adds CarthageAnalyzer as a pipeline step fed by manifest
 * resolving configurations and reports it as the branch's entry step.
 */
using System;
using Autofac;
using Autofac.Features.AttributeFilters;
using Peldera.SourceResolver.DependencyManagerServices.Carthage;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.PackageDownloader.PackageServices;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Local;
using System.Collections.Generic;
using Peldera.SourceResolver.Pipeline.Common.Steps;

namespace Peldera.SourceResolver.Pipeline.Common.Modules
{
    public sealed class CarthageResolutionModule<TContext> : Module, IBranchModule where TContext : IScanContext
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Each service is registered per dependency, so Autofac builds a fresh instance for
            // every component that resolves it.
            builder.RegisterType<CarthageHierarchyBuilder>().As<ICarthageHierarchyBuilder>().InstancePerDependency();
            builder.RegisterType<CarthagePackageDownloaderService>().As<ICarthagePackageDownloaderService>().InstancePerDependency();
            builder.RegisterType<CarthageGithubPackageService>().As<ICarthageGithubPackageService>().InstancePerDependency();
            builder.RegisterType<CarthageBinaryPackageService>().As<ICarthageBinaryPackageService>().InstancePerDependency();
            builder.RegisterType<CarthageGitPackageService>().As<ICarthageGitPackageService>().InstancePerDependency();
            builder.RegisterPipelineStep<CarthageAnalyzer<TContext>, ManifestResolvingConfiguration, TContext>();
        }

        /// <summary>
        /// The analyzer is the only entry step, so configurations routed to this branch go straight
        /// to it.
        /// </summary>
        public IEnumerable<Type> BranchInputStepTypes => new[] { typeof(CarthageAnalyzer<TContext>) };
    }
}
