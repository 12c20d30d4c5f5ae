namespace Ixvidor.Updater.Package.Internal;

/// <summary>
/// Where a feed's metadata.json lies; assets and the signature are opened relative to it.
/// </summary>
internal sealed class PackageSourceContext(Uri metadataUri)
{
    internal Uri MetadataUri { get; } = metadataUri;

    internal async Task<Stream> OpenAssetAsync(string url, CancellationToken cancellationToken)
    {
        // An absolute URL stays as it is; a relative one sits beside metadata.json.
        var uri = new Uri(MetadataUri, url);
        if (uri.IsFile)
        {
            if (!File.Exists(uri.LocalPath))
            {
                throw new UpdaterException($"Package source file '{uri.LocalPath}' does not exist.");
            }

            return new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        }

        return await PackageSourceContexts.OpenHttpAsync(uri, cancellationToken);
    }
}
