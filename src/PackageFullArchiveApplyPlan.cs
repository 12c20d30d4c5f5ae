/*
 * Holds, as records for System.Text.Json, a plan for applying a full archive: release identity,
 * the process ID and timeout in seconds, the install, state, backup and extract directories,
 * package and log paths, protected relative roots, entry point, culture, restart flag and a nested
 * package description. Each JsonPropertyName fixes the camelCase key, so renaming a C# property
 * keeps the JSON format, but editing an attribute string changes it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ixvidor.Updater.Package.Internal;

/// <summary>
/// Positional record, so its values are fixed once the plan is built and can only be copied with
/// changes.
/// </summary>
internal sealed record PackageFullArchiveApplyPlan(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("appId")] string AppId,
    [property: JsonPropertyName("releaseId")] string ReleaseId,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("runtimeIdentifier")] string RuntimeIdentifier,
    [property: JsonPropertyName("processId")] int ProcessId,
    [property: JsonPropertyName("timeoutSeconds")] int TimeoutSeconds,
    [property: JsonPropertyName("installDirectory")] string InstallDirectory,
    [property: JsonPropertyName("stateDirectory")] string StateDirectory,
    [property: JsonPropertyName("packagePath")] string PackagePath,
    [property: JsonPropertyName("backupDirectory")] string BackupDirectory,
    [property: JsonPropertyName("extractDirectory")] string ExtractDirectory,
    [property: JsonPropertyName("logPath")] string LogPath,
    [property: JsonPropertyName("protectedRelativeRoots")] IReadOnlyList<string> ProtectedRelativeRoots,
    [property: JsonPropertyName("appRoot")] string AppRoot,
    [property: JsonPropertyName("entryPoint")] string EntryPoint,
    [property: JsonPropertyName("culture")] string Culture,
    [property: JsonPropertyName("restart")] bool Restart,
    [property: JsonPropertyName("package")] PackageFullArchiveApplyPackage Package);

/// <summary>
/// Size is a long, so archives past int.MaxValue bytes (about 2.1 GB) still fit.
/// </summary>
internal sealed record PackageFullArchiveApplyPackage(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("archiveFormat")] string ArchiveFormat,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256);
