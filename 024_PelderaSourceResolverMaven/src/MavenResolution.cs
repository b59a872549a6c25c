/*
 * Shared helpers used by the Maven resolution code. They name the metadata scope, check for the
 * test scope, locate the bundled maven-resolver executable and create a throwaway local repository
 * inside the project. Conversion merges a service result into the caller's result: a V2 caller
 * takes the output of the service's resolution, and a V1 caller's list gets the new dependencies
 * appended. The caller's status is then set from the partial flag.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using MoreLinq;

namespace Peldera.SourceResolver.Maven;

public static class MavenResolution
{
    public const string MavenDependencyResolutionScope = "MavenDependencyResolution";
    
    private const string DevelopmentScopeName = "test";
    /// <summary>
    /// Evaluated once, when the class is first initialized; an empty directory name leaves the
    /// relative path "maven-resolver".
    /// </summary>
    internal static readonly string MavenResolverExecutablePath = Path.Combine(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location) ?? string.Empty, "maven-resolver");

    internal static bool IsDevelopmentScope(this string scope) {
        // Matches "test" in any letter case, such as "Test" or "TEST"; a null scope gives false.
        return DevelopmentScopeName.Equals(scope, StringComparison.OrdinalIgnoreCase);
    }

    public static DisposableFolder GetLocalRepository(string projectPath, IExtendedLogger logger)
    {
        // The random name has its extension dropped, so each call gives a new folder such as
        // "maven-repository-" followed by eight characters; the caller owns and disposes it.
        return new DisposableFolder(
            Path.Combine(projectPath, "maven-repository-" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName())),
            logger);
    }
    
    public static DependencyResolutionResult ConvertMavenResultsToDependencyResolutionResult(MavenDependencyServiceResolutionResult results, DependencyResolutionResult resolutionResult)
    {
        var (dependencies, isPartialResult) = results;
        if (resolutionResult is DependencyResolutionResultV2)
        {
            // The object passed in is replaced by the service's result, so this branch needs
            // DependencyResolutionService to be set.
            resolutionResult = results.DependencyResolutionService.EndDependencyResolution();
        }
        else
        {
            // Any result that is not V2 must be V1, or this cast throws.
            DependencyResolutionResultV1 resolutionResultV1 = (DependencyResolutionResultV1)resolutionResult;
            // New dependencies whose Id is already in the list are skipped, so existing entries
            // win; each added item must be a ResolvedDependencyV1, or the cast throws.
            resolutionResultV1.Dependencies.AddRange(dependencies
                .ExceptBy(resolutionResultV1.Dependencies, rd => rd.Id)
                .Select(o => (ResolvedDependencyV1)o));
            resolutionResult = resolutionResultV1;
        }
        // A partial resolution is reported as a build error, whatever the cause.
        resolutionResult.DependencyResolverStatus = isPartialResult ? DependencyResolverStatus.BuildError : DependencyResolverStatus.Success;
        return resolutionResult;
    }
}
