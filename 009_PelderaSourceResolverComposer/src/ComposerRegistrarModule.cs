/*
 * Registers this assembly's types with Autofac. Every type is registered as its interfaces with a
 * new instance per request. The resolver is registered under a name matching the configuration's
 * DependencyResolver string, and the fallback service is registered as itself for its Factory
 * delegate.
 */
using Autofac;
using Peldera.SourceResolver.Composer.Services;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Composer
{
    public sealed class ComposerRegistrarModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
                .AsImplementedInterfaces()
                .InstancePerDependency();

            builder.RegisterType<ComposerDependencyResolver>()
                .Named<IDependencyResolver>(nameof(ComposerDependencyResolver));
            
            builder.RegisterType<ComposerPartialResultFallbackService>()
                .AsSelf()
                .InstancePerDependency();
        }
    }
}
