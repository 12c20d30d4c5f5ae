// Stand-in, not the real update-applier program: reads the plan.json that PrepareApply writes,
// waits for the app to exit, checks the asset beside the plan, extracts the archive over the
// install (or runs the installer), and restarts the app when the plan asks for it.
// Usage: ixvidor-update-applier --plan <plan.json> --culture <culture>
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Ixvidor.Updater.Package.Internal;

var planIndex = Array.IndexOf(args, "--plan");
if (planIndex < 0 || planIndex + 1 >= args.Length)
{
    Console.Error.WriteLine("Usage: ixvidor-update-applier --plan <plan.json> --culture <culture>");
    return 2;
}

var planPath = Path.GetFullPath(args[planIndex + 1]);
var plan = JsonSerializer.Deserialize<PackageApplyPlan>(File.ReadAllText(planPath), JsonSerializerOptions.Web)!;

try
{
    using var app = Process.GetProcessById(plan.ProcessId);
    if (!app.WaitForExit(TimeSpan.FromSeconds(plan.TimeoutSeconds)))
    {
        return Fail($"Process {plan.ProcessId} did not exit within {plan.TimeoutSeconds} seconds.");
    }
}
catch (ArgumentException)
{
    // The app has already exited.
}

var assetPath = Path.Combine(Path.GetDirectoryName(planPath)!, plan.AssetFileName);
if (!File.Exists(assetPath) || new FileInfo(assetPath).Length != plan.Size)
{
    return Fail($"Asset '{assetPath}' is missing or its size differs from {plan.Size} bytes.");
}

using (var asset = File.OpenRead(assetPath))
{
    if (!string.Equals(Convert.ToHexString(SHA256.HashData(asset)), plan.Sha256, StringComparison.OrdinalIgnoreCase))
    {
        return Fail($"Asset '{assetPath}' does not match SHA-256 {plan.Sha256}.");
    }
}

if (plan.Kind == "fullPackageArchive")
{
    Directory.CreateDirectory(plan.InstallDirectory);
    if (plan.ArchiveFormat == "zip")
    {
        ZipFile.ExtractToDirectory(assetPath, plan.InstallDirectory, overwriteFiles: true);
    }
    else
    {
        using var gzip = new GZipStream(File.OpenRead(assetPath), CompressionMode.Decompress);
        TarFile.ExtractToDirectory(gzip, plan.InstallDirectory, overwriteFiles: true);
    }
}
else
{
    var installer = new ProcessStartInfo(assetPath) { UseShellExecute = false };
    foreach (var argument in plan.InstallerArguments)
    {
        installer.ArgumentList.Add(argument);
    }

    using var process = Process.Start(installer)!;
    process.WaitForExit();
    if (!plan.SuccessExitCodes.Contains(process.ExitCode))
    {
        return Fail($"Installer exited with code {process.ExitCode}.");
    }
}

Console.WriteLine($"Update applied to '{plan.InstallDirectory}'.");
if (plan.Restart)
{
    Process.Start(new ProcessStartInfo(Path.Combine(plan.InstallDirectory, plan.EntryPoint))
    {
        UseShellExecute = false,
        WorkingDirectory = plan.InstallDirectory
    })?.Dispose();
}

return 0;

static int Fail(string message)
{
    Console.Error.WriteLine($"Update not applied: {message}");
    return 1;
}
