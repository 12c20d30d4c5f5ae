// Stand-in, not the real services: replaces the GitHub and Gitee release APIs and a publisher's
// plain HTTP file server, which these machines cannot reach. It serves the files of one folder on
// 127.0.0.1 as the latest release of any repository, and every other path as a file of that folder.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Ixvidor.Updater.Stubs;

public sealed class ReleaseServer : IDisposable
{
    private readonly string _folder;
    private readonly HttpListener _listener = new();

    public ReleaseServer(string folder, string? prefix = null)
    {
        _folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        Prefix = prefix ?? $"http://127.0.0.1:{FreeLoopbackPort()}/";
        _listener.Prefixes.Add(Prefix);
        _listener.Start();
        _ = ServeAsync();
    }

    public string Prefix { get; }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            try
            {
                await RespondAsync(context);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine($"{context.Request.Url}: {exception.Message}");
                context.Response.Abort();
            }
        }
    }

    private async Task RespondAsync(HttpListenerContext context)
    {
        using var response = context.Response;
        var segments = context.Request.Url!.AbsolutePath.Trim('/').Split('/');
        // repos/{owner}/{repo}/releases/latest and repos/{owner}/{repo}/releases/1/attach_files
        if (segments is ["repos", _, _, "releases", "latest"])
        {
            // Owner and repository are never checked, so every repository here has one latest
            // release, id 1, whose JSON holds only id and assets with name and download URL.
            // GitHub instead answers 404 for a repository that does not exist.
            await WriteJsonAsync(response, new { id = 1, assets = ListAssets() });
            return;
        }

        if (segments is ["repos", _, _, "releases", "1", "attach_files"])
        {
            await WriteJsonAsync(response, ListAssets());
            return;
        }

        var path = Path.GetFullPath(Path.Combine(_folder, Uri.UnescapeDataString(string.Join('/', segments))));
        if (!path.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
        {
            response.StatusCode = 404;
            return;
        }

        await using var file = File.OpenRead(path);
        response.ContentLength64 = file.Length;
        await file.CopyToAsync(response.OutputStream);
    }

    private object[] ListAssets()
        => Directory.GetFiles(_folder)
            .Select(Path.GetFileName)
            .Select(name => (object)new { name, browser_download_url = Prefix + Uri.EscapeDataString(name!) })
            .ToArray();

    private static async Task WriteJsonAsync(HttpListenerResponse response, object value)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value);
        response.ContentType = "application/json";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }

    private static int FreeLoopbackPort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
