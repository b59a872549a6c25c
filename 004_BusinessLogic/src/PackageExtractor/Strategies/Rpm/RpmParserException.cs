/*
 * Marks malformed or unsupported RPM data, and the shown parsers catch it separately to log at
 * info level.
 */
namespace BusinessLogic.PackageExtractor.Strategies.Rpm;

public class RpmParserException : Exception
{
    public RpmParserException(string message)
        : base(message)
    {
    }
}
