/*
 * Holds the data passed into a sandbox, in JSON form, compressed by ToSandboxParameter.
 * CreateSandbox fills in PackageManagersCount and ExecutionEnvironments before serializing.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.MicroserviceCommunication;
namespace Peldera.SourceResolver.SandboxManagement;

public sealed class SandboxParameters
{
    public ScanArguments ScanArguments { get; init; }
    public string InternalExecutionId { get; set; }
    public bool UsingSandbox { get; set; }
    public int PackageManagersCount { get; set; }
    public RequestContext RequestContext { get; init; }
    /// <summary>
    /// Starts as an empty collection, so it is never null unless something assigns null.
    /// </summary>
    public ICollection<string> ExecutionEnvironments { get; set; } = [];
}
