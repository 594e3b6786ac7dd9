namespace ZalmeVel.Service.Diag;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

/// <summary>
/// LIS live-interface discovery from raw facts — no vendor knowledge, no DB.
///
/// Detection is profile-free: which local process is ESTABLISHED to a private LAN peer, and
/// which of our LISTENING ports is hit from that peer. The human chooses ONLY which process
/// is the data manager.
/// </summary>
public static class NetScan
{
    /// <summary>Well-known service ports — never offered as analyzer chips.</summary>
    public static readonly HashSet<int> NotAnalyzerPorts =
    [
        20, 21, 22, 23, 25, 53, 80, 88, 110, 135, 137, 138, 139, 143, 389, 443, 445, 465, 587,
        636, 993, 995, 1433, 1434, 1521, 3306, 3389, 5040, 5357, 5432, 5938, 5985, 5986, 7070,
        8080, 8443, 27017, 49666, 49667,
    ];

    public static readonly HashSet<string> SystemProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "svchost", "lsass", "services", "wininit", "spoolsv", "SearchIndexer",
        "MsMpEng", "UltraViewer_Service", "UltraViewer_Desktop", "TeamViewer", "TeamViewer_Service",
        "AnyDesk", "chrome", "msedge", "firefox", "OneDrive", "Teams", "ms-teams", "WhatsApp",
        "Dropbox", "googledrivesync", "GoogleDriveFS", "ZalmeVel.Service", "ZalmeVel.Configurator",
        "AvastSvc", "AvastUI", "avgsvc", "wpscloudsvr", "wps", "Bright VPN", "BrightVPN", "Zoom",
        "Skype", "Spotify", "explorer", "SearchHost", "RuntimeBroker", "NVDisplay.Container",
        "jusched", "Code", "devenv", "node", "java", "javaw", "python", "pythonw", "sqlservr",
        "mysqld", "postgres", "httpd", "nginx", "w3wp", "AnyDeskMSI", "rustdesk", "RustDesk",
        "TeamViewer_Desktop",
    };

    /// <summary>IPv4 addresses per NIC that is up — never loopback or link-local.</summary>
    public static List<LocalIp> LocalIps()
    {
        var list = new List<LocalIp>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var props = nic.GetIPProperties();
                // The first IPv4 gateway of the NIC, or null when it has none; every address on
                // the NIC shares it.
                var gw = props.GatewayAddresses.Select(g => g.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
                var mac = nic.GetPhysicalAddress()?.ToString();
                foreach (var u in props.UnicastAddresses)
                {
                    if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var addr = u.Address.ToString();
                    if (addr.StartsWith("169.254.")) continue; // link-local
                    list.Add(new LocalIp(addr, u.PrefixLength, gw, nic.Name, string.IsNullOrEmpty(mac) ? null : mac));
                }
            }
        }
        catch { }
        return list;
    }

    public static bool IsPrivate(IPAddress a)
    {
        var b = a.GetAddressBytes();
        // Only IPv4 is classified; the ranges are 10/8, 172.16/12 and 192.168/16. An IPv6 address
        // is never private here.
        if (b.Length != 4) return false;
        if (b[0] == 10) return true;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
        return b[0] == 192 && b[1] == 168;
    }

    public static bool SameSubnet(string a, string b, int prefix)
    {
        if (!IPAddress.TryParse(a, out var ia) || !IPAddress.TryParse(b, out var ib)) return false;
        var x = ia.GetAddressBytes();
        var y = ib.GetAddressBytes();
        // IPv6 input always yields false, even when both addresses are equal.
        if (x.Length != 4 || y.Length != 4) return false;
        uint ma = (uint)x[0] << 24 | (uint)x[1] << 16 | (uint)x[2] << 8 | x[3];
        uint mb = (uint)y[0] << 24 | (uint)y[1] << 16 | (uint)y[2] << 8 | y[3];
        var p = prefix <= 0 ? 0u : (prefix >= 32 ? 0xFFFFFFFFu : 0xFFFFFFFFu << (32 - prefix));
        return (ma & p) == (mb & p);
    }

    public static List<TcpRow> ParseNetstat(string text)
    {
        var rows = new List<TcpRow>();
        foreach (var raw in text.Split('\n'))
        {
            var parts = Regex.Split(raw.Trim(), "\\s+");
            // Netstat output needs at least protocol, local, remote, state and PID columns; UDP
            // and header lines drop out here.
            if (parts.Length < 5 || !parts[0].Equals("TCP", StringComparison.OrdinalIgnoreCase)) continue;
            var local = Ep(parts[1]);
            var remote = Ep(parts[2]);
            if (local is null || !int.TryParse(parts[4], out var pid)) continue;
            rows.Add(new TcpRow(local, remote is { Port: 0 } ? null : remote, parts[3].ToUpperInvariant(), pid));
        }
        return rows;
    }

    private static IPEndPoint? Ep(string s)
    {
        // The last colon splits host from port, so bracketed IPv6 still parses, but only IPv4
        // endpoints are returned.
        var i = s.LastIndexOf(':');
        if (i <= 0) return null;
        var host = s[..i].Trim('[', ']');
        return IPAddress.TryParse(host, out var ip) && int.TryParse(s[(i + 1)..], out var port) && ip.AddressFamily == AddressFamily.InterNetwork
            ? new IPEndPoint(ip, port) : null;
    }

    public static List<ArpRow> ParseArp(string text)
    {
        var rows = new List<ArpRow>();
        foreach (var raw in text.Split('\n'))
        {
            // Only dynamic entries with a six-octet MAC are kept; the MAC is normalized to upper
            // case with hyphens.
            var m = Regex.Match(raw, @"^\s*(\d+\.\d+\.\d+\.\d+)\s+([0-9a-fA-F]{2}(?:[-:][0-9a-fA-F]{2}){5})\s+dynamic",
                RegexOptions.IgnoreCase);
            if (m.Success) rows.Add(new ArpRow(m.Groups[1].Value, m.Groups[2].Value.Replace(':', '-').ToUpperInvariant()));
        }
        return rows;
    }

    public static List<TcpRow> TcpTable()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var (_, o) = SysRun.Run("netstat", "-ano -p TCP", 15000);
        return ParseNetstat(o);
    }

    public static List<ArpRow> Neighbours()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var (_, o) = SysRun.Run("arp", "-a", 15000);
        return ParseArp(o);
    }

    public static string ProcessName(int pid)
    {
        // PIDs 0 to 4 are reported as "System", which SystemProcesses then filters out. A process
        // that has exited falls back to "pid N".
        try { return pid <= 4 ? "System" : System.Diagnostics.Process.GetProcessById(pid).ProcessName; }
        catch { return $"pid {pid}"; }
    }

    /// <summary>An ESTABLISHED link between a local process and a private LAN peer.</summary>
    public sealed record LisLink(string AnalyzerIp, int AnalyzerPort, int LocalPort, string Process, int Pid, string Direction);

    /// <summary>Either direction of that link (in: the peer connected to our listener; out:
    /// we connected to the peer's port). Self/loopback/system processes dropped; dedup per
    /// (analyzer,direction,our-side port) keeps the human's choice to one menu point per way.</summary>
    public static List<LisLink> FindLisLinks(List<TcpRow> rows, Func<int, string> procName,
        ISet<string> localIps, ISet<int> ownPorts)
    {
        var ourListeners = rows.Where(r => r.State == "LISTENING").Select(r => r.Local.Port).ToHashSet();
        var links = new List<LisLink>();
        foreach (var r in rows.Where(r => r.State == "ESTABLISHED" && r.Remote is not null))
        {
            var rm = r.Remote!;
            if (IPAddress.IsLoopback(rm.Address) || !IsPrivate(rm.Address)) continue;
            // A peer that is one of this machine's own addresses is a loopback pair, which
            // FindLocalLinks handles, not an analyzer.
            if (localIps.Contains(rm.Address.ToString())) continue;
            var proc = procName(r.Pid);
            if (SystemProcesses.Contains(proc)) continue;
            // A connection whose local port is also one of our listeners counts as inbound; any
            // other connection is outbound and needs a real peer port that is not a well-known
            // service.
            if (ourListeners.Contains(r.Local.Port) && !NotAnalyzerPorts.Contains(r.Local.Port) && !ownPorts.Contains(r.Local.Port))
                links.Add(new LisLink(rm.Address.ToString(), rm.Port, r.Local.Port, proc, r.Pid, "inbound"));
            else if (!ourListeners.Contains(r.Local.Port) && !NotAnalyzerPorts.Contains(rm.Port) && rm.Port > 0)
                links.Add(new LisLink(rm.Address.ToString(), rm.Port, r.Local.Port, proc, r.Pid, "outbound"));
        }
        // Inbound links are keyed by our listening port and outbound ones by the peer's port, so
        // one analyzer that opens many client sockets to one listener still yields one entry per
        // direction.
        return links.GroupBy(l => (l.AnalyzerIp, l.Direction, l.Direction == "inbound" ? l.LocalPort : l.AnalyzerPort))
            .Select(g => g.First()).ToList();
    }

    /// <summary>A loopback LOCAL link: process A (client) -> another local process B's
    /// TCP listener, both on this machine.</summary>
    public sealed record LocalLink(string ClientProgram, int ClientPid, int LisPort, string LisProgram, int LisPid);

    /// <summary>Established loopback pairs whose lis side has a TCP listener the unit neither
    /// owns nor excludes (NotAnalyzerPorts) — same program->program links deduped to one.</summary>
    public static List<LocalLink> FindLocalLinks(List<TcpRow> rows, Func<int, string> procName,
        ISet<string> localIps, ISet<int> ownPids)
    {
        bool Loop(IPAddress a) => IPAddress.IsLoopback(a) || localIps.Contains(a.ToString());
        var listenerPid = rows.Where(r => r.State == "LISTENING")
            .GroupBy(r => r.Local.Port).ToDictionary(g => g.Key, g => g.First().Pid);
        var links = new List<LocalLink>();
        foreach (var r in rows.Where(r => r.State == "ESTABLISHED" && r.Remote != null && Loop(r.Remote!.Address) && Loop(r.Local.Address)))
        {
            var port = r.Remote!.Port;
            // When several rows listen on one port, the first row's PID is taken. A process
            // connected to its own listener is not a link.
            if (!listenerPid.TryGetValue(port, out var lisPid) || lisPid == r.Pid) continue;
            if (ownPids.Contains(r.Pid) || ownPids.Contains(lisPid)) continue;
            // Listeners at 49152 and above sit in the dynamic port range and are skipped as
            // ephemeral, as are well-known service ports.
            if (NotAnalyzerPorts.Contains(port) || port >= 49152) continue; // service/ephemeral listener
            var client = procName(r.Pid);
            var lis = procName(lisPid);
            if (SystemProcesses.Contains(client) || SystemProcesses.Contains(lis)) continue;
            links.Add(new LocalLink(client, r.Pid, port, lis, lisPid));
        }
        // Repeated connections from one client program to one port collapse to the first seen,
        // whatever its PID.
        return links.GroupBy(l => (l.ClientProgram, l.LisPort)).Select(g => g.First()).ToList();
    }

    /// <summary>Programs the human may claim: one with only outbound device links that also
    /// holds the lis side of a local link, and that either talks to two ports of one device or
    /// is an analyzer's known maker (via isAnalyzerMaker or the maker pattern).</summary>
    public static HashSet<string> FindDataManagers(List<LisLink> lisLinks, List<LocalLink> localLinks,
        Func<int, bool> isAnalyzerMaker)
    {
        var managers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in lisLinks.GroupBy(l => l.Process, StringComparer.OrdinalIgnoreCase))
        {
            // A process that accepts a connection from a device is left out of the candidate set
            // here.
            if (g.Any(l => l.Direction == "inbound")) continue; // an analyzer connects to it: may BE the LIS itself
            if (!localLinks.Any(l => l.LisProgram.Equals(g.Key, StringComparison.OrdinalIgnoreCase))) continue;
            var twoAnalyzersOneName = g.GroupBy(l => l.AnalyzerIp).Any(x => x.Select(l => l.AnalyzerPort).Distinct().Count() >= 2);
            var isAnalyzerProgram = false;
            // Either test may throw; a throw leaves the flag false, and the process can still
            // qualify through the two-port test.
            try { isAnalyzerProgram = isAnalyzerMaker(g.First().Pid) || DataSourceScout.AnalyzerMakers.IsMatch(g.Key); }
            catch { }
            if (twoAnalyzersOneName || isAnalyzerProgram) managers.Add(g.Key);
        }
        return managers;
    }

    /// <summary>Same vendor when the names share a 5-char prefix, or the install paths share
    /// a family folder (drive + folder, one deeper under Program Files).</summary>
    public static bool SameVendor(string a, string b, string exeA, string exeB)
    {
        int m = 0;
        while (m < a.Length && m < b.Length && char.ToLowerInvariant(a[m]) == char.ToLowerInvariant(b[m])) m++;
        // Five or more case-insensitive matching leading characters mark the two names as the same
        // vendor.
        if (m >= 5) return true;
        static string? Fam(string p)
        {
            if (string.IsNullOrEmpty(p)) return null;
            var seg = p.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
            // Under Program Files the family folder goes one level deeper, so C:\Program
            // Files\Acme\X\a.exe gives "c:\program files\acme" and C:\Acme\a.exe gives "c:\acme".
            int k = seg.Length > 1 && seg[1].StartsWith("Program Files", StringComparison.OrdinalIgnoreCase) ? 3 : 2;
            // A path too short to have a folder below the family level gives null, and null never
            // matches.
            return seg.Length <= k ? null : string.Join('\\', seg.Take(k)).ToLowerInvariant();
        }
        var fa = Fam(exeA);
        return fa is not null && fa == Fam(exeB);
    }

    public static int FreePort(List<TcpRow> rows, int start = 5100)
    {
        var used = rows.Where(r => r.State == "LISTENING").Select(r => r.Local.Port).ToHashSet();
        // Ports are tried from start up to start+199. If none of them is free, start is returned
        // even though it is in use.
        for (int p = start; p < start + 200; p++)
            if (!used.Contains(p) && !NotAnalyzerPorts.Contains(p)) return p;
        return start;
    }
}
