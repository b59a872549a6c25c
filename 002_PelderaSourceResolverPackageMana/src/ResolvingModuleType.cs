namespace Peldera.SourceResolver.PackageManagersDomain
{
    /// <summary>
    /// Unknown is the default value, so unset fields read as Unknown; append new members at the
    /// end.
    /// </summary>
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
        GoModules,
    }
}
