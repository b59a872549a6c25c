/*
 * Parses the semicolon-separated unsupported-languages setting into SastSupportedLanguages values,
 * yielding an empty array when the setting is null or empty.
 */
using System;
using System.Linq;
using Peldera.SastCorrelationInfra.Model;

namespace Peldera.SastCorrelationInfra
{
    public static class ISastClientConfigurationExtensions
    {
        public static SastSupportedLanguages[] GetLanguagesArray(this ISastClientConfiguration conf)
        {
            if (string.IsNullOrEmpty(conf.SastUnSupportedLanguagesString)) return new SastSupportedLanguages[0];
            // Entries must match a member name exactly, case included; any others, such as the
            // empty entry from "PHP;", are dropped silently.
            return conf.SastUnSupportedLanguagesString.Split(";")
                // filter out invalid values
                .Where(l => Enum.IsDefined(typeof(SastSupportedLanguages), l))
                .Select(x => (SastSupportedLanguages)Enum.Parse(typeof(SastSupportedLanguages), x))
                .ToArray();
        }
    }
}
