/*
 * Registers the concrete types of this assembly under each interface they implement, with a new
 * instance per resolve. It also adds IvyDependencyResolver under the name IvyDependencyResolver,
 * the name the resolution configuration and options use.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using System.Reflection;
using Peldera.SourceResolver.Ivy.CommandExecutor;
using Peldera.SourceResolver.Ivy.Proxy;
using Peldera.SourceResolver.Ivy.Parser;
using Module = Autofac.Module;

namespace Peldera.SourceResolver.Ivy
{
    public sealed class IvyRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
                .AsImplementedInterfaces()
                .InstancePerDependency();

            builder.RegisterType<IvyDependencyResolver>()
                .Named<IDependencyResolver>("IvyDependencyResolver");

        }
    }
}
