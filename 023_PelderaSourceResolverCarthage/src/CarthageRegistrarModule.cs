/*
 * Registers every type in AssemblyAnchor's assembly against its interfaces, with a fresh instance
 * per resolve. It also adds the resolver under the key "CarthageDependencyResolver", the name
 * CarthageResolutionConfiguration gives, and registers the GitHub client balancer.
 */
using Autofac;
using Peldera.SourceResolver.GitHubClientBalancer.Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

using Peldera.SourceResolver.Carthage.Services;

namespace Peldera.SourceResolver.Carthage
{
    public sealed class CarthageRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
                .AsImplementedInterfaces()
                .InstancePerDependency();

            builder.RegisterType<CarthageDependencyResolver>()
                .Named<IDependencyResolver>("CarthageDependencyResolver");

            builder.RegisterGithubClientBalancer();
        }
    }
}
