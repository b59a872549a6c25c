/*
 * String helpers used when copying parsed options: one rejects a missing option with a help hint,
 * the other lazily trims each element.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using CommandLine;
using ImageResolverCli.Configuration;

namespace ImageResolverCli;

public static class CommandExtensions
{
    public static string ThrowIfNull(this string? argument, string argumentName)
    {
        return argument ?? throw new ArgumentException(@$"""{argumentName}"" is not configured (-h for help)");
    }

    public static IEnumerable<string>? Trim(this IEnumerable<string>? value)
    {
        return value?.Select(x => x.Trim());
    }
}
