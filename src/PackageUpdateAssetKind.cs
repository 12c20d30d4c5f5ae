/*
 * The two asset kinds: a full package archive or an external installer.
 */
namespace Ixvidor.Updater.Package;

public enum PackageUpdateAssetKind
{
    FullPackageArchive,
    ExternalInstaller
}
