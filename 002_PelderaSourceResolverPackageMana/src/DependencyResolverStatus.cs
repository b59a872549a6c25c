namespace Peldera.SourceResolver.PackageManagersDomain
{
    /// <summary>
    /// Order sets the numeric values, so add new members only at the end to keep stored numbers
    /// valid.
    /// </summary>
    public enum DependencyResolverStatus
    {
        // Silent failure inspector statuses
        PipNotAvailable,
        NugetNotAvailable,
        MavenNotAvailable,
        GradleNotAvailable,
        BowerNotAvailable,
        NpmNotAvailable,
        ComposerNotAvailable,
        SbtNotAvailable,

        // Regular statuses
        PartialResults,
        FullResults,
        FailedToResolve,
        /// <summary>
        /// Failure outcomes from here down are what PackageManagerException subclasses report as
        /// Status.
        /// </summary>
        ShouldNotBeResolved, // This status indicates that the source file does not have a parser.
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
