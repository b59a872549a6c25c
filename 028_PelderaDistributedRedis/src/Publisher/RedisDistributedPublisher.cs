/*
 * Publishes a typed message to a Redis stream. Publish fills in defaults on the settings, derives
 * the stream name, and runs DoPublish inside an APM span when that extension type can be loaded.
 * DoPublish opens a producer activity and injects its trace context into a dictionary that travels
 * with the message. It then builds the stream entry through IRedisMessageCreator and appends it
 * under a retry policy that retries only Redis timeouts. Success adds a transaction label and a
 * payload-size metric. Connection failures are rethrown unchanged, and any other failure is
 * wrapped in DistributedPublisherException.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Peldera.Distributed.Queue;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Redis.Consumer;
using Peldera.Distributed.Redis.Db;
using Peldera.Distributed.Redis.Settings;
using Peldera.Distributed.Serialization;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.Logging.Metrics.Extensions;
using OpenTelemetry;
using OpenTelemetry.Context.Propagation;
using Polly;
using Polly.Contrib.WaitAndRetry;
using Polly.Retry;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Publisher;

internal class RedisDistributedPublisher : IDistributedPublisher
{
    private const int DefaultExpHour = 2;

    private readonly IRedisStreamsConfiguration _configuration;
    private readonly IExtendedLogger _logger;
    private readonly IRedisDatabaseProvider _redisDatabaseProvider;
    private readonly IRedisMessageCreator _redisMessageCreator;
    private readonly AsyncRetryPolicy _retryPolicy;
    private readonly bool _isApmExtensionsAvailable;

    public RedisDistributedPublisher(IRedisStreamsConfiguration configuration,
        IRedisDatabaseProvider redisDatabaseProvider,
        IExtendedLogger logger, IRedisMessageCreator redisMessageCreator)
    {
        _configuration = configuration;
        _redisDatabaseProvider = redisDatabaseProvider;
        _logger = logger;
        _redisMessageCreator = redisMessageCreator;
        _retryPolicy = CreateRetryPolicy();
        // The type is looked up once by name. When it cannot be loaded, Publish falls back to a
        // plain call and logs a warning on every publish.
        _isApmExtensionsAvailable = Type.GetType("Peldera.Logging.Apm.Extensions.ApmExtensions, Peldera.Logging.Abstractions") != null;
    }

    public async Task Publish<TMessage>(TMessage message, DistributedPublisherSettings? settings = null)
    {
        ArgumentNullException.ThrowIfNull(message);

        // The caller's settings object is changed in place: Priority 0 becomes 1, and a missing
        // serializer or expiration gets the default serializer and a two-hour lifetime.
        settings ??= new DistributedPublisherSettings();
        if (settings.Priority == 0)
        {
            settings.Priority = 1;
        }

        settings.Serializer ??= new DefaultSerializer();
        settings.Expiration ??= TimeSpan.FromHours(DefaultExpHour);

        var streamName = settings.FormatStreamName<TMessage>(_configuration.ServiceName);

        if (_isApmExtensionsAvailable)
        {
            await _logger.CaptureSpanAsync($"{streamName} send",
                async () => { await DoPublish(message, streamName, settings); }, "messaging",
                "redis");
        }
        else
        {
            _logger.Warning(
                "CaptureSpanAsync is not available. Trace might not be complete.");

            await DoPublish(message, streamName, settings);
        }
    }

    private static readonly ActivitySource ActivitySource = new("RedisDistributedPublisher");
    private static readonly TextMapPropagator Propagator = Propagators.DefaultTextMapPropagator;

    private async Task DoPublish<TMessage>(TMessage message, string streamName,
        DistributedPublisherSettings settings)
    {
        using var activity = ActivitySource.StartActivity($"{streamName} send", ActivityKind.Producer);
        // This falls back to the ambient activity when StartActivity returns null because no
        // listener samples this source. When neither activity exists, it uses an empty context.
        var context = activity?.Context ?? Activity.Current?.Context ?? default;

        var traceContext = new Dictionary<string, string>();
        // The dictionary is the propagation carrier: the setter stores each header the configured
        // propagator emits, so the trace can be continued from the stored message.
        Propagator.Inject(new PropagationContext(context, Baggage.Current), traceContext,
            (data, key, value) => { data[key] = value; });

        activity?.SetTag("messaging.system", "redis")
            ?.SetTag("messaging.destination_kind", "queue")
            ?.SetTag("messaging.destination", streamName);


        try
        {
            // The entry is built once, before retrying, so every retry sends the same entry and a
            // storage upload for a large body is not repeated. Expiration becomes an absolute UTC
            // time, for example now plus the default 2 hours.
            var redisStreamMessage = await _redisMessageCreator.Create(settings.Serializer!.SerializeMessage(message),
                streamName, DateTime.UtcNow + settings.Expiration!.Value, traceContext);
            var redisDb = _redisDatabaseProvider.GetDatabase();
            // Add retry policy
            var maxLength = settings.MaxItems == 0 ? _configuration.DefaultMaxStreamSize : settings.MaxItems;
            // Only RedisTimeoutException is retried. Any other exception, or a timeout on the last
            // attempt, reaches the catch blocks below.
            await _retryPolicy.ExecuteAsync(async () =>
            {
                // Attempt to publish to redis
                await redisDb.StreamAddAsync(streamName, redisStreamMessage.ToNameValueEntries(), null, maxLength,
                    true);
            });

            // store as tx level so it will be sent on transaction end and will not skew the metrics only for successful publish
            _logger.AddTransactionLabel("streamName", streamName);

            // The reported size is that of the whole serialized message, even when the stream
            // entry carries only a storage reference.
            _logger.BuildMetric("RedisPublishedMessageSize")
                .WithDimension("stream", streamName)
                .WithDimension("in_storage", redisStreamMessage.IsInStorage.ToString()) //boolean to string
                .WithBytesValue(redisStreamMessage.PayloadSize)
                .Send();

            _logger.Debug("Successfully published message to stream.", new RedisStreamLogInfo(redisStreamMessage, streamName));
        }
        catch (RedisConnectionException ex)
        {
            activity?.SetStatus(ActivityStatusCode.Error);
            var loggingInfo = new
                { StreamName = streamName, GroupPriority = settings.Priority, FailureType = ex.FailureType };

            _logger.Error("Failed to connect to redis!", ex, loggingInfo);
            throw; // no wrap, less code..
        }
        catch (Exception ex)
        {
            activity?.SetStatus(ActivityStatusCode.Error);
            var loggingInfo = new { StreamName = streamName, GroupPriority = settings.Priority };
            var errorMessage = $"Error sending message to stream";
            _logger.Error(errorMessage, ex, loggingInfo);
            // Callers get the stream name, global flag and priority, with the original exception
            // as the inner exception.
            throw new DistributedPublisherException(streamName, settings.IsGlobal, settings.Priority, errorMessage, ex);
        }
    }

    private AsyncRetryPolicy CreateRetryPolicy()
    {
        // This yields NumberOfPublishRetries jittered, roughly exponentially growing delays around
        // FirstPublishRetrySec. With 3 retries, one publish makes up to 4 attempts.
        var retryPolicyDelays = Backoff.DecorrelatedJitterBackoffV2(
            medianFirstRetryDelay: TimeSpan.FromSeconds(_configuration.FirstPublishRetrySec),
            retryCount: _configuration.NumberOfPublishRetries);

        return Policy
            .Handle<RedisTimeoutException>()
            .WaitAndRetryAsync(retryPolicyDelays);
    }
}
