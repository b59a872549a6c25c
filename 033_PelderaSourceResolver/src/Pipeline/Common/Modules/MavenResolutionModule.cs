/*
 * Registers two Maven paths: MavenActivator and NativeMavenApiActivator both take manifest
 * resolving configurations, and their analyzers take command output tagged MavenCli or
 * NativeMavenApi. A further MavenResolutionResultsConvertor step takes
 * MavenDependencyServiceResolutionResult values.
 */
using System;
using Autofac;
using System.Collections.Generic;
using Peldera.SourceResolver.DependencyManagerServices.Maven;
using Peldera.SourceResolver.DependencyManagerServices.Maven.MavenResolution;
using Peldera.SourceResolver.DependencyManagerServices.Maven.MavenApi;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Local;
using Peldera.SourceResolver.Services;
using Peldera.SourceResolver.Pipeline.Common.Steps;

namespace Peldera.SourceResolver.Pipeline.Common.Modules
{
    public sealed class MavenResolutionModule<TContext> : Module, IBranchModule where TContext : IScanContext
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterPipelineStep<MavenActivator<TContext>, ManifestResolvingConfiguration, TContext>();
            builder.RegisterPipelineStep<NativeMavenApiActivator<TContext>, ManifestResolvingConfiguration, TContext>();
            builder.RegisterPipelineStep<MavenAnalyzer<TContext>, DependencyCommandOutput<MavenCli>, TContext>();
            builder.RegisterPipelineStep<NativeMavenApiAnalyzer<TContext>, DependencyCommandOutput<NativeMavenApi>, TContext>();
            builder.RegisterPipelineStep<MavenResolutionResultsConvertor<TContext>, MavenDependencyServiceResolutionResult, TContext>();
        }

        /// <summary>
        /// Both activators are listed as entry steps, unlike the other resolution modules which
        /// list one; the analyzers and the convertor take other input types.
        /// </summary>
        public IEnumerable<Type> BranchInputStepTypes => new[] { typeof(MavenActivator<TContext>), typeof(NativeMavenApiActivator<TContext>) };
    }
}
