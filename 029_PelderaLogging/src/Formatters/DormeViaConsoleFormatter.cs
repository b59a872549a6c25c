/*
 * Writes each entry as one tab-separated line of timestamp, level and message; the other fields
 * collected by AbstractFormater, including Exception, are built but not printed.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Options;

namespace Peldera.Logging.Formatters;

public sealed class DormeViaConsoleFormatter : AbstractFormater
{
    public DormeViaConsoleFormatter(IOptions<DormeViaFormatterOptions> options)
        : base(options, "dormevia-console")
    {
    }

    protected override void Dump(Dictionary<string, object> logObject, TextWriter textWriter)
    {
        var console = $"{logObject["@timestamp"]}\t{logObject["Level"]}\t{logObject["Message"]}";
        textWriter.WriteLine(console);
    }
}
