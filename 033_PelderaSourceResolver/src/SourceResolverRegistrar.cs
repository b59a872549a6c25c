/*
 * Autofac module that wires the source resolver's services. Load registers every interface
 * implementation in the assembly per dependency and picks one sandbox template manager from
 * container configuration. It adds CloudScanExecutor only as a fallback, then pulls in each
 * package manager's module, infrastructure and folder analysis. Several choices are made from
 * environment configuration while the container is built, so changing those settings takes effect
 * only in a newly built container.
 */
using System.Threading;
using Autofac;
using Autofac.Core.Registration;
using Peldera.Infra;
using Peldera.SourceResolver.Bower;
using Peldera.SourceResolver.Carthage;
using Peldera.SourceResolver.Carthage.Cache;
using Peldera.SourceResolver.CocoaPods;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Composer;
using Peldera.SourceResolver.Cpan;
using Peldera.SourceResolver.ElasticClient;
using Peldera.SourceResolver.FolderAnalysis;
using Peldera.SourceResolver.Gradle;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Ivy;
using Peldera.SourceResolver.Maven;
using Peldera.SourceResolver.Npm;
using Peldera.SourceResolver.Nuget;
using Peldera.SourceResolver.Pip;
using Peldera.SourceResolver.Poetry;
using Peldera.SourceResolver.PredictScanTime;
using Peldera.SourceResolver.Pub;
using Peldera.SourceResolver.RubyGems;
using Peldera.SourceResolver.Sbt;
using Peldera.SourceResolver.ScanResults;
using Peldera.SourceResolver.Unity;
using Peldera.SourceResolver.Yarn;
using MediatR;
using IContainerConfig = Peldera.SourceResolver.CommandExecution.Container.IContainerConfig;

namespace Peldera.SourceResolver;

