using System.IO;
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver.Pipeline.Common
{
    public static class PipelineConsts
    {
        /// <summary>
        /// Comma-separated globs; only the .git entry uses the platform separator, the others
        /// always use a forward slash.
        /// </summary>
        public static readonly ScanFilePattern AdditionalScanExcludePattern =
            new ScanFilePattern(
                "*/node_modules/*," +
                $"*/bower_components/*," +
                $"*.cxsca.configurations*," +
                $"*{Path.DirectorySeparatorChar}.git{Path.DirectorySeparatorChar}*," +
                $"*/vendor/*," +
                $"*/Carthage/*"
            );

        public static readonly string AnalyzedFilesKey = "FileMetadata_ANALYZED";
        /// <summary>
        /// Context key read by the aggregation connector to know how many branch results to merge.
        /// </summary>
        public static readonly string NumberOfResolutionBranchesKey = "ManifestResolvingConfiguration_NUMBER_OF_MANIFEST_BRANCHES";
    }
}
