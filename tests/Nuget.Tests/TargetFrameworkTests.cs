/*
 * Checks how NugetTargetFrameworkStandardizer turns framework names into standard names.
 * GetStandard takes lock-file keys in either form, and GetLegacyStandard takes packages.config
 * monikers. Names it does not know come back as "Unknown", including net10.0 and an empty key.
 */
using Peldera.SourceResolver.Nuget.NugetTargetFramework;
using Xunit;

namespace Nuget.Tests;

/// <summary>
/// The framework names of lock files (long form before .NET 5, short monikers after) and of
/// packages.config (short monikers).
/// </summary>
public sealed class TargetFrameworkTests
{
    /// <summary>
    /// Long-form keys keep the digits of the version, so v4.7.2 becomes Net472.
    /// </summary>
    [Theory]
    [InlineData(".NETCoreApp,Version=v3.1", "NetCoreApp31")]
    [InlineData(".NETStandard,Version=v2.0", "NetStandard20")]
    [InlineData(".NETFramework,Version=v4.7.2", "Net472")]
    [InlineData("Xamarin.iOS,Version=v1.0", "Unknown")]
    [InlineData("net6.0", "Net60")]
    [InlineData("net10.0", "Unknown")]
    [InlineData("", "Unknown")]
    public void LockFileFrameworks(string lockFileKey, string standard) =>
        Assert.Equal(standard, NugetTargetFrameworkStandardizer.GetStandard(lockFileKey));

    /// <summary>
    /// A profile adds a second comma to the long form, and GetStandard throws instead of mapping it
    /// to Unknown.
    /// </summary>
    [Fact]
    public void AFrameworkWithMoreThanOneCommaIsRefused() =>
        Assert.Throws<Exception>(() => NugetTargetFrameworkStandardizer.GetStandard(".NETFramework,Version=v4.8,Profile=Client"));

    [Theory]
    [InlineData("netcoreapp2.1", "NetCoreApp21")]
    [InlineData("netstandard1.3", "NetStandard13")]
    [InlineData("net5.0", "Net50")]
    [InlineData("net461", "Net461")]
    [InlineData("uap10.0", "Unknown")]
    public void PackagesConfigFrameworks(string moniker, string standard) =>
        Assert.Equal(standard, NugetTargetFrameworkStandardizer.GetLegacyStandard(moniker));
}
