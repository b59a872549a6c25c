/*
 * Platforms that target framework strings normalize to; NugetTargetFrameworkStandardizer returns
 * these member names as strings, not enum values.
 */
namespace Peldera.SourceResolver.Nuget.NugetTargetFramework
{
    public enum DotNetPlatform
    {
        /// <summary>
        /// First member, so it is the default value and also the result for any unrecognized
        /// framework.
        /// </summary>
        Unknown,
        Net11,
        Net20,
        Net35,
        Net40,
        Net403,
        Net45,
        Net451,
        Net452,
        Net46,
        Net461,
        Net462,
        Net47,
        Net471,
        Net472,
        Net48,
        Net50,
        Net60,
        NetCoreApp10,
        NetCoreApp11,
        NetCoreApp20,
        NetCoreApp21,
        NetCoreApp22,
        NetCoreApp30,
        NetCoreApp31,
        NetStandard10,
        NetStandard11,
        NetStandard12,
        NetStandard13,
        NetStandard14,
        NetStandard15,
        NetStandard16,
        NetStandard20,
        NetStandard21
    }
}
