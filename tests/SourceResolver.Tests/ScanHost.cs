/*
 * Builds the dependency-injection container that scan tests run against, and sets up a scan's
 * project in it. Build fills in environment settings that the registrars read and registers
 * MediatR and Redis streams through a ServiceCollection. It then adds the registrar modules and
 * the host-supplied services on top. Tests call StartScan before resolving services that read the
 * scan arguments or project context.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using BusinessLogic.OperatingSystem;
using Microsoft.Extensions.DependencyInjection;
using Peldera.AwsInfra;
using Peldera.Distributed.Redis;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace SourceResolver.Tests;

/// <summary>
/// The container as examples/ScanFolder builds it: SourceResolverRegistrar and what the host hands
/// in (MediatR, the logger, command execution, the configuration, the platform, the file system,
/// the Redis cache and the S3 storage). Redis on 127.0.0.1:6379 is started by .ci/run.
/// </summary>
internal static class ScanHost
{
    /// <summary>
    /// Computed once, from this source file's build-time path.
    /// </summary>
    public static readonly string RepositoryRoot = FindRepositoryRoot();

    public static IContainer Build(IExtendedLogger logger)
    {
        // LogManager is process-wide, so only the first container that any test builds initialises
        // it.
        if (!LogManager.IsInitialized())
        {
            LogManager.Initialize(new ExtendedLoggerFactory(new CustomLoggerConfiguration { LogEventLevel = "Warning" }));
        }

        // Values already in the environment win, so a run can point the tests elsewhere; these
        // defaults only fill the gaps.
        SetIfUnset("RedisAddresses", "127.0.0.1:6379");
        SetIfUnset("ServiceName", "source-resolver-tests");
        SetIfUnset("RedisSharedS3Bucket", "source-resolver-tests");
        SetIfUnset("MinioServiceUrl", "http://127.0.0.1:5000");
        SetIfUnset("BucketName", "source-resolver-tests");
        SetIfUnset("CloudFrontDomain", "127.0.0.1");
        SetIfUnset("CloudFrontKeyPairId", "source-resolver-tests");
        SetIfUnset("CloudFrontPrivateKeyPath", "/dev/null");
        SetIfUnset("AWS_ACCESS_KEY_ID", "testing");
        SetIfUnset("AWS_SECRET_ACCESS_KEY", "testing");
        SetIfUnset("AWS_REGION", "us-east-1");

        var services = new ServiceCollection();
        services.AddMediatR(configuration => configuration.RegisterServicesFromAssemblyContaining<SourceResolverRegistrar>());
        services.AddRedisStreams();
        var builder = new ContainerBuilder();
        // The services are populated first so that the modules registered after them take
        // precedence, since Autofac resolves the last registration of a service.
        builder.Populate(services);
        builder.RegisterModule<SourceResolverRegistrar>();
        builder.RegisterModule<CommandExecutionRegistrar>();
        builder.RegisterModule<StorageRegistrar>();
        // The caller's logger is registered so that messages can be read back from it.
        builder.RegisterInstance(logger).As<IExtendedLogger>();
        builder.RegisterConfiguration<ISourceResolverConfiguration>();
        builder.RegisterType<OperatingSystemProvider>().As<IOperatingSystemProvider>().SingleInstance();
        builder.RegisterType<System.IO.Abstractions.FileSystem>().As<System.IO.Abstractions.IFileSystem>().SingleInstance();
        return builder.Build();
    }

    /// <summary>
    /// Makes the folder the current project of the scan, as the scan settings builder does.
    /// </summary>
    public static void StartScan(IComponentContext container, string projectPath, ScanArguments scanArguments)
    {
        // The arguments go to their provider first, and the project context is then built from the
        // same arguments.
        container.Resolve<IScanArgumentsProvider>().SetScanArguments(scanArguments);
        container.Resolve<IProjectContextProvider>().SetProjectContext(new ProjectContext(projectPath, scanArguments));
    }

    public static void CopyDirectory(string source, string target)
    {
        // Only files are enumerated, so empty directories are not copied. File.Copy does not
        // overwrite, so copying onto an existing file throws.
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
    }

    private static void SetIfUnset(string name, string value) =>
        Environment.SetEnvironmentVariable(name, Environment.GetEnvironmentVariable(name) ?? value);

    /// <summary>
    /// CallerFilePath supplies the path this file had at build time. Two levels up from
    /// tests/SourceResolver.Tests is the repository root, so the tests must run where the source
    /// tree still exists.
    /// </summary>
    private static string FindRepositoryRoot([System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sourceFile)!, "..", ".."));
}
