/*
 * Collects, during service registration, one package source and one trusted public key for the
 * package updater, then builds the provider from them when services are resolved. Each Use...
 * method checks that the store is not frozen, records the key and a source factory, and stores an
 * options factory that reads the "UpdaterPackage" configuration section and then applies the
 * caller's configure callback. CreateProvider freezes the store, builds and validates the options
 * once, and hands the provider a callback that runs the source factory with the resolved services
 * and those options. GetOrCreate reuses the instance already registered in the service collection,
 * so repeated registration calls share one store.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Updater.Package.Internal;

internal sealed class PackageUpdaterOptionsStore
{
    /// <summary>
    /// Null until a Use... method runs; a second attempt to set it throws in SetSource.
    /// </summary>
    private Func<IServiceProvider, PackageUpdaterOptions, CancellationToken, Task<PackageSourceContext>>? _sourceFactory;
    private Func<IServiceProvider, PackageUpdaterOptions>? _optionsFactory;
    private string? _trustedPublicKeyPem;
    /// <summary>
    /// Set only by the explicit source methods; once set, the merged options may not carry
    /// MetadataEndpoint or LocalDirectory.
    /// </summary>
    private bool _rejectOptionsSourceFields;
    /// <summary>
    /// Once true it is never reset here, so every later Use... call throws.
    /// </summary>
    private bool _frozen;

    /// <summary>
    /// The source is chosen only when the factory runs, from the merged options: MetadataEndpoint
    /// first, then LocalDirectory, otherwise an exception. If both are set, validation throws
    /// before either is used.
    /// </summary>
    internal void UseConfiguredSource(string trustedPublicKeyPem, Action<PackageUpdaterOptions>? configure)
    {
        EnsureMutable();
        SetTrustRoot(trustedPublicKeyPem);
        SetSource(
            "Configured",
            static (_, options, cancellationToken) =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                ValidateConfiguredSourceOptions(options);

                if (!string.IsNullOrWhiteSpace(options.MetadataEndpoint))
                {
                    return Task.FromResult(PackageSourceContexts.CreateHttp(options.MetadataEndpoint));
                }

                if (!string.IsNullOrWhiteSpace(options.LocalDirectory))
                {
                    return Task.FromResult(PackageSourceContexts.CreateLocalDirectory(options.LocalDirectory));
                }

                throw new UpdaterException(
                    "Package updater source is not configured. Set UpdaterPackage:MetadataEndpoint or UpdaterPackage:LocalDirectory, or use an explicit UsePackageUpdater... source method.");
            });
        _optionsFactory = CreateMergedOptionsFactory(configure);
    }

    internal void UseEndpoint(string metadataEndpoint, string trustedPublicKeyPem, Action<PackageUpdaterOptions>? configure)
    {
        EnsureMutable();
        SetExplicitSource(
            "HttpEndpoint",
            (_, _, cancellationToken) =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return Task.FromResult(PackageSourceContexts.CreateHttp(metadataEndpoint));
            },
            trustedPublicKeyPem,
            configure);
    }

    internal void UseLocalDirectory(string path, string trustedPublicKeyPem, Action<PackageUpdaterOptions>? configure)
    {
        EnsureMutable();
        SetExplicitSource(
            "LocalDirectory",
            (_, _, cancellationToken) =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return Task.FromResult(PackageSourceContexts.CreateLocalDirectory(path));
            },
            trustedPublicKeyPem,
            configure);
    }

    internal void UseGitHub(string owner, string repo, string metadataAsset, string trustedPublicKeyPem, Action<PackageUpdaterOptions>? configure)
    {
        EnsureMutable();
        SetExplicitSource(
            "GitHub",
            (_, _, cancellationToken) => PackageSourceContexts.CreateGitHubAsync(owner, repo, metadataAsset, cancellationToken),
            trustedPublicKeyPem,
            configure);
    }

    internal void UseGitee(string owner, string repo, string metadataAsset, string trustedPublicKeyPem, Action<PackageUpdaterOptions>? configure)
    {
        EnsureMutable();
        SetExplicitSource(
            "Gitee",
            (_, _, cancellationToken) => PackageSourceContexts.CreateGiteeAsync(owner, repo, metadataAsset, cancellationToken),
            trustedPublicKeyPem,
            configure);
    }

    internal PackageUpdaterProvider CreateProvider(IServiceProvider services)
    {
        // Freezing comes first, so later registrations fail even if a check below throws.
        Freeze();
        Func<IServiceProvider, PackageUpdaterOptions, CancellationToken, Task<PackageSourceContext>> sourceFactory = _sourceFactory ?? throw new UpdaterException("Package updater provider is enabled but no source has been configured.");
        // Without a registered options factory, plain default options are used.
        Func<IServiceProvider, PackageUpdaterOptions> optionsFactory = _optionsFactory ?? (static _ => new PackageUpdaterOptions());
        // The options are built once, and that instance is passed to every later source-factory
        // call.
        PackageUpdaterOptions options = optionsFactory(services);
        string trustedPublicKeyPem = _trustedPublicKeyPem ?? throw new UpdaterException("Package updater trusted public key is not configured.");
        // With an explicit source, a source field set through configuration or the configure
        // callback throws instead of being silently ignored.
        if (_rejectOptionsSourceFields && (!string.IsNullOrWhiteSpace(options.MetadataEndpoint) || !string.IsNullOrWhiteSpace(options.LocalDirectory)))
        {
            throw new UpdaterException("Package updater explicit source methods do not allow UpdaterPackage:MetadataEndpoint or UpdaterPackage:LocalDirectory to override the source.");
        }

        ValidateOptions(options);

        // GetRequiredService throws if the applier launcher or the provisioner is not registered.
        return new PackageUpdaterProvider(
            cancellationToken => sourceFactory(services, options, cancellationToken),
            options,
            trustedPublicKeyPem,
            services.GetRequiredService<PackageUpdateApplierLauncher>(),
            services.GetRequiredService<PackageUpdateInfrastructureProvisioner>());
    }

    internal void EnsureMutable()
    {
        if (_frozen)
        {
            throw new UpdaterException("Package updater registrations must be added during ConfigureServices(...). The Package updater registry has already been frozen.");
        }
    }

    internal void Freeze()
    {
        _frozen = true;
    }

    private void SetExplicitSource(
        string description,
        Func<IServiceProvider, PackageUpdaterOptions, CancellationToken, Task<PackageSourceContext>> factory,
        string trustedPublicKeyPem,
        Action<PackageUpdaterOptions>? configure)
    {
        SetTrustRoot(trustedPublicKeyPem);
        SetSource(description, factory);
        _rejectOptionsSourceFields = true;
        _optionsFactory = CreateMergedOptionsFactory(configure);
    }

    private void SetTrustRoot(string trustedPublicKeyPem)
    {
        // The authenticator is built only to validate the PEM, so an invalid key throws before
        // anything is stored. A second key throws even when it is identical to the first.
        _ = new PackageMetadataAuthenticator(trustedPublicKeyPem);
        if (_trustedPublicKeyPem is not null)
        {
            throw new UpdaterException("Package updater trusted public key has already been configured.");
        }

        _trustedPublicKeyPem = trustedPublicKeyPem;
    }

    private void SetSource(
        string description,
        Func<IServiceProvider, PackageUpdaterOptions, CancellationToken, Task<PackageSourceContext>> factory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(description);
        ArgumentNullException.ThrowIfNull(factory);

        if (_sourceFactory is not null)
        {
            throw new UpdaterException($"Package updater source has already been configured and cannot be configured again as '{description}'.");
        }

        _sourceFactory = factory;
    }

    /// <summary>
    /// The configuration is read each time the returned factory runs. Without an IConfiguration,
    /// defaults are used. The configure callback runs last, so its values override configuration.
    /// </summary>
    private static Func<IServiceProvider, PackageUpdaterOptions> CreateMergedOptionsFactory(Action<PackageUpdaterOptions>? configure)
    {
        return services =>
        {
            IConfiguration? configuration = services.GetService<IConfiguration>();
            PackageUpdaterOptions options = configuration is null
                ? new PackageUpdaterOptions()
                : ReadOptions(configuration);
            configure?.Invoke(options);
            return options;
        };
    }

    /// <summary>
    /// A missing or whitespace Channel becomes "stable". Size, asset-kind and timeout keys
    /// overwrite the defaults only when they parse; unparseable values are silently ignored, so
    /// "abc" for MaximumAssetSize keeps the default.
    /// </summary>
    private static PackageUpdaterOptions ReadOptions(IConfiguration configuration)
    {
        IConfigurationSection section = configuration.GetSection("UpdaterPackage");
        var options = new PackageUpdaterOptions
        {
            MetadataEndpoint = section["MetadataEndpoint"],
            LocalDirectory = section["LocalDirectory"],
            AppId = section["AppId"],
            Channel = section["Channel"] ?? "stable"
        };
        if (string.IsNullOrWhiteSpace(options.Channel))
        {
            options.Channel = "stable";
        }

        if (long.TryParse(section["MaximumAssetSize"], out long maximumAssetSize))
        {
            options.MaximumAssetSize = maximumAssetSize;
        }

        if (long.TryParse(section["MaximumExpandedSize"], out long maximumExpandedSize))
        {
            options.MaximumExpandedSize = maximumExpandedSize;
        }

        // The name match ignores case, so "archive" and "Archive" parse the same.
        if (Enum.TryParse(section["PreferredAssetKind"], ignoreCase: true, out PackageUpdateAssetKind assetKind))
        {
            options.PreferredAssetKind = assetKind;
        }

        // This overload parses using the current culture; "00:10:00" gives ten minutes.
        if (TimeSpan.TryParse(section["DownloadTimeout"], out TimeSpan timeout))
        {
            options.DownloadTimeout = timeout;
        }

        return options;
    }

    private static void ValidateConfiguredSourceOptions(PackageUpdaterOptions options)
    {
        // Rejects the case where both fields are set; neither being set is allowed here.
        if (!string.IsNullOrWhiteSpace(options.MetadataEndpoint) && !string.IsNullOrWhiteSpace(options.LocalDirectory))
        {
            throw new UpdaterException("UpdaterPackage:MetadataEndpoint and UpdaterPackage:LocalDirectory are mutually exclusive.");
        }
    }

    private static void ValidateOptions(PackageUpdaterOptions options)
    {
        // A non-positive timeout is rejected here, even though the environment would fall back to
        // 30 minutes for it.
        if (options.DownloadTimeout <= TimeSpan.Zero)
        {
            throw new UpdaterException("UpdaterPackage:DownloadTimeout must be greater than zero.");
        }

        if (options.MaximumAssetSize <= 0)
        {
            throw new UpdaterException("UpdaterPackage:MaximumAssetSize must be greater than zero.");
        }

        if (options.MaximumExpandedSize <= 0)
        {
            throw new UpdaterException("UpdaterPackage:MaximumExpandedSize must be greater than zero.");
        }

        ValidateConfiguredSourceOptions(options);
    }

    internal static PackageUpdaterOptionsStore GetOrCreate(IServiceCollection services)
    {
        // Only registrations made with an instance of this type count; factory or type
        // registrations are skipped, and the last matching one wins.
        ServiceDescriptor? existing = services.LastOrDefault(item =>
            item.ServiceType == typeof(PackageUpdaterOptionsStore)
            && item.ImplementationInstance is PackageUpdaterOptionsStore);

        if (existing?.ImplementationInstance is PackageUpdaterOptionsStore typedStore)
        {
            return typedStore;
        }

        var store = new PackageUpdaterOptionsStore();
        // Registered as a singleton instance, so the next GetOrCreate call on the same collection
        // finds it.
        services.AddSingleton(store);
        return store;
    }
}
