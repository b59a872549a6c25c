/*
 * Runs one dependency-resolution scan of a project folder through an asynchronous, port-based
 * pipeline and returns its result. Start first builds a nested Autofac lifetime scope holding the
 * per-scan user context, project context and scan arguments. It then subscribes to the pipeline's
 * result port and either returns a manifest file already in the project folder or sends a
 * folder-analysis request into the pipeline. In the second case it awaits the completion source
 * that the subscription fills. Building the contexts also assigns exclusive permissions on the
 * project path and records diagnostic values before the scope exists.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Autofac;
using Peldera.Common;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.UserManagement;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Pipeline.Local
{
    public sealed class AsyncDependenciesResolutionPipeline : IDependenciesResolutionPipeline
    {
        private readonly ISourceResolverContextProvider _sourceResolverContextProvider;
        private readonly IPermissionsManager _permissionsManager;
        private readonly ILifetimeScope _scope;
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;

        public AsyncDependenciesResolutionPipeline(
            ISourceResolverContextProvider sourceResolverContextProvider, 
            IPermissionsManager permissionsManager,
            ILifetimeScope scope, 
            IExtendedLogger logger,
            IFileSystem fileSystem)
        {
            _sourceResolverContextProvider = sourceResolverContextProvider;
            _permissionsManager = permissionsManager;
            _scope = scope;
            _logger = logger;
            _fileSystem = fileSystem;
        }
        public async Task<SourceResolverResult> Start(string projectPath, ScanArguments clientScanArguments)
        {
            // The nested scope is built first, and `await using` disposes it asynchronously only
            // when Start returns, after the awaited pipeline result.
            await using var nestedScope = await CreateNestedScope(clientScanArguments, projectPath);

            // Turns the callback-based result port into an awaitable task: the handler below
            // completes it with either the payload's error or its value.
            var sourceResolverCompletionSource = new TaskCompletionSource<SourceResolverResult>();
            // The handler is attached before any request is sent to the pipeline; the subscription
            // is disposed when Start exits on either return path.
            using var outputSubscription = nestedScope.Resolve<IInputPort<SourceResolverResult, Services.IProjectContext>>()
                                                      .Subscribe(payload =>
            {
                // SetException and SetResult throw if the source is already completed, so the
                // pipeline must publish a single result payload per scan.
                payload.HandleError((exc, _) => sourceResolverCompletionSource.SetException(exc));
                payload.HandleValue((value, _) => sourceResolverCompletionSource.SetResult(value));

                return Task.CompletedTask;
            });
            
            _logger.Info("Starting project folder scan", new
            {
                Path = projectPath,
                ScanArguments = clientScanArguments,
                AdditionalScanExcludePattern = PipelineConsts.AdditionalScanExcludePattern,
            });

            // When the project folder already contains a manifest file, its JSON is returned as
            // the result and no request is sent; the scope and subscription are still created and
            // disposed.
            var manifestFilePath = Path.Combine(projectPath, ScaResolver.ManifestFileName);
            if (_fileSystem.FileExists(manifestFilePath))
            {
                return JsonConvert.DeserializeObject<SourceResolverResult>(_fileSystem.ReadFile(manifestFilePath));
            }
            
            // Its combined pattern of every resolver's required files becomes the folder
            // analyzer's include pattern; a null user exclude pattern is replaced by an empty
            // ScanFilePattern.
            var dependencyResolutionManager = nestedScope.Resolve<IDependencyResolutionManager>();
            
            // send the directory path to the folder analyzer
            await nestedScope.Resolve<IOutputPort<FolderAnalyzerParameters, Services.IProjectContext>>()
                             .SendAsync(nestedScope.Resolve<IScanContextualPayloadFactory>()
                                                   .Create(nestedScope.Resolve<Services.IProjectContext>(),
                                                       new FolderAnalyzerParameters
                                                       {
                                                           IncludePattern = dependencyResolutionManager.GetAllResolverRequiredFilesPattern(),
                                                           ExcludePattern = PipelineConsts.AdditionalScanExcludePattern,
                                                           UserExcludePattern = clientScanArguments.ExcludePatterns ?? new ScanFilePattern(),
                                                       }));
            
            // Completes only when the subscription handler fires; an error payload surfaces here
            // as the exception thrown from this await.
            return await sourceResolverCompletionSource.Task;
        }

        /// <summary>
        /// Contexts are created first, which also assigns permissions and records diagnostics, and
        /// the per-scan registrations then go into a child of the injected scope.
        /// </summary>
        private async Task<ILifetimeScope> CreateNestedScope(ScanArguments scanArguments, string projectPath)
        {
            var (userContext, projectContext) = await InitializeContexts(scanArguments, projectPath);

            // We pass all the resources as instances because the nested scope is used during async pipelines execution. This way we overcome 'DisposedException'.
            return _scope.BeginLifetimeScope(builder =>
            {
                // Stored as a builder property so that the modules registered below can read the
                // partial-results flag while they register.
                builder.Properties.Add(DependencyResolverRegistrar.UsePartialResultsKey,
                    scanArguments.ShouldResolvePartialResults);
                
                builder.RegisterModule<SourceResolverRegistrar>();
                
                // The same arguments object is resolvable both as IScanArguments and as
                // ScanArguments, one instance for the nested scope.
                builder.RegisterInstance(scanArguments)
                       .As<IScanArguments>()
                       .AsSelf()
                       .SingleInstance();
                
                builder.RegisterInstance(userContext)
                       .AsImplementedInterfaces()
                       .SingleInstance();

                builder.RegisterInstance(projectContext)
                       .As<Services.IProjectContext>()
                       .SingleInstance();

                builder.RegisterModule<AsyncExecutionRegistrar<Services.IProjectContext>>();
            });
        }
        
        /// <summary>
        /// Order matters: the project context needs an await, and permissions and diagnostics both
        /// depend on contexts created just before them.
        /// </summary>
        private async Task<(UserManagement.IUserContext, Services.IProjectContext)> InitializeContexts(ScanArguments scanArguments, string projectPath)
        {
            var userContext = _sourceResolverContextProvider.GetUserContext(scanArguments);
            var projectContext = await _sourceResolverContextProvider.CreateProjectContext(projectPath, scanArguments);

            _permissionsManager.AssignExclusivePermissions(projectPath, userContext);

            InitializeDiagnostics(projectContext, scanArguments);

            return (userContext, projectContext);
        }

        private static void InitializeDiagnostics(Services.IProjectContext projectContext, ScanArguments scanArguments)
        {
            var currentDiagnosticsScope = projectContext.GetCurrentDiagnosticsScope();

            currentDiagnosticsScope.AddDiagnosticBoolValue("ShouldResolveDependenciesLocally", scanArguments.ShouldResolveDependenciesLocally);
            
            if (scanArguments.EnvironmentVariables != null)
            {
                // Only the variable names are recorded, not their values: keys PATH and HOME give
                // "PATH,HOME". A null dictionary skips this value entirely.
                currentDiagnosticsScope.AddDiagnosticStringValue("EnvironmentVariables", string.Join(",", scanArguments.EnvironmentVariables.Keys));
            }
            
            currentDiagnosticsScope.AddDiagnosticStringValue("ShouldResolvePartialResults", scanArguments.ShouldResolvePartialResults);
        }
    }
}
