namespace Ixvidor.Updater.Package.Internal;

/// <summary>
/// The signed metadata.json of a feed, read with the camelCase names of PackageJsonContext.
/// </summary>
internal sealed class PackageMetadataDocument
{
    public int SchemaVersion { get; set; }

    public string? AppId { get; set; }

    public string? Channel { get; set; }

    public long Sequence { get; set; }

    public DateTimeOffset ExpiresAtUtc { get; set; }

    public PackageMetadataRelease[]? Releases { get; set; }
}

internal sealed class PackageMetadataRelease
{
    public string Id { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Blank means the release inherits the document's channel.
    /// </summary>
    public string? Channel { get; set; }

    public string? NotesMarkdown { get; set; }

    public bool Mandatory { get; set; }

    public PackageMetadataAsset[]? Assets { get; set; }
}

internal sealed class PackageMetadataAsset
{
    public string Kind { get; set; } = string.Empty;

    public string? RuntimeIdentifier { get; set; }

    /// <summary>
    /// Resolved against the metadata's own location, so a bare file name sits beside metadata.json.
    /// </summary>
    public string Url { get; set; } = string.Empty;

    public long Size { get; set; }

    public string Sha256 { get; set; } = string.Empty;

    public string? ArchiveFormat { get; set; }

    public long ExpandedSize { get; set; }

    public int FileCount { get; set; }

    public string? FileName { get; set; }

    public string[]? InstallerArguments { get; set; }

    public int[]? SuccessExitCodes { get; set; }
}
