/*
 * Caps the serialized size of an event's AdditionalInfo property. The value is serialized with
 * Newtonsoft.Json. At 15,000 characters or more, it is replaced by a single string holding a
 * notice and the first 14,999 characters.
 */
using Newtonsoft.Json;
using Serilog.Core;
using Serilog.Events;

namespace Peldera.Logging.Logger;

public class LogEventSizeLimitEnricher : ILogEventEnricher
{
    private const int FieldSizeMaxLimit = 15000;
    private const string AdditionalInfoKey = "AdditionalInfo";

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        if (logEvent.Properties.TryGetValue(AdditionalInfoKey, out var value))
        {
            var stringValue = JsonConvert.SerializeObject(value);
            // For example, a 20,000-character value becomes the notice plus characters 0 to
            // 14,998, while a 14,999-character value is left as it is.
            if (stringValue.Length >= FieldSizeMaxLimit)
            {
                logEvent.AddOrUpdateProperty(new LogEventProperty(AdditionalInfoKey, new ScalarValue($"AdditionalInfo field size exceeded {nameof(FieldSizeMaxLimit)}: {FieldSizeMaxLimit}; " +
                                                                                                     $"AdditionalInfo truncated object: {stringValue.Substring(0, FieldSizeMaxLimit - 1)}")));
            }
        }
    }
}
