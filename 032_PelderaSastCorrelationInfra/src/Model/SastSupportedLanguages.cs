namespace Peldera.SastCorrelationInfra.Model
{
    /// <summary>
    /// The languages SAST scans. Configuration names them by these member names (see GetLanguagesArray).
    /// </summary>
    public enum SastSupportedLanguages
    {
        CSharp,
        Java,
        JavaScript,
        Python,
        PHP
    }
}
