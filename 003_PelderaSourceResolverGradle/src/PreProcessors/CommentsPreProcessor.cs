using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Gradle.PreProcessors
{
    public sealed class CommentsPreProcessor : IPreProcessor
    {
        private const string CommentBlockRegex = @"(""(?:\\.|[^""\\\n])*""|'(?:\\.|[^'\\\n])*')|\/\*[\s\S]*?\*\/";
        private const string SingleLineCommentRegex = @"(?<!:)\/\/.*";

        public string PreProcess(string fileContent)
        {
            // A match with group 1 is a quoted literal and is returned unchanged; a block-comment
            // match becomes empty.
            fileContent = Regex.Replace(fileContent, CommentBlockRegex, m => m.Groups[1].Success ? m.Value : string.Empty, RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return Regex.Replace(fileContent, SingleLineCommentRegex, string.Empty, RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }
    }
}
