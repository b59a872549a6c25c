/*
 * Builds the Autofac container from which Program resolves the image resolver, the built-image
 * resolver and the Docker command executor. Configuration objects are registered first. Then every
 * type of two assemblies is registered under its implemented interfaces as a singleton, followed
 * by the file system, the REST client, the logger, the cache decorator and the command-line
 * service.
 */
using System.Reflection;
using Autofac;
using BusinessLogic;
using Peldera.SourceResolver.Docker.Cache;
using Peldera.SourceResolver.Docker.DockerHub;
using CommandLine;
using Peldera.SourceResolver.Infrastructure.CacheProvider;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using ImageResolverCli.Configuration;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.CommandLineExecution.Implementations;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using System.Runtime.CompilerServices;

namespace ImageResolverCli;

public class ContainerInitializer
{
    public static IContainer BuildContainer(IExtendedLogger logger)
    {
        var builder = new ContainerBuilder();
        // add configurations
        builder.RegisterConfiguration<IDockerHubConfiguration>();
        builder.RegisterConfiguration<IDockerCacheConfiguration>();

        // minio configuration
        var minioStorageConfiguration = new ConfigurationProvider().LoadFromEnvironmentVariables<IMinioStorageConfiguration>();
        // The Minio settings are read from environment variables once, when the container is
        // built, and that one instance is served under every interface it implements.
        builder.Register(_ => minioStorageConfiguration).AsImplementedInterfaces().SingleInstance();

        // Every type in the assembly that holds AssemblyAnchor is registered under all its
        // interfaces as a singleton, so each is shared for the whole run.
        builder
            .RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
            .AsImplementedInterfaces().SingleInstance();

        // The Docker part's steps that the jobs run through, and the file system and HTTP client they use.
        builder
            .RegisterAssemblyTypes(typeof(Peldera.SourceResolver.Docker.DockerResolveOptions).Assembly)
            .AsImplementedInterfaces().SingleInstance();
        // These are registered after the assembly scans, so under Autofac's last-registration-wins
        // rule they are the defaults for IFileSystem and IRestClient.
        builder.RegisterType<FileSystem>().As<IFileSystem>().SingleInstance();
        builder.RegisterType<RestClient>().As<Peldera.SourceResolver.Infrastructure.HttpRequests.IRestClient>().SingleInstance();


        // The logger comes from LoggerInitializer and is passed in, so Program and the resolved
        // services share one instance.
        builder.Register(_ => logger).AsImplementedInterfaces();
        
        // Register the distributed cache provider decorator
        builder.RegisterInstance(new DistributedCacheProviderDecorator())
            .AsImplementedInterfaces();
        // One instance per lifetime scope; resolved from the root container, as Program does, this
        // yields a single instance.
        builder.RegisterType<LocalCommandLineService>().As<ICommandLineService>().InstancePerLifetimeScope();
        

        return builder.Build();

    }

}
