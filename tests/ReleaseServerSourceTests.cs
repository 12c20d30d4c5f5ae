/*
 * Tests that four ways of registering the package updater each find a signed release and download
 * an archive byte-identical to the feed's, and that two setups with no usable metadata fail the
 * check. Each test builds its own TestFeed, starts a ReleaseServer over the feed folder through
 * StartServer, and only then builds the updater, so the GitHub and Gitee API variables already
 * hold the server prefix when the updater runs. Feed and server are both disposed at the end of
 * each test.
 */
using Ixvidor.Updater.Stubs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Updater.Package.Tests;

/// <summary>
/// The HTTP endpoint, GitHub and Gitee sources against the ReleaseServer stand-in on 127.0.0.1.
/// Only this class sets the API variables, and its tests run one at a time.
/// </summary>
public sealed class ReleaseServerSourceTests
{
    [Theory]
    [InlineData("endpoint")]
    [InlineData("configured endpoint")]
    [InlineData("github")]
    [InlineData("gitee")]
    public async Task SourceFindsTheReleaseAndDownloadVerifiesTheArchive(string source)
    {
        using var feed = new TestFeed();
        feed.Write(1, [feed.Release("999.0.0")]);
        using var server = StartServer(feed);
        // The configured endpoint case gives the metadata address through the IConfiguration key
        // UpdaterPackage:MetadataEndpoint, registered before UsePackageUpdater, and not as an
        // argument.
        var updater = TestFeed.Build(services => _ = source switch
        {
            "endpoint" => services.UsePackageUpdaterEndpoint(server.Prefix + "metadata.json", feed.PublicKeyPem, feed.Configure),
            "configured endpoint" => services
                .AddSingleton<IConfiguration>(new ConfigurationBuilder()
                    .AddInMemoryCollection(new Dictionary<string, string?> { ["UpdaterPackage:MetadataEndpoint"] = server.Prefix + "metadata.json" })
                    .Build())
                .UsePackageUpdater(feed.PublicKeyPem, feed.Configure),
            "github" => services.UsePackageUpdaterGitHub("owner", "repo", "metadata.json", feed.PublicKeyPem, feed.Configure),
            _ => services.UsePackageUpdaterGitee("owner", "repo", "metadata.json", feed.PublicKeyPem, feed.Configure)
        });

        var release = await updater.CheckAsync();
        Assert.Equal("999.0.0", release!.Version);
        await updater.DownloadAsync(release);
        // Assert.Single needs the download to leave exactly one file anywhere under the
        // transaction root, whose bytes must then equal the zip written by the feed.
        var archivePath = Assert.Single(Directory.GetFiles(feed.TransactionRoot, "*", SearchOption.AllDirectories));
        Assert.Equal(feed.Archive, File.ReadAllBytes(archivePath));
    }

    [Fact]
    public async Task ReleaseWithoutTheMetadataAssetIsRefused()
    {
        using var feed = new TestFeed();
        // No Write is called, so the feed folder holds only app.zip, and the GitHub source is
        // asked for an asset named missing.json.
        using var server = StartServer(feed);
        var updater = TestFeed.Build(services => services.UsePackageUpdaterGitHub("owner", "repo", "missing.json", feed.PublicKeyPem, feed.Configure));

        var exception = await Assert.ThrowsAsync<UpdaterException>(() => updater.CheckAsync());
        Assert.Equal("The latest release of 'owner/repo' has no asset named 'missing.json'.", exception.Message);
    }

    [Fact]
    public async Task EndpointWithoutMetadataFailsTheCheck()
    {
        using var feed = new TestFeed();
        // Without Write there is no metadata.json on the server, and the check is expected to end
        // with the HTTP 404 message.
        using var server = StartServer(feed);
        var updater = TestFeed.Build(services => services.UsePackageUpdaterEndpoint(server.Prefix + "metadata.json", feed.PublicKeyPem, feed.Configure));

        var exception = await Assert.ThrowsAsync<UpdaterException>(() => updater.CheckAsync());
        Assert.EndsWith("failed with HTTP status 404.", exception.Message);
    }

    /// <summary>
    /// The variables are process-wide and keep the last server's prefix after the server is
    /// disposed.
    /// </summary>
    private static ReleaseServer StartServer(TestFeed feed)
    {
        var server = new ReleaseServer(feed.Folder);
        Environment.SetEnvironmentVariable("UPDATER_PACKAGE_GITHUB_API", server.Prefix);
        Environment.SetEnvironmentVariable("UPDATER_PACKAGE_GITEE_API", server.Prefix);
        return server;
    }
}
