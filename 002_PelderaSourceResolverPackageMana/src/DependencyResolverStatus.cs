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
        GoModulesNotAvailable,

        // The statuses the resolvers and the core report under their own names, appended so the
        // values above keep their numbers. Each is its own status: a result keeps the name its
        // resolver gave it.
        BuildError,
        CannotResolveFile,
        CompletedWithLockedVersions,
        CompletedWithViolatedDepsIntegrity,
        ERROR_PROJECT_NOT_INSTALLED,
        EngineCompleted,
        EngineFailed,
        EngineInProgress,
        EnvironmentNotSupported,
        Error,
        ErrorResolved,
        ErrorWhileResolving,
        Failed,
        Failure,
        FailureNoPackageFile,
        Finished,
        FullResolved,
        GradleMissingMandatoryProperties,
        INTERNAL_ERROR,
        Ignored,
        Incomplete,
        IvyNotInstalled,
        ManifestFileFilteredOut,
        ManifestFileFormatIsUnsupported,
        ManifestNotFound,
        MavenApiNotInstalled,
        MavenNoPartialResults,
        MissingDependencies,
        MissingEnvironmentVariables,
        NoManifestFilesFound,
        None,
        NotSupported,
        Ok,
        Partial,
        PartialSuccess,
        PartiallyResolved,
        ResolvedSucceeded,
        ResolvedWithFallBackSystem,
        ResolvedWithNoDependencies,
        ResolvedWithWarnings,
        RunnerToolNotFound,
        SUCCESS,
        SUCCESS_WITH_ERRORS,
        SkippedDueToNotPrimaryFile,
        Succedeed,
        Succeeded,
        SucceededWithFallback,
        Success,
        SuccessPartialResult,
        SuccessfullyResolved,
        Timeout,
        ToDependencyResolverThirdPartyServiceFailed,
        Unavailable,
        Unexpected,
        Unknown,
        UnsupportedFileExtension
    }
}
