// Stand-in for the release server: the layout of its repository and a plain HTTP file host for it.
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace UpdateServer;

public static class ReleaseRepository
{
    private static readonly string[] Rids = ["linux-x64", "linux-arm64", "osx-x64", "osx-arm64", "win-x64"];

    /// <summary>
    /// Writes, for every platform, Updates/Launcher/&lt;rid&gt;/manifest.json and the package under
    /// Download/Launcher/&lt;rid&gt;/, plus the legacy Windows manifest and package at the launcher root.
    /// </summary>
    public static void Publish(string client, string version, string repo)
    {
        var files = Directory.GetFiles(client, "*", SearchOption.AllDirectories)
            .Select(f => new { path = Path.GetRelativePath(client, f).Replace('\\', '/'),
                               sha1 = Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(f))) })
            .ToList();
        foreach (string rid in Rids.Append(""))
        {
            bool windows = rid is "" or "win-x64";
            string updates = Path.Combine(repo, "Updates", "Launcher", rid);
            string download = Path.Combine(repo, "Download", "Launcher", rid);
            Directory.CreateDirectory(updates);
            Directory.CreateDirectory(download);
            File.WriteAllText(Path.Combine(updates, "manifest.json"),
                JsonSerializer.Serialize(new { version, platform = rid is "" ? "win-x64" : rid, files }));

            string package = Path.Combine(download, windows ? "Dorridex.zip" : "Dorridex.tar.gz");
            File.Delete(package);
            if (windows)
            {
                ZipFile.CreateFromDirectory(client, package);
                continue;
            }
            // Tar entries carry each file's Unix mode, so the launcher arrives executable.
            using var gz = new GZipStream(File.Create(package), CompressionLevel.Fastest);
            TarFile.CreateFromDirectory(client, gz, includeBaseDirectory: false);
        }
    }

    /// <summary>Serves the repository's files to GET requests until the listener is stopped.</summary>
    public static (HttpListener Listener, string Url) Serve(string repo, int port)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        string url = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener { Prefixes = { url } };
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { return; }
                // The setup adds a query string (?ref_type=heads) that a file host ignores.
                string file = Path.Combine(repo, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/'));
                using var response = context.Response;
                if (context.Request.HttpMethod != "GET" || !File.Exists(file))
                {
                    response.StatusCode = 404;
                    continue;
                }
                byte[] body = await File.ReadAllBytesAsync(file);
                response.ContentLength64 = body.Length;
                // A client that hangs up halfway (a cancelled download) must not stop the host.
                try { await response.OutputStream.WriteAsync(body); }
                catch (HttpListenerException) { }
            }
        });
        return (listener, url);
    }
}
