/*
 * Makes a named Deployment owned by the Deployment that runs the current pod, so that Kubernetes
 * can remove it along with its owner. The owner name and namespace come from shared static state
 * on ContainerInitializer, and all three names are checked against a DNS-style pattern before
 * anything is run. The owner's uid is looked up with kubectl get, written into a merge patch in a
 * temporary file, and applied with kubectl patch. Problems are logged as warnings and not thrown,
 * and the temporary file is deleted however the patch ends.
 */
using System;
using System.IO.Abstractions;
using IFileSystem = System.IO.Abstractions.IFileSystem;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.SandboxManagement.Kubernetes;

public sealed class DeploymentOwnershipConfigurator(
    ICommandExecutor commandExecutor,
    IFileSystem fileSystem,
    IExtendedLogger logger) : IDeploymentOwnershipConfigurator
{
    /// <summary>
    /// Accepts lowercase letters and digits, with hyphens and dots allowed only in the middle:
    /// "my-app.v1" matches, while "-app" and "App" do not. This matters because the names are
    /// inserted directly into kubectl command text.
    /// </summary>
    private static readonly Regex ResourceNamePattern = new("^[a-z0-9]([-a-z0-9.]*[a-z0-9])?$", RegexOptions.Compiled);

    public async Task SetOwnedByCurrentDeployment(string deploymentName, CancellationToken cancellationToken = default)
    {
        var ownerName = ContainerInitializer.OwnerDeploymentName;
        // If the owner name was never set in the shared state, nothing is patched and the
        // Deployment keeps no owner reference.
        if (string.IsNullOrEmpty(deploymentName) || string.IsNullOrEmpty(ownerName))
        {
            logger.Warning($"Could not resolve the owning Deployment of the current pod, so '{deploymentName}' was left without an owner reference and will need manual cleanup.");
            return;
        }
        var @namespace = ContainerInitializer.Namespace;
        // Any invalid name stops the method here, before any kubectl command runs.
        if (!IsValidResourceName(deploymentName) || !IsValidResourceName(ownerName) || !IsValidResourceName(@namespace))
        {
            logger.Warning($"Could not set owner reference on deployment '{deploymentName}': invalid resource name.");
            return;
        }

        // Declared outside the try block so that finally can delete the file whichever later step
        // fails.
        string? patchFilePath = null;
        try
        {
            var ownerUid = await GetDeploymentUid(ownerName, @namespace);
            // An empty uid means the lookup failed, and GetDeploymentUid has already logged why.
            if (string.IsNullOrEmpty(ownerUid))
            {
                return;
            }

            // An owner reference needs the owner's apiVersion, kind, name and uid; without the uid
            // Kubernetes cannot link the two objects.
            var patch = OwnerReferencePatch.Build("apps/v1", "Deployment", ownerName, ownerUid);

            // The Guid in the file name keeps concurrent calls from overwriting each other's patch
            // file.
            patchFilePath = fileSystem.Path.Combine(fileSystem.Path.GetTempPath(), $"deployment-owner-{Guid.NewGuid()}.yaml");
            await fileSystem.File.WriteAllTextAsync(patchFilePath, patch, cancellationToken);

            var command = $"kubectl patch deployment {deploymentName} -n {@namespace} --type=merge --patch-file {patchFilePath}";
            var result = await Execute(command);

            if (result.ExitCode != 0)
            {
                logger.Warning($"Failed to set owner reference on deployment '{deploymentName}': {result.Error}");
                return;
            }

            logger.Info($"Deployment '{deploymentName}' is now owned by '{ownerName}'.");
        }
        catch (Exception ex)
        {
            logger.Warning($"Failed to set owner reference on deployment '{deploymentName}'.", ex);
        }
        finally
        {
            if (patchFilePath != null)
            {
                fileSystem.DeleteFile(patchFilePath, logger);
            }
        }
    }

    /// <summary>
    /// 253 characters is the length limit for Kubernetes object names.
    /// </summary>
    private static bool IsValidResourceName(string? value) =>
        !string.IsNullOrEmpty(value) && value.Length <= 253 && ResourceNamePattern.IsMatch(value);

    private async Task<string?> GetDeploymentUid(string ownerName, string @namespace)
    {
        // The doubled braces produce a literal {.metadata.uid} JSONPath, and the single quotes
        // keep the shell from reading it.
        var uidCommand = $"kubectl get deployment {ownerName} -n {@namespace} -o jsonpath='{{.metadata.uid}}'";
        var result = await Execute(uidCommand);
        var uid = result.Output?.Trim();
        // Both a zero exit code and non-empty output are needed, because a failed lookup can still
        // print something.
        if (result.ExitCode == 0 && !string.IsNullOrEmpty(uid))
        {
            return uid;
        }

        logger.Warning($"Could not resolve the uid of Deployment '{ownerName}' in namespace '{@namespace}'; " +
                       "the package managers deployment will not be garbage collected automatically.");
        return null;
    }

    /// <summary>
    /// Every kubectl call runs as root, in the temporary directory, under the default execution
    /// environment.
    /// </summary>
    private Task<CommandResult> Execute(string command) => commandExecutor.ExecuteCommand(
        new CommandRequest(fileSystem.Path.GetTempPath(), command, ExecutionEnvironment.Default) { Root = true });
}
