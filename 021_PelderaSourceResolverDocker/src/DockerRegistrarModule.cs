using System.Reflection;
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Docker
{
    public sealed class DockerRegistrarModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Every interface implementation in the assembly is registered, so each resolver
            // strategy is picked up as an ILayerPackageResolver without listing it here.
            builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
                .AsImplementedInterfaces()
                .InstancePerDependency();

            // The name must match DependencyResolver in DockerResolutionConfiguration and the name
            // in DockerResolveOptions, because the resolver is looked up by that string.
            builder.RegisterType<DockerDependencyResolver>()
                .Named<IContainerResolver>(nameof(DockerDependencyResolver));
        }
    }
}
