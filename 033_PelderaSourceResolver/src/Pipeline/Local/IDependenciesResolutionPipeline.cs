/*
 * Defines the entry point of the local dependency resolution pipeline. One asynchronous Start call
 * takes a project path and the client's scan arguments and completes with a SourceResolverResult.
 */
using System.Threading.Tasks;
using Autofac;
using Peldera.Pipeline;
using Peldera.Pipeline.AutofacExtensions.Payload;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.PipelineSteps;
using Peldera.SourceResolver.Pipeline.Common.PipelineSteps.Analyzers;
using Peldera.SourceResolver.Pipeline.Common.PipelineSteps.Generators;
using Peldera.SourceResolver.Pipeline.Common.PipelineSteps.Initial;
using Peldera.SourceResolver.Pipeline.Common.Steps;
using Peldera.SourceResolver.Pipeline.Local.ProgressReporters;
using Peldera.SourceResolver.Services;
using SourceResolver.Common;

namespace Peldera.SourceResolver.Pipeline.Local
{
    public interface IDependenciesResolutionPipeline
    {
        /// <summary>
        /// The result and any failure reach the caller only through the returned task.
        /// </summary>
        Task<SourceResolverResult> Start(string projectPath, ScanArguments clientScanArguments);
    }
}
