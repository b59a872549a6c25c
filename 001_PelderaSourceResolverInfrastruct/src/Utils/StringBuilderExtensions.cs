using System;
using System.Text;

namespace Peldera.SourceResolver.Infrastructure.Utils
{
    public static class StringBuilderExtensions
    {
        /// <summary>
        /// Appends each line of the text indented by the given number of spaces, each ending with a
        /// new line, e.g. for a YAML fragment nested under a key.
        /// </summary>
        public static StringBuilder AppendIndentString(this StringBuilder builder, string text, int indent)
        {
            var padding = new string(' ', indent);
            foreach (var line in text.TrimEnd('\r', '\n').Split('\n'))
            {
                builder.Append(padding).Append(line.TrimEnd('\r')).Append(Environment.NewLine);
            }

            return builder;
        }
    }
}
