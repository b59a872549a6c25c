/*
 * Stands for a request without an Authorization value; its Value is empty.
 */
namespace Peldera.MicroserviceCommunication.Mvc.Tokens;

public sealed class EmptyToken : Token
{
    public override string Value { get; protected init; }

    public EmptyToken()
    {
        Value = string.Empty;
    }
}
