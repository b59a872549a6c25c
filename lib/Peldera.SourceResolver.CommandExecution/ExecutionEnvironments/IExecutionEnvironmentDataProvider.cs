/*
 * For each environment, gives the image reference to run and the CA certificate its tools read.
 */
namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

public interface IExecutionEnvironmentDataProvider
{
    string GetPackageManagerImage(ExecutionEnvironment executionEnvironment);

    Certificate GetCaCertificate(ExecutionEnvironment executionEnvironment);
}
