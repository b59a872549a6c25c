/*
 * Base type for tokens; each subclass sets Value once during construction.
 */
namespace Peldera.MicroserviceCommunication.Mvc.Tokens;

public abstract class Token
{
    public abstract string Value { get; protected init; }
}
