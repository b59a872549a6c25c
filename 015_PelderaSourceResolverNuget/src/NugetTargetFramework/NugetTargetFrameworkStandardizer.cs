/*
 * Normalizes NuGet target framework strings to DotNetPlatform member names. GetStandard splits the
 * long form at its comma and dispatches on the framework name, while strings without a comma go to
 * GetLegacyStandard, which picks a family by substring. Both paths reduce the string to a bare
 * version and share the same per-family lookup tables, so '.NETCoreApp,Version=v3.1' and
 * 'netcoreapp3.1' give the same result. A version missing from a table becomes 'Unknown' instead
 * of throwing.
 */
using Peldera.Infra;
using System;

namespace Peldera.SourceResolver.Nuget.NugetTargetFramework
{
    public static class NugetTargetFrameworkStandardizer
    {
        /// <summary>
        /// Expects "Name,Version=vX.Y", e.g. ".NETCoreApp,Version=v3.1" gives "NetCoreApp31", or the
        /// short moniker that lock files use from .NET 5 on, e.g. "net6.0".
        /// </summary>
        public static string GetStandard(string targetFramework)
        {
            if(targetFramework.IsNullOrEmpty())
            {
                return DotNetPlatform.Unknown.ToString();
            }

            var targetFrameworkArray = targetFramework.Split(',');

            // A string without a comma, such as 'net472' or 'netstandard2.0', takes the
            // short-moniker path.
            if (targetFrameworkArray.Length == 1)
            {
                return GetLegacyStandard(targetFramework);
            }

            // A string with more than one comma throws rather than returning Unknown.
            if (targetFrameworkArray.IsNullOrEmpty() || targetFrameworkArray.Length != 2)
            {
                throw new Exception("Unable to collect Nuget target framework");
            }
            
            // 'Version=v3.1' becomes '3.1'; a space after the comma is kept, so ', Version=v3.1'
            // yields ' 3.1', which matches no table and ends as Unknown.
            var targetFrameworkVersion = GetCleanVersion(targetFrameworkArray[1]);
            
            var targetFrameworkName = targetFrameworkArray[0];

            // The name must match exactly and case-sensitively; e.g.
            // '.NETFramework,Version=v4.7.2' sends '4.7.2' to HandleNetFramework and returns
            // 'Net472'.
            return targetFrameworkName switch
            {
                ".NETCoreApp" => HandleNetCoreAppFramework(targetFrameworkVersion),
                ".NETStandard" => HandleNetStandardFramework(targetFrameworkVersion),
                ".NETFramework" => HandleNetFramework(targetFrameworkVersion),
                _ => DotNetPlatform.Unknown.ToString()
            };
        }
        
        /// <summary>
        /// The checks run in this order because 'netcoreapp' and 'netstandard' both contain 'net',
        /// so they must be tested before the generic 'net' branch. String.Contains is
        /// case-sensitive, so upper-case monikers end as Unknown.
        /// </summary>
        public static string GetLegacyStandard(string targetFramework)
        {
            if(targetFramework.IsNullOrEmpty())
            {
                return DotNetPlatform.Unknown.ToString();
            }

            if (targetFramework.Contains("netcoreapp"))
            {
                return HandleNetCoreAppFrameworkLegacy(targetFramework);
            }

            if (targetFramework.Contains("netstandard"))
            {
                return HandleNetStandardFrameworkLegacy(targetFramework);
            }
            
            // Only these exact strings are caught here; 'net5.0-windows' falls through to the
            // generic branch, becomes '50-windows' there and returns Unknown.
            if (targetFramework.Equals("net5.0"))
            {
                return DotNetPlatform.Net50.ToString();
            }
            
            if (targetFramework.Equals("net6.0"))
            {
                return DotNetPlatform.Net60.ToString();
            }

            // Any other string containing 'net' is treated as a .NET Framework moniker: 'net48'
            // becomes '48' and returns 'Net48', while 'net7.0' becomes '70' and returns Unknown.
            return targetFramework.Contains("net")
                ? HandleNetFrameworkLegacy(targetFramework) : DotNetPlatform.Unknown.ToString();
        }

