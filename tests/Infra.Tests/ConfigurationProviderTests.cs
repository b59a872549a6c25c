/*
 * Checks that ConfigurationProvider builds an object for an interface whose properties are read
 * from environment variables named after them. Each property follows its ConfigurationOptions: a
 * default value, staying unset under AllowDefault, or an alias variable name. Values are converted
 * to the property type, a missing required value throws, and RegisterConfiguration makes the
 * object resolvable from an Autofac container. The tests share process environment variables, and
 * some clear theirs after use.
 */
using Autofac;
using Peldera.Infra;
using Xunit;

namespace Infra.Tests;

public enum Mode
{
    Fast,
    Slow
}

/// <summary>
/// The tests set InfraTestRequired and a bucket name; the other properties fall back to their
/// defaults.
/// </summary>
public interface ITestConfiguration
{
    [ConfigurationOptions]
    string InfraTestRequired { get; }

    [ConfigurationOptions(DefaultValue = 5000)]
    int InfraTestTimeout { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string InfraTestOptional { get; }

    [ConfigurationOptions(Alias = "InfraTestBucketAlias")]
    string InfraTestBucket { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = Mode.Slow)]
    Mode InfraTestMode { get; set; }
}

/// <summary>
/// No test sets this property's variable, so loading this interface must fail.
/// </summary>
public interface IRequiredOnlyConfiguration
{
    [ConfigurationOptions]
    string InfraTestMissingValue { get; }
}

public class ConfigurationProviderTests
{
    [Fact]
    public void FillsInterfaceFromEnvironmentWithDefaultsAndAliases()
    {
        Environment.SetEnvironmentVariable("InfraTestRequired", "value");
        Environment.SetEnvironmentVariable("InfraTestBucketAlias", "bucket");

        var configuration = ConfigurationProvider.LoadFromEnvironmentVariables<ITestConfiguration>();

        Assert.Equal("value", configuration.InfraTestRequired);
        Assert.Equal(5000, configuration.InfraTestTimeout);
        // AllowDefault without a DefaultValue leaves a string property null.
        Assert.Null(configuration.InfraTestOptional);
        Assert.Equal("bucket", configuration.InfraTestBucket);
        Assert.Equal(Mode.Slow, configuration.InfraTestMode);
    }

    [Fact]
    public void ConvertsEnvironmentValuesToThePropertyType()
    {
        Environment.SetEnvironmentVariable("InfraTestRequired", "value");
        Environment.SetEnvironmentVariable("InfraTestBucket", "bucket");
        Environment.SetEnvironmentVariable("InfraTestTimeout", "42");
        // Lower-case "fast" still gives Mode.Fast, so the enum match ignores case.
        Environment.SetEnvironmentVariable("InfraTestMode", "fast");

        var configuration = new ConfigurationProvider().LoadFromEnvironmentVariables<ITestConfiguration>();

        Assert.Equal(42, configuration.InfraTestTimeout);
        Assert.Equal(Mode.Fast, configuration.InfraTestMode);
        // Cleared so that the first test still sees 5000 and Mode.Slow.
        Environment.SetEnvironmentVariable("InfraTestTimeout", null);
        Environment.SetEnvironmentVariable("InfraTestMode", null);
    }

    [Fact]
    public void RefusesMissingValueWithoutDefault()
    {
        var error = Assert.Throws<InvalidOperationException>(
            () => ConfigurationProvider.LoadFromEnvironmentVariables<IRequiredOnlyConfiguration>());

        Assert.Contains("InfraTestMissingValue", error.Message);
    }

    [Fact]
    public void RegisteredConfigurationResolvesFromContainer()
    {
        Environment.SetEnvironmentVariable("InfraTestRequired", "registered");
        Environment.SetEnvironmentVariable("InfraTestBucket", "bucket");
        var builder = new ContainerBuilder();

        builder.RegisterConfiguration<ITestConfiguration>();

        Assert.Equal("registered", builder.Build().Resolve<ITestConfiguration>().InfraTestRequired);
    }
}
