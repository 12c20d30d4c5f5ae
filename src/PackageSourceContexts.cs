/*
 * Turns each kind of update source into a PackageSourceContext, which holds the address of a
 * feed's metadata.json. A folder or an endpoint gives that address directly. For GitHub and Gitee,
 * the latest release is fetched from the API, and the download URL of the asset named
 * metadataAsset becomes the address. Every HTTP read goes through OpenHttpAsync on the shared
 * client, and a non-success status becomes UpdaterException.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Ixvidor.Updater.Package.Internal;

internal static class PackageSourceContexts
{
    internal const string MetadataFileName = "metadata.json";

    // One client for every source; GitHub refuses requests without a User-Agent header.
    private static readonly HttpClient Http = CreateHttpClient();

    /// <summary>
    /// GetFullPath anchors a relative folder at the current directory, and the resulting absolute
    /// path parses as a file URI; for example, feed run from /app gives the file URI of
    /// /app/feed/metadata.json.
    /// </summary>
    internal static PackageSourceContext CreateLocalDirectory(string path)
        => new(new Uri(Path.Combine(Path.GetFullPath(path), MetadataFileName)));

    /// <summary>
    /// The endpoint is the metadata file's own URI, so a relative asset URL resolves beside it:
    /// /feed/metadata.json with a.zip gives /feed/a.zip.
    /// </summary>
    internal static PackageSourceContext CreateHttp(string metadataEndpoint)
        => new(new Uri(metadataEndpoint, UriKind.Absolute));

    internal static async Task<PackageSourceContext> CreateGitHubAsync(
        string owner,
        string repo,
        string metadataAsset,
        CancellationToken cancellationToken)
    {
        // A non-blank environment variable replaces the public API base after trimming; an unset
        // or blank variable keeps the default.
        var api = ResolveApiBase("UPDATER_PACKAGE_GITHUB_API", "https://api.github.com/");
        var release = await GetJsonAsync(
            new Uri(api, $"repos/{owner}/{repo}/releases/latest"),
            PackageJsonContext.Default.PackageReleaseDocument,
            cancellationToken);
        // A null release, a missing asset list, or no asset with exactly this case-sensitive name
        // all leave url null, which CreateReleaseAsset refuses.
        var url = release?.Assets?
            .FirstOrDefault(asset => string.Equals(asset.Name, metadataAsset, StringComparison.Ordinal))?
            .BrowserDownloadUrl;
        return CreateReleaseAsset(url, owner, repo, metadataAsset);
    }

    internal static async Task<PackageSourceContext> CreateGiteeAsync(
        string owner,
        string repo,
        string metadataAsset,
        CancellationToken cancellationToken)
    {
        var api = ResolveApiBase("UPDATER_PACKAGE_GITEE_API", "https://gitee.com/api/v5/");
        // Gitee needs the release id for a second request, so a null release fails here, whereas
        // GitHub falls through to the missing-asset message.
        var release = await GetJsonAsync(
            new Uri(api, $"repos/{owner}/{repo}/releases/latest"),
            PackageJsonContext.Default.PackageGiteeReleaseDocument,
            cancellationToken)
            ?? throw new UpdaterException($"Gitee repository '{owner}/{repo}' has no latest release.");
        var files = await GetJsonAsync(
            new Uri(api, $"repos/{owner}/{repo}/releases/{release.Id}/attach_files"),
            PackageJsonContext.Default.PackageGiteeAttachFileDocumentArray,
            cancellationToken);
        var url = files?
            .FirstOrDefault(file => string.Equals(file.Name, metadataAsset, StringComparison.Ordinal))?
            .BrowserDownloadUrl;
        return CreateReleaseAsset(url, owner, repo, metadataAsset);
    }

    private static PackageSourceContext CreateReleaseAsset(string? url, string owner, string repo, string metadataAsset)
        => string.IsNullOrWhiteSpace(url)
            ? throw new UpdaterException($"The latest release of '{owner}/{repo}' has no asset named '{metadataAsset}'.")
            : new PackageSourceContext(new Uri(url, UriKind.Absolute));

    private static Uri ResolveApiBase(string variable, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(variable);
        var api = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        // Relative resolution replaces a base's last segment, so without the trailing slash api/v5
        // joined with repos/... would become api/repos/...
        return new Uri(api.EndsWith('/') ? api : api + "/", UriKind.Absolute);
    }

    internal static async Task<Stream> OpenHttpAsync(Uri uri, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns as soon as the headers arrive, so a large asset is streamed
        // rather than buffered whole.
        var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw new UpdaterException($"Package source request for '{uri}' failed with HTTP status {(int)response.StatusCode}.");
        }

        // The caller owns the returned content stream and disposes it, as GetJsonAsync and the
        // authenticator do with await using.
        return await response.Content.ReadAsStreamAsync(cancellationToken);
    }

    private static async Task<T?> GetJsonAsync<T>(Uri uri, JsonTypeInfo<T> typeInfo, CancellationToken cancellationToken)
    {
        await using var stream = await OpenHttpAsync(uri, cancellationToken);
        return await JsonSerializer.DeserializeAsync(stream, typeInfo, cancellationToken);
    }

    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient();
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Ixvidor.Updater.Package");
        return client;
    }
}
