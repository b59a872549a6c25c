/*
 * Registers this assembly's types with Autofac. Pre-processor and fallback template types are left
 * out of the assembly scan and registered one by one under string keys instead, so a consumer can
 * pick one by name through an IIndex, as the analyzer does for "CommentsPreProcessor".
 */
using System.Linq;
using Autofac;
using Peldera.SourceResolver.Gradle.Fallback.Templates;
using Peldera.SourceResolver.Gradle.PreProcessors;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Gradle
{
    public sealed class GradleRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Every other type in the assembly is exposed under all of its interfaces, with a new
            // instance for each resolve.
            builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
                .Where(t => !t.GetInterfaces().Contains(typeof(IPreProcessor)))
                .Where(t => !t.GetInterfaces().Contains(typeof(IFallbackTemplate)))
                .AsImplementedInterfaces()
                .InstancePerDependency();

            // This name matches the DependencyResolver string that the resolution configuration
            // and the resolve options carry.
            builder.RegisterType<GradleDependencyResolver>()
                .Named<IDependencyResolver>("GradleDependencyResolver");

            builder.RegisterType<CommentsPreProcessor>().Keyed<IPreProcessor>("CommentsPreProcessor")
                .AsSelf()
                .InstancePerDependency();
            builder.RegisterType<DeprecatedMethodsPreProcessor>().Keyed<IPreProcessor>("DeprecatedMethodsPreProcessor")
                .AsSelf()
                .InstancePerDependency();
            builder.RegisterType<CommonTemplate>().Keyed<IFallbackTemplate>("CommonTemplate")
                .AsSelf()
                .InstancePerDependency();
            builder.RegisterType<AndroidTemplate>().Keyed<IFallbackTemplate>("AndroidTemplate")
                .AsSelf()
                .InstancePerDependency();
        }
    }
}
