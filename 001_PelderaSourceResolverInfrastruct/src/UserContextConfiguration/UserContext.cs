/*
 * Off Windows, runs commands as a given user and group instead of the service's account by
 * wrapping them in setpriv and bash. Its home-based paths and its minimal environment all derive
 * from the username under /home. On Windows it changes nothing and passes no environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Peldera.SourceResolver.Infrastructure.CommandLine;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;

namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration
{
    public sealed class UserContext : IUserContext, ICommandExecutionInterceptor, IUserFileSystem
    {
        private readonly IScanArguments _scanArguments;
        private readonly IOperatingSystemProvider _operatingSystemProvider;

        public UserContext(ushort userId, ushort groupId, string username, IScanArguments scanArguments, IOperatingSystemProvider operatingSystemProvider)
        {
            _scanArguments = scanArguments;
            _operatingSystemProvider = operatingSystemProvider;
            UserId = userId;
            GroupId = groupId;
            Username = username;
        }

        public ushort UserId { get; }

        public ushort GroupId { get; }

        public string Username { get; }

        public AdaptedProcessInfo AdaptExecutionParams(string processName, string args, IDictionary<string, string> environmentVariables)
        {
            // The returned environment is null here, so neither the scan's variables nor the
            // per-call variables are applied on Windows.
            if (_operatingSystemProvider.IsWindows())
            {
                return new AdaptedProcessInfo(processName, args, null);
            }
            
            // Off Windows, the given process name is not used and the arguments alone become the
            // bash command. For example, -c "npm install" with ids 1001 becomes setpriv --reuid
            // 1001 --regid 1001 --clear-groups bash -c "npm install".
            if (args.StartsWith("-c"))
            {
                args = args["-c".Length..].Trim();
            }
            
            return new AdaptedProcessInfo("setpriv",
                $"--reuid {UserId} --regid {GroupId} --clear-groups bash -c {args}",
                GetUserEnvironmentVariables().OverrideWithValuesFrom(_scanArguments.EnvironmentVariables)
                                             .OverrideWithValuesFrom(environmentVariables));
        }

        public string GetTempFilePath()
        {
            if (_operatingSystemProvider.IsWindows())
            {
                return Path.GetTempFileName();
            }
            else
            {
                // Only a name is drawn here; unlike Path.GetTempFileName, no file is created.
                return "/home/" + Username + "/" + Path.GetRandomFileName();
            }
        }

        public string GetUserFilePath()
        {
            if (_operatingSystemProvider.IsWindows())
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
            else
            {
                return "/home/" + Username;
            }
        }

        /// <summary>
        /// Only these six variables start the environment, five of them copied from the service and
        /// null when unset there; the scan and per-call overlays are applied afterwards.
        /// </summary>
        private IDictionary<string, string> GetUserEnvironmentVariables() => new Dictionary<string, string>
        {
            {"HOME", "/home/" + Username},
            {"PATH", Environment.GetEnvironmentVariable("PATH")},
            {"JAVA_HOME", Environment.GetEnvironmentVariable("JAVA_HOME")},
            {"KOTLIN_HOME", Environment.GetEnvironmentVariable("KOTLIN_HOME")},
            {"ANDROID_HOME", Environment.GetEnvironmentVariable("ANDROID_HOME")},
            {"GRADLE_HOME", Environment.GetEnvironmentVariable("GRADLE_HOME")}
        };
    }
}
