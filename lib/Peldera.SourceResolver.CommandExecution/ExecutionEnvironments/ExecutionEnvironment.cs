
namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

/// <summary>
/// Where a command runs: Default is the main (local) container; each other environment is a
/// package-manager image, named by its Key (the package manager) and Env (the tool or language
/// version it holds). The string form is "KEY" or "KEY:Env".
/// </summary>
public class ExecutionEnvironment : Enumeration
{
    public static readonly ExecutionEnvironment Default = new("DEFAULT", allocateEnvironment: false);
    public static readonly ExecutionEnvironment Bower = new("BOWER");
    public static readonly ExecutionEnvironment Carthage = new("CARTHAGE");
    public static readonly ExecutionEnvironment CocoaPods = new("COCOAPODS");
    public static readonly ExecutionEnvironment Composer = new("COMPOSER");
    public static readonly ExecutionEnvironment Cpan = new("CPAN");
    public static readonly ExecutionEnvironment GoModules = new("GOMODULES");
    public static readonly ExecutionEnvironment Ivy = new("IVY");
    public static readonly ExecutionEnvironment Npm = new("NPM");
    public static readonly ExecutionEnvironment Lerna = new("NPM", "Lerna");
    public static readonly ExecutionEnvironment Nuget = new("NUGET");
    public static readonly ExecutionEnvironment Python = new("PYTHON");
    public static readonly ExecutionEnvironment Poetry = new("POETRY");
    public static readonly ExecutionEnvironment Pub = new("PUB");
    public static readonly ExecutionEnvironment RubyGems = new("RUBYGEMS");
    public static readonly ExecutionEnvironment Sbt = new("SBT");
    public static readonly ExecutionEnvironment SwiftPm = new("SWIFTPM", isAllowedInFedRamp: false);
    public static readonly ExecutionEnvironment Unity = new("UNITY");
    public static readonly ExecutionEnvironment Yarn = new("YARN");

    protected ExecutionEnvironment(string key, string env = null, bool allocateEnvironment = true, bool isAllowedInFedRamp = true,
        string memoryRequest = "512Mi", string cpuRequest = "250m", string memoryLimit = "4Gi")
    {
        Key = key;
        Env = env;
        AllocateEnvironment = allocateEnvironment;
        IsAllowedInFedRamp = isAllowedInFedRamp;
        _memoryRequest = memoryRequest;
        _cpuRequest = cpuRequest;
        _memoryLimit = memoryLimit;
    }

    private readonly string _memoryRequest;
    private readonly string _cpuRequest;
    private readonly string _memoryLimit;

    public string Key { get; }

    public string Env { get; }

    /// <summary>
    /// False for the environment that needs no container of its own.
    /// </summary>
    public bool AllocateEnvironment { get; }

    public bool IsAllowedInFedRamp { get; }

    /// <summary>
    /// The image of the environment: the package manager and the language version it is built
    /// with ("latest" when the environment names none).
    /// </summary>
    public (string packageManager, string compiledLanguageVersion) GetImage() =>
        (Key.ToLowerInvariant(), string.IsNullOrEmpty(Env) ? "latest" : Env.ToLowerInvariant());

    public string GetMemoryRequest() => _memoryRequest;

    public string GetCpuRequest() => _cpuRequest;

    public string GetMemoryLimit() => _memoryLimit;

    public override string ToString() => string.IsNullOrEmpty(Env) ? Key : $"{Key}:{Env}";

    public static explicit operator string(ExecutionEnvironment executionEnvironment) => executionEnvironment.ToString();
}
