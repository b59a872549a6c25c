/*
 * Declares reading settings file lines and mapping a module name to its build file name.
 */
namespace Peldera.SourceResolver.Gradle
{
    public interface IGradleSettingsFileReader
    {
        string[] ReadSettingsFileContent(string path);
        string GetModuleBuildFileName(string[] settingsFileContent, string moduleName);
    }
}
