/*
 * Holds the fixed names and numbers the Gradle resolver shares: build and settings file names, a
 * Gradle argument format, proxy flags, Java home variable names, two version thresholds and two
 * group key names.
 */
namespace Peldera.SourceResolver.Gradle
{
    public static class Constants
    {
        public const string ManifestFileName = "build.gradle";
        public const string ManifestExtensionFileName = "build.gradle.kts";
        public const string SettingsFileName = "settings.gradle";
        /// <summary>
        /// The {0} slot is a composite-format placeholder, so this value must be formatted before
        /// it is used.
        /// </summary>
        public const string GradleDependencyTreeRunArgumentsFormat = "-q --no-daemon {0}";
        public const string GradleIgnoreProxyFlags = "-Dhttp.proxyHost -Dhttps.proxyHost";
        public const string Java8HomeVarName = "JAVA_HOME_8";
        public const string JavaHomeVarName = "JAVA_HOME";
        public const int MinGradleVersionForJavaAbove8 = 5;
        public const int Java8Version = 8;
        public const string VersionGroupKey = "Version";
        public const string SecondaryVersionGroupKey = "SecondaryVersion";
    }
}
