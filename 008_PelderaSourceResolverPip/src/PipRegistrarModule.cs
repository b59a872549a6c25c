/*
 * Registers the pip components with Autofac. Each Python version gets one PipServiceFactory, keyed
 * by that version so PipDependencyResolver can look it up through IIndex. Types from this assembly
 * are registered under their interfaces, and the resolver itself is registered under its class
 * name.
 */
using Autofac;
using Autofac.Builder;
using Autofac.Features.Indexed;
using Autofac.Features.Scanning;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.Pip.Proxy;
using Peldera.SourceResolver.Pip.Services;

namespace Peldera.SourceResolver.Pip
{
    public sealed class PipRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // The two factories differ only in their commands provider; their other dependencies
            // are resolved from the container when the factory is built.
            builder.Register(context => new PipServiceFactory(new Pip2CommandsProvider(),
                    context.Resolve<CommandExecution.ICommandExecutor>(),
                    context.Resolve<IPipExtraArgumentsProvider>(),
                    context.Resolve<IScanArgumentsProvider>(),
                    context.Resolve<IPipProxyBuilder>(),
                    Logging.Logger.LogManager.GetLogger(typeof(PipServiceFactory))))
                .Keyed<IPipServiceFactory>(PythonVersion.Version2);

            builder.Register(context => new PipServiceFactory(new Pip3CommandsProvider(),
                    context.Resolve<CommandExecution.ICommandExecutor>(),
                    context.Resolve<IPipExtraArgumentsProvider>(),
                    context.Resolve<IScanArgumentsProvider>(),
                    context.Resolve<IPipProxyBuilder>(),
                    Logging.Logger.LogManager.GetLogger(typeof(PipServiceFactory))))
                .Keyed<IPipServiceFactory>(PythonVersion.Version3);

            // Types are exposed as all of their implemented interfaces, with a new instance
            // created on each resolve.
            builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
                .Where(t => !t.Assembly.GetName().Name.Equals(nameof(PipServiceFactory)))
                .AsImplementedInterfaces()
                .InstancePerDependency();

            // This name matches the DependencyResolver name that PipResolutionConfiguration and
            // PipResolveOptions report.
            builder.RegisterType<PipDependencyResolver>().Named<IDependencyResolver>(nameof(PipDependencyResolver));
        }
    }
}
