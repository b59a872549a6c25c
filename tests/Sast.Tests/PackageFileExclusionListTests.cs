/*
 * Checks that GetRelevantPackageFilesForScan drops files bundled from other known packages and
 * keeps the scanned package's own files and unrelated ones: for Angular-Core the jquery and
 * jsoneditor files go, for jquery-ui the angular and jsoneditor ones.
 */
using Peldera.SastCorrelationInfra;
using Xunit;

namespace Sast.Tests;

public class PackageFileExclusionListTests
{
    private static readonly string[] Files =
    [
        "lib/angular.min.js", "lib/jquery/core.js", "lib/jquery-ui.js", "lib/JQuery.js", "lib/jsoneditor.js", "src/index.js"
    ];

    [Fact]
    public void DropsOtherPackagesBundledFilesAndKeepsItsOwn()
    {
        // lib/JQuery.js, spelled with capitals, stays in both results.
        Assert.Equal(["lib/angular.min.js", "lib/JQuery.js", "src/index.js"],
            PackageFileExclusionList.GetRelevantPackageFilesForScan("Angular-Core", Files));
        Assert.Equal(["lib/jquery/core.js", "lib/jquery-ui.js", "lib/JQuery.js", "src/index.js"],
            PackageFileExclusionList.GetRelevantPackageFilesForScan("jquery-ui", Files));
    }
}
