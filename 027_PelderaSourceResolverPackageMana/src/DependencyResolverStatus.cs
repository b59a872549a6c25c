/*
 * Outcome codes for a dependency resolution: tools that were not available, partial or full
 * results, failures, exclusions and failed prerequisites.
 */
namespace Peldera.SourceResolver.PackageManagersDomain
{
    public enum DependencyResolverStatus
    {
        PipNotAvailable,
        NugetNotAvailable,
        MavenNotAvailable,
        GradleNotAvailable,
        BowerNotAvailable,
        NpmNotAvailable,
        ComposerNotAvailable,
        SbtNotAvailable,
        /// <summary>
        /// A result's DependencyResolverStatus takes one of these, and a PackageManagerException
        /// reports FailedToResolve unless a subclass overrides Status.
        /// </summary>
        PartialResults,
        FullResults,
        FailedToResolve,
        ShouldNotBeResolved,
        UserExcluded,
        PrivateArtifactoryInaccessible,
        PrerequisiteFailed,
        LernaNotAvailable,
        YarnNotAvailable,
        GradlePropertiesFileMissing,
        IvyNotAvailable,
        SwiftPmNotAvailable,
        CocoaPodsNotAvailable,
        GoModulesNotAvailable
    }
}
