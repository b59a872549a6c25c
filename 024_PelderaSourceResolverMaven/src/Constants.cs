/*
 * Holds the file names of the Maven manifest and the settings file.
 */
namespace Peldera.SourceResolver.Maven
{
    public static class Constants
    {
        public const string ManifestFileName = "pom.xml";
        public const string ConfigurationFileName = "settings.xml";
    }
}
