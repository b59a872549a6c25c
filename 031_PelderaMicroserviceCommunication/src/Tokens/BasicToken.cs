/*
 * Holds the Basic credential text exactly as given, without decoding it.
 */
namespace Peldera.MicroserviceCommunication.Mvc.Tokens;

public sealed class BasicToken : Token
{
    public override string Value { get; protected init; }
    public BasicToken(string basicToken)
    {
        Value = basicToken;
    }
}
