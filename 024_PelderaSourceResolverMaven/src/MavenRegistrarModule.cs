/*
 * Autofac module that registers every type in this assembly under its implemented interfaces,
 * giving a new instance for each resolve, and registers the resolver again under its name.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Maven;

public sealed class MavenRegistrarModule: Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();
            
        // The named registration is what a lookup by the DependencyResolver string finds.
        builder.RegisterType<MavenDependencyResolver>().Named<IDependencyResolver>(nameof(MavenDependencyResolver));
    }
}
