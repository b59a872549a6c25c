/*
 * Contract that takes a process name, an argument string and environment variables, and returns
 * them adapted as an AdaptedProcessInfo.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Infrastructure.CommandLine
{
    public interface ICommandExecutionInterceptor
    {
        AdaptedProcessInfo AdaptExecutionParams(string processName, string processArgs, IDictionary<string, string> environmentVariables);
    }
}
