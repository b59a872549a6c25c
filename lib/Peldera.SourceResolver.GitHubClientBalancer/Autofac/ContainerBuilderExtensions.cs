using Autofac;
using Peldera.Infra;

namespace Peldera.SourceResolver.GitHubClientBalancer.Autofac;

public static class ContainerBuilderExtensions
{
    /// <summary>
    /// One balancer for the container, so the use of each client is counted across resolutions.
    /// </summary>
    public static ContainerBuilder RegisterGithubClientBalancer(this ContainerBuilder builder)
    {
        builder.RegisterConfiguration<IGithubClientBalancerConfiguration>();
        builder.RegisterType<GithubClientBalancer>().As<IClientBalancer<GithubServiceClient>>().SingleInstance();
        return builder;
    }
}
