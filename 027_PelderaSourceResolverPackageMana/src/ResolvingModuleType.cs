/*
 * Lists the package managers and build tools that a resolution can be attributed to; Unknown comes
 * first, so it is the enum's default value.
 */
namespace Peldera.SourceResolver.PackageManagersDomain
{
    public enum ResolvingModuleType
    {
        Unknown,
        Npm,
        Yarn,
        Bower,
        Maven,
        Nuget,
        Pip,
        Pip3,
        Gradle,
        Composer,
        Sbt,
        Docker,
        Ivy,
        CocoaPods,
        Carthage,
        SwiftPm,
        GoModules
    }
}
