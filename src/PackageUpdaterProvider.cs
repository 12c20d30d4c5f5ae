/*
 * Checks a signed package feed for a newer release, downloads and verifies its asset, and hands a
 * written plan to a separate applier process. CheckAsync gets and caches a source context,
 * verifies and validates the metadata, passes its sequence to the sequence store, and picks the
 * highest newer release for the current channel and runtime. The pick travels inside the returned
 * UpdateRelease as a PackageReleaseState. DownloadAsync and then PrepareApply read that state
 * back, so they must be called in that order. SemanticVersionValue and its comparer parse and
 * order the versions that selection relies on.
 */
using Ixvidor.Updater.Internal;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ixvidor.Updater.Package.Internal;

/// <summary>
/// Update provider for package feeds. Its only mutable field is the cached source context, and
/// per-release progress lives on the PackageReleaseState rather than on the provider.
/// </summary>
internal sealed class PackageUpdaterProvider : IUpdaterProvider
{
    internal const string ProviderDescription = "Package";
    /// <summary>
    /// Upper bound for an archive's declared fileCount, enforced in ValidateAssetShape.
    /// </summary>
    internal const int MaximumArchiveFileCount = 100000;

    /// <summary>
    /// Metadata spellings of the two asset kinds. ParseAssetKind matches them ignoring case, and
    /// ToMetadataKind writes them back in this exact form.
    /// </summary>
    private const string FullPackageArchiveKind = "fullPackageArchive";
    private const string ExternalInstallerKind = "externalInstaller";

    private readonly Func<CancellationToken, Task<PackageSourceContext>> _sourceFactory;
    private readonly PackageUpdaterEnvironment _environment;
    private readonly PackageMetadataAuthenticator _metadataAuthenticator;
    private readonly PackageUpdateApplierLauncher _applierLauncher;
    private readonly PackageUpdateInfrastructureProvisioner _provisioner;
    /// <summary>
    /// Null until EnsureSourceContextAsync first succeeds, then reused by every later check.
    /// </summary>
    private PackageSourceContext? _sourceContext;

    internal PackageUpdaterProvider(
        Func<CancellationToken, Task<PackageSourceContext>> sourceFactory,
        PackageUpdaterOptions options,
        string trustedPublicKeyPem,
        PackageUpdateApplierLauncher applierLauncher,
        PackageUpdateInfrastructureProvisioner provisioner)
    {
        _sourceFactory = sourceFactory;
        _environment = new PackageUpdaterEnvironment(options);
        _metadataAuthenticator = new PackageMetadataAuthenticator(trustedPublicKeyPem);
        _applierLauncher = applierLauncher;
        _provisioner = provisioner;
    }

    public bool IsInstalled => _environment.CanUpdate;

    /// <summary>
    /// Null whenever the environment reports that it cannot update, even though a current version
    /// may still be known.
    /// </summary>
    public string? CurrentVersion => _environment.CanUpdate
        ? _environment.CurrentVersion.ToString()
        : null;

    public async Task<UpdateRelease?> CheckAsync(CancellationToken cancellationToken = default)
    {
        var context = await EnsureSourceContextAsync(cancellationToken);
        var metadata = await _metadataAuthenticator.ReadAndVerifyAsync(context, cancellationToken);
        // Validation happens before the sequence is handed to the store, so an expired document or
        // one for another app never reaches it.
        ValidateMetadata(metadata, _environment.AppId);

        // This runs before release selection, so the sequence is passed on even when no newer
        // release is found.
        PackageMetadataSequenceStore.Accept(
            _environment.MetadataSequencePath,
            metadata.Sequence);

        var selected = SelectRelease(metadata, _environment);
        if (selected is null)
        {
            return null;
        }

        // Infrastructure is only ensured when there is actually a release to offer.
        _provisioner.EnsureAvailable(_environment);

        // The parsed version is dropped; it was only needed to order the candidates.
        var (release, asset, kind, _) = selected.Value;
        var state = new PackageReleaseState(
            context,
            release,
            asset,
            kind,
            _environment.RuntimeIdentifier,
            _environment.CurrentVersion,
            metadata.Sequence);

        return new UpdateRelease(
            release.Id,
            release.Version,
            asset.Size,
            release.NotesMarkdown,
            null,
            false,
            release.Mandatory,
            state);
    }

