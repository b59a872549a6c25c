using System.Text.RegularExpressions;
using Peldera.SourceResolver.Infrastructure.Utils;
using OperatingSystem = Peldera.SourceResolver.Infrastructure.Utils.OperatingSystem;

namespace Peldera.SourceResolver.Pip.Services
{
    /// <summary>
    /// Builds shell commands for the Python 2 tool chain, prefixing each with activation of the
    /// virtual environment.
    /// </summary>
    public sealed class Pip2CommandsProvider : IPipServiceCommandsProvider
    {
        private const string InstallCommandFormat = "python -m pip install {0} {1}";
        private const string InstallFileCommand = "python -m pip install -r {0}";

        private string CombineCommandWithActivation(string envName, string command)
        {
            // Unix-like systems use "source env/bin/activate"; Windows uses the env\Scripts\activate
            // script.
            return !OperatingSystem.IsWindows() ? "source " + envName + "/bin/activate && " + command : envName + "\\Scripts\\activate && " + command;
        }

        private static string QuoteArgument(string value)
        {
            if (!OperatingSystem.IsWindows())
            {
                // On Unix-like systems, single-quotes the value and turns each embedded quote into '\'' so the
                // shell sees it literally.
                return "'" + value.Replace("'", "'\\''") + "'";
            }

            // On Windows, backslashes before a quote are doubled and the quote is escaped,
            // trailing backslashes are doubled before the closing quote, then cmd metacharacters
            // get a caret.
            var escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            escaped = "\"" + Regex.Replace(escaped, "(\\\\+)$", "$1$1") + "\"";
            return Regex.Replace(escaped, "[()%!^\"<>&|]", "^$0");
        }

        public string BuildInstallationTestCommand()
        {
            return "pip -V";
        }

        public string BuildCreateVirtualEnvCommand(string envName)
        {
            return "python -m virtualenv " + envName;
        }

        public string BuildInstallRequirementCommand(string envName, string requirementId, IPipExtraArgumentsProvider extraArgumentsProvider)
        {
            // The extra arguments are inserted unquoted, so they may hold several options; only
            // the requirement id is quoted.
            var command = string.Format(InstallCommandFormat, extraArgumentsProvider.GetArguments(), QuoteArgument(requirementId));
            return CombineCommandWithActivation(envName, command);
        }

        public string BuildInstallRequirementFileCommand(string envName, string requirementsFile)
        {
            var command = string.Format(InstallFileCommand, QuoteArgument(requirementsFile));
            return CombineCommandWithActivation(envName, command);
        }

        public string BuildInstallDependencyTreeCommand(string envName)
        {
            return CombineCommandWithActivation(envName, "python -m pip install pipdeptree");
        }

        public string BuildResolveDependenciesCommand(string envName)
        {
            // Excludes pipdeptree itself and the packaging tools so they do not appear as
            // dependencies.
            return CombineCommandWithActivation(envName, "python -m pipdeptree -e pipdeptree,setuptools,wheel");
        }
    }
}
