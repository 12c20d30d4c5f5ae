/*
 * Updater settings with defaults: the stable channel, a 30-minute download timeout, a 4 GiB asset
 * limit and a 16 GiB expanded-size limit. Every path, source and preference without an initializer
 * stays null until it is set.
 */
namespace Ixvidor.Updater.Package;

public sealed class PackageUpdaterOptions
{
    public string? AppId { get; set; }

    public string Channel { get; set; } = "stable";

    public string? RuntimeIdentifier { get; set; }

    public PackageUpdateAssetKind? PreferredAssetKind { get; set; }

    public TimeSpan DownloadTimeout { get; set; } = TimeSpan.FromMinutes(30);

    public long MaximumAssetSize { get; set; } = 4L * 1024 * 1024 * 1024;

    public long MaximumExpandedSize { get; set; } = 16L * 1024 * 1024 * 1024;

    public string? StateDirectory { get; set; }

    public string? BootstrapAssetDirectory { get; set; }

    public string? UpdateApplierPath { get; set; }

    public string? MetadataEndpoint { get; set; }

    public string? LocalDirectory { get; set; }
}
