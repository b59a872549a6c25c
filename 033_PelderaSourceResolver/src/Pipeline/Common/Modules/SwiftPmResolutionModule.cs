/*
 * Adds a Swift Package Manager branch to the pipeline, made of an activator step and an analyzer
 * step. The activator takes a manifest resolving configuration. The analyzer takes command output
 * typed by SwiftPmCli. BranchInputStepTypes marks the activator as the branch's only entry step.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Autofac.Pipeline;
using Peldera.Pipeline;
using Peldera.SourceResolver.DI;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common.Steps;
using Peldera.SourceResolver.Pipeline.Local;
using Peldera.SourceResolver.Services;
using Peldera.SourceResolver.SwiftPmResolution;

namespace Peldera.SourceResolver.Pipeline.Common.Modules
{
    public sealed class SwiftPmResolutionModule<TContext> : Module, IBranchModule
        where TContext : IScanContext
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterPipelineStep<SwiftPmActivator<TContext>, ManifestResolvingConfiguration, TContext>();
            builder.RegisterPipelineStep<SwiftPmAnalyzer<TContext>, DependencyCommandOutput<SwiftPmCli>, TContext>();
        }

        /// <summary>
        /// The getter builds a new array on each read. Only the activator is listed, so the
        /// analyzer is reached only through the branch.
        /// </summary>
        public IEnumerable<Type> BranchInputStepTypes => new[] {typeof(SwiftPmActivator<TContext>)};
    }
}
