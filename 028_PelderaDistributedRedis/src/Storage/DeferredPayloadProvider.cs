/*
 * Keeps large message bodies out of Redis. CreateDeferredPayload returns the body inline when its
 * size, counted at 2 bytes per character, is at most MaxPayloadSizeInBytes. Otherwise it uploads
 * the body through the keyed "Distributed" storage client and returns the object key with
 * IsInStorage set. GetPayload reverses this by reading the object back when the flag is set. Both
 * methods log failures with context and rethrow the original exception.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DormeVia.Storage.Abstractions;
using Peldera.Distributed.Redis.Common;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Logging.Abstractions.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Peldera.Distributed.Redis.Storage;

public sealed class DeferredPayloadProvider : IDeferredPayloadProvider
{
    private readonly IStorageClient _redisStorage;
    private readonly IExtendedLogger _logger;
    private readonly long _maxPayloadSize;

    public DeferredPayloadProvider(
        [FromKeyedServices("Distributed")] IStorageClient storageClient,
        IExtendedLogger logger,
        IRedisStorageConfiguration storageConfiguration)
    {
        _redisStorage = storageClient;
        _logger = logger;
        _maxPayloadSize = storageConfiguration.MaxPayloadSizeInBytes;
    }

    private static bool IsLargePayload(long payloadSize, long maxPayloadSize)
    {
        return payloadSize > maxPayloadSize;
    }

    public async Task<DeferredPayload> CreateDeferredPayload(string serviceName, string payload)

    {
        // This is declared outside the try so the error log can report the size. It stays 0 if
        // measuring the payload throws.
        var sizeInBytes = 0L;
        try
        {
            sizeInBytes = payload.SizeInBytes();
            // The limit is inclusive. With a 1,024-byte maximum, a 512-character body (1,024
            // bytes) stays inline, while a 513-character body (1,026 bytes) is uploaded.
            if (!IsLargePayload(sizeInBytes, _maxPayloadSize))
            {
                return new DeferredPayload { Payload = payload, IsInStorage = false };
            }

            // Keys are grouped under the first argument. The second-resolution UTC timestamp plus
            // a dash-free GUID keeps uploads in the same second from colliding.
            var s3Path = $"{serviceName}/{DateTime.UtcNow:yyyy-MM-ddTHH-mm-ss}-{Guid.NewGuid():N}.json";
            await _redisStorage.UploadStringAsync(payload, s3Path);
            return new DeferredPayload { Payload = s3Path, IsInStorage = true };
        }
        catch (Exception ex)
        {
            _logger.Error("Could not upload message body to SharedRedisS3Bucket", ex, new { size = sizeInBytes });
            throw;
        }
    }

    public async Task<string> GetPayload(IDeferredPayload deferredPayload)
    {
        try
        {
            if (!deferredPayload.IsInStorage)
            {
                return deferredPayload.Payload;
            }

            var s3Stream = await _redisStorage.GetObjectAsync(deferredPayload.Payload);
            using var stringReader = new StreamReader(s3Stream);
            var payload = await stringReader.ReadToEndAsync();
            // An empty object counts as a broken upload. The exception is caught just below,
            // logged with the key, and rethrown.
            if (string.IsNullOrEmpty(payload))
            {
                throw new InvalidDataException("Payload was not stored correctly in publisher");
            }

            return payload;
        }
        catch (Exception ex)
        {
            _logger.Error("Could not deserialize message from storage", ex,
                new { Payload = deferredPayload.Payload });
            throw;
        }
    }
}
