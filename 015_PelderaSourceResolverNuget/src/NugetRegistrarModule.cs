/*
 * Autofac module that registers every type in AssemblyAnchor's assembly under its interfaces, with
 * a new instance per resolve. It also registers both NuGet resolvers as named IDependencyResolver
 * services, using the names the resolution configurations return.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Nuget
{
    public sealed class NugetRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly).AsImplementedInterfaces()
                .InstancePerDependency();
            builder.RegisterType<NugetDependencyResolver>()
                .Named<IDependencyResolver>("NugetDependencyResolver");
            builder.RegisterType<NugetLegacyDependencyResolver>()
                .Named<IDependencyResolver>("NugetLegacyDependencyResolver");
        }
    }
}
