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

        // The module names the resolvers report, appended so the values above keep their numbers.
        Core,
        Default,
        JavaScript,
        Library,
        MavenCommandLine,
        None,
        NugetService,
        PackageManager,
        PoetryDependencyResolver,
        package_1_0_0,

        // Another name of Maven.
        MAVEN = Maven,
    }
}
