using Autofac;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using FileSystem = Peldera.SourceResolver.Infrastructure.FileSystem.FileSystem;

namespace Peldera.SourceResolver.Infrastructure
{
    /// <summary>
    /// Autofac module that wires the shared infrastructure services into the container.
    /// </summary>
    public sealed class InfrastructureRegistrar : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // These three give every resolving component its own instance, so none of them is
            // shared between consumers.
            builder.RegisterType<ClientProxyService>().As<IClientProxyService>().InstancePerDependency();
            builder.RegisterType<FileSystem>().As<IFileSystem>().InstancePerDependency();
            builder.RegisterType<RestClient>().As<IRestClient>().InstancePerDependency();
            // Singletons are fine for the three providers because each keeps its value in an
            // AsyncLocal, so one instance still hands each async flow its own context.
            builder.RegisterType<UserContextProvider>().As<IUserContextProvider>().SingleInstance();
            builder.RegisterType<ScanArgumentsProvider>().As<IScanArgumentsProvider>().SingleInstance();
            builder.RegisterType<ProjectContextProvider>().As<IProjectContextProvider>().SingleInstance();
        }
    }
}
