/*
 * Container exception built from a command result, with a fixed message saying the sandbox failed
 * to start. Its Request stays null.
 */
using Peldera.SourceResolver.CommandExecution;
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.SandboxManagement.Kubernetes.Exceptions;

[ExcludeFromCodeCoverage]
public sealed class StartingSandboxException : ContainerException
{
    public StartingSandboxException(CommandResult result) : base(result, "Something went wrong when starting the sandbox.")
    {
    }
}
