/*
 * Finds the running app's version from its entry assembly. An informational version that parses as
 * SemVer wins; otherwise the assembly version is used, and a missing one counts as 0.0.0. When no
 * entry assembly can be found, the result is UpdaterException.
 */
using System.Reflection;

namespace Ixvidor.Updater.Package.Internal;

internal static class PackageApplicationVersionReader
{
    /// <summary>
    /// The entry assembly's informational version when it is SemVer, else its assembly version.
    /// </summary>
    internal static SemanticVersionValue ReadCurrentVersion()
    {
        var assembly = Assembly.GetEntryAssembly()
            ?? throw new UpdaterException("The application's entry assembly cannot be determined.");
        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (informationalVersion is not null && SemanticVersionValue.TryParse(informationalVersion, out var version))
        {
            return version;
        }

        return SemanticVersionValue.FromAssemblyVersion(assembly.GetName().Version ?? new Version(0, 0, 0));
    }
}
