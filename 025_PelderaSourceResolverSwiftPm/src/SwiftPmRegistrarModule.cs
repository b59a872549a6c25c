/*
 * Registers every type in the SwiftPM assembly under its interfaces, with a new instance per
 * resolve, plus the resolver under the name SwiftDependencyResolver that the configuration and
 * options use.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.SwiftPm
{
    public sealed class SwiftPmRegistrarModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
                .AsImplementedInterfaces().InstancePerDependency();
            builder.RegisterType<SwiftDependencyResolver>()
                .Named<IDependencyResolver>(nameof(SwiftDependencyResolver));
        }
    }
}