        private static string GetCleanVersion(string frameworkVersion)
        { 
            return frameworkVersion.Replace("Version=v", string.Empty);
        }

        private static string HandleNetCoreAppFramework(string frameworkVersion)
        {
            // '5.0' and '6.0' map to Net50 and Net60, the same members GetLegacyStandard returns
            // for 'net5.0' and 'net6.0'.
            return frameworkVersion switch
            {
                "1.0" => DotNetPlatform.NetCoreApp10.ToString(),
                "1.1" => DotNetPlatform.NetCoreApp11.ToString(),
                "2.0" => DotNetPlatform.NetCoreApp20.ToString(),
                "2.1" => DotNetPlatform.NetCoreApp21.ToString(),
                "2.2" => DotNetPlatform.NetCoreApp22.ToString(),
                "3.0" => DotNetPlatform.NetCoreApp30.ToString(),
                "3.1" => DotNetPlatform.NetCoreApp31.ToString(),
                "5.0" => DotNetPlatform.Net50.ToString(),
                "6.0" => DotNetPlatform.Net60.ToString(),
                _ => DotNetPlatform.Unknown.ToString()
            };
        }

        private static string HandleNetStandardFramework(string frameworkVersion)
        {
            return frameworkVersion switch
            {
                "1.0" => DotNetPlatform.NetStandard10.ToString(),
                "1.1" => DotNetPlatform.NetStandard11.ToString(),
                "1.2" => DotNetPlatform.NetStandard12.ToString(),
                "1.3" => DotNetPlatform.NetStandard13.ToString(),
                "1.4" => DotNetPlatform.NetStandard14.ToString(),
                "1.5" => DotNetPlatform.NetStandard15.ToString(),
                "1.6" => DotNetPlatform.NetStandard16.ToString(),
                "2.0" => DotNetPlatform.NetStandard20.ToString(),
                "2.1" => DotNetPlatform.NetStandard21.ToString(),
                _ => DotNetPlatform.Unknown.ToString()
            };
        }

        private static string HandleNetFramework(string frameworkVersion)
        {
            // Dropping the dots lets the dotted long form and the dotless moniker share one table:
            // '4.0.3' and '403' both become '403' and map to Net403.
            frameworkVersion = frameworkVersion.Replace(".", String.Empty);
            return frameworkVersion switch
            {
                "11" => DotNetPlatform.Net11.ToString(),
                "20" => DotNetPlatform.Net20.ToString(),
                "35" => DotNetPlatform.Net35.ToString(),
                "40" => DotNetPlatform.Net40.ToString(),
                "403" => DotNetPlatform.Net403.ToString(),
                "45" => DotNetPlatform.Net45.ToString(),
                "451" => DotNetPlatform.Net451.ToString(),
                "452" => DotNetPlatform.Net452.ToString(),
                "46" => DotNetPlatform.Net46.ToString(),
                "461" => DotNetPlatform.Net461.ToString(),
                "462" => DotNetPlatform.Net462.ToString(),
                "47" => DotNetPlatform.Net47.ToString(),
                "471" => DotNetPlatform.Net471.ToString(),
                "472" => DotNetPlatform.Net472.ToString(),
                "48" => DotNetPlatform.Net48.ToString(),
                _ => DotNetPlatform.Unknown.ToString()
            };
        }
        
        private static string HandleNetCoreAppFrameworkLegacy(string targetFramework)
        {
            // For example 'netcoreapp2.1' becomes '2.1' and maps to NetCoreApp21.
            return HandleNetCoreAppFramework(targetFramework.Replace("netcoreapp", String.Empty));
        }

        private static string HandleNetStandardFrameworkLegacy(string targetFramework)
        {
            return HandleNetStandardFramework(targetFramework.Replace("netstandard", String.Empty));
        }

        private static string HandleNetFrameworkLegacy(string targetFramework)
        {
            // Replace removes every 'net' in the string, not only a leading one, before the table
            // lookup.
            return HandleNetFramework(targetFramework.Replace("net", String.Empty));
        }
    }
}
