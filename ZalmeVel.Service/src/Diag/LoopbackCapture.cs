using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZalmeVel.Service.Diag;

/// <summary>
/// Can Windows show us traffic inside this PC? If raw sockets do not see loopback
/// traffic, packet tracing on this machine is blind — a machine pre-condition, surfaced as a finding.
/// The test transmits real bytes: it connects to its own random loopback port, then looks for the canary.
/// Cost: ~3 s once, then cached for an hour.
/// </summary>
public static class LoopbackCapture
{
    private static (DateTime At, bool Ok, string Why)? _cache;

    public static (bool Ok, string Why) Test()
    {
        // The cached result, failure included, is reused for an hour, so a transient failure
        // sticks until then.
        if (_cache is { } c && DateTime.UtcNow - c.At < TimeSpan.FromHours(1)) return (c.Ok, c.Why);
        var r = Run();
        // Not locked; concurrent callers may both run the probe, and the last one's result is
        // cached.
        _cache = (DateTime.UtcNow, r.Ok, r.Why);
        return r;
    }

    private static (bool Ok, string Why) Run()
    {
        if (!OperatingSystem.IsWindows()) return (false, "not Windows");
        Socket? sock = null;
        TcpListener? srv = null;
        try
        {
            // Receiving = the thing that reads 127.0.0.1 traffic; a send-only raw socket
            // would prove nothing we rely on.
            sock = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.IP);
            sock.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.HeaderIncluded, true);
            // ReceiveAll switches the socket into promiscuous receive; this throws without
            // sufficient rights, caught below as "not available".
            sock.IOControl(IOControlCode.ReceiveAll, BitConverter.GetBytes(1), new byte[4]);
            // Short timeout lets the 3 s loop re-check its deadline; timeouts surface as
            // SocketException and are skipped.
            sock.ReceiveTimeout = 400;

            srv = new TcpListener(IPAddress.Loopback, 0);
            srv.Start();
            var port = ((IPEndPoint)srv.LocalEndpoint).Port;
            // Random suffix keeps an earlier run's bytes from being taken for this run's canary.
            var canary = Encoding.ASCII.GetBytes("QCN-LOOPBACK-SELFTEST-" + Guid.NewGuid().ToString("N")[..8]);

            using var cli = new TcpClient();
            cli.Connect(IPAddress.Loopback, port);
            using var acc = srv.AcceptTcpClient();
            cli.GetStream().Write(canary);                 // 30-byte payload + headers, hard to miss
            cli.GetStream().Flush();

            var buf = new byte[65535];
            var until = DateTime.UtcNow.AddSeconds(3);
            while (DateTime.UtcNow < until)
            {
                int n;
                try { n = sock.Receive(buf); }
                catch (SocketException) { continue; }
                // 40 bytes is the minimal IPv4 plus TCP header size, so shorter packets cannot
                // carry the payload.
                if (n > 40 && buf.AsSpan(0, n).IndexOf(canary) >= 0)
                    return (true, "Windows can read traffic inside this PC");
            }
            return (false, "Windows raw sockets do not deliver 127.0.0.1 traffic on this PC");
        }
        catch (Exception ex) { return (false, "loopback capture not available: " + ex.Message); }
        finally { try { sock?.Dispose(); } catch { } try { srv?.Stop(); } catch { } }
    }
}
