/*
 * Immutable record gathering the inputs for applying one package: process and timeout, install
 * paths, expected asset size and digest, archive shape, installer arguments and accepted exit
 * codes.
 */
namespace Ixvidor.Updater.Package.Internal;

internal sealed record PackageApplyPlan(
    int SchemaVersion,
    string Kind,
    int ProcessId,
    int TimeoutSeconds,
    string InstallDirectory,
    string EntryPoint,
    string Culture,
    bool Restart,
    string AssetFileName,
    long Size,
    string Sha256,
    string ArchiveFormat,
    long ExpandedSize,
    int FileCount,
    IReadOnlyList<string> InstallerArguments,
    IReadOnlyList<int> SuccessExitCodes);
