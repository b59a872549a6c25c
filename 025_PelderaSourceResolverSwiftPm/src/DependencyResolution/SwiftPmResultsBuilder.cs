/*
 * Builds SwiftPM dependency resolution results for each outcome by driving a shared dependency
 * resolution service. Every public method resets the service and sets the manifest path, the
 * SwiftPm module type and a status. It then ends resolution in the new or old tree form, chosen by
 * scan arguments captured at construction. GetResolutionResults runs inside a logger span and
 * parses command output with the report parser. The other three only record a status, and two of
 * them also record an error message.
 */
using System;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.SwiftPm.Parser;

namespace Peldera.SourceResolver.SwiftPm.DependencyResolution
{
    public sealed class SwiftPmResultsBuilder : ISwiftPmResultsBuilder
    {
        /// <summary>
        /// Stateful: every path resets it, sets fields in sequence and then ends resolution, so one
        /// result is built at a time.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly ISwiftPmReportParser _reportParser;
        private readonly IScanArguments _scanArguments;
        private readonly IExtendedLogger _logger;        

        public SwiftPmResultsBuilder(IDependencyResolutionService dependencyResolutionService, ISwiftPmReportParser reportParser, IScanArgumentsProvider scanArgumentsProvider, IExtendedLogger logger)
        {
            _dependencyResolutionService = dependencyResolutionService;
            // Scan arguments are fetched once; ShouldUseNewTreeStructure is read from this object
            // on every call.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _reportParser = reportParser;
            _logger = logger;
        }
        
        public DependencyResolutionResult GetResolutionResults(string manifestFileRelativePath, string commandOutput)
        {
            return _logger.CaptureSpan("SwiftPmResultsBuilder", () => BuildDependencyResolutionResult(manifestFileRelativePath, commandOutput), "CustomSpan");
        }

        /// <summary>
        /// Status Failed, with the given message recorded.
        /// </summary>
        public DependencyResolutionResult GetFailedResult(string manifestFileRelativePath, string errorMessage)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetMessage(errorMessage);
            _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
            return _scanArguments.ShouldUseNewTreeStructure ? _dependencyResolutionService.EndDependencyResolution() : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        /// <summary>
        /// Status NotSupported, with no message set.
        /// </summary>
        public DependencyResolutionResult GetShouldNotBeResolvedResult(string manifestFileRelativePath)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.NotSupported);
            return _scanArguments.ShouldUseNewTreeStructure ? _dependencyResolutionService.EndDependencyResolution() : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        /// <summary>
        /// Differs from GetFailedResult only in using status EnvironmentNotSupported.
        /// </summary>
        public DependencyResolutionResult GetSwiftPmNotAvailableResult(string manifestFileRelativePath, string errorMessage)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetMessage(errorMessage);
            _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.EnvironmentNotSupported);
            return _scanArguments.ShouldUseNewTreeStructure ? _dependencyResolutionService.EndDependencyResolution() : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        private DependencyResolutionResult BuildDependencyResolutionResult(string manifestFileRelativePath, string commandOutput)
        {
            PopulateDependencyResolutionService(manifestFileRelativePath, commandOutput);
            return _scanArguments.ShouldUseNewTreeStructure ? _dependencyResolutionService.EndDependencyResolution() : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        private void PopulateDependencyResolutionService(string manifestFileRelativePath, string commandOutput)
        {
            // The status starts as Failed so it stays Failed if ResolveReport throws; nothing in
            // this class catches that exception, so it leaves this method.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);

            // A path ending in Package.resolved is reported NotSupported without parsing:
            // "app/Package.resolved" stops here, while "app/Package.swift" goes on to parse
            // commandOutput.
            if (manifestFileRelativePath.EndsWith(Constants.ResolvedManifestFileName))
            {
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.NotSupported);
                return;
            }
            _reportParser.ResolveReport(commandOutput, _dependencyResolutionService);
            // Succedeed is set only after ResolveReport returns.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Succedeed);
        }
    }
}
