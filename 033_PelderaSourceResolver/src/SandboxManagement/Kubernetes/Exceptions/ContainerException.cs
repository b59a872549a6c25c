/*
 * Abstract base for exceptions that carry the failed command's request or its result, along with a
 * message. Each constructor sets exactly one of the two, so the other one stays null.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.SandboxManagement.Kubernetes.Exceptions;

[ExcludeFromCodeCoverage]
public abstract class ContainerException : Exception
{
    public CommandRequest? Request { get; }
    public CommandResult? Result { get; }

    protected ContainerException(CommandRequest request, string message) : base(message)
    {
        Request = request;
    }

    protected ContainerException(CommandResult result, string message) : base(message)
    {
        Result = result;
    }
}
