/*
 * Turns collected file metadata into one ManifestResolvingConfiguration per manifest file and
 * sends the list to the output port. It asks IDependencyResolutionManager for per-file resolve
 * options from the relative paths, scan path and scan arguments, flags files matching the exclude
 * patterns, and stores the branch count in the context. When local resolution is off it emits
 * Ignored; when no configuration comes back it throws NoManifestFilesToScanException.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Services;
using Peldera.SourceResolver.WildcardMatch;
using Peldera.SourceResolver.Pipeline.Common.Steps;

namespace Peldera.SourceResolver.Pipeline.Common.Steps
{
    public sealed class ResolutionConfigurationGenerator<TContext> :
        IPipelineStep<ICollection<FileMetadata>, TContext>
        where TContext : IProjectContext
    {
        private readonly IDependencyResolutionManager _dependencyResolutionManager;
        private readonly IOutputPort<ICollection<ManifestResolvingConfiguration>, TContext> _outputPort;
        private readonly IExtendedLogger _logger;

        public ResolutionConfigurationGenerator(
            IDependencyResolutionManager dependencyResolutionManager,
            IOutputPort<ICollection<ManifestResolvingConfiguration>, TContext> outputPort,
            IExtendedLogger logger)
        {
            _dependencyResolutionManager = dependencyResolutionManager;
            _outputPort = outputPort;
            _logger = logger;
        }

        public Task Init(IInputPort<ICollection<FileMetadata>, TContext> inputPort)
        {
            return inputPort.SubscribeAsync(HandleInputPayload);
        }

        private Task HandleInputPayload(IContextualPayload<ICollection<FileMetadata>, TContext> payload)
        {
            // Each payload is handled inside a logging span named after this step; Process applies
            // the builder below and its result is forwarded.
            return _logger.CaptureSpan(nameof(ResolutionConfigurationGenerator<TContext>), () =>
            {
                return _outputPort.SendAsync(
                    payload.Process<ICollection<ManifestResolvingConfiguration>>(ConstructConfigurationsForManifestFiles));
            });
        }

        private OptionalValue<ICollection<ManifestResolvingConfiguration>> ConstructConfigurationsForManifestFiles(
            ICollection<FileMetadata> files, TContext context)
        {
            var (scanPath, scanArguments) = context;
            // Local resolution is opt-in through the scan arguments; Ignored leaves the payload
            // without a value instead of an empty list.
            if (!scanArguments.ShouldResolveDependenciesLocally)
            {
                return OptionalValue<ICollection<ManifestResolvingConfiguration>>.Ignored;
            }

            var dependencyResolutionConfiguration = _dependencyResolutionManager.GenerateDependencyResolutionConfiguration(
                files.Select(f => f.RelativePath).ToImmutableList(),
                scanPath,
                scanArguments);

            var configurations = new List<ManifestResolvingConfiguration>();

            foreach (var (file, configuration) in dependencyResolutionConfiguration.FileResolveConfigurations)
            {
                var manifestResolvingConfiguration = new ManifestResolvingConfiguration(file,
                    configuration.ResolveOptions,
                    scanArguments.ExcludePatterns?.IsMatchingAnyPattern(file) ?? false);
                configurations.Add(manifestResolvingConfiguration);
            }

            if (configurations.Count == 0)
            {
                // The branch count is set to 1 before throwing, so the context holds a value for
                // the single failed branch; GetOrAdd keeps any count already stored.
                context.GetOrAddContextValue(PipelineConsts.NumberOfResolutionBranchesKey, () => new PipelineContextValue<int>(1));
                throw new NoManifestFilesToScanException();
            }

            // For example three configurations store a count of 3, matching the three items sent
            // downstream.
            context.GetOrAddContextValue(PipelineConsts.NumberOfResolutionBranchesKey, () => new PipelineContextValue<int>(configurations.Count));
            return configurations.AsOptional<ICollection<ManifestResolvingConfiguration>>();
        }
    }
}
