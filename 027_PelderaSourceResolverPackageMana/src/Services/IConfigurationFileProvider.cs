/*
 * Maps a base directory and a configuration file name to a file path.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Services
{
    public interface IConfigurationFileProvider
    {
        string GetConfigurationFilePath(string baseDirectory, string configurationFileName);
    }
}
