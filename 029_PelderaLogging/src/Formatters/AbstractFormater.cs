/*
 * Turns a log entry into a dictionary of named fields and passes it to a subclass's Dump for
 * output. Write first sends entries whose text starts with "[METRIC]" to TryWriteMetric, which
 * emits its own JSON shape. For other entries it builds the standard fields and adds trace ids
 * from Activity.Current. It then spreads the state list into @mt, AdditionalInfo and
 * TemplateValues, and merges scope and OpenTelemetry baggage values. State and scope values pass
 * through NormalizeValue, so nested objects become dictionaries, lists or text. Later steps
 * overwrite earlier keys, so the order of the steps decides which value wins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Peldera.Logging.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Options;
using OpenTelemetry;

namespace Peldera.Logging.Formatters;

public abstract class AbstractFormater : ConsoleFormatter
{
    /// <summary>
    /// Never null: the constructor falls back to default options when none, or a null Value, is
    /// supplied.
    /// </summary>
    protected readonly DormeViaFormatterOptions Options;

    /// <summary>
    /// Called once for each entry that is not handled as a metric; the subclass decides how the
    /// finished field dictionary is written.
    /// </summary>
    protected abstract void Dump(Dictionary<string, object> logObject, TextWriter textWriter);

    protected AbstractFormater(IOptions<DormeViaFormatterOptions> options, string formatterName) : base(formatterName)
    {
        Options = options?.Value ?? new DormeViaFormatterOptions();
    }

    public override void Write<TState>(in LogEntry<TState> logEntry, IExternalScopeProvider? scopeProvider, TextWriter textWriter)
    {
        var message = logEntry.Formatter(logEntry.State, logEntry.Exception);
        if (message == null && logEntry.Exception == null)
        {
            // An entry with neither text nor an exception writes nothing, so FileLoggerProvider
            // queues no line for it.
            return;
        }

        // Special handling for metric logs
        if (TryWriteMetric(logEntry, textWriter, message))
        {
            // True means the entry was either written as metric JSON or dropped because
            // WriteMetrics is off; in both cases nothing else is written.
            return;
        }

        if (message == null)
        {
            message = string.Empty;
        }

        // serviceName and Version start from Options but can be replaced by values with the same
        // name from scopes or baggage added below.
        var logObject = new Dictionary<string, object>
        {
            ["@timestamp"] = GetUtcTimestamp(),
            ["@mt"] = message, // Message template - same as Message for non-structured logs
            ["Message"] = message,
            ["Level"] = GetLogLevelString(logEntry.LogLevel),
            ["Category"] = logEntry.Category,
            ["serviceName"] = Options.ServiceName,
            ["Version"] = Options.Version,
        };

        // Automatically add OpenTelemetry trace context
        AddTraceContext(logObject);

        // Add exception if present
        if (logEntry.Exception != null)
        {
            logObject["Exception"] = logEntry.Exception.ToString();
        }

        // Add state values (TemplateValues from extension method logging, metrics)
        if (logEntry.State is IReadOnlyList<KeyValuePair<string, object>> stateKeyValuePairs)
        {
            // State keys other than the format and AdditionalInfo end up here. For example,
            // "Processed {Count} items" with Count 3 gives TemplateValues {"Count": 3}, and @mt
            // becomes the template.
            var templateValues = new Dictionary<string, object>();

            foreach (var keyValuePair in stateKeyValuePairs)
            {
                switch (keyValuePair.Key)
                {
                    case "{OriginalFormat}":
                        // Replaces the rendered text first stored in @mt, while Message keeps the
                        // rendered form.
                        logObject["@mt"] = keyValuePair.Value?.ToString();
                        break;
                    case "AdditionalInfo" when keyValuePair.Value is IEnumerable<KeyValuePair<string, object>> enumerable:
                        {
                            var additionalInfo = new Dictionary<string, object>();
                            foreach (var item in enumerable)
                            {
                                // TryAdd keeps the first value when a key repeats.
                                additionalInfo.TryAdd(item.Key, NormalizeValue(item.Value));
                            }
                            if (additionalInfo.Count > 0)
                            {
                                logObject["AdditionalInfo"] = additionalInfo;
                            }
                            break;
                        }
                    // Each element of an object[] contributes its own named values: a key/value
                    // pair by its key, any other object by its public properties.
                    case "AdditionalInfo" when keyValuePair.Value?.GetType() == typeof(object[]):
                        {
                            // Handle structured logging with named parameters
                            var additionalInfo = new Dictionary<string, object>();
                            // For example, new object[] { new { OrderId = 7 }, new
                            // KeyValuePair<string, object>("Region", "eu") } yields {"OrderId": 7,
                            // "Region": "eu"}; later elements overwrite earlier keys.
                            foreach (var element in (object[])keyValuePair.Value)
                            {
                                if (element is KeyValuePair<string, object> pair)
                                {
                                    additionalInfo[pair.Key] = NormalizeValue(pair.Value);
                                    continue;
                                }
                                if (element == null)
                                {
                                    continue;
                                }
                                var properties = element.GetType().GetProperties();
                                foreach (var property in properties)
                                {
                                    // Indexers are skipped because GetValue would need index
                                    // arguments for them.
                                    if (property.GetIndexParameters().Length > 0)
                                    {
                                        continue;
                                    }
                                    var value = property.GetValue(element);
                                    additionalInfo[property.Name] = NormalizeValue(value);
                                }
                            }
                            if (additionalInfo.Count > 0)
                            {
                                logObject["AdditionalInfo"] = additionalInfo;
                            }
                            break;
                        }
                    // An AdditionalInfo of any other type matches neither guard and lands in
                    // TemplateValues.
                    default:
                        templateValues[keyValuePair.Key] = NormalizeValue(keyValuePair.Value);
                        break;
                }
            }

            if (templateValues.Count > 0)
            {
                logObject["TemplateValues"] = templateValues;
            }
        }

        // Add external scopes
        var scopeValues = new Dictionary<string, object>();
        // Check if specific scope values should be included
        if (Options.IncludeScopes && scopeProvider != null)
        {
            // logObject is passed as the callback state, so listed keys go to the top level
            // through state while other keys collect in scopeValues. Scopes that are not key/value
            // lists, such as plain strings, are skipped.
            scopeProvider.ForEachScope((scope, state) =>
            {
                if (scope is not IEnumerable<KeyValuePair<string, object>> scopeItems)
                {
                    return;
                }
                foreach (var item in scopeItems)
                {
                    // Only add specific system fields at top level
                    if (IsRequestContextProperty(item.Key) == true)
                    {
                        state[item.Key] = NormalizeValue(item.Value);
                    }
                    else
                    {
                        // A key repeated across scopes keeps the value from the last scope
                        // visited.
                        scopeValues[item.Key] = NormalizeValue(item.Value);
                    }
                }
            }, logObject);

            if (scopeValues.Count > 0)
            {
                logObject["ScopeValues"] = scopeValues;
            }
        }

        // Add OpenTelemetry Baggage
        var baggage = Baggage.Current;
        // Baggage is merged after scopes, so a UserId found in both ends up with the baggage value
        // at the top level.
        if (baggage.Count > 0)
        {
            var contextInfo = new Dictionary<string, object>();
            foreach (var item in baggage)
            {
                // Add authentication and context fields to top level
                if (IsAuthenticationOrContextField(item.Key) == true)
                {
                    // Request keys such as RequestId are not in this list, so from baggage they go
                    // to ContextInfo, even though from scopes they reach the top level.
                    logObject[item.Key] = item.Value;
                }
                else
                {
                    // Other fields go in ContextInfo
                    contextInfo[item.Key] = item.Value;
                }
            }
            if (contextInfo.Count > 0)
            {
                logObject["ContextInfo"] = contextInfo;
            }
        }

        Dump(logObject, textWriter);
    }

    /// <summary>
    /// Returns false when the entry is not a metric or has no usable Name, so Write logs it as
    /// usual. Returns true when the metric was written or dropped.
    /// </summary>
    private bool TryWriteMetric<TState>(in LogEntry<TState> logEntry, TextWriter textWriter, string? message)
    {
        // Check if this is a metric log
        if (logEntry.LogLevel != LogLevel.Information ||
            logEntry.State is not IReadOnlyList<KeyValuePair<string, object>> stateKeyValuePairs
            || message?.StartsWith("[METRIC]") != true)
        {
            return false;
        }

        // Skip if metrics are disabled
        if (!Options.WriteMetrics)
        {
            return true;
        }

        // Extract metric information from the state
        string? metricName = null;
        // Stays 0 when Value does not parse as a double.
        double metricValue = 0;
        string metricType = "count";
        Dictionary<string, string> dimensions = new();

        foreach (var keyValuePair in stateKeyValuePairs)
        {
            switch (keyValuePair.Key)
            {
                case "Name":
                    metricName = keyValuePair.Value?.ToString();
                    break;
                case "Value":
                    if (!double.TryParse(keyValuePair.Value?.ToString(), out var value))
                    {
                        break;
                    }
                    metricValue = value;
                    break;
                case "Type":
                    metricType = keyValuePair.Value?.ToString()?.ToLowerInvariant() ?? metricType;
                    break;
                case "Dimensions":
                {
                    // Dimensions are kept only when the value is a Dictionary<string, string>;
                    // otherwise an empty map is written.
                    if (keyValuePair.Value is Dictionary<string, string> metricDimensions)
                    {
                        dimensions = metricDimensions;
                    }
                    break;
                }
            }
        }

        if (string.IsNullOrWhiteSpace(metricName))
        {
            return false;
        }

        var logObject = new Dictionary<string, object>
        {
            ["@timestamp"] = GetUtcTimestamp(),
            ["dimensions"] = dimensions,
            ["type"] = metricType,
            ["value"] = metricValue,
            ["name"] = metricName,
            ["is_metric"] = true
        };

        AddTraceContext(logObject);

        // Write the metric as JSON
        var metricData = JsonSerializer.Serialize(logObject);
        // Metric lines use JsonSerializer defaults rather than Options.JsonSerializerOptions, and
        // they are JSON even under the console formatter because Dump is bypassed.
        textWriter.WriteLine(metricData);
        return true;

    }

    /// <summary>
    /// Adds trace_id and span_id only when an Activity is current; otherwise the keys are left out.
    /// </summary>
    private static void AddTraceContext(Dictionary<string, object> logObject)
    {
        var activity = Activity.Current;
        if (activity == null)
        {
            return;
        }
        logObject["trace_id"] = activity.TraceId.ToString();
        logObject["span_id"] = activity.SpanId.ToString();
    }

    /// <summary>
    /// Types not listed and not enumerable, such as enums or DateTimeOffset, become their ToString
    /// text. A Dictionary&lt;string, string&gt; is not an IDictionary&lt;string, object?&gt;, so it
    /// is handled as a collection and each entry becomes text such as "[region, eu]".
    /// </summary>
    private static object? NormalizeValue(object? value)
    {
        if (value == null)
        {
            return null;
        }
        // String class implements IEnumerable so skip
        if (value is string or int or long or float or double or decimal or bool or DateTime or Guid or TimeSpan)
        {
            return value;
        }

        // Handle dictionaries
        if (value is IDictionary<string, object?> dictionary)
        {

            var normalizedDict = new Dictionary<string, object?>();
            foreach (var item in dictionary)
            {
                normalizedDict[item.Key] = NormalizeValue(item.Value);
            }
            return normalizedDict;
        }

        // Handle collections
        if (value is IEnumerable enumerable)
        {
            var normalizedList = new List<object?>();
            foreach (var item in enumerable)
            {
                normalizedList.Add(NormalizeValue(item));
            }
            return normalizedList;
        }

        // For other types, use ToString
        return value.ToString();
    }

    /// <summary>
    /// Keys listed here are lifted from scopes to the top level of the entry; all others go to
    /// ScopeValues.
    /// </summary>
    private static bool IsRequestContextProperty(string key)
    {
        return key switch
        {
            "ConnectionId" => true,
            "RequestId" => true,
            "RequestPath" => true,
            "RequestMethod" => true,
            "ActionId" => true,
            "ActionName" => true,
            "RequestUrl" => true,
            "serviceName" => true,
            "AstDomain" => true,
            // Authentication claims
            "UserId" => true,
            "TenantId" => true,
            "AuthenticationType" => true,
            "AccountType" => true,
            // Request context fields
            "Platform" => true,
            "RequestOrigin" => true,
            // Framework fields
            "SourceContext" => true,
            "Namespace" => true,
            "Class" => true,
            "Version" => true,
            _ => false
        };
    }

    private static bool IsAuthenticationOrContextField(string key)
    {
        return key switch
        {
            // Authentication claims go at top level
            "UserId" => true,
            "TenantId" => true,
            "AuthenticationType" => true,
            "AccountType" => true,
            "serviceName" => true,
            "AstDomain" => true,
            // Request context fields go at top level
            "Platform" => true,
            "RequestOrigin" => true,
            // Framework fields go at top level
            "SourceContext" => true,
            "Namespace" => true,
            "Class" => true,
            "Version" => true,
            // Other fields go in ContextInfo
            _ => false
        };
    }

    /// <summary>
    /// Trace and Critical are renamed to Verbose and Fatal; None falls through to its enum name.
    /// </summary>
    private static string GetLogLevelString(LogLevel logLevel)
    {
        return logLevel switch
        {
            LogLevel.Trace => "Verbose",
            LogLevel.Debug => nameof(LogLevel.Debug),
            LogLevel.Information => nameof(LogLevel.Information),
            LogLevel.Warning => nameof(LogLevel.Warning),
            LogLevel.Error => nameof(LogLevel.Error),
            LogLevel.Critical => "Fatal",
            _ => logLevel.ToString()
        };
    }

    private static string GetUtcTimestamp()
    {
        // Uses UTC with seven fractional digits and a literal Z suffix.
        return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");
    }
}
