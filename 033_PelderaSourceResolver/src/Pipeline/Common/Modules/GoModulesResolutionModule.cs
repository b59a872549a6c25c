/*
 * Registers two Go modules steps: GoModulesActivator consumes manifest resolving configurations
 * and GoModulesAnalyzer consumes DependencyCommandOutput<GoModulesCli>; no extra services are
 * registered.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Peldera.SourceResolver.DependencyManagerServices.GoModules;
using Peldera.SourceResolver.DependencyManagerServices.GoModules.GoModulesResolution;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Local;
using Peldera.SourceResolver.Services;
using Peldera.SourceResolver.Pipeline.Common.Steps;

namespace Peldera.SourceResolver.Pipeline.Common.Modules
{
    public sealed class GoModulesResolutionModule<TContext> : Module, IBranchModule where TContext : IScanContext
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterPipelineStep<GoModulesActivator<TContext>, ManifestResolvingConfiguration, TContext>();
            builder.RegisterPipelineStep<GoModulesAnalyzer<TContext>, DependencyCommandOutput<GoModulesCli>, TContext>();
        }
        
        /// <summary>
        /// Only the activator is an entry step; the analyzer is reached through its command output
        /// input type, not through configurations.
        /// </summary>
        public IEnumerable<Type> BranchInputStepTypes => new[] { typeof(GoModulesActivator<TContext>) };
    }
}
