/*
 * Registers the infrastructure services with an Autofac container, pairing each implementation
 * with the interface its consumers ask for. Services marked per dependency give every resolving
 * consumer its own new instance. The context and flag providers are single shared instances for
 * the whole container. The scan-arguments and user-context providers can still be shared because
 * they keep their value in an AsyncLocal, so each asynchronous flow sees only what it set.
 */
using Autofac;
using Peldera.SourceResolver.Infrastructure.DeltaScanContextConfiguration;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.Json;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.S3Storage;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using FileSystem = Peldera.SourceResolver.Infrastructure.FileSystem.FileSystem;

namespace Peldera.SourceResolver.Infrastructure
{
    public sealed class InfrastructureRegistrar : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Each resolve creates a fresh object, so these services carry no state from one
            // consumer to the next.
            builder.RegisterType<ClientProxyService>().As<IClientProxyService>().InstancePerDependency();
            builder.RegisterType<FileSystem.FileSystem>().As<IFileSystem>().InstancePerDependency();
            builder.RegisterType<RestClient>().As<IRestClient>().InstancePerDependency();
            // There is one instance for the container, so any per-scan state has to live inside
            // the provider itself.
            builder.RegisterType<UserContextProvider>().As<IUserContextProvider>().SingleInstance();
            builder.RegisterType<ScanArgumentsProvider>().As<IScanArgumentsProvider>().SingleInstance();
            builder.RegisterType<ProjectContextProvider>().As<IProjectContextProvider>().SingleInstance();
            builder.RegisterType<DeltaScanContextProvider>().As<IDeltaScanContextProvider>().SingleInstance();
            builder.RegisterType<FeatureFlagsProvider>().As<IFeatureFlagsProvider>().SingleInstance();
            builder.RegisterType<CustomFeatureFlagsEvaluator>().As<ICustomFeatureFlagsEvaluator>().InstancePerDependency();
            builder.RegisterType<ExecutionTimeCollector>().As<IExecutionTimeCollector>().InstancePerDependency();
            builder.RegisterType<ResultsDataCollector>().As<IResultsDataCollector>().InstancePerDependency();
            builder.RegisterType<CustomConverter>().As<ICustomConverter>().InstancePerDependency();
            // Used by the decorators that keep command output and tool logs in S3 when a bucket is set.
            builder.RegisterType<S3StorageService>().As<IS3StorageService>().SingleInstance();
        }
    }
}
