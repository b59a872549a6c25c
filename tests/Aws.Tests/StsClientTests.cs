/*
 * Checks against moto_server that credentials StsClient gets by assuming a role belong to the role
 * session. With them placed in the environment, the caller identity is the assumed-role ARN made
 * of the account, role name and session name. The constructor takes MotoServer only so that the
 * collection fixture starts first.
 */
using Amazon;
using Peldera.AwsInfra;
using Xunit;

namespace Aws.Tests;

[Collection(MotoCollection.Name)]
public class StsClientTests
{
    public StsClientTests(MotoServer moto)
    {
    }

    [Fact]
    public async Task AssumedRoleCredentialsIdentifyTheCallerAsTheRoleSession()
    {
        var credentials = await StsClient.AssumeRoleWithEnvVariablesCredentialsAsync(
            "arn:aws:iam::123456789012:role/scanner", "scan-session", RegionEndpoint.USEast1);

        var (keyId, secret) = (Environment.GetEnvironmentVariable("AWS_ACCESS_KEY_ID"),
            Environment.GetEnvironmentVariable("AWS_SECRET_ACCESS_KEY"));
        // The environment keys are swapped in and restored afterwards, because other tests of the
        // collection read them; the session token returns to null, as MotoServer set it.
        try
        {
            Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", credentials.AccessKeyId);
            Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", credentials.SecretAccessKey);
            Environment.SetEnvironmentVariable("AWS_SESSION_TOKEN", credentials.SessionToken);

            var arn = await StsClient.GetCurrentCallerIdentityArnAsync();

            Assert.Equal("arn:aws:sts::123456789012:assumed-role/scanner/scan-session", arn);
        }
        finally
        {
            Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", keyId);
            Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", secret);
            Environment.SetEnvironmentVariable("AWS_SESSION_TOKEN", null);
        }
    }
}
