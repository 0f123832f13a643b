using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace So.Tests.Patcher;

/// <summary>A small HTTP/1.1 file server on 127.0.0.1 for the tests: serves a folder, answers
/// "Range: bytes=N-" with 206, records each request, and can cut one file's first download short.
/// Given a certificate, it speaks HTTPS.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly string _root;
    private readonly X509Certificate2? _certificate;
    private int _cut;

    /// <summary>"GET /path range=... auth=..." per request, in arrival order.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    /// <summary>The first GET of this path sends only <see cref="CutAfter"/> bytes, then closes.</summary>
    public string? CutPath { get; set; }
    public int CutAfter { get; set; }

    public LoopbackServer(string root, X509Certificate2? certificate = null)
    {
        _root = root;
        _certificate = certificate;
        _listener.Start();
        _ = Task.Run(Loop);
    }

    public string Url => $"{(_certificate is null ? "http" : "https")}://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";

    private async Task Loop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        try
        {
            Stream stream = client.GetStream();
            if (_certificate is not null)
            {
                var tls = new SslStream(stream);
                await tls.AuthenticateAsServerAsync(_certificate);
                stream = tls;
            }
            var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
            var requestLine = await reader.ReadLineAsync() ?? "";
            string? range = null, auth = null;
            for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
            {
                if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) range = line[6..].Trim();
                if (line.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase)) auth = line[14..].Trim();
            }
            var path = requestLine.Split(' ')[1].Split('?')[0].TrimStart('/');
            Requests.Enqueue($"GET /{path} range={range} auth={auth}");
            var file = Path.Combine(_root, path);
            if (!File.Exists(file))
            {
                await Write(stream, "404 Not Found", "Content-Length: 0\r\n", []);
                return;
            }
            var body = await File.ReadAllBytesAsync(file);
            if (path == CutPath && Interlocked.Exchange(ref _cut, 1) == 0)
            {
                await Write(stream, "200 OK", $"Content-Length: {body.Length}\r\n", body[..CutAfter]);
                return;
            }
            if (range is not null && range.StartsWith("bytes=") && range.EndsWith('-'))
            {
                var from = int.Parse(range[6..^1]);
                await Write(stream, "206 Partial Content",
                    $"Content-Length: {body.Length - from}\r\nContent-Range: bytes {from}-{body.Length - 1}/{body.Length}\r\n", body[from..]);
                return;
            }
            await Write(stream, "200 OK", $"Content-Length: {body.Length}\r\n", body);
        }
        catch (IOException) { }
    }

    private static async Task Write(Stream stream, string status, string headers, byte[] body)
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\n{headers}Connection: close\r\n\r\n"));
        await stream.WriteAsync(body);
        await stream.FlushAsync();
    }

    public void Dispose() => _listener.Stop();
}
