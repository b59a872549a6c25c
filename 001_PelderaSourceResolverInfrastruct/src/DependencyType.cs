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
    }
}
