/*
 * Runs the SAST server app from stubs/SastServer for each test and reads scan results through
 * SastServerProvider. InitializeAsync writes the seed to a temporary file, starts the app on a
 * port the system picks and reads back the address it bound; DisposeAsync stops it and deletes the
 * file. The tests check that project 7's latest scan comes back as base64 gzip JSON with reshaped
 * names, that a project without scans or without an id is not found, and that a wrong password
 * throws.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Peldera.SastCorrelationInfra;
using Peldera.SastCorrelationInfra.Model;
using ResultsServiceReference;
using Xunit;

namespace Sast.Tests;

/// <summary>
/// Results of a project's latest scan read over SOAP from the SAST server replacement (stubs/SastServer,
/// started here on a free port of 127.0.0.1 with the seed below).
/// </summary>
public class SastServerProviderTests : IAsyncLifetime
{
    /// <summary>
    /// Project 7's scan 1001 holds the only query the first test expects, so the Old query of scan
    /// 1000 must not come back; project 8 has no scans at all.
    /// </summary>
    private const string Seed = """
        <SastServer xmlns="urn:CxAuditWebService">
          <User Name="u" Password="p" />
          <Project Id="7" Name="WebShop">
            <Scan Id="1000">
              <AuditScanResult><QueryGroupName>Old</QueryGroupName><QueryName>Old</QueryName><PathPerResult /></AuditScanResult>
            </Scan>
            <Scan Id="1001">
              <AuditScanResult>
                <QueryGroupName>JavaScript_High_Risk</QueryGroupName>
                <QueryName>Find_Client_DOM_XSS</QueryName>
                <PathPerResult>
                  <CxWSResultPath>
                    <PathId>3</PathId>
                    <SimilarityId>-1492377601</SimilarityId>
                    <Nodes>
                      <CxWSPathNode>
                        <Column>9</Column><FileName>src/cart.js</FileName><FullName>renderCart.innerHTML</FullName>
                        <Length>9</Length><Line>42</Line><MethodLine>30</MethodLine><Name>innerHTML</Name><PathNodeId>2</PathNodeId>
                      </CxWSPathNode>
                    </Nodes>
                  </CxWSResultPath>
                </PathPerResult>
              </AuditScanResult>
            </Scan>
          </Project>
          <Project Id="8" Name="NeverScanned" />
        </SastServer>
        """;

    /// <summary>
    /// GetTempFileName creates an empty file at once; InitializeAsync overwrites it with the seed.
    /// </summary>
    private readonly string _seedFile = Path.GetTempFileName();
    private WebApplication _server;
    private string _url;

    public async Task InitializeAsync()
    {
        await File.WriteAllTextAsync(_seedFile, Seed);
        // Port 0 lets the system choose a free port, so the real address has to be read back
        // afterwards.
        _server = SastServer.SastServerApp.Create(["--urls", "http://127.0.0.1:0", "--seed", _seedFile]);
        await _server.StartAsync();
        // The first bound address becomes the base URL that Settings passes to the provider.
        _url = _server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        File.Delete(_seedFile);
    }

    /// <summary>
    /// Defaults match the seed's user u, password p and project 7, so each test changes only the
    /// one value it is about.
    /// </summary>
    private SastServerSettings Settings(string password = "p", string projectId = "7") =>
        new(_url, "u", new SastServerAuthenticationDetails("Password", password), sastProjectId: projectId);

    [Fact]
    public async Task ReadsLatestScanResultsAsCompressedModel()
    {
        // Results arrive through the callback; the returned bool only says whether any were found.
        string compressed = null;
        var found = await new SastServerProvider(new SastClientsProvider())
            .TryGetExploitablePathResultsAsync(Settings(), r => compressed = r);

        Assert.True(found);
        using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(compressed)), CompressionMode.Decompress);
        var json = new StreamReader(gzip, Encoding.UTF8).ReadToEnd();
        var query = Assert.Single(JsonConvert.DeserializeObject<List<SastQueryResults>>(json));
        // JavaScript_High_Risk becomes JavaScript:High:Risk, and Find_Client_DOM_XSS becomes
        // ClientDOMXSS.
        Assert.Equal("JavaScript:High:Risk", query.Metadata.GroupName);
        Assert.Equal("ClientDOMXSS", query.Metadata.QueryName);
        Assert.Equal(SastQuerySeverity.Information, query.Metadata.Severity);
        // The raw JSON is checked too, because the severity must be written as its name, not as a
        // number.
        Assert.Contains("\"Severity\":\"Information\"", json);
        var path = Assert.Single(query.Results);
        Assert.Equal(3, path.PathId);
        Assert.Equal(-1492377601, path.SimilarityId);
        var node = Assert.Single(path.Nodes);
        Assert.Equal(("src/cart.js", "renderCart.innerHTML", "innerHTML"), (node.FileName, node.FullName, node.Name));
        Assert.Equal((9, 9, 42, 30, 2), (node.Column, node.Length, node.Line, node.MethodLine, node.NodeId));
    }

    [Fact]
    public async Task ProjectWithoutScansOrIdIsNotFound()
    {
        var provider = new SastServerProvider(new SastClientsProvider());

        Assert.False(await provider.TryGetExploitablePathResultsAsync(Settings(projectId: "8"), _ => { }));
        // A null project id gives false rather than an exception.
        Assert.False(await provider.TryGetExploitablePathResultsAsync(Settings(projectId: null), _ => { }));
    }

    [Fact]
    public async Task WrongPasswordFailsLogin()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new SastServerProvider(new SastClientsProvider()).GetExploitablePathResultsAsync(Settings("wrong"), "7"));

        Assert.Contains("Login", error.Message);
    }
}
