/*
 * Maps each tenant to an operating-system user context and caches one per tenant. On Windows,
 * GetUserContext returns a new default context every time. Elsewhere it checks the cache under a
 * lock; on a miss it waits for CreateUserContext to finish. CreateUserContext derives a username,
 * runs a shell script with the last known user and group ids, and reads the script's JSON output
 * line. The uid and gid from the new context are stored and passed to the next creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.ContextManagement;

public sealed class UserContextsManager : IUserContextsManager
{
    private static readonly IExtendedLogger Logger = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();

    private const int MaxUsernameLength = 32;
    private const ushort GroupId = 1001;
    private const ushort MinUserId = 1001;
    private const string GroupName = "resolvers";
    private readonly Func<IUserContext, ICommandExecutor> _commandExecutorFactory;
    private readonly Dictionary<string, UserContext> _userContexts = new();
    /// <summary>
    /// Starts at MinUserId and is replaced by the uid of each newly created context, so the next
    /// script call gets the most recent one.
    /// </summary>
    private ushort _lastUserId = MinUserId;
    private ushort _groupId = GroupId;

    public UserContextsManager(Func<IUserContext, ICommandExecutor> commandExecutorFactory)
    {
        _commandExecutorFactory = commandExecutorFactory;
    }

    public IUserContext GetUserContext(string tenantId, IScanArguments scanArguments, IOperatingSystemProvider operatingSystemProvider)
    {
        if (operatingSystemProvider.IsWindows())
        {
            return new DefaultUserContext(scanArguments, operatingSystemProvider);
        }
        // The lookup and creation both run under one lock and block on the async creation.
        // Concurrent callers for any tenant therefore wait until the script finishes, which keeps
        // the dictionary and the id fields in step.
        lock (_userContexts)
        {
            if (_userContexts.TryGetValue(tenantId, out var userContext))
            {
                return userContext;
            }
            userContext = CreateUserContext(_commandExecutorFactory.Invoke(new DefaultUserContext(scanArguments, operatingSystemProvider)), scanArguments,
                operatingSystemProvider, tenantId, _lastUserId, _groupId, GroupName).GetAwaiter().GetResult();
            _userContexts.Add(tenantId, userContext);
            _lastUserId = userContext.UserId;
            _groupId = userContext.GroupId;
            return userContext;
        }
    }

    private static async Task<UserContext> CreateUserContext(ICommandExecutor commandExecutor, IScanArguments scanArguments,
        IOperatingSystemProvider operatingSystemProvider,
        string tenantId, ushort lastUserId, ushort groupId, string groupName)
    {
        // A leading digit gets a "u" prefix, and spaces, tabs and hyphens are removed, so "42
        // ab-c" becomes "u42abc". An empty tenantId throws when tenantId[0] is read.
        var username = (char.IsDigit(tenantId[0]) ? "u" + tenantId : tenantId).Replace(" ", string.Empty)
            .Replace("\t", string.Empty).Replace("-",string.Empty);
        
        if (username.Length > MaxUsernameLength)
        {
            username = username.Substring(0, MaxUsernameLength);
        }
            
        var addUserResult = await commandExecutor.ExecuteCommand(new CommandRequest("./",
            $"./scripts/create-user.sh {lastUserId} \"{EscapeForDoubleQuotes(username)}\" {groupId} {groupName}")).ConfigureAwait(false);
        Logger.Debug("Creating user context:"+Environment.NewLine+addUserResult.Output);
        if (addUserResult.ExitCode != 0)
        {
            throw new UserManagementException("Could not create new user for tenant " + tenantId + ": " + addUserResult.Error);
        }

        // The first trimmed output line starting with '{' is taken as the JSON result. First
        // throws if no such line exists, and a null deserialization falls back to an empty result
        // with zero ids.
        var userCreationResult = JsonConvert.DeserializeObject<UserCreationResult>(addUserResult.Output.Split(Environment.NewLine, StringSplitOptions.None)
                .Select(line => line.Trim())
                .First(line => line.StartsWith('{'))
            ) ?? new UserCreationResult();

        return new UserContext(userCreationResult.Uid, userCreationResult.Gid, userCreationResult.Username, scanArguments, operatingSystemProvider);
    }

    /// <summary>
    /// Backslashes are escaped first, so the backslashes added before quotes, $ and backticks are
    /// not doubled again.
    /// </summary>
    private static string EscapeForDoubleQuotes(string value) =>
        value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");

    public class UserCreationResult
    {
        public ushort Uid { get; set; } = default!;

        public ushort Gid { get; set; } = default!;

        public string Username { get; set; } = default!;    
    }
}
