/*
 * Describes the service's own account to code that launches processes: it reports the user root
 * with ids 0 and adapts a command only by changing its environment. Commands keep their name and
 * arguments. They receive a copy of the service's environment, overlaid first with the scan's
 * variables and then with the per-call ones, so later layers win.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.SourceResolver.Infrastructure.CommandLine;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;

namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration
{
    public sealed class DefaultUserContext : IUserContext, ICommandExecutionInterceptor, IUserFileSystem
    {
        private readonly IScanArguments _scanArguments;
        private readonly IOperatingSystemProvider _operatingSystemProvider;

        public string Username { get; } = "root";

        public DefaultUserContext(IScanArguments scanArguments, IOperatingSystemProvider operatingSystemProvider)
        {
            _scanArguments = scanArguments;
            _operatingSystemProvider = operatingSystemProvider;
        }

        /// <summary>
        /// Never assigned, so this is 0 as well.
        /// </summary>
        public ushort UserId { get; }

        /// <summary>
        /// Never assigned, so it is always 0, the group of the service's account.
        /// </summary>
        public ushort GroupId { get; }

        public string GetTempFilePath()
        {
            // Path.GetTempFileName creates an empty file in the system temp folder and returns its
            // path.
            return Path.GetTempFileName();
        }

        public string GetUserFilePath()
        {
            if (_operatingSystemProvider.IsWindows())
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
            else
            {
                // Off Windows the profile folder resolves to the account's real home.
                return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
        }

        private static IDictionary<string, string> GetDefaultEnvironmentVariables()
        {
            // Built fresh on every call, so the overlays below never change the service's own
            // environment.
            return Environment.GetEnvironmentVariables()
                              .Cast<System.Collections.DictionaryEntry>()
                              .ToDictionary(entry => (string) entry.Key,
                                            entry => (string) entry.Value);
        }

        /// <summary>
        /// For example, PATH=/usr/bin in the service, PATH=/opt/bin in the scan arguments and no
        /// PATH in the call give /opt/bin.
        /// </summary>
        public AdaptedProcessInfo AdaptExecutionParams(string processName, string processArgs, IDictionary<string, string> environmentVariables)
            => new AdaptedProcessInfo(processName, processArgs, GetDefaultEnvironmentVariables().OverrideWithValuesFrom(_scanArguments.EnvironmentVariables).OverrideWithValuesFrom(environmentVariables));
    }
}
