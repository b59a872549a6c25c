/*
 * Stores a scan's status or result URL in Redis under a per-scan key with a two-hour expiry, and
 * reads it back by the same key. A write is retried only when Redis throws, with exponential
 * back-off between tries; a false reply from Redis is logged and ends the loop without a retry.
 * After the write loop ends, an optional completion event is published globally under a fixed name
 * with a four-hour expiration.
 */
using Peldera.Distributed.Queue;
using Peldera.Distributed.Redis.Db;
using Peldera.Logging.Abstractions.Interfaces;
using StackExchange.Redis;

namespace Peldera.SourceResolver.ResultsManagement.Redis;

[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
public sealed class RedisCachePublisher : IRedisCachePublisher
{
    private readonly IDatabase _database;
    private readonly IExtendedLogger _logger;
    private readonly IDistributedPublisher _distributedPublisher;

    /// <summary>
    /// Time-to-live of each status key in hours, turned into a TimeSpan at each write.
    /// </summary>
    private const int Expiry = 2;
    private readonly int _maximumNumberOfAttempts;

    private static readonly DistributedPublisherSettings PublisherSettings = new()
    {
        Expiration = TimeSpan.FromHours(4),
        IsGlobal = true,
        CustomName = "SourceResolverCompleted"
    };

    public RedisCachePublisher(
        IRedisDatabaseProvider redisDatabaseProvider,
        IExtendedLogger logger,
        IDistributedPublisher distributedPublisher,
        int maximumNumberOfAttempts = 3)
    {
        _database = redisDatabaseProvider.GetDatabase();
        _logger = logger;
        _distributedPublisher = distributedPublisher;
        _maximumNumberOfAttempts = maximumNumberOfAttempts;
    }

    public async Task<string> GetScanStatus(Guid scanId)
    {
        var cacheKey = GetCacheKey(scanId.ToString());

        // The RedisValue converts implicitly to string, so a missing or expired key comes back as
        // null.
        return await _database.StringGetAsync(cacheKey);
    }

    public async Task UpdateScanStatus(Guid scanId, string statusOrResultUrl, SourceResolverCompletedEvent? completedEvent = null)
    {
        var cacheKey = GetCacheKey(scanId.ToString());
        var attempt = 0;
        do
        {
            try
            {
                bool success = await _database.StringSetAsync(
                    cacheKey,
                    statusOrResultUrl,
                    TimeSpan.FromHours(Expiry));
                if (success)
                {
                    _logger.Info("Updated scan status", new { scanId, statusOrResultUrl });
                    break;
                }

                _logger.Warning("Failed to update scan status", null, new { scanId, statusOrResultUrl });
                break;
            }
            catch (Exception exception)
            {
                attempt++;

                if (attempt >= _maximumNumberOfAttempts)
                {
                    _logger.Error($"Failed to update scan status", exception, new { scanId, statusOrResultUrl });
                    break;
                }
            }

            // Reached only after a caught exception with attempts to spare: attempt 1 waits
            // 2^1*1000 = 2000 ms and attempt 2 waits 4000 ms, so the default of three attempts
            // pauses 6 s before the third failure ends the loop.
            var delayMilliseconds = Math.Pow(2, attempt) * 1000;
            await Task.Delay((int)delayMilliseconds);
        } while (attempt < _maximumNumberOfAttempts);

        // Runs after the loop whatever its outcome, so the event is sent even when the status key
        // was not set.
        if (completedEvent is not null)
        {
            await _distributedPublisher.Publish(completedEvent, PublisherSettings);
            _logger.Info($"Published SourceResolverCompletedEvent", new { scanId, statusOrResultUrl });
        }
    }

    /// <summary>
    /// Public and static so callers can build the same key; a scan id string "abc" gives
    /// _Global:SourceResolverResultUrl:abc.
    /// </summary>
    public static string GetCacheKey(string scanId)
    {
        return $"_Global:SourceResolverResultUrl:{scanId}";
    }
}