    public async Task DownloadAsync(
        UpdateRelease update,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var state = GetState(update);
        // The folder name joins sequence and release id and is sanitized. For example, sequence 7
        // and release "v1/2" give "7-v1-2", so a slash in the id cannot create a subfolder.
        var transactionDirectory = Path.Combine(
            _environment.TransactionRoot,
            SanitizeFileName($"{state.Sequence}-{update.ReleaseId}"));
        Directory.CreateDirectory(transactionDirectory);

        var fileName = ResolveAssetFileName(update.ReleaseId, state.Asset, state.AssetKind);
        var targetPath = Path.Combine(transactionDirectory, fileName);
        var tempPath = targetPath + ".tmp";
        // Clears a leftover temp file from an earlier failed attempt before a new one is written.
        DeleteFileIfExists(tempPath);

        // The timeout covers the whole transfer, including opening the asset stream. The linked
        // token cancels on either the caller's request or the timeout.
        using var timeout = new CancellationTokenSource(_environment.DownloadTimeout);
        using var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            timeout.Token);

        try
        {
            await using var assetStream = await state.SourceContext.OpenAssetAsync(
                state.Asset.Url,
                linkedToken.Token);
            await using var targetStream = File.Create(tempPath);
            using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            var buffer = new byte[80 * 1024];
            long totalBytes = 0;
            var lastProgress = -1;

            while (true)
            {
                var read = await assetStream.ReadAsync(buffer, linkedToken.Token);
                if (read == 0)
                {
                    break;
                }

                totalBytes += read;
                // The size check runs before each chunk is written, so a stream longer than its
                // declared size, or longer than the configured maximum, stops without writing the
                // extra bytes.
                if (totalBytes > state.Asset.Size ||
                    totalBytes > _environment.MaximumAssetSize)
                {
                    throw new UpdaterException(
                        $"Downloaded package asset exceeds its allowed size of {Math.Min(state.Asset.Size, _environment.MaximumAssetSize)} bytes.");
                }

                await targetStream.WriteAsync(
                    buffer.AsMemory(0, read),
                    linkedToken.Token);

                sha256.AppendData(buffer, 0, read);

                // Size is always above zero because ValidateAssetShape rejects sizes of zero or
                // less, so the division is safe. For example, 250 of 1000 bytes gives 25.
                var percent = (int)Math.Min(
                    100,
                    totalBytes * 100L / state.Asset.Size);

                // Progress is reported only when the whole percentage changes, not for every
                // buffer.
                if (percent != lastProgress)
                {
                    progress?.Report(percent);
                    lastProgress = percent;
                }
            }

            // Closes the temp file explicitly so its contents are flushed before it is checked and
            // renamed.
            await targetStream.DisposeAsync();

            // Catches a stream that ended early. Overruns were already rejected inside the loop.
            if (totalBytes != state.Asset.Size)
            {
                throw new UpdaterException(
                    $"Downloaded package asset size mismatch. Expected {state.Asset.Size}, actual {totalBytes}.");
            }

            var actualHash = Convert.ToHexString(sha256.GetHashAndReset())
                .ToLowerInvariant();

            // The signed hash may use either letter case because the comparison ignores case.
            if (!string.Equals(actualHash, state.Asset.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdaterException("Downloaded package asset SHA256 does not match signed metadata.");
            }

            // The rename happens only after the size and hash checks, so targetPath never holds
            // unverified bytes from this download.
            File.Move(tempPath, targetPath, overwrite: true);
            // PrepareApply reads these two values to confirm the download and to find where the
            // plan should go.
            state.DownloadedAssetPath = targetPath;
            state.TransactionDirectory = transactionDirectory;
            progress?.Report(100);
        }
        catch
        {
            // Runs for every failure, including cancellation and timeout. The partial file is
            // removed and the original exception is rethrown unchanged.
            DeleteFileIfExists(tempPath);
            throw;
        }
    }

