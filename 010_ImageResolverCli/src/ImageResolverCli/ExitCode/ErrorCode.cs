/*
 * Process exit codes that Program sets for failures; a successful run leaves the default of 0.
 */
namespace ImageResolverCli.ExitCode;

public enum ErrorCode : int
{
    AuthenticationFailure = 3,
    InternalError = 4,
    ParsingError = 5,
}
