/*
 * Names of the HTTP headers that carry request context fields between services.
 */
namespace Peldera.MicroserviceCommunication;

/// <summary>
/// Names of the headers that carry the request context between services.
/// </summary>
public static class MicroserviceCommunicationHeaders
{
    public const string AuthenticationType = "Cx-Authentication-Type";
    public const string RequestId = "Cx-Request-Id";
    /// <summary>
    /// Unlike the others, this name is lower-case and has no Cx- prefix; HTTP header names match
    /// case-insensitively.
    /// </summary>
    public const string RequestOrigin = "cxorigin";
    public const string TenantId = "Cx-Tenant-Id";
    public const string UserId = "Cx-User-Id";
    public const string Permissions = "Cx-Permissions";
    public const string Username = "Cx-Username";
    public const string Teams = "Cx-Teams";
    public const string AccountType = "Cx-Account-Type";
    public const string Platform = "Cx-Platform";
    public const string LicenseExpirationDate = "Cx-License-Expiration-Date";
    /// <summary>
    /// Filled from the configured ServiceName on outgoing calls.
    /// </summary>
    public const string CallerName = "Cx-Caller-Name";
}