    public void PrepareApply(UpdateRelease update, bool restart)
    {
        var state = GetState(update);

        // Precondition: DownloadAsync must have completed for this same UpdateRelease, and the
        // file must still exist on disk.
        if (string.IsNullOrWhiteSpace(state.DownloadedAssetPath) ||
            string.IsNullOrWhiteSpace(state.TransactionDirectory) ||
            !File.Exists(state.DownloadedAssetPath))
        {
            throw new UpdaterException("Package asset must be downloaded before it can be applied.");
        }

        var applierPath = _provisioner.EnsureProvisioned(_environment);
        // Archive-only fields are null or zero for installers. An absent or empty exit-code list
        // becomes [0], so the applier always receives at least one success code.
        var plan = new PackageApplyPlan(
            SchemaVersion: 2,
            Kind: ToMetadataKind(state.AssetKind),
            ProcessId: _environment.ProcessId,
            TimeoutSeconds: PackageUpdaterEnvironment.TimeoutSeconds,
            InstallDirectory: _environment.InstallDirectory,
            EntryPoint: _environment.EntryPoint,
            Culture: _environment.Culture,
            Restart: restart,
            AssetFileName: Path.GetFileName(state.DownloadedAssetPath),
            Size: state.Asset.Size,
            Sha256: state.Asset.Sha256,
            ArchiveFormat: state.AssetKind == PackageUpdateAssetKind.FullPackageArchive
                ? NormalizeArchiveFormat(state.Asset.ArchiveFormat)
                : null,
            ExpandedSize: state.AssetKind == PackageUpdateAssetKind.FullPackageArchive
                ? state.Asset.ExpandedSize
                : 0,
            FileCount: state.AssetKind == PackageUpdateAssetKind.FullPackageArchive
                ? state.Asset.FileCount
                : 0,
            InstallerArguments: state.Asset.InstallerArguments ?? [],
            SuccessExitCodes: state.Asset.SuccessExitCodes is { Length: > 0 }
                ? state.Asset.SuccessExitCodes
                : [0]);

        // The plan is written to a temp file and then moved into place, so the helper never reads
        // a half-written plan.json. The launch comes last for the same reason.
        var planPath = Path.Combine(state.TransactionDirectory, "plan.json");
        var temporaryPlanPath = planPath + ".tmp";
        File.WriteAllText(
            temporaryPlanPath,
            JsonSerializer.Serialize(plan, PackageJsonContext.Default.PackageApplyPlan));
        File.Move(temporaryPlanPath, planPath, overwrite: true);

        _applierLauncher.Launch(applierPath, planPath, _environment.Culture);
    }

    /// <summary>
    /// The factory is awaited only until it first succeeds. A thrown exception or a null result
    /// leaves the cache empty, so the next call tries again.
    /// </summary>
    private async Task<PackageSourceContext> EnsureSourceContextAsync(CancellationToken cancellationToken)
    {
        if (_sourceContext is not null)
        {
            return _sourceContext;
        }

        var context = await _sourceFactory(cancellationToken);
        _sourceContext = context
            ?? throw new UpdaterException("Package updater source returned null PackageSourceContext.");
        return _sourceContext;
    }

    /// <summary>
    /// Rejects a document with the wrong schema, another app's id, a sequence of zero or less, or
    /// an expiry at or before the current UTC time.
    /// </summary>
    private static void ValidateMetadata(
        PackageMetadataDocument metadata,
        string expectedAppId)
    {
        if (metadata.SchemaVersion != 2)
        {
            throw new UpdaterException(
                "Package metadata schemaVersion must be 2.");
        }

        if (!string.Equals(metadata.AppId, expectedAppId, StringComparison.Ordinal))
        {
            throw new UpdaterException("Package metadata appId does not match current application.");
        }

        if (metadata.Sequence <= 0)
        {
            throw new UpdaterException("Package metadata sequence must be greater than zero.");
        }

        if (metadata.ExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            throw new UpdaterException("Package metadata has expired.");
        }
    }

