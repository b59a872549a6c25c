/*
 * Runs once for a test class and provides everything the Carthage tests need. It builds real git
 * repositories from the sample folders in a temporary directory. It then starts a Python server
 * over that directory, reads the server's address from its first output line and publishes it
 * through the GithubApiUrl environment variable. It also serves the binary-spec JSON from an
 * in-process HttpListener. The constructor's order matters: the repositories must exist before the
 * server is given --root. Dispose closes the listener, ends the server and then deletes the
 * folder.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using SourceResolverFoundation.Tests;

namespace Carthage.Tests;

/// <summary>
/// Makes git repositories from Samples/Repositories, serves them with stubs/github-api (the
/// GitHub API replacement) and points the GitHub clients at it through GithubApiUrl; serves the
/// binary-spec JSON of the sample's binary entry on another local address.
/// A sample repository folder holds one folder per commit, "order.kind.name": its files are
/// committed in that order, then kind "release" makes an annotated tag (a release to the stub),
/// "tag" a lightweight tag, "commit" nothing more (the commit stays on main).
/// </summary>
public sealed class GithubFixture : IDisposable
{
    public static readonly string Samples = Path.Combine(TestFolders.RepositoryRoot, "tests", "Carthage.Tests", "Samples");

    /// <summary>
    /// A unique temporary folder per fixture instance, so concurrent or leftover runs never share
    /// repositories.
    /// </summary>
    private readonly string _repositories = Path.Combine(Path.GetTempPath(), "carthage-repositories-" + Guid.NewGuid().ToString("N"));
    private readonly Process _server;
    private readonly HttpListener _binarySpecHost = new();

    public GithubFixture()
    {
        // Only folders exactly two levels below Repositories count as repositories (owner/name,
        // one '/' in the relative path). The owner folders above and the commit folders below are
        // skipped.
        foreach (var sample in Directory.EnumerateDirectories(Path.Combine(Samples, "Repositories"), "*", SearchOption.AllDirectories)
                     .Where(folder => Path.GetRelativePath(Path.Combine(Samples, "Repositories"), folder).Count(c => c == '/') == 1))
        {
            MakeRepository(sample, Path.Combine(_repositories, Path.GetRelativePath(Path.Combine(Samples, "Repositories"), sample)));
        }

        _server = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(TestFolders.RepositoryRoot, "stubs", "github-api", "github_api.py"), "--root", _repositories },
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        // ReadLine blocks until the server prints its first line; a null result means the process
        // ended without announcing an address.
        var listening = _server.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The GitHub API replacement did not start");
        // The address is whatever follows the "listening on " prefix.
        ApiUrl = listening["listening on ".Length..];
        // This sets a process-wide variable, which is how clients built later in the test process
        // find the server.
        Environment.SetEnvironmentVariable("GithubApiUrl", ApiUrl);

        BinarySpecUrl = StartBinarySpecHost();
    }

    public string ApiUrl { get; }

    public string BinarySpecUrl { get; }

    public void Dispose()
    {
        _binarySpecHost.Close();
        // WaitForExit after Kill makes sure the process is gone before its root folder is deleted.
        _server.Kill();
        _server.WaitForExit();
        Directory.Delete(_repositories, true);
    }

    private static void MakeRepository(string sample, string repository)
    {
        Directory.CreateDirectory(repository);
        Git(repository, null, "init", "-q", "-b", "main");
        // Each commit gets a date one day later than the previous one, so history order and
        // release dates are the same on every run.
        var day = 1;
        // Folder names are sorted ordinally, so the leading order field sorts as text; for
        // example, "10" comes before "2".
        foreach (var commit in Directory.EnumerateDirectories(sample).OrderBy(Path.GetFileName, StringComparer.Ordinal))
        {
            // At most three parts, so a name with dots survives whole: "2.release.v2.1.0" gives
            // "2", "release" and "v2.1.0".
            var parts = Path.GetFileName(commit).Split('.', 3);
            // The top-level files are cleared so that each commit holds exactly that folder's
            // files; add -A then records the removals.
            foreach (var file in Directory.EnumerateFiles(repository))
            {
                File.Delete(file);
            }

            foreach (var file in Directory.EnumerateFiles(commit))
            {
                File.Copy(file, Path.Combine(repository, Path.GetFileName(file)));
            }

            var date = $"2024-01-{day++:00}T12:00:00Z";
            Git(repository, date, "add", "-A");
            // --allow-empty still records a commit when a folder's files match the previous
            // commit.
            Git(repository, date, "commit", "-q", "--allow-empty", "-m", parts[2]);
            // The annotated tag takes the name part as both its name and its message.
            if (parts[1] == "release") Git(repository, date, "tag", "-a", parts[2], "-m", parts[2]);
            if (parts[1] == "tag") Git(repository, date, "tag", parts[2]);
        }
    }

    private static void Git(string repository, string date, params string[] arguments)
    {
        // Standard error is redirected so it can be reported if git fails.
        var start = new ProcessStartInfo("git") { WorkingDirectory = repository, RedirectStandardError = true, UseShellExecute = false };
        // The committer identity is supplied per command with -c, so no git configuration is
        // needed on the machine.
        foreach (var argument in new[] { "-c", "user.name=tests", "-c", "user.email=tests@example.invalid" }.Concat(arguments))
        {
            start.ArgumentList.Add(argument);
        }

        // init passes no date; every command that writes history gets the same fixed author and
        // committer date.
        if (date != null)
        {
            start.Environment["GIT_AUTHOR_DATE"] = date;
            start.Environment["GIT_COMMITTER_DATE"] = date;
        }

        using var git = Process.Start(start)!;
        // Standard error is read to the end before WaitForExit, so a full pipe cannot stall git.
        var error = git.StandardError.ReadToEnd();
        git.WaitForExit();
        if (git.ExitCode != 0) throw new InvalidOperationException($"git {string.Join(' ', arguments)}: {error}");
    }

    private string StartBinarySpecHost()
    {
        // Binding port 0 lets the system pick a free port, which is then released and handed to
        // the HttpListener.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _binarySpecHost.Prefixes.Add($"http://127.0.0.1:{port}/");
        _binarySpecHost.Start();
        // A background loop answers requests until the listener stops.
        _ = Task.Run(async () =>
        {
            while (_binarySpecHost.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and that exception ends
                // the loop.
                try { context = await _binarySpecHost.GetContextAsync(); }
                catch (Exception) { return; }

                // Every request gets the same JSON, whatever its path: versions 3.0.0 and 3.1.0,
                // each mapped to a zip address.
                var body = Encoding.UTF8.GetBytes(
                    "{\"3.0.0\": \"https://cdn.acme.test/Lottie-3.0.0.zip\", \"3.1.0\": \"https://cdn.acme.test/Lottie-3.1.0.zip\"}");
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        // The Lottie.json path is only what the sample's binary entry names; any path would be
        // answered the same way.
        return $"http://127.0.0.1:{port}/Lottie.json";
    }
}
