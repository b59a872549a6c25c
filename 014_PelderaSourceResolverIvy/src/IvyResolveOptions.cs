/*
 * Holds the options for one ivy.xml, built by IvyResolveOptionsAnalyzer: the build file path and
 * the report folder, both relative to the base directory. The base class is fixed to Ivy and
 * IvyDependencyResolver.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Ivy
{
    public sealed class IvyResolveOptions : ResolveOptions
    {
        public string BuildFileRelativePath { get; }
        public string ReportFilesDir { get; }

        public IvyResolveOptions(string buildFileRelativePath, string reportFilesDir)
            : base(DependencyType.Ivy, "IvyDependencyResolver")
        {
            BuildFileRelativePath = buildFileRelativePath;
            ReportFilesDir = reportFilesDir;
        }
    }
}
