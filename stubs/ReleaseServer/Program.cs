// Stand-in, not the real services: starts ReleaseServer for `ReleaseServer <folder> [prefix]`.
using Ixvidor.Updater.Stubs;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("Usage: ReleaseServer <folder> [prefix, such as http://127.0.0.1:5080/]");
    return 2;
}

using var server = new ReleaseServer(args[0], args.Length > 1 ? args[1] : null);
Console.WriteLine($"Serving {Path.GetFullPath(args[0])} at {server.Prefix} until stopped (Ctrl+C).");
await Task.Delay(Timeout.Infinite);
return 0;
