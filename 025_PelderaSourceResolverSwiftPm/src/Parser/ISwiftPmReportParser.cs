/*
 * Parses SwiftPM text, either command output or Package.resolved lock-file content, into the given
 * dependency resolution service.
 */
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.SwiftPm.Parser
{
    public interface ISwiftPmReportParser
    {
        void ResolveReport(string swiftReport, IDependencyResolutionService dependencyResolutionService);
        void ResolveReportLockFile(string swiftReport, IDependencyResolutionService dependencyResolutionService);
    }
}
