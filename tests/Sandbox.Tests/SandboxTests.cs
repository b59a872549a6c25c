/*
 * Creates the sandbox for a sample project in both modes, Kubernetes and docker-compose, and
 * checks what the kubectl and docker-compose executables from stubs/ recorded in a per-test
 * temporary folder. Every setting goes through Set, which saves the first earlier value of each
 * name so Dispose can put them all back. CreateSandbox builds the container, starts the scan on
 * the sample folder and asks ISourceResolver for the sandbox. The two success tests then decode
 * the parameter handed to the job or container and check the execution environments; a third makes
 * the job name invalid and expects StartingSandboxException.
 */
using Autofac;
using Newtonsoft.Json.Linq;
using Peldera.SourceResolver.Infrastructure.Json;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.SandboxManagement;
using Peldera.SourceResolver.SandboxManagement.Kubernetes.Exceptions;
using SourceResolver.Tests;
using Xunit;
using ISourceResolver = Peldera.SourceResolver.Interfaces.ISourceResolver;

namespace Sandbox.Tests;

/// <summary>
/// Creates the sandbox of a sample project (npm, Maven and a Gradle 8.5 wrapper) through
/// ISourceResolver as SourceResolverRegistrar joins it, with the kubectl and docker-compose
/// stand-ins of stubs/ first on PATH and their state in a temporary folder.
/// </summary>
public sealed class SandboxTests : IDisposable
{
    private static readonly string Project = Path.Combine(ScanHost.RepositoryRoot, "tests", "Sandbox.Tests", "Samples", "Project");
    /// <summary>
    /// Each test instance gets its own folder, deleted recursively in Dispose.
    /// </summary>
    private readonly string _state = Directory.CreateTempSubdirectory("sandbox-tests-").FullName;
    private readonly Dictionary<string, string> _settings = new();
    /// <summary>
    /// One id per test: it names the resource, the template file and the compose project.
    /// </summary>
    private readonly string _internalExecutionId = InternalExecutionIdGenerator.GenerateInternalExecutionId();
    private IContainer _container;

    public SandboxTests()
    {
        var stubs = Path.Combine(ScanHost.RepositoryRoot, "stubs");
        // Entries are colon-separated, and prepending makes these two folders win over any kubectl
        // or docker-compose already installed.
        Set("PATH", $"{Path.Combine(stubs, "kubectl")}:{Path.Combine(stubs, "docker-compose")}:{Environment.GetEnvironmentVariable("PATH")}");
        Set("KUBECTL_STAND_IN_STATE", Path.Combine(_state, "cluster"));
        Set("DOCKER_STAND_IN_STATE", Path.Combine(_state, "engine"));
        Set("Image", "source-resolver:test");
        Set("SharedVolumeClaimName", "scans");
    }

    public void Dispose()
    {
        // _container is still null when a test fails before CreateSandbox, hence the null check.
        _container?.Dispose();
        // Each name gets back the value it had before its first Set; a name that was unset gets
        // null, which removes it.
        foreach (var (name, value) in _settings)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        Directory.Delete(_state, true);
    }

    [Fact]
    public async Task OnKubernetesTheSandboxIsAJobHoldingTheParametersAndItsEventsAreRead()
    {
        var resourceName = await CreateSandbox(kubernetes: true);

        Assert.Equal("sr-sbox-" + _internalExecutionId, resourceName);
        var job = (JObject)JObject.Parse(File.ReadAllText(Path.Combine(_state, "cluster", "cluster.json")))
            ["resources"]!["default/Job/" + resourceName]!["object"];
        Assert.Equal(8400, (int)job!["spec"]!["activeDeadlineSeconds"]);
        var container = job["spec"]!["template"]!["spec"]!["containers"]![0]!;
        Assert.Equal("source-resolver:test", (string)container["image"]);
        Assert.Equal("scans", (string)container["volumeMounts"]![0]!["name"]);
        await AssertHoldsTheParameters((string)container["args"]![0]);
        // The template file is gone once creation ends; the failing test checks this as well.
        Assert.False(File.Exists(TemplateFile));

        var events = await _container.Resolve<ISandboxCreator>().GetSandboxEvents(resourceName);

        Assert.Equal(0, events.ExitCode);
        Assert.Contains("SuccessfulCreate   job/" + resourceName, events.Output);
    }

