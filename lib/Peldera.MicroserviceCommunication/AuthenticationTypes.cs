namespace Peldera.MicroserviceCommunication;

/// <summary>
/// Values of the Cx-Authentication-Type header.
/// </summary>
public static class AuthenticationTypes
{
    public const string User = "user";
    public const string Service = "service";
}
