/*
 * Registers every type in the assembly holding AssemblyAnchor under its interfaces, with a new
 * instance per resolve, and also registers BowerDependencyResolver as an IDependencyResolver named
 * for Bower.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Bower
{
    public sealed class BowerRegistrarModule: Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly).AsImplementedInterfaces().InstancePerDependency();
            builder.RegisterType<BowerDependencyResolver>().Named<IDependencyResolver>(DependencyResolverName.BowerDependencyResolver);
        }
    }
}
