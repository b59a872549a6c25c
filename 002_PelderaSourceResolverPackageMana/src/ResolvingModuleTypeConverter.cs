/*
 * Maps a dependency type to the module that resolves its manifests. NPM and LERNA share the Npm
 * module, PYTHON maps to Pip and POETRY to PoetryDependencyResolver; the other listed types map to
 * the module of the same name. For example, DependencyType.LERNA gives ResolvingModuleType.Npm.
 * Any type without a case, including one added later, falls to Unknown instead of throwing, so
 * adding a dependency type needs its own case here.
 */
using Peldera.SourceResolver.Infrastructure;

namespace Peldera.SourceResolver.PackageManagersDomain
{
    public static class ResolvingModuleTypeConverter
    {
        /// <summary>
        /// The module that resolves manifests of the given type; Unknown for a type no module
        /// resolves.
        /// </summary>
        public static ResolvingModuleType DependencyTypeToResolvingModuleType(DependencyType dependencyType) =>
            dependencyType switch
            {
                DependencyType.NPM or DependencyType.LERNA => ResolvingModuleType.Npm,
                DependencyType.YARN => ResolvingModuleType.Yarn,
                DependencyType.BOWER => ResolvingModuleType.Bower,
                DependencyType.MAVEN => ResolvingModuleType.Maven,
                DependencyType.NUGET => ResolvingModuleType.Nuget,
                DependencyType.PYTHON => ResolvingModuleType.Pip,
                DependencyType.POETRY => ResolvingModuleType.PoetryDependencyResolver,
                DependencyType.GRADLE => ResolvingModuleType.Gradle,
                DependencyType.COMPOSER => ResolvingModuleType.Composer,
                DependencyType.SBT => ResolvingModuleType.Sbt,
                DependencyType.DOCKER => ResolvingModuleType.Docker,
                DependencyType.IVY => ResolvingModuleType.Ivy,
                DependencyType.COCOAPODS => ResolvingModuleType.CocoaPods,
                DependencyType.CARTHAGE => ResolvingModuleType.Carthage,
                DependencyType.SWIFTPM => ResolvingModuleType.SwiftPm,
                DependencyType.GOMODULES => ResolvingModuleType.GoModules,
                _ => ResolvingModuleType.Unknown
            };
    }
}
