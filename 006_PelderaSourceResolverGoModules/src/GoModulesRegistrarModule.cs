/*
 * Registers every type in the assembly of AssemblyAnchor under its implemented interfaces, with a
 * new instance per resolve. It also registers the resolver as an IDependencyResolver named after
 * its class, the key that GoModulesResolutionConfiguration exposes.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.GoModules
{
    public sealed class GoModulesRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
                .AsImplementedInterfaces()
                .InstancePerDependency();

            builder.RegisterType<GoModulesDependencyResolver>().Named<IDependencyResolver>(nameof(GoModulesDependencyResolver));
        }
    }
}
