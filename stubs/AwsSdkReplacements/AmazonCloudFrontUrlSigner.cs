// Replacement for the URL signer of AWSSDK.CloudFront (not served here): only the canned-policy
// signing that Peldera.AwsInfra calls, computed locally as CloudFront documents it.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Amazon.CloudFront;

public static class AmazonCloudFrontUrlSigner
{
    /// <summary>
    /// Appends Expires, Signature and Key-Pair-Id to the URL: the signature is RSA-SHA1 over the
    /// canned policy for the URL and expiry, in CloudFront's URL-safe base64.
    /// </summary>
    public static string GetCannedSignedURL(string url, TextReader privateKey, string keyPairId, DateTime expiresOn)
    {
        var expires = new DateTimeOffset(expiresOn.ToUniversalTime()).ToUnixTimeSeconds()
            .ToString(CultureInfo.InvariantCulture);
        var policy = "{\"Statement\":[{\"Resource\":\"" + url +
                     "\",\"Condition\":{\"DateLessThan\":{\"AWS:EpochTime\":" + expires + "}}}]}";

        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKey.ReadToEnd());
        var signature = rsa.SignData(Encoding.UTF8.GetBytes(policy), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        var urlSafeSignature = Convert.ToBase64String(signature).Replace('+', '-').Replace('=', '_').Replace('/', '~');

        var separator = url.Contains('?') ? "&" : "?";
        return $"{url}{separator}Expires={expires}&Signature={urlSafeSignature}&Key-Pair-Id={keyPairId}";
    }
}
