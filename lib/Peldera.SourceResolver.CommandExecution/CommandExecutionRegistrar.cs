using Autofac;
using Peldera.Infra;
using Peldera.SourceResolver.CommandExecution.Abstractions;
using Peldera.SourceResolver.CommandExecution.Container;
using Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;
using Peldera.SourceResolver.CommandExecution.Decorators;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.CommandExecution.Local.Implementations;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver.CommandExecution;

/// <summary>
/// Registers the local command execution. Each resolved ICommandExecutor runs its commands
/// through the user context that is current when it is resolved; a Func&lt;IUserContext,
/// ICommandExecutor&gt; makes one for a given user context.
/// </summary>
public sealed class CommandExecutionRegistrar : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LocalCommandExecutor>()
            .As<ICommandExecutor>()
            .WithParameter((parameter, _) => parameter.ParameterType == typeof(IUserContext),
                (_, context) => context.Resolve<IUserContextProvider>().GetUserContext())
            .InstancePerDependency();
        builder.RegisterType<ProcessManager>().As<IProcessManager>().SingleInstance();
        builder.RegisterType<CancellationTokenProvider>().As<ICancellationTokenProvider>().InstancePerDependency();
        builder.RegisterConfiguration<IContainerConfig>();
        builder.RegisterConfiguration<IWriteToS3Configuration>();
        builder.RegisterType<ContainerNameFactory>().As<IContainerNameFactory>().SingleInstance();
        builder.RegisterType<ExecutionEnvironmentDataProvider>().As<IExecutionEnvironmentDataProvider>().InstancePerDependency();
    }
}
