/*
 * Defines constants shared across the pipeline: an extra exclusion pattern for scans, and two
 * string keys that name values in the scan context.
 */
using System.IO;
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver.Pipeline.Common
{
    public static class PipelineConsts
    {
        /// <summary>
        /// Comma-separated globs; all directory entries use the platform separator.
        /// </summary>
        public static readonly ScanFilePattern AdditionalScanExcludePattern =
            new ScanFilePattern(
                $"*{Path.DirectorySeparatorChar}node_modules{Path.DirectorySeparatorChar}*," +
                $"*{Path.DirectorySeparatorChar}bower_components{Path.DirectorySeparatorChar}*," +
                $"*.cxsca.configurations*," +
                $"*{Path.DirectorySeparatorChar}.git{Path.DirectorySeparatorChar}*," +
                $"*{Path.DirectorySeparatorChar}vendor{Path.DirectorySeparatorChar}*," +
                $"*{Path.DirectorySeparatorChar}Carthage{Path.DirectorySeparatorChar}*"
            );

        public static readonly string AnalyzedFilesKey = "FileMetadata_ANALYZED";
        /// <summary>
        /// AsyncExecutionConnectorsModule reads this key as an int from the context and passes it
        /// to its AggregationConnector as the count.
        /// </summary>
        public static readonly string NumberOfResolutionBranchesKey = "ManifestResolvingConfiguration_NUMBER_OF_MANIFEST_BRANCHES";
    }
}
