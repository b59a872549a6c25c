// Replacement for a SAST server, which cannot be had here: a small ASP.NET app on 127.0.0.1 answering the SOAP
// 1.1 operations of the audit web service (CxAuditWebServiceSoap) that Peldera.SastCorrelationInfra calls:
// Login, GetProjectsWithScans, GetResults and Logout. It holds users, projects, scans and their results in
// memory, loaded from a seed file (--seed, default seed.xml beside the program; elements in the contract
// namespace, results in the shape of AuditScanResult). Other operations answer a SOAP fault.
using System.Collections.Concurrent;
using System.Xml.Linq;

namespace SastServer;

public static class SastServerApp
{
    public const string ServicePath = "/CxWebInterface/Audit/CxAuditWebService.asmx";

    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Ns = "urn:CxAuditWebService";

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] == null)
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        }

        var app = builder.Build();
        var seed = XDocument.Load(app.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.xml")).Root;
        var sessions = new ConcurrentDictionary<string, string>();

        app.MapPost(ServicePath, async (HttpRequest request) =>
        {
            var body = (await XDocument.LoadAsync(request.Body, LoadOptions.None, request.HttpContext.RequestAborted)).Root.Element(Soap + "Body").Elements().First();
            var operation = body.Name.LocalName;
            string Arg(string name) => body.Element(Ns + name)?.Value;
            XElement answer;
            switch (operation)
            {
                case "Login":
                {
                    var credentials = body.Element(Ns + "applicationCredentials");
                    var known = seed.Elements(Ns + "User").Any(u =>
                        (string)u.Attribute("Name") == credentials?.Element(Ns + "User")?.Value &&
                        (string)u.Attribute("Password") == credentials?.Element(Ns + "Pass")?.Value);
                    if (!known)
                    {
                        answer = Failure("Unknown user or wrong password");
                        break;
                    }

                    var sessionId = Guid.NewGuid().ToString("N");
                    sessions[sessionId] = credentials.Element(Ns + "User").Value;
                    answer = Success(new XElement(Ns + "SessionId", sessionId));
                    break;
                }
                case "Logout":
                    answer = sessions.TryRemove(Arg("sessionID") ?? "", out _) ? Success() : Failure("Invalid session");
                    break;
                case "GetProjectsWithScans":
                    answer = !sessions.ContainsKey(Arg("sessionId") ?? "")
                        ? Failure("Invalid session")
                        : Success(new XElement(Ns + "ProjectsScans",
                            seed.Elements(Ns + "Project").Where(p => p.Elements(Ns + "Scan").Any()).Select(p =>
                                new XElement(Ns + "ProjectScans",
                                    new XElement(Ns + "ProjectId", (long)p.Attribute("Id")),
                                    new XElement(Ns + "ProjectName", (string)p.Attribute("Name")),
                                    new XElement(Ns + "LastScanId", p.Elements(Ns + "Scan").Max(s => (long)s.Attribute("Id")))))));
                    break;
                case "GetResults":
                {
                    var scan = seed.Elements(Ns + "Project").Elements(Ns + "Scan")
                        .FirstOrDefault(s => (string)s.Attribute("Id") == Arg("scanId"));
                    answer = !sessions.ContainsKey(Arg("sessionId") ?? "") ? Failure("Invalid session")
                        : scan == null ? Failure($"Scan {Arg("scanId")} not found")
                        : Success(new XElement(Ns + "ResultCollection",
                            new XElement(Ns + "Results", scan.Elements(Ns + "AuditScanResult"))));
                    break;
                }
                default:
                    return Results.Content(Envelope(new XElement(Soap + "Fault",
                        new XElement("faultcode", "soap:Client"),
                        new XElement("faultstring", $"{operation} is not answered by this replacement"))).ToString(),
                        "text/xml; charset=utf-8", statusCode: 500);
            }

            var response = new XElement(Ns + (operation + "Response"), new XElement(Ns + (operation + "Result"), answer.Nodes()));
            return Results.Content(Envelope(response).ToString(), "text/xml; charset=utf-8");
        });

        return app;
    }

    private static XElement Success(params XElement[] members) =>
        new("Result", new XElement(Ns + "IsSuccessful", true), members);

    private static XElement Failure(string message) =>
        new("Result", new XElement(Ns + "IsSuccessful", false), new XElement(Ns + "ErrorMessage", message));

    private static XDocument Envelope(XElement content) =>
        new(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
            new XElement(Soap + "Body", content)));
}
