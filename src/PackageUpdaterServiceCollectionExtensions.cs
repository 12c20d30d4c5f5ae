/*
 * Registers the package updater in a service collection. Each public method picks one kind of
 * source and hands it to the collection's PackageUpdaterOptionsStore, together with the trusted
 * key and an optional options callback. Register then adds the launcher, the provisioner and
 * IUpdaterProvider. The tests show the store's rules: a malformed key fails at registration, and
 * so does a second source on the same collection. Any registration after the provider has been
 * resolved fails too, each with UpdaterException.
 */
using Ixvidor.Updater.Internal;
using Ixvidor.Updater.Package.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixvidor.Updater.Package;

/// <summary>
/// How an app registers the package updater: one source and one trusted key, then IUpdaterProvider.
/// </summary>
public static class PackageUpdaterServiceCollectionExtensions
{
    /// <summary>
    /// The source comes from configuration: UpdaterPackage:MetadataEndpoint or UpdaterPackage:LocalDirectory.
    /// </summary>
    public static IServiceCollection UsePackageUpdater(
        this IServiceCollection services,
        string trustedPublicKeyPem,
        Action<PackageUpdaterOptions>? configure = null)
        => Register(services, store => store.UseConfiguredSource(trustedPublicKeyPem, configure));

    /// <summary>
    /// metadataEndpoint is the absolute URI of metadata.json itself; relative asset URLs in the
    /// feed resolve against it.
    /// </summary>
    public static IServiceCollection UsePackageUpdaterEndpoint(
        this IServiceCollection services,
        string metadataEndpoint,
        string trustedPublicKeyPem,
        Action<PackageUpdaterOptions>? configure = null)
        => Register(services, store => store.UseEndpoint(metadataEndpoint, trustedPublicKeyPem, configure));

    public static IServiceCollection UsePackageUpdaterLocalDirectory(
        this IServiceCollection services,
        string path,
        string trustedPublicKeyPem,
        Action<PackageUpdaterOptions>? configure = null)
        => Register(services, store => store.UseLocalDirectory(path, trustedPublicKeyPem, configure));

    /// <summary>
    /// metadataAsset must match the release asset's name exactly, because the lookup uses an
    /// ordinal comparison.
    /// </summary>
    public static IServiceCollection UsePackageUpdaterGitHub(
        this IServiceCollection services,
        string owner,
        string repo,
        string metadataAsset,
        string trustedPublicKeyPem,
        Action<PackageUpdaterOptions>? configure = null)
        => Register(services, store => store.UseGitHub(owner, repo, metadataAsset, trustedPublicKeyPem, configure));

    public static IServiceCollection UsePackageUpdaterGitee(
        this IServiceCollection services,
        string owner,
        string repo,
        string metadataAsset,
        string trustedPublicKeyPem,
        Action<PackageUpdaterOptions>? configure = null)
        => Register(services, store => store.UseGitee(owner, repo, metadataAsset, trustedPublicKeyPem, configure));

    /// <summary>
    /// The store acts before any services are added, so a refused key or a second source throws
    /// before the launcher, provisioner or provider is registered.
    /// </summary>
    private static IServiceCollection Register(IServiceCollection services, Action<PackageUpdaterOptionsStore> use)
    {
        ArgumentNullException.ThrowIfNull(services);
        var store = PackageUpdaterOptionsStore.GetOrCreate(services);
        use(store);
        // TryAdd keeps any registration already present, so repeated calls add these services only
        // once.
        services.TryAddSingleton<PackageUpdateApplierLauncher>();
        services.TryAddSingleton<PackageUpdateInfrastructureProvisioner>();
        // The factory captures this store, so the store creates the provider when IUpdaterProvider
        // is first resolved, once per service provider.
        services.TryAddSingleton<IUpdaterProvider>(provider => store.CreateProvider(provider));
        return services;
    }
}
