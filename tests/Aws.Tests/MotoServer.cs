/*
 * Runs one moto_server process for the "moto" test collection: xunit builds MotoServer once,
 * passes it to each test class of the collection, and disposes it after them. The constructor
 * finds a free port, starts the process, and waits until the port accepts connections before
 * setting the AWS environment variables. These variables are process-wide, and the assembly turns
 * off parallel tests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Aws.Tests;

/// <summary>
/// Starts moto_server on a free port of 127.0.0.1 and points the AWS SDK at it through the
/// environment, as a run does.
/// </summary>
public sealed class MotoServer : IDisposable
{
    private readonly Process _process;

    public string Url { get; }

    public MotoServer()
    {
        // Binding port 0 makes the OS choose a free port, which is read back from LocalEndpoint;
        // the listener is then stopped so that moto_server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        _process = Process.Start(new ProcessStartInfo("moto_server", $"-H 127.0.0.1 -p {port}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        // Both output streams are redirected, read asynchronously and discarded, so the child is
        // not left writing into full pipes.
        _process!.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        WaitUntilListening(port);

        Url = $"http://127.0.0.1:{port}";
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", Url);
        Environment.SetEnvironmentVariable("AWS_REGION", "us-east-1");
        Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "testing");
        Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "testing");
        Environment.SetEnvironmentVariable("AWS_SESSION_TOKEN", null);
    }

    private static void WaitUntilListening(int port)
    {
        // 100 attempts 200 ms apart allow about 20 seconds before giving up.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(200);
            }
        }

        throw new InvalidOperationException("moto_server did not start");
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}

[CollectionDefinition(Name)]
public sealed class MotoCollection : ICollectionFixture<MotoServer>
{
    public const string Name = "moto";
}
