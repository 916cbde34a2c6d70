using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ZendaTix.Tests;

// Serves Files on 127.0.0.1 for the test that creates it, and points the launcher's update service address at it.
sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Address);
        _listener.Start();
        Environment.SetEnvironmentVariable("ZENDATIX_UPDATE_URL", Address);
        _ = Task.Run(ServeAsync);
    }

    public string Address { get; }
    public Dictionary<string, byte[]> Files { get; } = new();

    // The stand-in game packed as a version of MellaRex, with version.json for it.
    public void ServeGameVersion(string version, string? sha256 = null)
    {
        byte[] package;
        using (var stream = new MemoryStream())
        {
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                archive.CreateEntryFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MellaRexGame.exe"), "MellaRexGame.exe");
            package = stream.ToArray();
        }

        using var hash = SHA256.Create();
        sha256 ??= BitConverter.ToString(hash.ComputeHash(package)).Replace("-", "").ToLowerInvariant();
        Files[$"MellaRex_{version}.zip"] = package;
        Serve("version.json", $"{{\"version_number\": \"{version}\", \"download_url\": \"{Address}MellaRex_{version}.zip\", \"sha256\": \"{sha256}\"}}");
    }

    public void Serve(string path, string text) => Files[path] = Encoding.UTF8.GetBytes(text);

    public void Dispose() => _listener.Close();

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
                return;
            }

            if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out byte[]? body))
                context.Response.OutputStream.Write(body, 0, body.Length);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }
}
