/*
 * Collects pip index options from requirement lines and turns them into install arguments.
 * UpdateArguments finds -i, --index-url or --extra-index-url followed by a URL, skips URLs with
 * characters outside a shell-safe set, and stores the rest. An index URL is kept only if a HEAD
 * request to it answers 200 OK. Stored values persist on the instance, later matches overwrite
 * earlier ones, and GetArguments reads them.
 */
using System;
using System.Text.RegularExpressions;
using RestSharp;
using IRestClient = Peldera.SourceResolver.Infrastructure.HttpRequests.IRestClient;

namespace Peldera.SourceResolver.Pip.Services
{
    public sealed class PipExtraArgumentsProvider : IPipExtraArgumentsProvider
    {
        private const string FlagRegexFormat = "(?<flag>-i|--index-url|--extra-index-url)\\s+{0}";
        private const string UrlRegex =
            "(?<value>https?:\\/\\/(?:www\\.|(?!www))[a-zA-Z0-9][a-zA-Z0-9-]+[a-zA-Z0-9]\\.[^\\s]{2,}|www\\.[a-zA-Z0-9][a-zA-Z0-9-]+[a-zA-Z0-9]\\.[^\\s]{2,}|https?:\\/\\/(?:www\\.|(?!www))[a-zA-Z0-9]+\\.[^\\s]{2,}|www\\.[a-zA-Z0-9]+\\.[^\\s]{2,})";

        /// <summary>
        /// Anchored at both ends, so a URL passes only if every character is a letter, digit or one
        /// of the listed marks; quotes, spaces, semicolons and &amp; fail.
        /// </summary>
        private static readonly Regex CommandSafeUrlMatcher = new("^[a-zA-Z0-9\\-._~:/?#@=%+,]+$");

        private readonly Regex _flagMatcher;
        private readonly IRestClient _restClient;

        public string IndexUrl { get; private set; } = string.Empty;

        public string ExtraIndexUrl { get; private set; } = string.Empty;

        public PipExtraArgumentsProvider(IRestClient restClient)
        {
            _restClient = restClient;
            _flagMatcher = new Regex(string.Format(FlagRegexFormat, UrlRegex));
        }
        
        public void UpdateArguments(string requirementLine)
        {
            foreach (Match rule in _flagMatcher.Matches(requirementLine))
            {
                var flag = rule.Groups["flag"].Value;
                var url = rule.Groups["value"].Value;

                if (!CommandSafeUrlMatcher.IsMatch(url))
                {
                    continue;
                }

                switch (flag)
                {
                    case "-i" or "--index-url":
                        // An unreachable index leaves the previous IndexUrl in place, while the
                        // extra index is stored without any check.
                        if (!CheckIfSiteIsReachable(url))
                        {
                            break;
                        }

                        IndexUrl = url;
                        break;
                    case "--extra-index-url":
                        ExtraIndexUrl = url;
                        break;
                }
            }
        }

        public string GetArguments()
        {
            var indexUrl = string.IsNullOrEmpty(IndexUrl)
                ? ""
                : "--index-url " + IndexUrl;

            var extraIndexUrl = string.IsNullOrEmpty(ExtraIndexUrl)
                ? ""
                : "--extra-index-url " + ExtraIndexUrl;

            // Example: with only ExtraIndexUrl set, the result is --extra-index-url plus the URL,
            // and Trim removes the leading space; with neither set, the result is empty.
            return (indexUrl + " " + extraIndexUrl).Trim();
        }

        private bool CheckIfSiteIsReachable(string url)
        {
            var restRequest = new RestRequest(url, Method.HEAD);

            try
            {
#pragma warning disable 0618
                // Only a 200 status counts as reachable; a WebException gives false, while any
                // other exception reaches the caller of UpdateArguments.
                return _restClient.Execute(restRequest).StatusCode == System.Net.HttpStatusCode.OK;
#pragma warning restore 0618
            }
            catch (System.Net.WebException)
            {
                return false;
            }
        }
    }
}
