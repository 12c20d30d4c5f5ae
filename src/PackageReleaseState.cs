namespace Ixvidor.Updater.Package.Internal;

/// <summary>
/// What CheckAsync found, carried in UpdateRelease.ProviderState to the download and apply steps.
/// </summary>
internal sealed class PackageReleaseState(
    PackageSourceContext sourceContext,
    PackageMetadataRelease release,
    PackageMetadataAsset asset,
    PackageUpdateAssetKind assetKind,
    string runtimeIdentifier,
    SemanticVersionValue currentVersion,
    long sequence)
{
    internal PackageSourceContext SourceContext { get; } = sourceContext;
    internal PackageMetadataRelease Release { get; } = release;
    internal PackageMetadataAsset Asset { get; } = asset;
    internal PackageUpdateAssetKind AssetKind { get; } = assetKind;
    internal string RuntimeIdentifier { get; } = runtimeIdentifier;
    internal SemanticVersionValue CurrentVersion { get; } = currentVersion;
    internal long Sequence { get; } = sequence;

    /// <summary>
    /// Set only after the download has passed its size and SHA-256 checks.
    /// </summary>
    internal string? DownloadedAssetPath { get; set; }

    internal string? TransactionDirectory { get; set; }
}
