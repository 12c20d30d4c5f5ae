// The library's example: checks the feed named by UpdaterPackage:LocalDirectory or
// UpdaterPackage:MetadataEndpoint, downloads a newer release and hands it to the update applier.
using Ixvidor.Updater;
using Ixvidor.Updater.Internal;
using Ixvidor.Updater.Package;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

// Later sources override earlier ones, so a command-line value such as --Restart=true wins over an
// environment variable with the same key.
IConfiguration configuration = new ConfigurationBuilder()
    .AddEnvironmentVariables()
    .AddCommandLine(args)
    .Build();

if (configuration["TrustedKeyFile"] is not { Length: > 0 } trustedKeyFile)
{
    Console.Error.WriteLine("Set TrustedKeyFile to the trusted public key PEM file.");
    return 2;
}

try
{
    var services = new ServiceCollection();
    // The variable's static type makes this an IConfiguration registration, the same way the tests
    // supply the UpdaterPackage keys that UsePackageUpdater reads.
    services.AddSingleton(configuration);
    services.UsePackageUpdater(File.ReadAllText(trustedKeyFile));
    using var serviceProvider = services.BuildServiceProvider();
    var updater = serviceProvider.GetRequiredService<IUpdaterProvider>();

    Console.WriteLine($"Installed: {updater.IsInstalled}, version {updater.CurrentVersion}");
    var release = await updater.CheckAsync();
    if (release is null)
    {
        Console.WriteLine("No update available.");
        return 0;
    }

    Console.WriteLine($"Update {release.Version} ({release.Size} bytes): {release.NotesMarkdown}");
    await updater.DownloadAsync(release, new ConsoleProgress());
    // Only a value that bool.TryParse reads as true, such as "true" or "True", asks for a restart;
    // a missing or unparsable value like "yes" means no restart.
    updater.PrepareApply(release, restart: bool.TryParse(configuration["Restart"], out var restart) && restart);
    Console.WriteLine("The update applier takes over once this program exits.");
    return 0;
}
catch (UpdaterException exception)
{
    Console.Error.WriteLine(exception.Message);
    // Exit codes: 0 when an update was prepared or none was found, 1 for any updater refusal, 2
    // when TrustedKeyFile is unset or empty.
    return 1;
}

internal sealed class ConsoleProgress : IProgress<int>
{
    public void Report(int value) => Console.WriteLine($"Downloaded {value}%");
}
