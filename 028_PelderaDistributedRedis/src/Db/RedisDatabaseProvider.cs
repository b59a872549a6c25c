/*
 * Sets up the Redis connection shared by the stream components and hands out IDatabase instances
 * from it. A multiplexer registered under the "RedisStreams" key takes precedence. Otherwise the
 * options are built from configuration, including TLS settings, certificate checks and an optional
 * client certificate, and then a connection is opened. The multiplexer and the parsed certificates
 * are kept in static fields, so every instance uses the last multiplexer assigned and the
 * certificates loaded first. Connection failures and server error messages are logged and then
 * thrown from their event handlers.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Logging.Abstractions.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Db;

/// <inheritdoc/>
public class RedisDatabaseProvider : IRedisDatabaseProvider, IDisposable
{
    /// <summary>
    /// Static, so each construction replaces the multiplexer that all instances, including earlier
    /// ones, read through ConnectionMultiplexer.
    /// </summary>
    private static Lazy<IConnectionMultiplexer> _connectionMultiplexerHolder = null!;

    /// <summary>
    /// One lock object guards the lazy creation of both certificates.
    /// </summary>
    private static readonly object CertificateCreationLocker = new();
    private readonly IExtendedLogger _logger;
    private static X509Certificate2? _sslCertificate;
    private static X509Certificate2? _sslLocalCertificate;

    /// <inheritdoc/>
    public IConnectionMultiplexer ConnectionMultiplexer => _connectionMultiplexerHolder.Value;

    /// <summary>
    /// Initializes a new instance of the <see cref="RedisDatabaseProvider"/> class.
    /// </summary>
    /// <param name="redisConfiguration">Redis configuration.</param>
    /// <param name="connectionMultiplexerProvider">A provider that provides a connection multiplexer.</param>
    /// <param name="logger">A logger.</param>
    /// <param name="serviceProvider">DI service provider.</param>
    public RedisDatabaseProvider(
        IRedisConfiguration redisConfiguration,
        IConnectionMultiplexerProvider connectionMultiplexerProvider,
        IExtendedLogger logger,
        IKeyedServiceProvider? serviceProvider = null)
    {
        _logger = logger;

        // When a keyed multiplexer is found, configuration is not validated and no failure or
        // error handlers are attached to it.
        if (serviceProvider?.GetKeyedService<IConnectionMultiplexer>("RedisStreams") is IConnectionMultiplexer connectionMultiplexer)
        {
            _connectionMultiplexerHolder = new Lazy<IConnectionMultiplexer>(connectionMultiplexer);
            return;
        }

        ArgumentNullException.ThrowIfNull(redisConfiguration);
        ArgumentException.ThrowIfNullOrWhiteSpace(redisConfiguration.RedisAddresses);
        ArgumentNullException.ThrowIfNull(connectionMultiplexerProvider);

        // RedisAddresses is parsed as a StackExchange.Redis configuration string; the fields set
        // below override what that string contains.
        var options = ConfigurationOptions.Parse(redisConfiguration.RedisAddresses);

        if (!string.IsNullOrEmpty(redisConfiguration.RedisUser))
        {
            options.User = redisConfiguration.RedisUser;
        }

        if (!string.IsNullOrEmpty(redisConfiguration.RedisPassword))
        {
            options.Password = redisConfiguration.RedisPassword;
        }

        // Timeouts are applied only when positive, so 0 or a negative value keeps the library's
        // defaults.
        if (redisConfiguration.RedisConnectTimeout > 0)
        {
            options.ConnectTimeout = redisConfiguration.RedisConnectTimeout;
        }

        if (redisConfiguration.RedisCommandsTimeout > 0)
        {
            options.SyncTimeout = redisConfiguration.RedisCommandsTimeout;
        }

        if (!string.IsNullOrEmpty(redisConfiguration.RedisConnectionRetryPolicyType))
        {
            // An unknown policy type throws NotSupportedException here, during construction.
            options.ReconnectRetryPolicy = ResolveRetryPolicy(redisConfiguration);
        }

        if (!string.IsNullOrEmpty(redisConfiguration.RedisSslHost))
        {
            options.SslHost = redisConfiguration.RedisSslHost;
        }

        options.AbortOnConnectFail = redisConfiguration.RedisAbortOnConnectFail;
        options.Ssl = redisConfiguration.RedisSslEnabled;

        SslClientAuthenticationOptions sslClientAuthenticationOptions = new()
        {
            EnabledSslProtocols = redisConfiguration.RedisEnabledSslProtocols,
            CertificateRevocationCheckMode = redisConfiguration.RedisCertificateRevocationCheckMode,
            RemoteCertificateValidationCallback = (_, certificate, chain, sslPolicyErrors) =>
            {
                // Certificate checks: with no policy errors the certificate is accepted; with
                // SkipValidation on and DebugSslIssues off it is accepted without logging;
                // otherwise the errors are logged and one of the checks below decides.
                if (sslPolicyErrors == SslPolicyErrors.None)
                {
                    return true;
                }

                if (redisConfiguration.RedisSslSkipValidation && !redisConfiguration.RedisDebugSslIssues)
                {
                    return true;
                }

                _logger.Warning("Redis SSL certificate validation issues occurred.", null, new
                {
                    SslPolicyErrors = sslPolicyErrors.ToString(),
                    Certificate = certificate?.ToString() ?? "<null>",
                    Issuer = certificate?.Issuer ?? "<null>",
                    Subject = certificate?.Subject ?? "<null>",
                    options.SslHost
                });

                // With SkipValidation off and a pinned certificate configured, the connection is
                // accepted only if some element of the server's chain has the pinned certificate's
                // thumbprint.
                if (!redisConfiguration.RedisSslSkipValidation && !string.IsNullOrEmpty(redisConfiguration.RedisSslCertificate))
                {
                    _logger.Debug("Validating Redis certificate by thumbprint", null);

                    var sslCertificate = GetCertificate(redisConfiguration);

                    var wasThumbPrintFound = chain.ChainElements.Any(x => x.Certificate.Thumbprint == sslCertificate.Thumbprint);

                    if (!wasThumbPrintFound)
                    {
                        _logger.Error("Redis certificate validation by thumbprint failed. Certificate thumbprint does not match.", null, new
                        {
                            sslCertificate.Thumbprint
                        });
                    }

                    return wasThumbPrintFound;
                }

                // Remaining cases: SkipValidation on with DebugSslIssues on logs the errors and
                // then accepts; SkipValidation off with no pinned certificate rejects.
                return redisConfiguration.RedisSslSkipValidation;
            }
        };

        if (!string.IsNullOrEmpty(redisConfiguration.RedisSslLocalCertificate))
        {
            // Registered only when a local certificate is configured, so without one no client
            // certificate is offered.
            sslClientAuthenticationOptions.LocalCertificateSelectionCallback = (_, _, _, _, _) =>
            {
                if (!string.IsNullOrEmpty(redisConfiguration.RedisSslLocalCertificate))
                {
                    _logger.Debug("Get Redis local certificate", null);
                    return GetLocalCertificate(redisConfiguration);
                }

                throw new Exception("Could not get Redis local certificate");
            };
        }

        // The same options object is returned for every endpoint.
        options.SslClientAuthenticationOptions = _ => sslClientAuthenticationOptions;

        try
        {
            // The Connect call from this module's provider opens the connection before returning.
            _connectionMultiplexerHolder = connectionMultiplexerProvider.Connect(options);

            // Reading the property forces the Lazy, so the handlers are attached to the connection
            // that was just created.
            ConnectionMultiplexer.ConnectionFailed += ConnectionFailedHandle;
            ConnectionMultiplexer.ErrorMessage += ErrorMessagePrint;
        }
        catch (RedisConnectionException ex)
        {
            _logger.Error("Redis connection exception", ex, new
            {
                ex.Message,
                ex.FailureType
            });

            // The exception is rethrown after logging, so construction fails.
            throw;
        }
    }

    private static X509Certificate2 GetCertificate(IRedisConfiguration redisConfiguration)
    {
        // Double-checked locking parses the base64 certificate once per process; configuration
        // passed on later calls is ignored once the field is set.
        if (_sslCertificate == null)
        {
            lock (CertificateCreationLocker)
            {
                if (_sslCertificate == null)
                {
                    // Throws FormatException if the configured value is not valid base64.
                    _sslCertificate = new X509Certificate2(Convert.FromBase64String(redisConfiguration.RedisSslCertificate));
                }
            }
        }

        return _sslCertificate;
    }

    private static X509Certificate2 GetLocalCertificate(IRedisConfiguration redisConfiguration)
    {
        if (_sslLocalCertificate == null)
        {
            lock (CertificateCreationLocker)
            {
                if (_sslLocalCertificate == null)
                {
                    _sslLocalCertificate = new X509Certificate2(Convert.FromBase64String(redisConfiguration.RedisSslLocalCertificate));
                }
            }
        }

        return _sslLocalCertificate;
    }

    /// <inheritdoc/>
    public IDatabase GetDatabase(int db = -1, object? asyncState = null)
    {
        // By StackExchange.Redis convention, db -1 selects the default database from the
        // connection options.
        return ConnectionMultiplexer.GetDatabase(db, asyncState);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Disposes the shared static multiplexer, which also affects every other instance using
        // it.
        ConnectionMultiplexer.Dispose();
    }

    private static IReconnectRetryPolicy ResolveRetryPolicy(IRedisConfiguration redisConfiguration)
    {
        // Matching ignores case, so "Exponential" and "LINEAR" are accepted; both policies take
        // RedisConnectionRetryTimeInMs as their base interval.
        return redisConfiguration.RedisConnectionRetryPolicyType.ToLower() switch
        {
            "exponential" => new ExponentialRetry(redisConfiguration.RedisConnectionRetryTimeInMs),
            "linear" => new LinearRetry(redisConfiguration.RedisConnectionRetryTimeInMs),
            _ => throw new NotSupportedException(redisConfiguration.RedisConnectionRetryPolicyType + " is not supported")
        };
    }

    private void ErrorMessagePrint(object? sender, RedisErrorEventArgs e)
    {
        // The endpoint is added to the message so the logged exception shows which server reported
        // the error.
        var ex = new Exception($"{e.Message}; {e.EndPoint}");

        _logger.Error("Error Exception", ex, new
        {
            e.EndPoint
        });

        // Critical fail-fast for unexpected redis configuration change
        throw ex;
    }

    private void ConnectionFailedHandle(object? sender, ConnectionFailedEventArgs e)
    {
        var message = new
        {
            e.EndPoint,
            e.FailureType
        };

        _logger.Error("Failed to connect to Redis", e.Exception, message);

        // Critical fail-fast for unexpected redis configuration change
        throw e.Exception ?? new Exception("Failed to connect to Redis");
    }
}
