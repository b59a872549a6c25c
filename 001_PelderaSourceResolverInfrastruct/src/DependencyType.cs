namespace Peldera.SourceResolver.Infrastructure
{
    /// <summary>
    /// Package managers and build tools whose dependencies a scan can resolve.
    /// </summary>
    public enum DependencyType
    {
        BOWER,
        MAVEN,
        NPM,
        NUGET,
        PYTHON,
        GRADLE,
        YARN,
        COMPOSER,
        SBT,
        DOCKER,
        LERNA,
        IVY,
        COCOAPODS,
        CARTHAGE,
        SWIFTPM,
        GOMODULES,
        POETRY,

        // The names the package-manager parts use. Each stands for one of the package managers
        // above, so a setting given under either name (e.g. AdditionalScanArguments) reaches it.
        Npm = NPM,
        Yarn = YARN,
        Production = BOWER,
        Maven = MAVEN,
        BuildTime = MAVEN,
        Gradle = GRADLE,
        GradleGraph = GRADLE,
        Ivy = IVY,
        Sbt = SBT,
        sbt = SBT,
        Nuget = NUGET,
        Manifest = NUGET,
        PackageManager = PYTHON,
        Poetry = POETRY,
        Composer = COMPOSER,
        Docker = DOCKER,
        Container = DOCKER,
        CocoaPods = COCOAPODS,
        Carthage = CARTHAGE,
        SwiftPm = SWIFTPM,
        GoModules = GOMODULES,
        Go = GOMODULES,
    }
}