    /// <summary>
    /// Returns the highest-versioned release that matches the channel, is strictly newer than the
    /// current version and has a usable asset. Returns null when none qualifies.
    /// </summary>
    private static (
        PackageMetadataRelease Release,
        PackageMetadataAsset Asset,
        PackageUpdateAssetKind Kind,
        SemanticVersionValue Parsed)? SelectRelease(
        PackageMetadataDocument metadata,
        PackageUpdaterEnvironment environment)
    {
        var candidates = new List<(
            PackageMetadataRelease Release,
            PackageMetadataAsset Asset,
            PackageUpdateAssetKind Kind,
            SemanticVersionValue Parsed)>();

        foreach (var release in metadata.Releases ?? [])
        {
            // Every release is shape-checked before the channel filter, so one malformed release
            // anywhere in the document fails the whole check.
            ValidateReleaseShape(metadata, release);

            // A release-level channel overrides the root channel, and the two are matched ignoring
            // case.
            var channel = string.IsNullOrWhiteSpace(release.Channel)
                ? metadata.Channel
                : release.Channel;

            if (!string.Equals(channel, environment.Channel, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var parsed = SemanticVersionValue.Parse(release.Version);

            // Only strictly newer releases qualify. With current 1.2.0, release 1.2.0-beta
            // compares lower and is skipped.
            if (SemanticVersionValueComparer.Instance.Compare(parsed, environment.CurrentVersion) <= 0)
            {
                continue;
            }

            var asset = SelectAsset(release, environment);

            if (asset is null)
            {
                continue;
            }

            candidates.Add((release, asset.Value.Asset, asset.Value.Kind, parsed));
        }

        // The cast to a nullable tuple makes FirstOrDefault return null for an empty list instead
        // of a default tuple. Because the sort is stable, when two releases share a version the
        // one listed first wins.
        return candidates
            .OrderByDescending(item => item.Parsed, SemanticVersionValueComparer.Instance)
            .Select(item => (
                (PackageMetadataRelease, PackageMetadataAsset, PackageUpdateAssetKind, SemanticVersionValue)?)item)
            .FirstOrDefault();
    }

    /// <summary>
    /// Chooses this release's single asset for the current runtime. It returns null when no asset
    /// fits and throws when the choice would be ambiguous.
    /// </summary>
    private static (PackageMetadataAsset Asset, PackageUpdateAssetKind Kind)? SelectAsset(
        PackageMetadataRelease release,
        PackageUpdaterEnvironment environment)
    {
        // Each asset kind was already checked by ValidateReleaseShape, so ParseAssetKind cannot
        // throw here for a valid document.
        var candidates = (release.Assets ?? [])
            .Where(item =>
                string.Equals(
                    item.RuntimeIdentifier,
                    environment.RuntimeIdentifier,
                    StringComparison.OrdinalIgnoreCase))
            .Select(item => (Asset: item, Kind: ParseAssetKind(item.Kind)))
            .ToArray();

        if (candidates.Length == 0)
        {
            return null;
        }

        // Two assets of the same kind for one runtime are always an error, whatever kind is
        // preferred.
        foreach (var group in candidates.GroupBy(item => item.Kind))
        {
            if (group.Count() > 1)
            {
                throw new UpdaterException(
                    $"Package metadata release '{release.Id}' contains multiple assets for runtime '{environment.RuntimeIdentifier}' and kind '{ToMetadataKind(group.Key)}'.");
            }
        }

        IEnumerable<(PackageMetadataAsset Asset, PackageUpdateAssetKind Kind)> filtered = candidates;

        if (environment.PreferredAssetKind is { } preferred)
        {
            filtered = filtered.Where(item => item.Kind == preferred);
        }

        var filteredArray = filtered.ToArray();
        if (filteredArray.Length == 0)
        {
            return null;
        }

        // With no preference, having both kinds is an error. Together with the duplicate check,
        // this leaves at most one asset in filteredArray.
        if (environment.PreferredAssetKind is null &&
            filteredArray.Select(item => item.Kind).Distinct().Count() > 1)
        {
            throw new UpdaterException(
                $"Package metadata release '{release.Id}' matches both {FullPackageArchiveKind} and {ExternalInstallerKind} for runtime '{environment.RuntimeIdentifier}'. Set {nameof(PackageUpdaterOptions.PreferredAssetKind)} explicitly.");
        }

        var selected = filteredArray[0];
        // Only the chosen asset gets the full shape check, so bad assets for other runtimes or
        // kinds are ignored.
        ValidateAssetShape(selected.Asset, selected.Kind, environment);
        return selected;
    }

    /// <summary>
    /// Checks required fields and formats for a release. SemanticVersionValue.Parse and
    /// ParseAssetKind are called only so that they throw on invalid input.
    /// </summary>
    private static void ValidateReleaseShape(
        PackageMetadataDocument metadata,
        PackageMetadataRelease release)
    {
        if (string.IsNullOrWhiteSpace(release.Id) ||
            string.IsNullOrWhiteSpace(release.Version))
        {
            throw new UpdaterException("Package metadata release id and version are required.");
        }

        if (string.IsNullOrWhiteSpace(release.Channel) &&
            string.IsNullOrWhiteSpace(metadata.Channel))
        {
            throw new UpdaterException(
                "Package metadata channel is required at root or release level.");
        }

        SemanticVersionValue.Parse(release.Version);

        foreach (var asset in release.Assets ?? [])
        {
            ParseAssetKind(asset.Kind);
        }
    }

    private static void ValidateAssetShape(
        PackageMetadataAsset asset,
        PackageUpdateAssetKind kind,
        PackageUpdaterEnvironment environment)
    {
        if (string.IsNullOrWhiteSpace(asset.Url) ||
            string.IsNullOrWhiteSpace(asset.Sha256) ||
            string.IsNullOrWhiteSpace(asset.RuntimeIdentifier) ||
            asset.Size <= 0)
        {
            throw new UpdaterException(
                "Package asset runtimeIdentifier, url, size and sha256 are required.");
        }

        if (asset.Size > environment.MaximumAssetSize)
        {
            throw new UpdaterException(
                $"Package asset size '{asset.Size}' exceeds {nameof(PackageUpdaterOptions.MaximumAssetSize)} '{environment.MaximumAssetSize}'.");
        }

        // A SHA-256 digest is 32 bytes, which is 64 hex characters in either case.
        if (asset.Sha256.Length != 64 || !asset.Sha256.All(char.IsAsciiHexDigit))
        {
            throw new UpdaterException(
                "Package asset sha256 must contain 64 hexadecimal characters.");
        }

        // Archives need a supported format and bounded expanded size and file count. The early
        // return skips the Windows-only installer checks.
        if (kind == PackageUpdateAssetKind.FullPackageArchive)
        {
            NormalizeArchiveFormat(asset.ArchiveFormat);

            if (asset.ExpandedSize <= 0 ||
                asset.ExpandedSize > environment.MaximumExpandedSize)
            {
                throw new UpdaterException(
                    $"Package archive expandedSize must be between 1 and {environment.MaximumExpandedSize} bytes.");
            }

            if (asset.FileCount <= 0 ||
                asset.FileCount > MaximumArchiveFileCount)
            {
                throw new UpdaterException(
                    $"Package archive fileCount must be between 1 and {MaximumArchiveFileCount}.");
            }

            return;
        }

        if (!OperatingSystem.IsWindows())
        {
            throw new UpdaterException(
                "Package externalInstaller is currently supported only on Windows.");
        }

        // The name must be bare. For example, "sub/setup.exe" is rejected because Path.GetFileName
        // turns it into "setup.exe".
        if (string.IsNullOrWhiteSpace(asset.FileName) ||
            !string.Equals(
                asset.FileName,
                Path.GetFileName(asset.FileName),
                StringComparison.Ordinal))
        {
            throw new UpdaterException(
                "Package externalInstaller fileName must be a file name without a directory.");
        }
    }

    private static PackageUpdateAssetKind ParseAssetKind(string value)
        => string.Equals(value, FullPackageArchiveKind, StringComparison.OrdinalIgnoreCase)
            ? PackageUpdateAssetKind.FullPackageArchive
            : string.Equals(value, ExternalInstallerKind, StringComparison.OrdinalIgnoreCase)
                ? PackageUpdateAssetKind.ExternalInstaller
                : throw new UpdaterException(
                    $"Package asset kind must be {FullPackageArchiveKind} or {ExternalInstallerKind}.");

    private static string ToMetadataKind(PackageUpdateAssetKind kind)
        => kind == PackageUpdateAssetKind.FullPackageArchive
            ? FullPackageArchiveKind
            : ExternalInstallerKind;

    /// <summary>
    /// Accepts zip, tar.gz or tgz in any case and with surrounding spaces, and returns "zip" or
    /// "tar.gz". Null, empty or any other value throws.
    /// </summary>
    private static string NormalizeArchiveFormat(string? archiveFormat)
    {
        var normalized = archiveFormat?.Trim();

        if (string.Equals(normalized, "zip", StringComparison.OrdinalIgnoreCase))
        {
            return "zip";
        }

        if (string.Equals(normalized, "tar.gz", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "tgz", StringComparison.OrdinalIgnoreCase))
        {
            return "tar.gz";
        }

        throw new UpdaterException(
            "Package updater only supports archive formats zip, tar.gz and tgz.");
    }

    /// <summary>
    /// An installer keeps its signed file name, which ValidateAssetShape guaranteed is present. An
    /// archive is named after the release id plus its extension; for example, release "1.4.0" with
    /// format "tgz" becomes "1.4.0.tar.gz".
    /// </summary>
    private static string ResolveAssetFileName(
        string releaseId,
        PackageMetadataAsset asset,
        PackageUpdateAssetKind kind)
    {
        if (kind == PackageUpdateAssetKind.ExternalInstaller)
        {
            return SanitizeFileName(asset.FileName!);
        }

        var normalizedFormat = NormalizeArchiveFormat(asset.ArchiveFormat);

        return SanitizeFileName(releaseId) +
            (normalizedFormat == "zip" ? ".zip" : ".tar.gz");
    }

    /// <summary>
    /// Throws when the UpdateRelease was produced by a different provider or carries no state.
    /// </summary>
    private static PackageReleaseState GetState(UpdateRelease update)
        => update.ProviderState is PackageReleaseState state
            ? state
            : throw new UpdaterException("Update release does not contain Package release state.");

    /// <summary>
    /// Replaces each character that is invalid in file names on this platform with '-' and trims
    /// leading and trailing spaces and dots. A result of "..." becomes empty and falls back to
    /// "package". The result is cut to at most 80 characters.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(value.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray())
            .Trim(' ', '.');

        if (string.IsNullOrEmpty(sanitized))
        {
            sanitized = "package";
        }

        return sanitized.Length <= 80 ? sanitized : sanitized[..80];
    }

    private static void DeleteFileIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}

/// <summary>
/// Major, minor, patch and an optional prerelease label. Build metadata is dropped during parsing,
/// so record equality and ordering ignore it.
/// </summary>
internal readonly record struct SemanticVersionValue(
    int Major,
    int Minor,
    int Patch,
    string? Prerelease)
{
    internal static SemanticVersionValue Parse(string value)
        => TryParse(value, out var parsed)
            ? parsed
            : throw new UpdaterException($"Version '{value}' is not a valid SemVer 2.0 compatible version.");

    internal static bool TryParse(string value, out SemanticVersionValue version)
    {
        version = default;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Build metadata is split off first. For example, "1.2.3-rc.1+abc" becomes "1.2.3-rc.1",
        // then core "1.2.3" and prerelease "rc.1".
        var withoutBuild = value.Trim().Split('+', 2)[0];
        var parts = withoutBuild.Split('-', 2);
        var core = parts[0].Split('.');

        // The core needs exactly three numeric parts. Leading zeros are accepted, so "01" parses
        // as 1.
        if (core.Length != 3 ||
            !TryParseNonNegative(core[0], out var major) ||
            !TryParseNonNegative(core[1], out var minor) ||
            !TryParseNonNegative(core[2], out var patch))
        {
            return false;
        }

        var prerelease = parts.Length == 2 ? parts[1] : null;

        // A trailing hyphen, as in "1.2.3-", leaves an empty prerelease and is rejected.
        if (prerelease?.Length == 0)
        {
            return false;
        }

        version = new SemanticVersionValue(major, minor, patch, prerelease);
        return true;
    }

    /// <summary>
    /// An unset Build is -1 in System.Version and is clamped to 0, and Revision is ignored. For
    /// example, Version(1, 2) becomes 1.2.0.
    /// </summary>
    internal static SemanticVersionValue FromAssemblyVersion(Version version)
    {
        ArgumentNullException.ThrowIfNull(version);
        return new SemanticVersionValue(
            Math.Max(version.Major, 0),
            Math.Max(version.Minor, 0),
            Math.Max(version.Build, 0),
            null);
    }

    public override string ToString()
    {
        var value = $"{Major}.{Minor}.{Patch}";
        return string.IsNullOrWhiteSpace(Prerelease) ? value : value + "-" + Prerelease;
    }

    private static bool TryParseNonNegative(string value, out int number)
        => int.TryParse(value, out number) && number >= 0;
}

/// <summary>
/// Orders versions by major, minor and patch, then by the prerelease rules below. Build metadata
/// plays no part.
/// </summary>
internal sealed class SemanticVersionValueComparer : IComparer<SemanticVersionValue>
{
    internal static SemanticVersionValueComparer Instance { get; } = new();

