/*
 * Builds the Redis stream name for a message type. A non-blank CustomName is used as is; otherwise
 * the type name is used without a trailing "Message". For OrderCreatedMessage, global settings
 * give "_Global:OrderCreated" and service "billing" gives "billing:OrderCreated".
 */
using System;
using Peldera.Distributed.Queue;

namespace Peldera.Distributed.Redis.Settings;

public static class DistributedQueueSettingsExtensions
{
    public static string FormatStreamName<TMessage>(this DistributedQueueSettings settings,
        string? serviceName)
    {
        return FormatStreamName(settings, typeof(TMessage), serviceName);
    }

    public static string FormatStreamName(this DistributedQueueSettings settings, Type messageType,
        string? serviceName)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // This throws for a blank service name even when IsGlobal leaves the service name out of
        // the result.
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);

        var typeName = settings.CustomName;
        if (string.IsNullOrWhiteSpace(typeName))
        {
            typeName = messageType.Name;
            typeName = typeName.EndsWith("Message")
                ? typeName[..^"Message".Length]
                : typeName;
        }

        return settings.IsGlobal ? $"_Global:{typeName}" : $"{serviceName}:{typeName}";
    }
}
