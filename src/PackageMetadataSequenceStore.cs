using System.Globalization;

namespace Ixvidor.Updater.Package.Internal;

/// <summary>
/// Keeps the highest metadata sequence accepted so far, so an older signed feed cannot be replayed.
/// </summary>
internal static class PackageMetadataSequenceStore
{
    internal static void Accept(string path, long sequence)
    {
        var accepted = File.Exists(path)
            ? long.Parse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture)
            : 0;

        if (sequence < accepted)
        {
            throw new UpdaterException($"Package metadata sequence {sequence} is lower than the already accepted sequence {accepted}.");
        }

        if (sequence == accepted)
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, sequence.ToString(CultureInfo.InvariantCulture));
        File.Move(temporaryPath, path, overwrite: true);
    }
}
