/*
 * Writes each Serilog event as one line of JSON. The object holds a UTC timestamp, the raw message
 * template and the rendered values of formatted tokens. It also holds the level name, the
 * exception text if there is one, and then every event property at the top level. Property values
 * are written by Serilog's JsonValueFormatter.
 */
using System;
using System.IO;
using System.Linq;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Json;
using Serilog.Parsing;

namespace Peldera.Logging.Logger;

public sealed class SimpleJsonFormatter : ITextFormatter
{
    private readonly JsonValueFormatter _valueFormatter;
        
    public SimpleJsonFormatter(JsonValueFormatter valueFormatter = null)
    {
        // Destructured objects carry their type name under "$type".
        _valueFormatter = valueFormatter ?? new JsonValueFormatter(typeTagName: "$type");
    }
        
    public void Format(LogEvent logEvent, TextWriter output)
    {
        FormatEvent(logEvent, output, _valueFormatter);
        // The newline after each object gives one JSON document per line.
        output.WriteLine();
    }
        
    public static void FormatEvent(LogEvent logEvent, TextWriter output, JsonValueFormatter valueFormatter)

    {
        if (logEvent == null) throw new ArgumentNullException(nameof(logEvent));
        if (output == null) throw new ArgumentNullException(nameof(output));
        if (valueFormatter == null) throw new ArgumentNullException(nameof(valueFormatter));

        output.Write("{\"@timestamp\":\"");
        // The "O" round-trip format keeps fractional seconds and the UTC marker.
        output.Write(logEvent.Timestamp.UtcDateTime.ToString("O"));
            
        output.Write("\",\"@mt\":");
        JsonValueFormatter.WriteQuotedJsonString(logEvent.MessageTemplate.Text, output);

        // Tokens with a format string, such as {Elapsed:0.00}, get their rendered text listed in
        // "@r" in template order, because "@mt" holds only the raw template.
        var tokensWithFormat = logEvent.MessageTemplate.Tokens
            .OfType<PropertyToken>()
            .Where(pt => pt.Format != null).ToArray();

        if (tokensWithFormat.Any())
        {
            output.Write(",\"@r\":[");
            var delim = "";
            foreach (var r in tokensWithFormat)
            {
                output.Write(delim);
                delim = ",";
                var space = new StringWriter();
                r.Render(logEvent.Properties, space);
                JsonValueFormatter.WriteQuotedJsonString(space.ToString(), output);
            }
            output.Write(']');
        }
            
        output.Write(",\"Level\":\"");
        // The level is written as its enum name, such as Information.
        output.Write(logEvent.Level);
        output.Write('\"');

        if (logEvent.Exception != null)
        {
            output.Write(",\"Exception\":");
            JsonValueFormatter.WriteQuotedJsonString(logEvent.Exception.ToString(), output);
        }

        // Message and AdditionalInfo, from ExtendedLogger's templates, appear here as ordinary
        // top-level fields.
        foreach (var property in logEvent.Properties)
        {
            var name = property.Key;
            // Doubling a leading @ keeps a property named "@mt" from colliding with the fixed
            // field; it is written as "@@mt".
            if (name.Length > 0 && name[0] == '@')
            {
                name = "@" + name;
            }

            output.Write(',');
            JsonValueFormatter.WriteQuotedJsonString(name, output);
            output.Write(':');
            valueFormatter.Format(property.Value, output);
        }

        output.Write('}');
    }
}
