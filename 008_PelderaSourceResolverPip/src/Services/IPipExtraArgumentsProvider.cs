namespace Peldera.SourceResolver.Pip.Services
{
    /// <summary>
    /// Collects the index options of a requirements file, line by line, as arguments for the
    /// installs of single requirements.
    /// </summary>
    public interface IPipExtraArgumentsProvider
    {
        void UpdateArguments(string requirementLine);

        string GetArguments();
    }
}
