/*
 * Rewrites the distributionUrl entry in a project's Gradle wrapper properties so the wrapper
 * downloads from services.gradle.org. The entry and its line index are looked up first, and that
 * line is then overwritten in place through GradleWrapperUtil.
 */
using System.Linq;
using Peldera.SourceResolver.Gradle.Models;

namespace Peldera.SourceResolver.Gradle.GradleWrapperFallbacks
{
    public sealed class SwitchGradleDownloadUrl : IFallback
    {
        private readonly string _projectRoot;
        private readonly string _gradleVersion;

        public SwitchGradleDownloadUrl(string projectRoot, string gradleVersion = null)
        {
            _projectRoot = projectRoot;
            _gradleVersion = gradleVersion;
        }

        public void Apply()
        {
            var (distributionUrl, distributionUrlEntryIndex) = GradleWrapperUtil.GetDistributionUrlEntry(_projectRoot);
            string distributionFileName;
            // Without a version, the existing file name is kept and only the host changes:
            // ".../gradle-6.8-all.zip" keeps "gradle-6.8-all.zip". With version "7.4" the file
            // name becomes "gradle-7.4-bin.zip".
            if (string.IsNullOrEmpty(_gradleVersion))
            {
                distributionFileName = distributionUrl.Split("/").Last();
            }
            else
            {
                distributionFileName = "gradle-" + _gradleVersion + "-bin.zip";
            }

            // The backslash before the colon is the escape that properties-file syntax uses for a
            // colon.
            var newDistributionUrl = "distributionUrl=https\\://services.gradle.org/distributions/" + distributionFileName;

            GradleWrapperUtil.ReplaceLine(_projectRoot, newDistributionUrl, distributionUrlEntryIndex);
        }
    }
}
