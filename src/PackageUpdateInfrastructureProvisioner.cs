namespace Ixvidor.Updater.Package.Internal;

/// <summary>
/// Puts the update applier in place: an explicit path must exist, else the bootstrap copy shipped
/// beside the install is copied under the state directory, where replacing the install cannot touch it.
/// </summary>
internal sealed class PackageUpdateInfrastructureProvisioner
{
    internal void EnsureAvailable(PackageUpdaterEnvironment environment)
    {
        var applierPath = environment.UpdateApplierPath;
        if (environment.HasExplicitUpdateApplierPath)
        {
            if (!File.Exists(applierPath))
            {
                throw new UpdaterException($"Update applier cannot be located at '{applierPath}'.");
            }

            return;
        }

        var bootstrapPath = environment.BootstrapUpdateApplierPath;
        if (!File.Exists(bootstrapPath))
        {
            if (!File.Exists(applierPath))
            {
                throw new UpdaterException($"Update applier cannot be located at '{applierPath}' nor at its bootstrap copy '{bootstrapPath}'.");
            }

            return;
        }

        if (File.Exists(applierPath) && File.ReadAllBytes(applierPath).AsSpan().SequenceEqual(File.ReadAllBytes(bootstrapPath)))
        {
            return;
        }

        // Copied beside the target first, so a half-copied applier never stands at its path.
        Directory.CreateDirectory(Path.GetDirectoryName(applierPath)!);
        var temporaryPath = applierPath + ".tmp";
        File.Copy(bootstrapPath, temporaryPath, overwrite: true);
        File.Move(temporaryPath, applierPath, overwrite: true);
    }

    internal string EnsureProvisioned(PackageUpdaterEnvironment environment)
    {
        EnsureAvailable(environment);
        return environment.UpdateApplierPath;
    }
}
