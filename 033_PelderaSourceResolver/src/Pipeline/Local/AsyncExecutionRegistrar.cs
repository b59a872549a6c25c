/*
 * Top-level module for local async execution. It registers the connector and shared pipeline
 * modules for the same TContext, then adds command-line step wrappers and a tool validator.
 */
using System.Collections.Immutable;
using Autofac;
using Peldera.SourceResolver.Pipeline.Common.Modules;
using Peldera.SourceResolver.Services;

namespace Peldera.SourceResolver.Pipeline.Local
{
    public sealed class AsyncExecutionRegistrar<TContext> : Module where TContext : IProjectContext
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterModule<AsyncExecutionConnectorsModule<TContext>>();

            builder.RegisterModule<SharedPipelineModule<TContext>>();

            // The open generic wrapper serves every closed ICommandLineStep, and each resolve
            // creates a new instance.
            builder.RegisterGeneric(typeof(CommandLineStepWrapper<,>)).As(typeof(ICommandLineStep<,>)).InstancePerDependency();
            // A single validator instance serves the whole container.
            builder.RegisterType<CommandLineInstalledToolsValidator>().AsImplementedInterfaces().SingleInstance();
        }
    }
}
