/*
 * Tests the updater end to end against a signed feed in a local folder that TestFeed builds. A
 * check picks the right release, and a download is verified and placed under the transaction root.
 * PrepareApply then provisions the applier, writes plan.json beside the asset and starts the
 * applier through a recording launcher. The remaining cases pin down the exact UpdaterException
 * message when a feed, a download or a registration is refused; a refused download also leaves no
 * file behind.
 */
using System.Reflection;
using System.Text.Json;
using Ixvidor.Updater.Internal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Updater.Package.Tests;

public sealed class LocalDirectoryTests
{
    [Fact]
    public async Task ChecksDownloadsAndHandsTheNewestReleaseToTheApplier()
    {
        using var feed = new TestFeed();
        // The first argument is the metadata sequence. Only 999.0.0 may win: 0.0.1 is older than
        // the test host, 1000.0.0 targets another runtime identifier, and 2000.0.0 is on the beta
        // channel.
        feed.Write(1,
        [
            feed.Release("0.0.1"),
            feed.Release("999.0.0"),
            feed.Release("1000.0.0", rid: "other-rid"),
            feed.Release("2000.0.0", channel: "beta")
        ]);
        var launcher = new RecordingLauncher();
        var updater = TestFeed.Build(services => services.UsePackageUpdaterLocalDirectory(feed.Folder, feed.PublicKeyPem, feed.Configure), launcher);

        var entry = Assembly.GetEntryAssembly()!;
        // The expected version is the informational version with everything after '+' removed, so
        // 1.2.3+abc gives 1.2.3; without that attribute it is the three-part assembly version.
        var entryVersion = entry.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
            ?? entry.GetName().Version!.ToString(3);
        Assert.True(updater.IsInstalled);
        Assert.Equal(entryVersion, updater.CurrentVersion);

        var release = await updater.CheckAsync();
        Assert.Equal("999.0.0", release!.Version);
        // The release size is the signed asset size, here the archive's length in bytes.
        Assert.Equal(feed.Archive.Length, release.Size);

        var progress = new RecordedProgress();
        await updater.DownloadAsync(release, progress);
        // More than one report ending at 100 shows that progress is reported during the copy, not
        // only at the end.
        Assert.True(progress.Values.Count > 1);
        Assert.Equal(100, progress.Values[^1]);
        // Exactly one file exists anywhere under the transaction root, and it is byte for byte the
        // feed's archive.
        var archivePath = Assert.Single(Directory.GetFiles(feed.TransactionRoot, "*", SearchOption.AllDirectories));
        Assert.Equal(feed.Archive, File.ReadAllBytes(archivePath));

        updater.PrepareApply(release, restart: true);
        // The provisioner must have copied the bootstrap applier into infrastructure under the
        // state directory, keeping its file name and bytes.
        var applierPath = Path.Combine(feed.StateDirectory, "infrastructure", Path.GetFileName(feed.BootstrapApplierPath));
        Assert.Equal(File.ReadAllBytes(feed.BootstrapApplierPath), File.ReadAllBytes(applierPath));
        // plan.json is expected in the same transaction directory as the downloaded archive.
        var planPath = Path.Combine(Path.GetDirectoryName(archivePath)!, "plan.json");
        using var plan = JsonDocument.Parse(File.ReadAllBytes(planPath));
        Assert.Equal("fullPackageArchive", plan.RootElement.GetProperty("kind").GetString());
        Assert.Equal(feed.Archive.Length, plan.RootElement.GetProperty("size").GetInt64());
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(feed.Archive)), plan.RootElement.GetProperty("sha256").GetString(), ignoreCase: true);
        Assert.Equal("zip", plan.RootElement.GetProperty("archiveFormat").GetString());
        // The install directory is the test host's own base directory.
        Assert.Equal(Path.GetFullPath(AppContext.BaseDirectory), plan.RootElement.GetProperty("installDirectory").GetString());
        Assert.True(plan.RootElement.GetProperty("restart").GetBoolean());
        Assert.Equal(applierPath, launcher.Started!.FileName);
        // Only the plan part of the arguments is checked; the culture value that follows is not.
        Assert.StartsWith($"--plan \"{planPath}\" --culture ", launcher.Started.Arguments);
    }

    [Fact]
    public async Task ConfiguredLocalDirectoryFindsNothingWhenNoReleaseIsNewer()
    {
        using var feed = new TestFeed();
        // The only release is older than the test host, so the check must return null instead of a
        // release.
        feed.Write(1, [feed.Release("0.0.1")]);
        // UsePackageUpdater takes the folder from UpdaterPackage:LocalDirectory of the registered
        // configuration.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["UpdaterPackage:LocalDirectory"] = feed.Folder })
            .Build();
        var updater = TestFeed.Build(services => services
            .AddSingleton<IConfiguration>(configuration)
            .UsePackageUpdater(feed.PublicKeyPem, feed.Configure));

        Assert.True(updater.IsInstalled);
        Assert.Null(await updater.CheckAsync());
    }

    /// <summary>
    /// The -1 row expects the allowed-size message, the +1 row the size-mismatch message, and the
    /// row with a wrong hash the SHA256 message.
    /// </summary>
    [Theory]
    [InlineData(-1, null, "Downloaded package asset exceeds its allowed size of")]
    [InlineData(1, null, "Downloaded package asset size mismatch.")]
    [InlineData(0, "0000000000000000000000000000000000000000000000000000000000000000", "Downloaded package asset SHA256 does not match signed metadata.")]
    public async Task DownloadThatDiffersFromTheSignedMetadataLeavesNoFile(long sizeChange, string? sha256, string message)
    {
        using var feed = new TestFeed();
        feed.Write(1, [feed.Release("999.0.0", sizeChange: sizeChange, sha256: sha256)]);
        var updater = TestFeed.Build(services => services.UsePackageUpdaterLocalDirectory(feed.Folder, feed.PublicKeyPem, feed.Configure));
        var release = await updater.CheckAsync();

        var exception = await Assert.ThrowsAsync<UpdaterException>(() => updater.DownloadAsync(release!));
        Assert.StartsWith(message, exception.Message);
        // Each failed verification must remove its partial file, so the whole transaction root is
        // empty afterwards.
        Assert.Empty(Directory.GetFiles(feed.TransactionRoot, "*", SearchOption.AllDirectories));
    }

    [Theory]
    [InlineData("tampered", "Package metadata signature is not valid for the trusted public key.")]
    [InlineData("expired", "Package metadata has expired.")]
    [InlineData("other app", "Package metadata appId does not match current application.")]
    [InlineData("rollback", "Package metadata sequence 4 is lower than the already accepted sequence 5.")]
    [InlineData("no applier", "Update applier cannot be located at")]
    public async Task CheckRefusesFeedsThatCannotBeTrusted(string fault, string message)
    {
        using var feed = new TestFeed();
        // Every case writes sequence 5; "expired" sets the expiry one day in the past and "other
        // app" signs another appId.
        feed.Write(5, [feed.Release("999.0.0")], expiresInDays: fault == "expired" ? -1 : 30, appId: fault == "other app" ? "other-app" : TestFeed.AppId);
        var updater = TestFeed.Build(services => services.UsePackageUpdaterLocalDirectory(feed.Folder, feed.PublicKeyPem, feed.Configure));
        switch (fault)
        {
            case "tampered":
                // Editing metadata.json after signing changes the signed bytes, so the existing
                // .sig no longer verifies.
                File.WriteAllText(Path.Combine(feed.Folder, "metadata.json"), File.ReadAllText(Path.Combine(feed.Folder, "metadata.json")).Replace("999.0.0", "998.0.0"));
                break;
            case "rollback":
                // The first check accepts and stores sequence 5; rewriting the feed with sequence
                // 4 then replays an older feed.
                await updater.CheckAsync();
                feed.Write(4, [feed.Release("999.0.0")]);
                break;
            case "no applier":
                // The check itself must fail, because applier availability is tested before any
                // release is offered.
                File.Delete(feed.BootstrapApplierPath);
                break;
        }

        var exception = await Assert.ThrowsAsync<UpdaterException>(() => updater.CheckAsync());
        Assert.StartsWith(message, exception.Message);
    }

    [Fact]
    public void RegistrationRefusesAMalformedKeyASecondSourceAndLateRegistrations()
    {
        using var feed = new TestFeed();
        var services = new ServiceCollection();

        // A malformed key is refused during registration itself, before any provider is built.
        var malformed = Assert.Throws<UpdaterException>(() => services.UsePackageUpdaterLocalDirectory(feed.Folder, "-----BEGIN PUBLIC KEY-----\nnot a key\n-----END PUBLIC KEY-----", feed.Configure));
        Assert.Equal("Package updater trusted public key is not a valid ECDSA public key PEM.", malformed.Message);

        services.UsePackageUpdaterLocalDirectory(feed.Folder, feed.PublicKeyPem, feed.Configure);
        // A second source on the same collection is refused even with the same key, and the
        // message names the key.
        var second = Assert.Throws<UpdaterException>(() => services.UsePackageUpdaterEndpoint("http://127.0.0.1/metadata.json", feed.PublicKeyPem, feed.Configure));
        Assert.Equal("Package updater trusted public key has already been configured.", second.Message);

        // Resolving the provider closes registration, so any later call is refused.
        services.BuildServiceProvider().GetRequiredService<IUpdaterProvider>();
        var late = Assert.Throws<UpdaterException>(() => services.UsePackageUpdaterLocalDirectory(feed.Folder, feed.PublicKeyPem, feed.Configure));
        Assert.StartsWith("Package updater registrations must be added during ConfigureServices(...).", late.Message);
    }

    [Fact]
    public void ConfigurationWithBothAnEndpointAndAFolderIsRefused()
    {
        using var feed = new TestFeed();
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["UpdaterPackage:LocalDirectory"] = feed.Folder,
                ["UpdaterPackage:MetadataEndpoint"] = "http://127.0.0.1/metadata.json"
            })
            .Build();

        // Setting both source keys is refused outright rather than letting one take precedence.
        var exception = Assert.Throws<UpdaterException>(() => TestFeed.Build(services => services
            .AddSingleton<IConfiguration>(configuration)
            .UsePackageUpdater(feed.PublicKeyPem, feed.Configure)));
        Assert.Equal("UpdaterPackage:MetadataEndpoint and UpdaterPackage:LocalDirectory are mutually exclusive.", exception.Message);
    }
}
