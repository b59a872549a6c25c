/*
 * Looks up download URLs for binary Carthage packages, whose URL points to a JSON object mapping
 * version strings to artifact URLs. GetUrl takes the version from the package's constraint and
 * passes it to GetUrlForVersion. That method fetches the object and picks the entry for the
 * requested version, or for the highest listed version by CarthageVersion ordering when none is
 * given. In GetUrlForVersion, an empty response or any failure yields an empty string.
 */
using Peldera.SourceResolver.Carthage.DTO;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using IRestClient = RestSharp.IRestClient;

namespace Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices
{
    public sealed class CarthageBinaryPackageService : ICarthageBinaryPackageService
    {
        private readonly Infrastructure.HttpRequests.IRestClient _httpClient;

        public CarthageBinaryPackageService(Infrastructure.HttpRequests.IRestClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Returns the top-level property names of the JSON object, which are the listed versions.
        /// The URL is used exactly as given.
        /// </summary>
        public IEnumerable<string> GetBinaryPackageVersions(string url)
        {
            var request = new RestRequest(new Uri(url));
            var response = _httpClient.Execute(request);
            var material = JsonDocument.Parse(response.Content);
            return material.RootElement.EnumerateObject().Select(x => x.Name);
        }

        public string GetUrlForVersion(string binaryPackageListUrl, string version)
        {
            var binaryPackageJsonRequest = new RestRequest(new Uri(binaryPackageListUrl.Trim('\"')));

            var requestResponse = _httpClient.Execute(binaryPackageJsonRequest);
            if (string.IsNullOrEmpty(requestResponse?.Content)) return string.Empty;

            try
            {
                var versionDict =
                    JsonSerializer.Deserialize<Dictionary<string, string>>(requestResponse.Content);
                var versionString = version.Trim('\"');
                if (string.IsNullOrEmpty(versionString))
                {
                    //no version selected, going to find latest
                    versionString = GetBinaryPackageVersions(binaryPackageListUrl)
                        .Select(CarthageVersion.Parse)
                        .Max().ToString();
                }

                // Parsing and re-printing makes the lookup use CarthageVersion's string form, so a
                // key is found only if it is written in exactly that form.
                var semVerVersion = CarthageVersion.Parse(versionString);
                if (versionDict is null || !versionDict.ContainsKey(semVerVersion.ToString()))
                {
                    return string.Empty;
                }

                return versionDict[semVerVersion.ToString()];
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Only the version part of the constraint is used. Both the URL and the version lose their
        /// quotes before the lookup.
        /// </summary>
        public string GetUrl(CarthagePackage package)
        {
            package.VersionConstraint.Deconstruct(out _, out var version);
            var url = package.Url.Trim('\"');
            return GetUrlForVersion(url, version.Trim('"'));
        }
    }
}
