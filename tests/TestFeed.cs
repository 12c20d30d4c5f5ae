/*
 * Builds a throwaway signed update feed under a unique temp root for the updater tests. The
 * constructor creates the feed folder, a bootstrap applier file and a zip with one 200,000-byte
 * random entry, then keeps the zip's bytes in Archive. Release makes an anonymous release whose
 * asset size and SHA-256 match Archive unless skewed through its parameters, and Write serializes
 * such releases into metadata.json and signs it with the feed's own key. Configure points the
 * updater options at the state and bootstrap folders, Build resolves an IUpdaterProvider from a
 * fresh service collection, and Dispose removes the whole root.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Ixvidor.Updater.Internal;
using Ixvidor.Updater.Package;
using Ixvidor.Updater.Package.Internal;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Updater.Package.Tests;

/// <summary>
/// A signed feed in a temp folder: metadata.json, metadata.json.sig and app.zip, a state folder,
/// and a bootstrap folder holding an applier file.
/// </summary>
internal sealed class TestFeed : IDisposable
{
    internal const string AppId = "test-app";
    internal const string RuntimeIdentifier = "test-rid";

    /// <summary>
    /// A new P-256 key per feed, so only this feed's PublicKeyPem verifies its signatures.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    internal TestFeed()
    {
        Directory.CreateDirectory(Folder);
        Directory.CreateDirectory(Path.GetDirectoryName(BootstrapApplierPath)!);
        File.WriteAllText(BootstrapApplierPath, "#!/bin/sh\n");
        // The braces close the archive before its bytes are read below, so Archive holds the
        // finished zip.
        using (var zip = ZipFile.Open(Path.Combine(Folder, "app.zip"), ZipArchiveMode.Create))
        {
            using var entry = zip.CreateEntry("app.bin").Open();
            // Random bytes barely compress, and their count matches expandedSize 200_000 declared
            // in Release.
            entry.Write(RandomNumberGenerator.GetBytes(200_000));
        }

        Archive = File.ReadAllBytes(Path.Combine(Folder, "app.zip"));
    }

    /// <summary>
    /// The 32-hex-digit GUID keeps concurrent feeds in separate folders.
    /// </summary>
    internal string Root { get; } = Path.Combine(Path.GetTempPath(), "ixvidor-tests", Guid.NewGuid().ToString("N"));
    internal string Folder => Path.Combine(Root, "feed");
    internal string StateDirectory => Path.Combine(Root, "state");
    internal string BootstrapApplierPath => Path.Combine(Root, "bootstrap", PackageUpdaterEnvironment.GetUpdateApplierFileName());
    internal string TransactionRoot => Path.Combine(StateDirectory, "transactions");
    internal byte[] Archive { get; }
    internal string PublicKeyPem => _key.ExportSubjectPublicKeyInfoPem();

    internal void Configure(PackageUpdaterOptions options)
    {
        options.AppId = AppId;
        options.RuntimeIdentifier = RuntimeIdentifier;
        options.StateDirectory = StateDirectory;
        options.BootstrapAssetDirectory = Path.GetDirectoryName(BootstrapApplierPath);
    }

    internal object Release(string version, string channel = "stable", string rid = RuntimeIdentifier, long sizeChange = 0, string? sha256 = null)
        => new
        {
            id = "release-" + version,
            version,
            channel,
            notesMarkdown = "Notes " + version,
            mandatory = false,
            assets = new[]
            {
                new
                {
                    // sizeChange shifts the declared size from the real length; with sizeChange 1
                    // the asset claims one byte more than app.zip has, and sha256 likewise
                    // replaces the lowercase hex hash of Archive.
                    kind = "fullPackageArchive",
                    runtimeIdentifier = rid,
                    url = "app.zip",
                    size = Archive.Length + sizeChange,
                    sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(Archive)).ToLowerInvariant(),
                    archiveFormat = "zip",
                    expandedSize = 200_000,
                    fileCount = 1
                }
            }
        };

    /// <summary>
    /// Writes metadata.json and signs its exact bytes, DER encoded, into metadata.json.sig.
    /// </summary>
    internal void Write(long sequence, object[] releases, string appId = AppId, int expiresInDays = 30)
    {
        // expiresAtUtc is computed at write time, so a negative expiresInDays produces metadata
        // that has already expired.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 2,
            appId,
            channel = "stable",
            sequence,
            expiresAtUtc = DateTimeOffset.UtcNow.AddDays(expiresInDays),
            releases
        });
        File.WriteAllBytes(Path.Combine(Folder, "metadata.json"), bytes);
        // The signature covers exactly the bytes written to metadata.json, in the DER sequence
        // format and not the fixed-width form.
        File.WriteAllBytes(
            Path.Combine(Folder, "metadata.json.sig"),
            _key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    internal static IUpdaterProvider Build(Action<IServiceCollection> register, PackageUpdateApplierLauncher? launcher = null)
    {
        var services = new ServiceCollection();
        // A supplied launcher is registered as a singleton of its declared type before the source
        // registration runs.
        if (launcher is not null)
        {
            services.AddSingleton(launcher);
        }

        register(services);
        return services.BuildServiceProvider().GetRequiredService<IUpdaterProvider>();
    }

    public void Dispose()
    {
        _key.Dispose();
        // Deleting Root recursively removes the feed, state and bootstrap folders together.
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>
/// Sees the applier's launch without starting a process.
/// </summary>
internal sealed class RecordingLauncher : PackageUpdateApplierLauncher
{
    internal ProcessStartInfo? Started { get; private set; }

    /// <summary>
    /// Returning the current process gives the caller a non-null process while Started keeps the
    /// start info for the test to inspect.
    /// </summary>
    internal override Process? Start(ProcessStartInfo startInfo)
    {
        Started = startInfo;
        return Process.GetCurrentProcess();
    }
}

internal sealed class RecordedProgress : IProgress<int>
{
    internal List<int> Values { get; } = [];

    /// <summary>
    /// Values keeps every reported percentage in call order.
    /// </summary>
    public void Report(int value) => Values.Add(value);
}
