/*
 * Turns Gradle script text into a GradleNode tree based on its braces. Parse first cleans the
 * text: the comments preprocessor runs, spaces are cut from both ends of each line, and blank
 * lines are dropped. It then reads one character at a time and collects text until a newline or a
 * brace. A newline or closing brace ends a leaf. An opening brace starts a child that becomes the
 * current node, and a stack of parents restores the enclosing node at each closing brace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Autofac.Features.Indexed;
using Peldera.SourceResolver.Gradle.Fallback.Models;
using Peldera.SourceResolver.Gradle.PreProcessors;

namespace Peldera.SourceResolver.Gradle.Fallback.Parser
{
    public sealed class GradleParserService : IGradleParserService
    {
        private readonly IPreProcessor _commentsPreProcessor;
        private const string WhiteSpacesAtBeginOfLineRegex = "^ +";
        private const string WhiteSpacesAtEndOfLineRegex = " +$";
        private const string EmptyLineRegex = "^\\n";

        public GradleParserService(IIndex<string, IPreProcessor> preProcessors)
        {
            // The comments preprocessor is looked up once by this key when the parser is built.
            _commentsPreProcessor = preProcessors["CommentsPreProcessor"];
        }

        public GradleNode Parse(string fileContent)
        {
            fileContent = CleanFileContent(fileContent);
            using var reader = new StringReader(fileContent);
            var rootNode = new GradleNode("RootNode");
            var currentNode = rootNode;
            var parents = new Stack<GradleNode>();
            var sb = new StringBuilder();

            // Peek returns -1 at the end of the text, which ends the loop.
            while (reader.Peek() > 0)
            {
                var currentCharacter = (char)reader.Read();

                switch (currentCharacter)
                {
                    case '\n':
                        {
                            var child = FormatString(sb);
                            if (!string.IsNullOrEmpty(child))
                            {
                                currentNode.AppendChildNode(new GradleNode(child, currentNode));
                            }

                            sb = new StringBuilder();
                            continue;
                        }
                    // The current node is pushed even when no name comes before the brace, so the
                    // matching closing brace still returns to the right node. The contents of a
                    // nameless block are added to the current node. Example: "android {", "x 1",
                    // "}" gives root > android > x 1.
                    case '{':
                        {
                            var child = FormatString(sb);
                            parents.Push(currentNode);
                            if (!string.IsNullOrEmpty(child))
                            {
                                var node = new GradleNode(child, currentNode);
                                currentNode.AppendChildNode(node);
                                currentNode = node;
                            }

                            sb = new StringBuilder();
                            continue;
                        }
                    case '}':
                        {
                            var child = FormatString(sb);
                            if (!string.IsNullOrEmpty(child))
                            {
                                currentNode.AppendChildNode(new GradleNode(child, currentNode));
                            }

                            // A closing brace with no open block returns parsing to the root
                            // instead of failing.
                            currentNode = parents.Count > 0 ? parents.Pop() : rootNode;
                            sb = new StringBuilder();
                            continue;
                        }
                    // Carriage returns and tabs are dropped, so CRLF text parses the same as LF
                    // text and tabs never appear in node names.
                    case '\r':
                    case '\t':
                        continue;
                    default:
                        sb.Append(currentCharacter);
                        break;
                }
            }

            return rootNode;
        }

        private string CleanFileContent(string fileContent)
        {
            fileContent = _commentsPreProcessor.PreProcess(fileContent);
            fileContent = RemoveWhiteSpaces(fileContent);
            // Spaces are removed before blank lines, so a line holding only spaces becomes empty
            // and is then dropped.
            return RemoveEmptyLines(fileContent);
        }

        private string RemoveEmptyLines(string fileContent)
        {
            return Regex.Replace(fileContent, EmptyLineRegex, string.Empty, RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }

        private string RemoveWhiteSpaces(string fileContent)
        {
            // Only space characters are matched here; tabs are dropped later by the parsing loop.
            fileContent = Regex.Replace(fileContent, WhiteSpacesAtBeginOfLineRegex, string.Empty, RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return Regex.Replace(fileContent, WhiteSpacesAtEndOfLineRegex, string.Empty, RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }

        private string FormatString(StringBuilder sb) => sb.ToString().Trim();
    }
}
