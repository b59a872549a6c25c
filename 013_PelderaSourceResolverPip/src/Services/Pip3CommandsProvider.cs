/*
 * Builds the same commands as Pip2CommandsProvider but with a Python executable chosen once per
 * instance: python on Windows and python3 elsewhere, while the installation check calls pip3. The
 * OperatingSystem alias points at the project's own utility, so that helper decides Windows versus
 * other systems for the executable, for activation and for quoting. Commands for an environment
 * run after its activate script, joined with &&.
 */
using Peldera.SourceResolver.Infrastructure.Utils;
using OperatingSystem = Peldera.SourceResolver.Infrastructure.Utils.OperatingSystem;

namespace Peldera.SourceResolver.Pip.Services
{
    public sealed class Pip3CommandsProvider : IPipServiceCommandsProvider
    {
        private const string InstallCommandFormat = "{0} -m pip install {1} {2}";
        private const string InstallFileCommand = "{0} -m pip install -r {1}";

        private readonly string _python3Executable;

        public Pip3CommandsProvider()
        {
            // The executable is picked once in the constructor, so every command from this
            // instance uses the same one.
            _python3Executable = OperatingSystem.IsWindows() ? "python" : "python3";
        }

        /// <summary>
        /// Windows uses the Scripts path, every other OS "source" with the bin path.
        /// </summary>
        private static string CombineCommandWithActivation(string envName, string command) =>
            !OperatingSystem.IsWindows()
                ? "source " + envName + "/bin/activate && " + command
                : envName + @"\Scripts\activate && " + command;

        /// <summary>
        /// Example off Windows: O'Brien becomes 'O'\''Brien', which closes the quote, adds an
        /// escaped quote and reopens, so the shell sees one word; on Windows quotes are doubled
        /// inside double quotes.
        /// </summary>
        private static string QuoteArgument(string value) =>
            !OperatingSystem.IsWindows()
                ? "'" + value.Replace("'", "'\\''") + "'"
                : "\"" + value.Replace("\"", "\"\"") + "\"";

        public string BuildInstallationTestCommand() => "pip3 -V";

        public string BuildCreateVirtualEnvCommand(string envName) => _python3Executable + " -m virtualenv " + envName;

        public string BuildInstallRequirementCommand(string envName, string requirementId, IPipExtraArgumentsProvider extraArgumentsProvider)
        {
            var command = string.Format(InstallCommandFormat, _python3Executable, extraArgumentsProvider.GetArguments(), QuoteArgument(requirementId));
            return CombineCommandWithActivation(envName, command);
        }

        public string BuildInstallRequirementFileCommand(string envName, string requirementsFile)
        {
            // Example on Windows: env venv and file req.txt give venv\Scripts\activate && python
            // -m pip install -r "req.txt".
            var command = string.Format(InstallFileCommand, _python3Executable, QuoteArgument(requirementsFile));
            return CombineCommandWithActivation(envName, command);
        }

        public string BuildInstallDependencyTreeCommand(string envName) => CombineCommandWithActivation(envName, _python3Executable + " -m pip install pipdeptree");

        public string BuildResolveDependenciesCommand(string envName) =>
            CombineCommandWithActivation(envName, _python3Executable + " -m pipdeptree -e pipdeptree,setuptools,wheel");
    }
}