    [Fact]
    public async Task WithDockerComposeTheSandboxIsAContainerHoldingTheParametersWhoseFoldersGoToTheSandboxUser()
    {
        var resourceName = await CreateSandbox(kubernetes: false);

        Assert.Equal("source-resolver-" + _internalExecutionId, resourceName);
        var container = JArray.Parse(File.ReadAllText(Path.Combine(_state, "engine", "containers.json")))
            .Single(c => (string)c["name"] == resourceName);
        Assert.Equal(_internalExecutionId, (string)container["project"]);
        Assert.Equal("65532:65532", (string)container["user"]);
        await AssertHoldsTheParameters((string)container["command"]![0]);
        Assert.False(File.Exists(TemplateFile));
        var exec = JObject.Parse(File.ReadLines(Path.Combine(_state, "engine", "exec.log")).Single());
        Assert.Equal(resourceName, (string)exec["container"]);
        // The chown runs as user 0 so it can hand the scan folder and /tmp/signal to the user set
        // on the container.
        Assert.Equal("0", (string)exec["user"]);
        Assert.Equal($"chown -R 65532:65532 /tmp/scans/{_internalExecutionId} /tmp/signal", (string)exec["command"]![2]);

        var events = await _container.Resolve<ISandboxCreator>().GetSandboxEvents(resourceName);

        // In docker-compose mode the events come back as empty output.
        Assert.Equal(string.Empty, events.Output);
    }

    [Fact]
    public async Task ASandboxThatDoesNotStartThrowsStartingSandboxExceptionWithTheCommandsResult()
    {
        // Kubernetes refuses the job: its name, made from the release name, is no RFC 1123 name.
        Set("ReleaseName", "Sandbox_");

        var exception = await Assert.ThrowsAsync<StartingSandboxException>(() => CreateSandbox(kubernetes: true));

        Assert.Equal(1, exception.Result!.ExitCode);
        Assert.Contains("metadata.name: Invalid value: \"Sandbox_sr-sbox-", exception.Result.Error);
        Assert.False(File.Exists(TemplateFile));
        // No cluster state is written at all, since the only resource was refused.
        Assert.False(File.Exists(Path.Combine(_state, "cluster", "cluster.json")));
    }

    /// <summary>
    /// Named after the execution id, so tests never look at each other's file.
    /// </summary>
    private string TemplateFile => Path.Combine(Path.GetTempPath(), $"source-resolver-{_internalExecutionId}.yml");

    /// <summary>
    /// As the hosting service does: the folder becomes the scan's project, then the sandbox is made.
    /// </summary>
    private Task<string> CreateSandbox(bool kubernetes)
    {
        // Set before the container is built, and saved like every other setting so Dispose
        // restores it.
        Set("IsKubernetes", kubernetes.ToString());
        // Kept in a field so the assertions resolve from the same container and Dispose can
        // dispose it.
        _container = ScanHost.Build(new RecordingLogger());
        var scanArguments = new ScanArguments { InternalExecutionId = _internalExecutionId, TenantId = "sandbox-tests" };
        ScanHost.StartScan(_container, Project, scanArguments);
        return _container.Resolve<ISourceResolver>().CreateSandbox(new SandboxParameters
        {
            ScanArguments = scanArguments,
            InternalExecutionId = _internalExecutionId,
            UsingSandbox = true
        });
    }

    /// <summary>
    /// The sandbox gets the parameters it was created with, and the package managers that the
    /// project's manifests need (Gradle 8.5 runs on JDK 21).
    /// </summary>
    private async Task AssertHoldsTheParameters(string sandboxParameter)
    {
        // Decodes the string the job or container was given, using the container's own converter.
        var parameters = await sandboxParameter.FromSandboxParameter(_container.Resolve<ICustomConverter>());

        Assert.Equal(_internalExecutionId, parameters.InternalExecutionId);
        Assert.True(parameters.UsingSandbox);
        Assert.Equal("sandbox-tests", parameters.ScanArguments.TenantId);
        // Sorted first, since the order of the environments is not what is being tested.
        Assert.Equal(new[] { "GRADLE:Jdk21", "MAVEN", "NPM" }, parameters.ExecutionEnvironments.Order());
        Assert.Equal(3, parameters.PackageManagersCount);
    }

    private void Set(string name, string value)
    {
        // TryAdd keeps only the first saved value, so setting a name twice cannot save the test's
        // own value as the one to restore.
        _settings.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }
}
