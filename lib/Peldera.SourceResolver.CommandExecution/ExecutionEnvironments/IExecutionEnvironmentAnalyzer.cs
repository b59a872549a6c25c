namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

/// <summary>
/// Tells which execution environments the files of a project need.
/// </summary>
public interface IExecutionEnvironmentAnalyzer
{
    Task<IEnumerable<ExecutionEnvironment>> GetExecutionEnvironment(IEnumerable<string> relativeFilePaths, string projectPath);
}
