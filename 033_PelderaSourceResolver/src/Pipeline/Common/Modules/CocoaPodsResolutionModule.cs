/*
 * Registers PodfileLockParser and two CocoaPods pipeline steps: an activator that takes manifest
 * resolving configurations and an analyzer that takes DependencyCommandOutput<CocoaPodsCli>.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Peldera.SourceResolver.CocoaPodsResolution;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Local;
using Peldera.SourceResolver.Services;
using Peldera.SourceResolver.Pipeline.Common.Steps;

namespace Peldera.SourceResolver.Pipeline.Common.Modules
{
    public sealed class CocoaPodsResolutionModule<TContext> : Module, IBranchModule where TContext : IScanContext
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<PodfileLockParser>().As<IPodfileLockParser>().InstancePerDependency();
            builder.RegisterPipelineStep<CocoaPodsActivator<TContext>, ManifestResolvingConfiguration, TContext>();
            builder.RegisterPipelineStep<CocoaPodsAnalyzer<TContext>, DependencyCommandOutput<CocoaPodsCli>, TContext>();
        }

        /// <summary>
        /// Only the activator is an entry step; the analyzer's input is command output rather than
        /// configurations.
        /// </summary>
        public IEnumerable<Type> BranchInputStepTypes => new[] { typeof(CocoaPodsActivator<TContext>) };
    }
}
