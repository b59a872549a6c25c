/*
 * Declares the Redis connection settings bound through the ConfigurationOptions attribute, grouped
 * as addresses, credentials, connect and command timeouts, SSL and certificate options, and
 * connection retry settings.
 */
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Peldera.Infra;

namespace Peldera.Distributed.Redis.Configuration;

public interface IRedisConfiguration
{
    /// <summary>
    /// The only member here with neither AllowDefault nor a DefaultValue, so no fallback is
    /// declared for the addresses.
    /// </summary>
    [ConfigurationOptions]
    string RedisAddresses { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string RedisUser { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string RedisPassword { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
    bool RedisAbortOnConnectFail { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = 0)]
    int RedisConnectTimeout { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = 0)]
    int RedisCommandsTimeout { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
    bool RedisSslEnabled { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
    bool RedisDebugSslIssues { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
    bool RedisSslSkipValidation { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string RedisSslHost { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string RedisSslCertificate { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string RedisSslLocalCertificate { get; }

    /// <summary>
    /// Defaults to SslProtocols.None, which in .NET leaves the protocol version to the operating
    /// system.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = SslProtocols.None)]
    SslProtocols RedisEnabledSslProtocols { get; }

    /// <summary>
    /// Defaults to NoCheck, so revocation is not checked unless configured.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = X509RevocationMode.NoCheck)]
    X509RevocationMode RedisCertificateRevocationCheckMode { get; }
    
    /// <summary>
    /// Retry time defaults to 5000 milliseconds, and the retry policy is chosen by a string
    /// defaulting to "Exponential".
    /// </summary>
    [ConfigurationOptions(DefaultValue = 5000)]
    int RedisConnectionRetryTimeInMs { get; }
    
    [ConfigurationOptions(DefaultValue = "Exponential")]
    string RedisConnectionRetryPolicyType { get; }
}
