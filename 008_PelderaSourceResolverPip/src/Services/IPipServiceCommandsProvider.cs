namespace Peldera.SourceResolver.Pip.Services
{
    /// <summary>
    /// The shell commands of one Python tool chain; every command but the installation test and
    /// the virtual environment creation runs inside the activated environment.
    /// </summary>
    public interface IPipServiceCommandsProvider
    {
        string BuildInstallationTestCommand();

        string BuildCreateVirtualEnvCommand(string envName);

        string BuildInstallRequirementCommand(string envName, string requirementId, IPipExtraArgumentsProvider extraArgumentsProvider);

        string BuildInstallRequirementFileCommand(string envName, string requirementsFile);

        string BuildInstallDependencyTreeCommand(string envName);

        string BuildResolveDependenciesCommand(string envName);
    }
}
