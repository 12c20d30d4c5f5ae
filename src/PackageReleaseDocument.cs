/*
 * Mutable classes for System.Text.Json to fill from release metadata: asset lists with names and
 * download links, a numeric release id, and attached files shaped like assets.
 */
namespace Ixvidor.Updater.Package.Internal;

using System.Text.Json.Serialization;

internal sealed class PackageReleaseDocument
{
    public PackageReleaseAssetDocument[]? Assets { get; set; }
}

internal sealed class PackageReleaseAssetDocument
{
    public string? Name { get; set; }

    /// <summary>
    /// Binds the snake_case JSON key; unattributed properties bind under their own names.
    /// </summary>
    [JsonPropertyName("browser_download_url")]
    public string? BrowserDownloadUrl { get; set; }
}

internal sealed class PackageGiteeReleaseDocument
{
    public int Id { get; set; }
}

internal sealed class PackageGiteeAttachFileDocument
{
    public string? Name { get; set; }

    [JsonPropertyName("browser_download_url")]
    public string? BrowserDownloadUrl { get; set; }
}
