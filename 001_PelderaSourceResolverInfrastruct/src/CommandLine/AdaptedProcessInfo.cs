/*
 * Immutable holder for a process to launch: its name, all arguments as one string, and an optional
 * map of environment variables whose entries may have null values. The map is kept by reference,
 * so later edits by the caller still show. Deconstruct unpacks all three into a tuple.
 */
namespace Peldera.SourceResolver.Infrastructure.CommandLine
{
    using System.Collections.Generic;

    public sealed class AdaptedProcessInfo
    {
        public AdaptedProcessInfo(string processName, string args, IDictionary<string, string?>? environmentVariables = null)
        {
            this.ProcessName = processName;
            this.Args = args;
            this.EnvironmentVariables = environmentVariables;
        }

        public string ProcessName { get; }

        public string Args { get; }

        public IDictionary<string, string?>? EnvironmentVariables { get; }

        public void Deconstruct(out string processName, out string args, out IDictionary<string, string?>? environmentVariables)
        {
            processName = this.ProcessName;
            args = this.Args;
            environmentVariables = this.EnvironmentVariables;
        }
    }
}
