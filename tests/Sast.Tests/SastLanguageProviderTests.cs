/*
 * Reads the unsupported-language list from configuration, then checks how source files are grouped
 * by language and which extensions are left unsupported; the finally block clears both variables.
 */
using Peldera.Infra;
using Peldera.SastCorrelationInfra;
using Peldera.SastCorrelationInfra.Model;
using Xunit;

namespace Sast.Tests;

public class SastLanguageProviderTests
{
    private static readonly string[] Files =
        ["src/App.cs", "Views/Index.cshtml", "web/app.ts", "tools/build.py", "README", "docs/a.txt", "docs/b.txt", "x.PY"];

    [Fact]
    public void MapsFilesToLanguagesLeavingOutTheConfiguredUnsupportedOnes()
    {
        Environment.SetEnvironmentVariable(nameof(ISastClientConfiguration.SastProxyApiVersion), "v1");
        // Of these names only Python comes back as a language; php, Cobol and the empty entry
        // after the last semicolon yield nothing.
        Environment.SetEnvironmentVariable(nameof(ISastClientConfiguration.SastUnSupportedLanguagesString), "Python;php;Cobol;");
        try
        {
            var unsupported = ConfigurationProvider.LoadFromEnvironmentVariables<ISastClientConfiguration>().GetLanguagesArray();

            Assert.Equal([SastSupportedLanguages.Python], unsupported);
            var map = SastLanguageProvider.MapRelevantSourceFilesByLanguages(Files, unsupported);
            // Index.cshtml falls under both C# and JavaScript, while README, with no extension, is
            // in no list.
            Assert.Equal(["src/App.cs", "Views/Index.cshtml"], map[SastSupportedLanguages.CSharp]);
            Assert.Equal(["Views/Index.cshtml", "web/app.ts"], map[SastSupportedLanguages.JavaScript]);
            Assert.Equal([SastSupportedLanguages.CSharp, SastSupportedLanguages.JavaScript], map.Keys.Order());
            // Extensions come without the dot and keep their case, each once in order of first
            // appearance: build.py gives py, the two .txt files one txt, x.PY gives PY.
            Assert.Equal(["py", "txt", "PY"], SastLanguageProvider.GetUnsupportedFileExtensions(Files, unsupported));
        }
        finally
        {
            Environment.SetEnvironmentVariable(nameof(ISastClientConfiguration.SastProxyApiVersion), null);
            Environment.SetEnvironmentVariable(nameof(ISastClientConfiguration.SastUnSupportedLanguagesString), null);
        }
    }
}
