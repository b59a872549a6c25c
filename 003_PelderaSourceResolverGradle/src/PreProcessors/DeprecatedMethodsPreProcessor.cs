/*
 * Rewrites Gradle's `<< { ... }` task form into `{ doLast{ ... }}`, using a balancing-group regex
 * so the whole brace body, including nested blocks, is carried across.
 */
using System.Text.RegularExpressions;
using Peldera.Infra;

namespace Peldera.SourceResolver.Gradle.PreProcessors
{
    public sealed class DeprecatedMethodsPreProcessor : IPreProcessor
    {
        private readonly Regex _preprocessorRegexTask;
        /// <summary>
        /// Each { pushes a capture on n and each } pops one; (?(n)(?!)) rejects the match unless
        /// all inner braces closed, so the final } closes the &lt;&lt; block.
        /// </summary>
        private const string Pattern =
            @"<<\s*\{(?<inner>(?>[^{}]+|\{(?<n>)|}(?<-n>))*(?(n)(?!)))}";

        public DeprecatedMethodsPreProcessor()
        {
            _preprocessorRegexTask = new Regex(Pattern, RegexOptions.Multiline | RegexOptions.Compiled);
        }

        public string PreProcess(string fileContent)
        {
            if (fileContent.IsNullOrEmpty())
            {
                return fileContent;
            }

            // When nothing matches, the same string is returned without running Replace.
            if (!_preprocessorRegexTask.IsMatch(fileContent))
            {
                return fileContent;
            }

            return _preprocessorRegexTask.Replace(fileContent, "{ doLast{${inner}}}");
        }
    }
}
