using System.Reflection;
using Autofac;
using Peldera.Infra;
using Peldera.SourceResolver.CommandExecution.Decorators;
using Peldera.SourceResolver.Docker.ImageResolver;
using Peldera.SourceResolver.Docker.ImageResolver.LogHandler;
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
                .Except<ImageResolverS3LogDecorator>()
                .AsImplementedInterfaces()
                .InstancePerDependency();

            // The CLI's log files go to S3 only when a bucket is configured; otherwise
            // ImageResolverLogHandler logs where they are.
            if (!string.IsNullOrEmpty(ConfigurationProvider.LoadFromEnvironmentVariables<IWriteToS3Configuration>().BucketName))
            {
                builder.RegisterType<ImageResolverS3LogDecorator>().As<IImageResolverLogHandler>().InstancePerDependency();
            }

            // The name must match DependencyResolver in DockerResolutionConfiguration and the name
            // in DockerResolveOptions, because the resolver is looked up by that string. The scan
            // resolves through ImageResolverCli: DockerDependencyResolver's steps run there, with the
            // rpm packages, the settings files, the scan's image list and its proxy besides.
            builder.RegisterType<ImageResolverClient>()
                .Named<IContainerResolver>(nameof(DockerDependencyResolver));
        }
    }
}