public sealed class SourceResolverRegistrar : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Every resolved CancellationToken is CancellationToken.None, so services that take one as
        // a dependency cannot be cancelled through it.
        builder.Register(context => CancellationToken.None).As<CancellationToken>();

        // The sandbox types are excluded here so that only the Kubernetes or the Docker template
        // manager is registered, by RegisterSandboxTemplate. CloudScanExecutor is excluded so it can be added
        // only as a fallback.
        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
            .Except<CloudScanExecutor>()
            .Except<ScanResultsObfuscator>()
            .Except<SandboxManagement.Kubernetes.SecureTemplateManager>()
            .Except<SandboxManagement.Docker.SecureTemplateManager>()
            .AsImplementedInterfaces()
            .InstancePerDependency();

        // Runs after the assembly scan, which excludes both template managers, so exactly one of
        // them ends up registered.
        RegisterSandboxTemplate(builder);

        // IfNotRegistered keeps CloudScanExecutor out whenever an earlier registration, such as
        // one from the assembly scan, already provides IScanExecutor.
        builder.RegisterType<CloudScanExecutor>()
            .AsImplementedInterfaces()
            .IfNotRegistered(typeof(IScanExecutor));

        RegisterPackageManagers(builder);
        RegisterScanResultsClient(builder);

        builder.RegisterModule<InfrastructureRegistrar>();
        builder.RegisterModule<FolderAnalysisRegistrar>();

        RegisterCommandOutput(builder);
        RegisterScanTimePredictor(builder);
        builder.RegisterConfiguration<ICarthageCacheConfiguration>();
    }

    private static void RegisterPackageManagers(ContainerBuilder builder)
    {
        builder.RegisterModule<NpmRegistrarModule>();
        builder.RegisterModule<PipRegistrarModule>();
        builder.RegisterModule<SbtRegistrarModule>();
        builder.RegisterModule<IvyRegistrarModule>();
        builder.RegisterModule<YarnRegistrarModule>();
        builder.RegisterModule<NugetRegistrarModule>();
        builder.RegisterModule<MavenRegistrarModule>();
        builder.RegisterModule<BowerRegistrarModule>();
        builder.RegisterModule<GradleRegistrarModule>();
        builder.RegisterModule<SwiftPm.SwiftPmRegistrarModule>();
        builder.RegisterModule<CarthageRegistrarModule>();
        builder.RegisterModule<ComposerRegistrarModule>();
        builder.RegisterModule<CocoaPodsRegistrarModule>();
        builder.RegisterModule<PubRegistrarModule>();
        builder.RegisterModule<CpanRegistrarModule>();
        builder.RegisterModule<GoModules.GoModulesRegistrarModule>();
        builder.RegisterModule<RubyGemsRegistrarModule>();
        builder.RegisterModule<PoetryRegistrarModule>();
        builder.RegisterModule<UnityRegistrarModule>();
        builder.RegisterModule<Docker.DockerRegistrarModule>();

        // Registered explicitly with no lifetime given, so Autofac's default of a new instance per
        // dependency applies.
        builder.RegisterType<PackageManagersDomain.ConfigurationManager.Services.RegistriesConfiguration>()
            .As<PackageManagersDomain.IRegistriesConfiguration>();

        builder.RegisterModule<PackageManagersDomain.PackageManagersDomainRegistrar>();
    }

    private static void RegisterScanResultsClient(ContainerBuilder builder)
    {
        builder.RegisterType<ScanResultsProvider>().As<IScanResultsProvider>();
        builder.RegisterType<ScanResultsClient>().As<IScanResultsClient>();
        // The obfuscator stands around the provider it takes, so evidences pass through it first.
        builder.RegisterDecorator<ScanResultsObfuscator, IScanResultsProvider>();
    }

    private static void RegisterCommandOutput(ContainerBuilder builder)
    {
        // The storage config is read while the container is built, so the flag decides once, for
        // the container's whole life, whether command output is stored.
        var storageConfig = builder.RegisterConfiguration<IStorageConfig>();

        if (!storageConfig.EnableCommandOutputStorage)
        {
            // With storage disabled, ICommandExecutor resolves without the WriteToS3 decorator.
            return;
        }

        // When enabled, every resolved ICommandExecutor is wrapped by WriteToS3.
        builder.RegisterDecorator<
                CommandExecution.Decorators.WriteToS3, CommandExecution.ICommandExecutor>();
    }

    private static void RegisterScanTimePredictor(ContainerBuilder builder)
    {
        // Loaded once from environment variables at build time and then served as a single shared
        // instance for all of its interfaces.
        var elasticConfig =
            ConfigurationProvider.LoadFromEnvironmentVariables<IElasticConfig>();

        builder.Register(_ => elasticConfig).AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<ScaElasticClient>().As<IScaElasticClient>();
        builder.RegisterType<PredictScanTimeService>().As<IPredictScanTimeService>();
    }

    private static void RegisterSandboxTemplate(ContainerBuilder builder)
    {
        // IsKubernetes, read once from environment variables here, selects the template manager,
        // so switching runtimes needs a new container.
        var containerConfig =
            ConfigurationProvider.LoadFromEnvironmentVariables<IContainerConfig>();
        // The debugger configuration is registered on both paths.
        builder.RegisterConfiguration<SandboxManagement.IDebuggerConfiguration>();

        if (containerConfig.IsKubernetes)
        {
            builder
                .RegisterType<SandboxManagement.Kubernetes.SecureTemplateManager>()
                .AsImplementedInterfaces()
                .InstancePerDependency();
            // Both Kubernetes configurations are registered only on this path, so nothing may
            // depend on them when IsKubernetes is false.
            builder.RegisterConfiguration<SandboxManagement.Kubernetes.IEnvironmentConfiguration>();
            builder.RegisterConfiguration<SandboxManagement.Kubernetes.IKubernetesConfiguration>();

            return;
        }

        // Default path when IsKubernetes is false: the Docker template manager, one instance per
        // dependency.
        builder
            .RegisterType<SandboxManagement.Docker.SecureTemplateManager>()
            .AsImplementedInterfaces()
            .InstancePerDependency();
    }
}
