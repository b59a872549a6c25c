/*
 * Wraps another scan results provider and replaces matching package names, versions, paths and
 * URLs in scan evidence with salted SHA-256 hashes before passing the evidence on. On each store
 * call it reads the scan arguments and feature flags, and if masking is off or the project pattern
 * is blank, it forwards the result unchanged. Otherwise it compiles the pattern into the shared
 * RegexPattern property, which every match check reads. The tenant id salts each hash, so the same
 * name hashes differently for different tenants. Any failure is logged and rethrown as the
 * dedicated scan exception, with the cause inside.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.ScanResults.Exceptions;

namespace Peldera.SourceResolver.ScanResults;

public sealed class ScanResultsObfuscator : IScanResultsProvider
{
	/// <summary>
	/// Holds the pattern compiled on the latest masking call. IsNotNullAndMatch depends on it, so
	/// it must be assigned before any helper runs.
	/// </summary>
	private Regex RegexPattern { get; set; }
	private readonly IScanResultsProvider _scanResultsProvider;
	private readonly IScanArgumentsProvider _scanArgumentsProvider;
	private readonly IFeatureFlagsProvider _featureFlagsProvider;
	private readonly IExtendedLogger _logger;
	/// <summary>
	/// Replaces the version of every hashed package, so no real version stays next to a hash.
	/// </summary>
	private const string DefaultVersion = "0.0.0";
	private const string ObfuscationError = "Error on obfuscate scan evidences";
	private const string ObfuscationDeltaError = "Error on obfuscate scan evidences for delta scan";

	public ScanResultsObfuscator(IScanResultsProvider scanResultsProvider, IScanArgumentsProvider scanArgumentsProvider, IFeatureFlagsProvider featureFlagsProvider, IExtendedLogger logger)
	{
		_scanResultsProvider = scanResultsProvider;
		_scanArgumentsProvider = scanArgumentsProvider;
		_featureFlagsProvider = featureFlagsProvider;
		_logger = logger;
	}

	/// <summary>
	/// Changes scanResult in place before forwarding it, so the caller's object also ends up
	/// holding the hashes.
	/// </summary>
	public Task StoreEvidencesAsync(Guid scanId, SourceResolverResult scanResult)
	{
		try
		{
			var (scanArgs, featureFlags) = GetScanContext();
			if (!featureFlags.ScaObfuscationEnabled || string.IsNullOrWhiteSpace(scanArgs.ProjectSettings.ObfuscatePackagesPattern))
			{
				_logger.Debug("Obfuscation is disabled or no obfuscate pattern defined, skipping obfuscation");
				return _scanResultsProvider.StoreEvidencesAsync(scanId, scanResult);
			}
			// An invalid pattern throws here and is wrapped by the catch below.
			RegexPattern = new Regex(scanArgs.ProjectSettings.ObfuscatePackagesPattern, RegexOptions.Compiled);
			
			var obfuscateScanMetadata = ObfuscateScanMetadata(scanResult.ScanMetadata, scanArgs.TenantId);
			var obfuscateFileMetadata = ObfuscateFileMetadata(scanResult.AnalyzedFiles, scanArgs.TenantId);
			var obfuscateDependencyResolutionResult = ObfuscateDependencyResolutionResult(scanResult.DependencyResolutionResults, scanArgs.TenantId);
			// The helpers finish synchronously. Any fault inside a task surfaces from WaitAll as
			// an AggregateException, which the catch then wraps.
			Task.WaitAll(obfuscateScanMetadata, obfuscateFileMetadata, obfuscateDependencyResolutionResult);
			_logger.Info("Successfully obfuscated scan evidences");
			// The inner provider's task is returned, not awaited, so only exceptions that this
			// call throws synchronously reach the catch.
			return _scanResultsProvider.StoreEvidencesAsync(scanId, scanResult);
		}
		catch (Exception ex)
		{
			_logger.Error(ObfuscationError, ex);
			throw new ObfuscationException(ObfuscationError, ex);
		}
	}

	public async Task StoreEvidencesDeltaScanAsync(Guid scanId, SourceResolverResult? scanResult)
	{
		try
		{
			var (scanArgs, featureFlags) = GetScanContext();
			if (!featureFlags.ScaObfuscationEnabled || string.IsNullOrWhiteSpace(scanArgs.ProjectSettings.ObfuscatePackagesPattern))
			{
				_logger.Debug("Obfuscation is disabled or no obfuscate pattern defined, skipping obfuscation");
				await _scanResultsProvider.StoreEvidencesDeltaScanAsync(scanId, scanResult);
				return;
			}
			RegexPattern = new Regex(scanArgs.ProjectSettings.ObfuscatePackagesPattern, RegexOptions.Compiled);
			// Delta scans mask only file paths. Scan metadata and dependency results are forwarded
			// as they are.
			await ObfuscateFileMetadata(scanResult.AnalyzedFiles, scanArgs.TenantId);
			_logger.Info("Successfully obfuscated scan evidences for delta scan");
			await _scanResultsProvider.StoreEvidencesDeltaScanAsync(scanId, scanResult);
		}
		catch (Exception ex)
		{
			_logger.Error(ObfuscationDeltaError, ex);
			throw new ObfuscationException(ObfuscationDeltaError, ex);
		}
	}

	/// <summary>
	/// Passes straight through with no masking.
	/// </summary>
	public Task CopyScanEvidencesDeltaScanAsync(Guid sourceScanId, Guid targetScanId)
	{
		return _scanResultsProvider.CopyScanEvidencesDeltaScanAsync(sourceScanId, targetScanId);
	}

	private (IScanArguments scanArgs, IFeatureFlags featureFlags) GetScanContext()
	{
		var scanArgs = _scanArgumentsProvider.GetScanArguments();
		var featureFlags = _featureFlagsProvider.GetFeatureFlags();
		return (scanArgs, featureFlags);
	}

	private Task ObfuscateScanMetadata(ScanMetadata metadata, string tenantId)
	{
		if (!IsNotNullAndMatch(metadata.PackageName))
		{
			return Task.CompletedTask;
		}
		// Only the package name is matched against the pattern, but the hash covers type, name and
		// version, such as "npm-left-pad-1.3.0", so different versions of one package give
		// different hashes.
		var packageId = PackageIdentifier(metadata.PackageType, metadata.PackageName, metadata.PackageVersion);
		metadata.PackageName = Obfuscate(packageId, tenantId);
		metadata.PackageVersion = DefaultVersion;
		return Task.CompletedTask;
	}

	private Task ObfuscateFileMetadata(IReadOnlyCollection<FileMetadata> filesMetadata, string tenantId)
	{
		foreach (var file in filesMetadata)
		{
			if (IsNotNullAndMatch(file.RelativePath))
			{
				// Paths are hashed on their own, with no identifier prefix.
				file.RelativePath = Obfuscate(file.RelativePath, tenantId);
			}
		}
		return Task.CompletedTask;
	}

	private async Task ObfuscateDependencyResolutionResult(IReadOnlyCollection<DependencyResolutionResult> dependencyResolutionResults, string tenantId)
	{
		foreach (var dependencyEntry in dependencyResolutionResults)
		{
			if (IsNotNullAndMatch(dependencyEntry.PackageManagerFile))
			{
				dependencyEntry.PackageManagerFile = Obfuscate(dependencyEntry.PackageManagerFile, tenantId);
			}
			await ObfuscateResolveDependency(dependencyEntry.Dependencies, tenantId);
		}
	}

	/// <summary>
	/// The dependency name is hashed together with its module type and version. ArtifactId, GroupId
	/// and ResolvedUrl are each matched separately and hashed as bare values.
	/// </summary>
	private async Task ObfuscateResolveDependency(IEnumerable<ResolvedDependencyV1> resolvedDependencies, string tenantId)
	{
		foreach (var dependency in resolvedDependencies)
		{
			if (IsNotNullAndMatch(dependency.Id.Name))
			{
				var packageId = PackageIdentifier(dependency.ResolvingModuleType.ToString(), dependency.Id.Name, dependency.Id.Version);
				
				dependency.Id.Name = Obfuscate(packageId, tenantId);
				dependency.Id.Version = DefaultVersion;
			}
			if (IsNotNullAndMatch(dependency.AdditionalData.ArtifactId))
			{
				dependency.AdditionalData.ArtifactId = Obfuscate(dependency.AdditionalData.ArtifactId, tenantId);
			}
			if (IsNotNullAndMatch(dependency.AdditionalData.GroupId))
			{
				dependency.AdditionalData.GroupId = Obfuscate(dependency.AdditionalData.GroupId, tenantId);
			}
			if (IsNotNullAndMatch(dependency.AdditionalData.ResolvedUrl))
			{
				dependency.AdditionalData.ResolvedUrl = Obfuscate(dependency.AdditionalData.ResolvedUrl, tenantId);
			}
			// Children take the parent's module type as their package manager when their
			// identifier is built.
			await ObfuscateChildDependency(dependency.Children, dependency.ResolvingModuleType.ToString(), tenantId);
		}
	}


	/// <summary>
	/// Goes one level deep only: each child is a ResolvedDependencyId, with no children of its own
	/// to visit.
	/// </summary>
	private Task ObfuscateChildDependency(IReadOnlyCollection<ResolvedDependencyId> children, string packageManager, string tenantId)
	{
		foreach (var child in children)
		{
			if (IsNotNullAndMatch(child.Name))
			{
				var packageId = PackageIdentifier(packageManager, child.Name, child.Version);
				child.Name = Obfuscate(packageId, tenantId);
				child.Version = DefaultVersion;
			}
		}
		return Task.CompletedTask;
	}
	
	private string PackageIdentifier(string packageManager, string packageName, string packageVersion)
	{
		return $"{packageManager}-{packageName}-{packageVersion}";
	}

	private bool IsNotNullAndMatch(string input)
	{
		// Null or whitespace values are skipped. IsMatch succeeds on a match anywhere in the input
		// unless the pattern itself is anchored.
		return !string.IsNullOrWhiteSpace(input) && RegexPattern.IsMatch(input);
	}

	/// <summary>
	/// Hashes "input:tenantId" with SHA-256 and returns 64 lowercase hex characters. The same input
	/// and tenant always give the same output.
	/// </summary>
	private string Obfuscate(string input, string salt)
	{
		var valueWithSalt = input + ":" + salt;
		var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(valueWithSalt));
		var hex = new StringBuilder();
		foreach (byte b in hashBytes)
		{
			hex.Append(b.ToString("x2"));
		}
		return hex.ToString();
	}
}
