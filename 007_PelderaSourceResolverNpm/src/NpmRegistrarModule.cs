/*
 * Registers the concrete types of the npm assembly under each interface they implement, with a new
 * instance per resolve, and also NpmDependencyResolver as the IDependencyResolver named
 * "NpmDependencyResolver".
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Npm
{
    public sealed class NpmRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder
                .RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
                .AsImplementedInterfaces()
                .InstancePerDependency();

            builder.RegisterType<NpmDependencyResolver>().Named<IDependencyResolver>("NpmDependencyResolver");
        }
    }
}
