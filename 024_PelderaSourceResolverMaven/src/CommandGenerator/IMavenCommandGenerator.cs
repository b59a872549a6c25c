/*
 * Declares builders for the two command lines: the dependency:tree command and the native resolver
 * command.
 */
namespace Peldera.SourceResolver.Maven.CommandGenerator
{
    public interface IMavenCommandGenerator
    {
        string BuildArgs(string configFilePath, string additionalArguments, string outputFilePath);
        string BuildNativeApiArgs(string relativeFilePath, string localRepositoryFolder, string outputFilePath);
    }
}
