namespace Ixvidor.Updater.Package.Internal;

/// <summary>
/// Starts the update applier on a written plan; it replaces the install once the app has exited.
/// </summary>
internal class PackageUpdateApplierLauncher : PackageExternalInstallerLauncher
{
    internal void Launch(string applierPath, string planPath, string culture)
        => Launch(applierPath, $"--plan \"{planPath}\" --culture {culture}");
}