    public int Compare(SemanticVersionValue x, SemanticVersionValue y)
    {
        var result = x.Major.CompareTo(y.Major);
        if (result != 0)
        {
            return result;
        }

        result = x.Minor.CompareTo(y.Minor);
        if (result != 0)
        {
            return result;
        }

        result = x.Patch.CompareTo(y.Patch);
        return result != 0 ? result : ComparePrerelease(x.Prerelease, y.Prerelease);
    }

    /// <summary>
    /// A version without a prerelease ranks higher, so 1.0.0 is greater than 1.0.0-rc.
    /// </summary>
    private static int ComparePrerelease(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) && string.IsNullOrWhiteSpace(right))
        {
            return 0;
        }

        if (string.IsNullOrWhiteSpace(left))
        {
            return 1;
        }

        if (string.IsNullOrWhiteSpace(right))
        {
            return -1;
        }

        // Dot-separated identifiers are compared in pairs. When all shared positions are equal,
        // the longer list wins, so "alpha" is less than "alpha.1".
        var leftParts = left.Split('.');
        var rightParts = right.Split('.');
        var count = Math.Min(leftParts.Length, rightParts.Length);

        for (var i = 0; i < count; i++)
        {
            var result = ComparePrereleaseIdentifier(leftParts[i], rightParts[i]);
            if (result != 0)
            {
                return result;
            }
        }

        return leftParts.Length.CompareTo(rightParts.Length);
    }

    /// <summary>
    /// Two numeric identifiers compare by value ("2" &lt; "10"). A numeric one always ranks below a
    /// non-numeric one. Two non-numeric ones compare ordinally.
    /// </summary>
    private static int ComparePrereleaseIdentifier(string left, string right)
    {
        var leftNumeric = int.TryParse(left, out var leftNumber);
        var rightNumeric = int.TryParse(right, out var rightNumber);

        if (leftNumeric && rightNumeric)
        {
            return leftNumber.CompareTo(rightNumber);
        }

        if (leftNumeric)
        {
            return -1;
        }

        return rightNumeric ? 1 : string.CompareOrdinal(left, right);
    }
}
