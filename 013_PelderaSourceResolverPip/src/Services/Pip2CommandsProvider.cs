/*
 * Builds the shell command strings a pip service runs, using the plain python and pip commands:
 * checking pip, creating a virtualenv, installing one requirement or a requirements file, and
 * installing and running pipdeptree. Every command that works inside an environment is prefixed
 * with that environment's activate script and joined with &&, so activation and the pip call run
 * in one shell line. The requirement and file names are quoted for the current OS, while envName
 * and the extra arguments are inserted as given.
 */
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.Pip.Services
{
    public sealed class Pip2CommandsProvider : IPipServiceCommandsProvider
    {
        private const string InstallCommandFormat = "python -m pip install {0} {1}";
        private const string InstallFileCommand = "python -m pip install -r {0}";

        /// <summary>
        /// Unix systems, macOS included, run the venv activate script through "source"; Windows
        /// gets the Scripts path.
        /// </summary>
        private string CombineCommandWithActivation(string envName, string command) =>
            !OperatingSystem.IsWindows()
                ? "source " + envName + "/bin/activate && " + command
                : envName + @"\Scripts\activate && " + command;

        /// <summary>
        /// Off Windows an embedded quote becomes '\'' so the value stays one single-quoted shell word;
        /// on Windows quotes are doubled.
        /// </summary>
        private static string QuoteArgument(string value) =>
            !OperatingSystem.IsWindows()
                ? "'" + value.Replace("'", "'\\''") + "'"
                : "\"" + value.Replace("\"", "\"\"") + "\"";

        public string BuildInstallationTestCommand() => "pip -V";

        public string BuildCreateVirtualEnvCommand(string envName) => "python -m virtualenv " + envName;

        public string BuildInstallRequirementCommand(string envName, string requirementId, IPipExtraArgumentsProvider extraArgumentsProvider)
        {
            // Example off Windows, with no extra arguments, requirement requests==2.0 and env
            // venv: source venv/bin/activate && python -m pip install  'requests==2.0', with a
            // double space where the empty arguments were.
            var command = string.Format(InstallCommandFormat, extraArgumentsProvider.GetArguments(), QuoteArgument(requirementId));
            return CombineCommandWithActivation(envName, command);
        }

        public string BuildInstallRequirementFileCommand(string envName, string requirementsFile)
        {
            var command = string.Format(InstallFileCommand, QuoteArgument(requirementsFile));
            return CombineCommandWithActivation(envName, command);
        }

        public string BuildInstallDependencyTreeCommand(string envName) => CombineCommandWithActivation(envName, "python -m pip install pipdeptree");

        /// <summary>
        /// The -e list keeps pipdeptree, setuptools and wheel out of the printed tree.
        /// </summary>
        public string BuildResolveDependenciesCommand(string envName) => CombineCommandWithActivation(envName, "python -m pipdeptree -e pipdeptree,setuptools,wheel");
    }
}
