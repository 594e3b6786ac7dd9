using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZalmeVel.Tests;

/// <summary>
/// The cloud's side, played on 127.0.0.1: answers each request with Answer and keeps what it got.
/// While it lives, TALVAVIO_TRUSTED_HOSTS names 127.0.0.1, as a run pointed at its own cloud sets it.
/// </summary>
internal sealed class CloudPeer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Base { get; }
    public Func<string, string, (int Status, string Body)> Answer = (_, _) => (200, "{}");
    private readonly string? _trusted = Environment.GetEnvironmentVariable("TALVAVIO_TRUSTED_HOSTS");
    public readonly ConcurrentQueue<(string Path, string? Auth, string Body)> Got = new();
    /// <summary>The last request's body as sent, for bodies that are not text (the support zip).</summary>
    public byte[]? LastBytes;

    public CloudPeer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Base = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Base);
        _listener.Start();
        Environment.SetEnvironmentVariable("TALVAVIO_TRUSTED_HOSTS", "127.0.0.1");
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext c;
            try { c = await _listener.GetContextAsync(); } catch { return; }
            var raw = new MemoryStream();
            await c.Request.InputStream.CopyToAsync(raw);
            LastBytes = raw.ToArray();
            var body = Encoding.UTF8.GetString(LastBytes);
            Got.Enqueue((c.Request.Url!.AbsolutePath, c.Request.Headers["Authorization"], body));
            var (status, text) = Answer(c.Request.Url.AbsolutePath, body);
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json";
            await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
            c.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        Environment.SetEnvironmentVariable("TALVAVIO_TRUSTED_HOSTS", _trusted);
    }

    /// <summary>Waits up to 5 s (or the given seconds) for a condition the code under test brings about.</summary>
    public static async Task Until(Func<bool> done, int seconds = 5)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException($"condition not met within {seconds} s");
            await Task.Delay(50);
        }
    }
}
