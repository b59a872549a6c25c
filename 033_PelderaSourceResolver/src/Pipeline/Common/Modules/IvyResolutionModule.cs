/*
 * Registers the Ivy report file parser plus an Ivy activator fed by manifest resolving
 * configurations and an Ivy analyzer fed by DependencyCommandOutput<IvyCli>.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Peldera.SourceResolver.IvyResolution;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Local;
using Peldera.SourceResolver.Services;
using Peldera.SourceResolver.Pipeline.Common.Steps;

namespace Peldera.SourceResolver.Pipeline.Common.Modules
{
    public sealed class IvyResolutionModule<TContext> : Module, IBranchModule where TContext : IScanContext
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<IvyReportFileParser>().As<IIvyReportFileParser>().InstancePerDependency();
            builder.RegisterPipelineStep<IvyActivator<TContext>, ManifestResolvingConfiguration, TContext>();
            builder.RegisterPipelineStep<IvyAnalyzer<TContext>, DependencyCommandOutput<IvyCli>, TContext>();
        }

        /// <summary>
        /// The activator is the single entry step; configurations are not sent to the analyzer
        /// directly.
        /// </summary>
        public IEnumerable<Type> BranchInputStepTypes => new[] { typeof(IvyActivator<TContext>) };
    }
}
