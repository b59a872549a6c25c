/*
 * Decides whether a sandbox status means the sandbox is not running. Only "SCANNING" or an
 * absolute http/https URL counts as running.
 */
namespace Peldera.SourceResolver.SandboxManagement;

using System;

public static class SandboxHelper
{
    public static bool SandboxNotRunning(string status)
    {
        const string SandboxRunningStatus = "SCANNING";
        return (string.IsNullOrEmpty(status) || status != SandboxRunningStatus) && !IsValidUrl(status);
    }

    private static bool IsValidUrl(string source) =>
        Uri.TryCreate(source, UriKind.Absolute, out var uriResult)
        && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
}
