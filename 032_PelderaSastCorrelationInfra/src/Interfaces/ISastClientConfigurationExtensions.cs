/*
 * Turns the semicolon-separated SastUnSupportedLanguagesString of a configuration into an array of
 * SastSupportedLanguages values, dropping entries that do not name an enum member.
 */
using System;
using System.Linq;
using Peldera.SastCorrelationInfra.Model;

namespace Peldera.SastCorrelationInfra.Interfaces;

public static class ISastClientConfigurationExtensions
{
    public static SastSupportedLanguages[] GetLanguagesArray(this ISastClientConfiguration conf)
    {
        if (string.IsNullOrEmpty(conf.SastUnSupportedLanguagesString)) return [];

        // Enum.IsDefined with a string matches member names exactly, so "Java" passes while "
        // Java" or "java" is silently dropped.
        return conf.SastUnSupportedLanguagesString.Split(";")
            .Where(l => Enum.IsDefined(typeof(SastSupportedLanguages), l)).Select(x =>
                (SastSupportedLanguages)Enum.Parse(typeof(SastSupportedLanguages), x)).ToArray();
    }
}
