using System;
using System.Diagnostics;
using System.IO;

namespace Ixvidor.Updater.Package.Internal;

internal class PackageExternalInstallerLauncher
{
    internal virtual void Launch(string installerPath, string arguments)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installerPath);

        if (!File.Exists(installerPath))
        {
            throw new UpdaterException($"External installer cannot be located at '{installerPath}'.");
        }

        var startInfo = new ProcessStartInfo(installerPath)
        {
            UseShellExecute = true,
            Arguments = arguments ?? string.Empty
        };

        // Process.Start can return null without throwing when the shell reuses an existing
        // process; that counts as a failed start here. The started process runs on; only its
        // handle is released.
        using Process? process = Start(startInfo);
        if (process is null)
        {
            throw new UpdaterException("Failed to start external installer process.");
        }
    }

    /// <summary>
    /// Virtual so the start can be replaced without running a real installer process.
    /// </summary>
    internal virtual Process? Start(ProcessStartInfo startInfo) => Process.Start(startInfo);
}
