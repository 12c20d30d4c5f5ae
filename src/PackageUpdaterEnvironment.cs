/*
 * Resolves, once at construction, the settings and file-system locations an updater works with:
 * app identity, channel, runtime identifier, size and time limits, the install, state,
 * infrastructure and bootstrap directories, and the update applier paths. Blank option values fall
 * back to defaults taken from the running process and the operating system, and every directory
 * and path is made absolute with Path.GetFullPath. The default state directory is keyed by a
 * sanitized app id, a sanitized channel and a short hash of the install path, so two installs of
 * the same app keep separate state. The current version and the update capability are each
 * computed once, on first access.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Ixvidor.Updater.Package.Internal;

internal sealed class PackageUpdaterEnvironment
{
    /// <summary>
    /// These two segments are joined under InstallDirectory to give the default bootstrap directory
    /// when no BootstrapAssetDirectory option is set.
    /// </summary>
    internal static readonly string[] BootstrapAssetDirectoryParts =
    [
        "ixvidor-updater",
        "bootstrap"
    ];

    internal const string WindowsUpdateApplierFileName = "IxvidorUpdateApplier.exe";
    internal const string UnixUpdateApplierFileName = "ixvidor-update-applier";
    internal const string InfrastructureDirectoryName = "infrastructure";
    internal const int TimeoutSeconds = 120;

    /// <summary>
    /// ExecutionAndPublication makes concurrent first reads run each factory once and share its
    /// result, so a false from ProbeCanUpdate is cached for the life of this object.
    /// </summary>
    private readonly Lazy<bool> _canUpdate;
    private readonly Lazy<SemanticVersionValue> _currentVersion;

    internal PackageUpdaterEnvironment(PackageUpdaterOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The order of these assignments matters: SafeAppId needs AppId, the default state
        // directory needs SafeAppId, Channel and InstallDirectory, and InfrastructureDirectory and
        // UpdateApplierPath build on StateDirectory in turn.
        AppId = NormalizeAppId(options.AppId);
        SafeAppId = CreateSafeAppId(AppId);
        Channel = string.IsNullOrWhiteSpace(options.Channel) ? "stable" : options.Channel.Trim();
        RuntimeIdentifier = string.IsNullOrWhiteSpace(options.RuntimeIdentifier)
            ? RuntimeInformation.RuntimeIdentifier
            : options.RuntimeIdentifier.Trim();
        PreferredAssetKind = options.PreferredAssetKind;
        // A zero or negative timeout falls back to 30 minutes, while the two size limits are
        // copied exactly as given.
        DownloadTimeout = options.DownloadTimeout > TimeSpan.Zero ? options.DownloadTimeout : TimeSpan.FromMinutes(30);
        MaximumAssetSize = options.MaximumAssetSize;
        MaximumExpandedSize = options.MaximumExpandedSize;
        // Always the running app's base directory; no option can change it.
        InstallDirectory = Path.GetFullPath(AppContext.BaseDirectory);
        StateDirectory = NormalizeDirectory(options.StateDirectory, ResolveDefaultStateDirectory(SafeAppId, Channel, InstallDirectory));
        InfrastructureDirectory = Path.Combine(StateDirectory, InfrastructureDirectoryName);
        BootstrapAssetDirectory = NormalizeDirectory(
            options.BootstrapAssetDirectory,
            Path.Combine([InstallDirectory, .. BootstrapAssetDirectoryParts]));
        // Recorded before NormalizePath swaps a blank value for the default under
        // InfrastructureDirectory, because afterwards an explicit path and the derived one can no
        // longer be told apart.
        HasExplicitUpdateApplierPath = !string.IsNullOrWhiteSpace(options.UpdateApplierPath);
        UpdateApplierPath = NormalizePath(options.UpdateApplierPath, Path.Combine(InfrastructureDirectory, GetUpdateApplierFileName()));
        BootstrapUpdateApplierPath = Path.Combine(BootstrapAssetDirectory, GetUpdateApplierFileName());
        EntryPoint = ResolveCurrentEntryPoint();
        Culture = NormalizeCulture();
        ProcessId = Environment.ProcessId;
        // The version is not read here; the first use of CurrentVersion or CanUpdate triggers the
        // read.
        _currentVersion = new Lazy<SemanticVersionValue>(PackageApplicationVersionReader.ReadCurrentVersion, LazyThreadSafetyMode.ExecutionAndPublication);
        _canUpdate = new Lazy<bool>(ProbeCanUpdate, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    internal string AppId { get; }
    internal string SafeAppId { get; }
    internal string Channel { get; }
    internal string RuntimeIdentifier { get; }
    internal PackageUpdateAssetKind? PreferredAssetKind { get; }
    internal TimeSpan DownloadTimeout { get; }
    internal long MaximumAssetSize { get; }
    internal long MaximumExpandedSize { get; }
    internal string InstallDirectory { get; }
    internal string StateDirectory { get; }
    internal string InfrastructureDirectory { get; }
    internal string BootstrapAssetDirectory { get; }
    internal string UpdateApplierPath { get; }
    internal string BootstrapUpdateApplierPath { get; }
    internal bool HasExplicitUpdateApplierPath { get; }
    internal string EntryPoint { get; }
    internal string Culture { get; }
    internal string MetadataSequencePath => Path.Combine(StateDirectory, "metadata-sequence");
    internal string TransactionRoot => Path.Combine(StateDirectory, "transactions");
    internal SemanticVersionValue CurrentVersion => _currentVersion.Value;
    internal int ProcessId { get; }
    internal bool CanUpdate => _canUpdate.Value;

    /// <summary>
    /// Chooses by the operating system the code is running on, not by RuntimeIdentifier.
    /// </summary>
    internal static string GetUpdateApplierFileName()
    {
        return OperatingSystem.IsWindows()
            ? WindowsUpdateApplierFileName
            : UnixUpdateApplierFileName;
    }

    /// <summary>
    /// Any failure becomes false instead of an exception: a missing install directory, a blank
    /// runtime identifier, a version that cannot be read, or a state directory that cannot be
    /// created or written.
    /// </summary>
    private bool ProbeCanUpdate()
    {
        try
        {
            // CanUpdate is only a synchronous capability probe.
            if (!Directory.Exists(InstallDirectory) || string.IsNullOrWhiteSpace(RuntimeIdentifier))
            {
                return false;
            }

            // Forces the lazy version read so that a read failure surfaces here as false; the
            // string itself is discarded.
            _ = CurrentVersion.ToString();
            // Creates the state directory as a side effect when it does not exist yet.
            ProbeWritableDirectory(StateDirectory);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Creates the directory, then writes and deletes an empty file; any I/O or permission error
    /// propagates to the caller. The random GUID name keeps concurrent probes from touching the
    /// same file.
    /// </summary>
    internal static void ProbeWritableDirectory(string directory)
    {
        Directory.CreateDirectory(directory);
        string probePath = Path.Combine(directory, $".write-probe-{Guid.NewGuid():N}");
        File.WriteAllText(probePath, string.Empty);
        File.Delete(probePath);
    }

    private static string NormalizeCulture()
    {
        // The invariant culture has an empty Name, which is the case that falls back to "en-US".
        string culture = CultureInfo.CurrentUICulture.Name;
        return string.IsNullOrWhiteSpace(culture) ? "en-US" : culture;
    }

    private static string NormalizeAppId(string? appId)
    {
        // Fallback order: the trimmed option, then the entry assembly's name, then the app
        // domain's friendly name.
        return !string.IsNullOrWhiteSpace(appId)
            ? appId.Trim()
            : Assembly.GetEntryAssembly()?.GetName().Name ?? AppDomain.CurrentDomain.FriendlyName;
    }

    /// <summary>
    /// Produces one path segment. Whitespace, invalid file-name characters, '/', '\\' and ':' each
    /// become '_', and leading or trailing '.', ' ' and '_' are trimmed. For example, " My App/1 "
    /// becomes "My_App_1", and ".." trims to empty and becomes "app". It is also applied to the
    /// channel.
    /// </summary>
    private static string CreateSafeAppId(string appId)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':']).ToHashSet();
        string sanitized = new([.. appId.Trim().Select(ch => char.IsWhiteSpace(ch) || invalid.Contains(ch) ? '_' : ch)]);
        sanitized = sanitized.Trim('.', ' ', '_');
        if (string.IsNullOrWhiteSpace(sanitized))
        {
            sanitized = "app";
        }

        // A reserved stem gets an underscore after it, so "con" becomes "con_" and "con.app"
        // becomes "con_.app", and can still be used as a directory name on Windows.
        return IsWindowsReservedName(sanitized) ? sanitized.Insert(sanitized.Split('.')[0].Length, "_") : sanitized;
    }

    private static bool IsWindowsReservedName(string value)
    {
        // Windows device names are reserved even with an extension, e.g. "CON.app".
        string stem = value.Split('.')[0];
        // Compares only the text before the first dot, ignoring case.
        return string.Equals(stem, "CON", StringComparison.OrdinalIgnoreCase)
            || string.Equals(stem, "PRN", StringComparison.OrdinalIgnoreCase)
            || string.Equals(stem, "AUX", StringComparison.OrdinalIgnoreCase)
            || string.Equals(stem, "NUL", StringComparison.OrdinalIgnoreCase)
            || IsReservedNumberedName(stem, "COM")
            || IsReservedNumberedName(stem, "LPT");
    }

    /// <summary>
    /// Matches the prefix followed by exactly one digit from 1 to 9, so "com3" matches but "COM0"
    /// and "COM10" do not.
    /// </summary>
    private static bool IsReservedNumberedName(string value, string prefix)
    {
        return value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && value.Length == prefix.Length + 1
            && value[^1] is >= '1' and <= '9';
    }

    /// <summary>
    /// The Windows root is LocalApplicationData, the macOS root is Library/Application Support
    /// under home, and any other system uses XDG_STATE_HOME or ~/.local/state. All three end with
    /// app id, channel and install hash segments.
    /// </summary>
    private static string ResolveDefaultStateDirectory(string safeAppId, string channel, string installDirectory)
    {
        string safeChannel = CreateSafeAppId(channel);
        string installHash = CreateInstallPathHash(installDirectory);
        if (OperatingSystem.IsWindows())
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, "Ixvidor", "Updater", safeAppId, safeChannel, installHash);
        }

        if (OperatingSystem.IsMacOS())
        {
            string home = ResolveHomeDirectory();
            return Path.Combine(home, "Library", "Application Support", "Ixvidor", "Updater", safeAppId, safeChannel, installHash);
        }

        string? stateHome = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
        string baseRoot = string.IsNullOrWhiteSpace(stateHome)
            ? Path.Combine(ResolveHomeDirectory(), ".local", "state")
            : stateHome.Trim();
        return Path.Combine(baseRoot, "ixvidor", "updater", safeAppId, safeChannel, installHash);
    }

    /// <summary>
    /// Produces a 16-character lowercase hex key from the first 8 bytes of a SHA-256 over the UTF-8
    /// full path, with the trailing separator removed. Windows paths are upper-cased first, so
    /// "C:\App\" and "c:\app" give the same key there.
    /// </summary>
    private static string CreateInstallPathHash(string installDirectory)
    {
        string normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
        if (OperatingSystem.IsWindows())
        {
            normalized = normalized.ToUpperInvariant();
        }

        byte[] hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexString(hashBytes.AsSpan(0, 8)).ToLowerInvariant();
    }

    private static string ResolveHomeDirectory()
    {
        // Falls back from the user profile to HOME and then to the temp path, so the result is
        // never blank.
        string? home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(home))
        {
            return home;
        }

        home = Environment.GetEnvironmentVariable("HOME");
        return string.IsNullOrWhiteSpace(home) ? Path.GetTempPath() : home;
    }

    private static string NormalizeDirectory(string? value, string fallback)
    {
        // A relative value is resolved against the current working directory by Path.GetFullPath.
        return Path.GetFullPath(string.IsNullOrWhiteSpace(value) ? fallback : value);
    }

    private static string NormalizePath(string? value, string fallback)
    {
        return Path.GetFullPath(string.IsNullOrWhiteSpace(value) ? fallback : value);
    }

    /// <summary>
    /// Returns only a file name, never a full path. When ProcessPath is unavailable, the process
    /// name is used, with ".exe" appended on Windows.
    /// </summary>
    private static string ResolveCurrentEntryPoint()
    {
        string? processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath))
        {
            return Path.GetFileName(processPath);
        }

        string processName = Process.GetCurrentProcess().ProcessName;
        return OperatingSystem.IsWindows()
            ? processName + ".exe"
            : processName;
    }
}
