/*
 * Obtains temporary AWS credentials by assuming an IAM role, and reports the ARN of the current
 * caller. Both public assume-role methods build an STS client for the given region through
 * AwsClientFactory and differ only in the credentials they pass it. They then share
 * AssumeRoleAsync, which sends the role ARN and session name and returns the response's
 * credentials.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;

namespace Peldera.AwsInfra;

public static class StsClient {
    public static async Task<Credentials> AssumeRoleWithEnvVariablesCredentialsAsync(string roleArn, string sessionName,
        RegionEndpoint region) {
        var sts = AwsClientFactory.AmazonSecurityTokenServiceClient(region, new EnvironmentVariablesAWSCredentials());
        return await AssumeRoleAsync(roleArn: roleArn, sessionName: sessionName, sts: sts);
    }

    public static async Task<Credentials> AssumeRoleWithInstanceProfileServiceAsync(string roleArn, string sessionName,
        RegionEndpoint region) {
        var sts = AwsClientFactory.AmazonSecurityTokenServiceClient(region: region, credentials: null);
        return await AssumeRoleAsync(roleArn: roleArn, sessionName: sessionName, sts: sts);
    }

    private static async Task<Credentials> AssumeRoleAsync(string roleArn, string sessionName,
        AmazonSecurityTokenServiceClient sts) {
        var assumeRoleResponse = await sts.AssumeRoleAsync(new AssumeRoleRequest {
            RoleArn = roleArn,
            RoleSessionName = sessionName
        });
        return assumeRoleResponse.Credentials;
    }

    public static async Task<string> GetCurrentCallerIdentityArnAsync() {
        // The parameterless client resolves credentials and region through the SDK's default chain
        // and is disposed when the method returns.
        using var stsClient = new AmazonSecurityTokenServiceClient();
        return (await stsClient.GetCallerIdentityAsync(new GetCallerIdentityRequest())).Arn;
    }
}
