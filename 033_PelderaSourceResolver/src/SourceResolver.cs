/*
 * Runs a dependency scan for a project. The public ScanProjectAsync validates its input and has
 * the scan settings builder set up the scan and build the user and project contexts. It then sends
 * a MediatR info request for each recognised execution environment. Finally it resolves a scan
 * executor from a fresh Autofac lifetime scope and times its run under "ScanTime". The contexts
 * are shared state and are cleared in a finally block once the scan returns or throws. The other
 * entry points check whether a project already is a ScaResolver result, create a sandbox, and log
 * a sandbox's events, each from its own child scope.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Bower;
using Peldera.SourceResolver.Carthage;
using Peldera.SourceResolver.CocoaPods;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Composer;
using Peldera.SourceResolver.Cpan;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.SandboxManagement;
using Peldera.SourceResolver.SandboxManagement.Kubernetes.Exceptions;
using Peldera.SourceResolver.ScaResolverResults;
using Peldera.SourceResolver.ScanResults;
using MediatR;
using ISourceResolver = Peldera.SourceResolver.Interfaces.ISourceResolver;

namespace Peldera.SourceResolver;

[ExcludeFromCodeCoverage]
public sealed class SourceResolver : ISourceResolver
{
    private readonly IScanSettingsBuilder _scanSettingsBuilder;
    /// <summary>
    /// Root scope from which every operation opens a child lifetime scope, so services resolved for
    /// one call are disposed when that call ends.
    /// </summary>
    private readonly ILifetimeScope _context;
    /// <summary>
    /// Dispatches the per-technology execution environment info requests built by
    /// GetExecutionEnvironmentInfoRequest.
    /// </summary>
    private readonly IMediator _mediator;
    private readonly IExtendedLogger _logger;

    public SourceResolver(ILifetimeScope context,
        IMediator mediator,
        IExtendedLogger logger,
        IScanSettingsBuilder scanSettingsBuilder)
    {
        _logger = logger;
        _context = context;
        _mediator = mediator;
        _scanSettingsBuilder = scanSettingsBuilder;
    }

    public async Task<SourceResolverResult> ScanProjectAsync(string projectPath,
        string internalExecutionId,
        ScanArguments scanArguments,
        IReadOnlyCollection<ExecutionEnvironment> executionEnvironments)
    {
        // Delegates with an empty PrivateDependencyInfo, so callers without private dependency
        // data take the same path.
        return await ScanProjectAsync(projectPath, internalExecutionId, scanArguments, executionEnvironments,
            new PrivateDependencyInfo());
    }

    public async Task<SourceResolverResult> ScanProjectAsync(string projectPath,
        string internalExecutionId,
        ScanArguments scanArguments,
        IReadOnlyCollection<ExecutionEnvironment> executionEnvironments,
        IPrivateDependencyInfo privateDependencyInfo)
    {
        // Both checks run before any context is set up, so invalid input throws before there is
        // anything to clean.
        Ensure.NotNull(nameof(scanArguments), scanArguments);
        Ensure.NotNullOrWhitespace(nameof(projectPath), projectPath);

        // The id is written onto the arguments before they are handed to the settings builder, so
        // every later step that reads scanArguments sees it.
        scanArguments.InternalExecutionId = internalExecutionId;

        _scanSettingsBuilder.SetupScan(scanArguments);
        // The builder calls run in this order: SetupScan, then InitializeContexts, then
        // SetupScanContexts with the two contexts returned here.
        var (userContext, projectContext) = await _scanSettingsBuilder.InitializeContexts(
            scanArguments, privateDependencyInfo, projectPath);

        _scanSettingsBuilder.SetupScanContexts(projectContext, userContext);

        // Environment info is diagnostic: a failing request is logged and the scan still runs,
        // while cancellation propagates. Because the loop sits inside the try, one failure also
        // skips the environments after it.
        try
        {
            foreach (var environment in executionEnvironments)
            {
                var executionEnvironmentRequest = GetExecutionEnvironmentInfoRequest(environment);
                // Unrecognised keys yield null and send nothing.
                if (executionEnvironmentRequest is not null)
                {
                    await _mediator.Send(executionEnvironmentRequest);
                }
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.Error("Unable to check execution environments info.", e);
        }
        IScanExecutor scanExecutor;

        try
        {
            // The scope and everything resolved from it are disposed asynchronously when the
            // method leaves, after the timed scan has completed.
            await using var scope = _context.BeginLifetimeScope();
            var executionTimeCollector = scope.Resolve<IExecutionTimeCollector>();
            scanExecutor = scope.Resolve<IScanExecutor>();
            // The executor's scan is run through the collector, so its duration is recorded under
            // the "ScanTime" label.
            return
                await executionTimeCollector.CollectExecutionTimeAsync<SourceResolverResult>(
                    () => scanExecutor.ScanProjectAsync(executionEnvironments), "ScanTime");
        }
        finally
        {
            // Runs on success and on failure of the scan, so the contexts set up above are cleared
            // either way.
            _scanSettingsBuilder.CleanScanContexts();
        }
    }

    /// <summary>
    /// Callers get the checker's result when there is one and null when there is not. A check that
    /// throws is logged and yields an empty, non-null SourceResolverResult instead of null.
    /// </summary>
    public async Task<SourceResolverResult> CheckIfScaResolverResult(ScanArguments scanArguments, string projectPath)
    {
        try
        {
            await using var scope = _context.BeginLifetimeScope();
            var scaResolverChecker = scope.Resolve<IScaResolverChecker>();
            var projectScaResolverResult = await scaResolverChecker.CheckIfItComesFromScaResolver(projectPath);
            
            if (projectScaResolverResult is not null)
            {
                return projectScaResolverResult;
            }
        }
        catch (Exception e)
        {
            _logger.Error("Error checking if the received zip is a result from ScaResolver.", e);
            return new SourceResolverResult();
        }

        return null;
    }

    /// <summary>
    /// Resolves the sandbox creator from a child scope and returns its string result. Failures are
    /// logged and rethrown to the caller, and the finally clears the scan contexts on every
    /// outcome.
    /// </summary>
    public async Task<string> CreateSandbox(SandboxParameters sandboxParameters)
    {
        try
        {
            await using var scope = _context.BeginLifetimeScope();
            var sandboxCreator = scope.Resolve<ISandboxCreator>();
            return await sandboxCreator.CreateSandbox(sandboxParameters);
        }
        catch (StartingSandboxException ex)
        {
            // This catch comes before the general one, so a StartingSandboxException also attaches
            // its Result to the log entry.
            _logger.Error("Error creating the sandbox the scan was not performed.", ex, ex.Result);
            throw;
        }
        catch (Exception e)
        {
            _logger.Error("Error creating the sandbox the scan was not performed.", e);
            throw;
        }
        finally
        {
            _scanSettingsBuilder.CleanScanContexts();
        }
    }

    /// <summary>
    /// Any failure while fetching the events is logged and swallowed, so callers never get an
    /// exception from here.
    /// </summary>
    public async Task LogSandboxEvents(string resourceName)
    {
        try
        {
            await using var scope = _context.BeginLifetimeScope();
            var sandboxCreator = scope.Resolve<ISandboxCreator>();
            var sandboxEvents = await sandboxCreator.GetSandboxEvents(resourceName);
            _logger.Info("Events triggered in the cluster for this resource.", sandboxEvents);
        }
        catch (Exception e)
        {
            _logger.Error("Error getting the sandbox events.", e);
        }
    }

    /// <summary>
    /// Maps an environment's Key to the MediatR request for that technology, matching keys exactly
    /// in upper case. NPM is split by Env: the guarded arm is tried first, so Env "Lerna" gives a
    /// Lerna request and any other Env a plain NPM one. Every other key returns null despite the
    /// non-nullable return type.
    /// </summary>
    private static IRequest GetExecutionEnvironmentInfoRequest(ExecutionEnvironment executionEnvironment)
    {
        var technologyEnv = executionEnvironment.Env;

        return executionEnvironment.Key switch
        {
            "BOWER" => new BowerExecutionEnvironmentInfoRequest(executionEnvironment),
            "COCOAPODS" => new CocoaPodsExecutionEnvironmentInfoRequest(executionEnvironment),
            "COMPOSER" => new ComposerExecutionEnvironmentInfoRequest(executionEnvironment),
            "CPAN" => new CpanExecutionEnvironmentInfoRequest(executionEnvironment),
            "GOMODULES" => new GoModules.GoModulesExecutionEnvironmentInfoRequest(executionEnvironment),
            "GRADLE" => new Gradle.GradleExecutionEnvironmentInfoRequest(executionEnvironment),
            "IVY" => new Ivy.IvyExecutionEnvironmentInfoRequest(executionEnvironment),
            "MAVEN" => new Maven.MavenExecutionEnvironmentInfoRequest(executionEnvironment),
            "NPM" when technologyEnv == "Lerna" =>
                new Npm.LernaExecutionEnvironmentInfoRequest(executionEnvironment),
            "NPM" => new Npm.NpmExecutionEnvironmentInfoRequest(executionEnvironment),
            "NUGET" => new Nuget.NugetExecutionEnvironmentInfoRequest(executionEnvironment),
            "PYTHON" => new Pip.PipExecutionEnvironmentInfoRequest(executionEnvironment),
            "POETRY" => new Poetry.PoetryExecutionEnvironmentInfoRequest(executionEnvironment),
            "RUBYGEMS" => new RubyGems.RubyGemsExecutionEnvironmentInfoRequest(executionEnvironment),
            "SBT" => new Sbt.SbtExecutionEnvironmentInfoRequest(executionEnvironment),
            "SWIFTPM" => new SwiftPm.SwiftPmExecutionEnvironmentInfoRequest(executionEnvironment),
            "YARN" => new Yarn.YarnExecutionEnvironmentInfoRequest(executionEnvironment),
            _ => null!
        };
    }
}
