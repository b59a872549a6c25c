/*
 * Writes the collected fields as one JSON line per entry, using the JsonSerializerOptions from
 * DormeViaFormatterOptions, which by default are not indented and use relaxed escaping.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Peldera.Logging.Formatters;

public sealed class DormeViaJsonConsoleFormatter : AbstractFormater
{
    public DormeViaJsonConsoleFormatter(IOptions<DormeViaFormatterOptions> options)
        : base(options, "dormevia-json")
    {
    }

    protected override void Dump(Dictionary<string, object> logObject, TextWriter textWriter)
    {
        var jsonString = JsonSerializer.Serialize(logObject, Options.JsonSerializerOptions);
        textWriter.WriteLine(jsonString);
    }
}
