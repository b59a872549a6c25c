/*
 * Adds formatter settings to ConsoleFormatterOptions: the service name and version stamped on each
 * entry, a switch that drops metric entries when false, and compact, relaxed-escaping JSON
 * settings. The constructor turns IncludeScopes on.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.Logging.Console;

namespace Peldera.Logging.Formatters;

public class DormeViaFormatterOptions : ConsoleFormatterOptions
{
    public string ServiceName { get; set; } = "unknown";
    public string Version { get; set; } = "0.0.0";
    public bool WriteMetrics { get; set; } = true;

    public JsonSerializerOptions JsonSerializerOptions { get; set; } = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public DormeViaFormatterOptions()
    {
        IncludeScopes = true;
    }
}
