/*
 * This Autofac module registers the domain services.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.PackageManagersDomain
{
    /// <summary>
    /// Registers the domain services the resolvers share: each resolver gets its own tree builder.
    /// </summary>
    public sealed class PackageManagersDomainRegistrar : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // UsingConstructor pins the constructor that takes the feature-flag evaluator and the
            // logger. Without it, Autofac would pick the constructor with the most parameters it
            // can resolve.
            builder.RegisterType<DependencyResolutionService>()
                .As<IDependencyResolutionService>()
                .UsingConstructor(typeof(Infrastructure.FeatureFlags.ICustomFeatureFlagsEvaluator), typeof(Peldera.Logging.Abstractions.Interfaces.IExtendedLogger))
                .InstancePerDependency();
            builder.RegisterType<Services.ConfigurationFileProvider>()
                .As<Services.IConfigurationFileProvider>()
                .InstancePerDependency();
            // A single instance is shared by every resolution, so any state it keeps is shared
            // across all scans.
            builder.RegisterType<Services.JsonFileParser>().As<Services.IJsonFileParser>().SingleInstance();
            builder.RegisterType<StoreManifestFiles.StoreManifestFiles>().As<StoreManifestFiles.IStoreManifestFiles>()
                .InstancePerDependency();
        }
    }
}
