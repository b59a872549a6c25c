// Reads the results of a SAST project's latest scan over the audit web service (SOAP) and prints them as the
// compressed results string (base64 of gzipped JSON).
// Usage: SastClient <server url> <user> <password> <project id>
// e.g. against the replacement in stubs/SastServer: SastClient http://127.0.0.1:5080 sast-user sast-password 7
using Peldera.SastCorrelationInfra;
using Peldera.SastCorrelationInfra.Model;

if (args.Length != 4)
{
    Console.Error.WriteLine("Usage: SastClient <server url> <user> <password> <project id>");
    return 2;
}

var settings = new SastServerSettings(args[0], args[1], new SastServerAuthenticationDetails("Password", args[2]),
    sastProjectId: args[3]);
ISastServerProvider provider = new SastServerProvider(new SastClientsProvider());

if (!await provider.TryGetExploitablePathResultsAsync(settings, Console.WriteLine))
{
    Console.Error.WriteLine($"Project {args[3]} has no scan results");
    return 1;
}

return 0;
