/*
 * Runs an `HttpListener` on a free loopback port with a background loop. The loop answers each
 * request from a path-to-body map filled by `Serve` or `ServeFiles`, and logs the requested path
 * in `Requests` before replying. `ServeFiles` also builds the `Manifest` whose hashes and sizes
 * the update tests verify against.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using RalroLio.Models;

namespace RalroLio.Tests;

/// <summary>Serves fixed bodies by path on 127.0.0.1 and records the paths asked for; other paths get 404.</summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _bodies = new();

    public TestServer()
    {
        // Binding port 0 lets the OS pick a free port; the probe reads that number and is stopped
        // so the `HttpListener` can take the port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }
    public List<string> Requests { get; } = new();

    public void Serve(string path, string body) => _bodies[path] = Encoding.UTF8.GetBytes(body);

    /// <summary>Serves each file under files/ and returns the manifest that describes it.</summary>
    public Manifest ServeFiles(params (string Path, string Content)[] files)
    {
        // `FilesBaseUrl` ends in `files/`, so each relative manifest path resolves to the key
        // stored under `files/` below.
        var manifest = new Manifest { Version = "1", FilesBaseUrl = BaseUrl + "files/" };
        foreach (var (path, content) in files)
        {
            Serve("files/" + path, content);
            // `Size` is the UTF-8 byte count, which matches the bytes actually served; for
            // example, `client` is 6.
            manifest.Files.Add(new ManifestFile { Path = path, Sha256 = Sha256(content), Size = Encoding.UTF8.GetByteCount(content) });
        }

        return manifest;
    }

    public static string Sha256(string content)
    {
        using var sha = SHA256.Create();
        // Gives lowercase hex with the dashes removed, 64 characters for the 32-byte digest.
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", string.Empty).ToLowerInvariant();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                // `GetContextAsync` throws once `Dispose` closes the listener, and returning here
                // ends the serve loop.
                return;
            }

            // The leading slash is trimmed and percent-escapes are decoded, so a request matches
            // keys such as `files/Data/patch-1.mpq`.
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
            // The path is recorded before the reply is sent, so `Requests` already includes it by
            // the time the client gets its response.
            lock (Requests)
            {
                Requests.Add(path);
            }

            if (_bodies.TryGetValue(path, out var body))
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            else
            {
                // Unknown paths get a 404 with an empty body.
                context.Response.StatusCode = 404;
            }

            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
