using System.Runtime.InteropServices;
using Autofac;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.FolderAnalysis;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;

namespace SourceResolverFoundation.Tests;

/// <summary>
/// The container as a host joins the foundation: the registrars of Infrastructure, folder
/// analysis, command execution and the package-managers domain, plus what the host hands in (the
/// logger, the configuration and the platform).
/// </summary>
internal static class FoundationContainer
{
    public static IContainer Build()
    {
        if (!LogManager.IsInitialized())
        {
            LogManager.Initialize(new ExtendedLoggerFactory(new CustomLoggerConfiguration { LogEventLevel = "Warning" }));
        }

        var builder = new ContainerBuilder();
        builder.RegisterModule<InfrastructureRegistrar>();
        builder.RegisterModule<FolderAnalysisRegistrar>();
        builder.RegisterModule<CommandExecutionRegistrar>();
        builder.RegisterModule<PackageManagersDomainRegistrar>();
        builder.RegisterInstance(LogManager.GetLogger(typeof(FoundationContainer))).As<IExtendedLogger>();
        builder.RegisterConfiguration<ISourceResolverConfiguration>();
        builder.RegisterType<RuntimeOperatingSystem>().As<IOperatingSystemProvider>().SingleInstance();
        return builder.Build();
    }

    /// <summary>
    /// Makes the folder the current project of the scan, as the scan settings builder does.
    /// </summary>
    public static void StartScan(IContainer container, string projectPath, ScanArguments scanArguments)
    {
        container.Resolve<IScanArgumentsProvider>().SetScanArguments(scanArguments);
        container.Resolve<IProjectContextProvider>().SetProjectContext(new ProjectContext(projectPath, scanArguments));
    }

    /// <summary>
    /// StartScan, and the scan's user made from the same arguments, whose environment the commands run in.
    /// </summary>
    public static void StartScanWithUser(IContainer container, string projectPath, ScanArguments scanArguments)
    {
        StartScan(container, projectPath, scanArguments);
        container.Resolve<IUserContextProvider>().SetUserContext(
            new DefaultUserContext(scanArguments, container.Resolve<IOperatingSystemProvider>()));
    }

    private sealed class RuntimeOperatingSystem : IOperatingSystemProvider
    {
        public bool IsWindows() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        public bool IsMacOs() => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        public bool IsLinux() => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
    }
}
