/*
 * Runs one diagnostic pass over this PC and returns a report dictionary that lists its checks. The
 * pass covers registration, internet reach and clock skew, the cloud heartbeat, LAN addresses, the
 * TCP table, the analyzer software's own records, firewall, sleep, disk, other firewall products
 * and every configured connection. RunAsync lets only one pass run at a time. RunInner then works
 * in a fixed order: the TCP rows, LIS links, feeds and analyzer entries found in step 3 are reused
 * by step 3b, by the per-connection checks and by the report. With autoFix set, several steps
 * change the system (clock sync, firewall rules, sleep timeout, serial line overrides) and record
 * those changes in ChangeJournal. Most network and system probing runs only on Windows.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Tap;
using ZalmeVel.Service.Workers;

namespace ZalmeVel.Service.Diag;

/// <summary>One-click connection test of this PC, its network and its analyzer connections.</summary>
public sealed class DiagnosticsRunner
{
    /// <summary>
    /// Source of the connection configurations; read once per pass through Current and turned into
    /// TapConfig objects.
    /// </summary>
    readonly ConnectionSnapshot _snap;
    /// <summary>
    /// Live per-connection counters and heartbeat status kept by the running agent. They are read
    /// here, and the serial autotune step zeroes some of them.
    /// </summary>
    readonly AgentDiagnostics _diag;
    /// <summary>
    /// Holds the registration token; an empty token marks the agent as unregistered and also
    /// suppresses the heartbeat and "no connections" checks.
    /// </summary>
    readonly TokenStore _tokens;
    /// <summary>
    /// Used only by CheckInternet to reach the cloud ping endpoint.
    /// </summary>
    readonly IHttpClientFactory _http;
    readonly ILogger<DiagnosticsRunner> _log;
    /// <summary>
    /// Binary semaphore: a second caller of RunAsync waits until the running pass ends, so two
    /// passes never change firewall rules or serial overrides at the same time.
    /// </summary>
    readonly SemaphoreSlim _one = new(1, 1);

    public DiagnosticsRunner(ConnectionSnapshot snap, AgentDiagnostics diag, TokenStore tokens, IHttpClientFactory http, ILogger<DiagnosticsRunner> log)
    {
        _snap = snap; _diag = diag; _tokens = tokens; _http = http; _log = log;
    }

    /// <summary>
    /// Entry point. trigger is copied into the report and picks a deep or shallow scan in step 3b;
    /// autoFix allows the system changes made by the clock, firewall, sleep and serial steps.
    /// </summary>
    public async Task<Dictionary<string, object?>> RunAsync(string trigger, bool autoFix, CancellationToken ct)
    {
        // If ct is cancelled while waiting, WaitAsync throws before the try, so Release is never
        // called without a matching acquire.
        await _one.WaitAsync(ct);
        try { return await RunInner(trigger, autoFix, ct); }
        finally { _one.Release(); }
    }

    /// <summary>
    /// Builds the checks in step order. Later steps read collections filled by earlier ones (rows,
    /// lisLinks, feeds, analyzers), so the order of the steps matters. On non-Windows those
    /// collections stay empty.
    /// </summary>
    async Task<Dictionary<string, object?>> RunInner(string trigger, bool autoFix, CancellationToken ct)
    {
        // Every step appends DiagCheck entries here; the overall status is derived from their
        // status strings at the end.
        var checks = new List<DiagCheck>();
        // Measures the whole pass for the report's took_ms field.
        var sw = Stopwatch.StartNew();
        // Evaluated once; it gates the TCP table, firewall, sleep, security-product and
        // serial-port-missing checks.
        var win = OperatingSystem.IsWindows();

        /* ---------------- 0. registration ---------------- */
        var token = _tokens.Read();
        // Null and empty tokens both count as unregistered, which gives a fail check with English
        // and Hindi advice.
        if (string.IsNullOrEmpty(token))
            checks.Add(new("registered", "fail", "Agent is not registered",
                "एजेंट रजिस्टर नहीं है",
                "Open ZalmeVel on this PC, paste the registration code and click Register.",
                "इस PC पर ZalmeVel खोलें, रजिस्ट्रेशन कोड पेस्ट करें और Register दबाएँ।"));
        else
            checks.Add(new("registered", "pass", "Agent is registered", "एजेंट रजिस्टर है"));

        /* ---------------- 1. internet + clock ---------------- */
        var (net, netDetail, skew) = await CheckInternet(ct);
        // net is true whenever the ping returned any HTTP response; netDetail then holds the
        // status code and elapsed time, otherwise the error, DNS and proxy detail.
        if (net)
            checks.Add(new("internet", "pass", "Internet and talvavio.com reachable", "इंटरनेट और talvavio.com चालू है", extra: netDetail));
        else
            checks.Add(new("internet", "fail", "Cannot reach talvavio.com", "talvavio.com तक नहीं पहुँच पा रहे",
                "Check that this PC has internet (open talvavio.com in a browser). If the lab uses a proxy or firewall, allow talvavio.com. Results are kept safely on this PC until the internet works.",
                "देखें कि इस PC पर इंटरनेट चल रहा है (ब्राउज़र में talvavio.com खोलें)। प्रॉक्सी/फ़ायरवॉल हो तो talvavio.com की अनुमति दें। तब तक रिज़ल्ट इसी PC पर सुरक्षित रहते हैं।", netDetail));

        // skew exists only when the ping response carried a Date header. Its sign is ignored, so a
        // PC clock 7 minutes fast or 7 minutes slow both exceed the 5 minute limit.
        if (skew is { } sk && Math.Abs(sk.TotalMinutes) > 5)
        {
            // Stays false without autoFix or off Windows, so the check below is then reported as
            // warn.
            bool fixedClock = false;
            // Repair order: set the time service to start automatically, start it, then force a
            // resync.
            if (autoFix && win)
            {
                // The exit codes of this call and the next are ignored; only the resync result
                // decides whether the clock counts as fixed.
                SysRun.Run("sc", "config w32time start= auto");
                SysRun.Run("net", "start w32time");
                // A zero exit code from the forced resync is taken as success.
                var r = SysRun.Run("w32tm", "/resync /force", 30_000);
                // A non-zero code leaves fixedClock false and the check at warn with manual
                // advice.
                fixedClock = r.code == 0;
                // The journal key carries the UTC hour, so fixes made in different hours get
                // different keys.
                if (fixedClock) ChangeJournal.Add("clock-sync:" + DateTime.UtcNow.ToString("yyyyMMddHH"), "Synchronised the PC clock with internet time");
            }
            // The extra text shows the skew rounded to whole minutes, e.g. a skew of -7.4 minutes
            // prints "difference -7 minutes".
            checks.Add(new("clock", fixedClock ? "fixed" : "warn",
                fixedClock ? "PC clock was wrong - corrected" : "PC clock is wrong",
                fixedClock ? "PC की घड़ी गलत थी - ठीक कर दी" : "PC की घड़ी गलत है",
                fixedClock ? "" : "Set the correct date and time in Windows (Settings > Time & language > Sync now).",
                fixedClock ? "" : "Windows में सही तारीख और समय सेट करें (Settings > Time & language > Sync now)।",
                $"difference {sk.TotalMinutes:0} minutes"));
        }

        /* ---------------- 1b. is this PC actually reaching the cloud? ----------------
           The agent's own heartbeat is what shows it: a rejected key, a long
           outage or only a brief hiccup. */
        var hb = _diag.LastHeartbeatError;
        // Only registered agents with a recorded heartbeat error get this check; without an error,
        // nothing is reported for the heartbeat.
        if (hb != null && !string.IsNullOrEmpty(token))
        {
            // Plain substring test on the error text: any of "401", "403", "rejected" or "revoked"
            // counts as a refusal, however recent the last success was.
            var revoked = hb.Contains("401") || hb.Contains("403") || hb.Contains("rejected") || hb.Contains("revoked");
            // Time since the last successful heartbeat. MaxValue when there never was one, which
            // always exceeds the 10 minute limit and prints as "a while".
            var quiet = _diag.LastHeartbeatOkAt is { } last ? DateTimeOffset.Now - last : TimeSpan.MaxValue;
            // Example: last success 25 minutes ago gives a warn saying "25 minutes"; 3 minutes ago
            // gives only an info "hiccup" with the minutes since contact.
            if (revoked)
                checks.Add(new("heartbeat", "fail", "talvavio.com is refusing this agent", "talvavio.com इस एजेंट को स्वीकार नहीं कर रहा",
                    "Generate a new registration code in TalvaVio and register this PC again.",
                    "TalvaVio में नया रजिस्ट्रेशन कोड बनाएँ और इस PC को दोबारा रजिस्टर करें।", hb));
            else if (quiet > TimeSpan.FromMinutes(10))
                checks.Add(new("heartbeat", "warn", "Cloud link down for " + (quiet == TimeSpan.MaxValue ? "a while" : $"{quiet.TotalMinutes:0} minutes"),
                    "क्लाउड लिंक " + (quiet == TimeSpan.MaxValue ? "कुछ समय से" : $"{quiet.TotalMinutes:0} मिनट से") + " बंद है",
                    "This PC cannot reach talvavio.com at the moment. Results are kept safely on this PC and sent when the internet is back.",
                    "यह PC अभी talvavio.com तक नहीं पहुँच पा रहा। रिज़ल्ट इसी PC पर सुरक्षित रहते हैं और इंटरनेट आने पर भेज दिए जाते हैं।",
                    hb));
            else
                checks.Add(new("heartbeat", "info", "Cloud link had a brief hiccup; last contact " + (_diag.LastHeartbeatOkAt is { } h ? $"{(DateTimeOffset.Now - h).TotalMinutes:0} min ago" : "pending"),
                    "क्लाउड लिंक में थोड़ी देर की रुकावट थी", extra: hb));
        }

        /* ---------------- 2. this PC's own addresses ---------------- */
        var ips = NetScan.LocalIps();
        // Only parsable addresses that NetScan.IsPrivate accepts count as the lab network; public
        // or unparsable addresses are left out.
        var privIps = ips.Where(i => System.Net.IPAddress.TryParse(i.Ip, out var a) && NetScan.IsPrivate(a)).ToList();
        // With no private address at all, the PC is reported as not on the lab network. Neighbour
        // filtering and BestLocalIp later also get an empty list.
        if (privIps.Count == 0)
            checks.Add(new("lan", "fail", "This PC is not on the lab network", "यह PC लैब नेटवर्क से नहीं जुड़ा है",
                "Connect this PC to the same network (cable / switch / Wi-Fi) as the analyzer.",
                "इस PC को उसी नेटवर्क (केबल/स्विच/Wi-Fi) से जोड़ें जिससे एनालाइज़र जुड़ा है।"));
        else checks.Add(new("lan", "info", "This PC's network address: " + string.Join(", ", privIps.Select(i => i.Ip)), "इस PC का नेटवर्क पता: " + string.Join(", ", privIps.Select(i => i.Ip))));

        /* ---------------- 3. analyzer links / listeners ---------------- */
        var rows = NetScan.TcpTable();
        // The agent's own PID, excluded from link detection so its own listeners and connections
        // are not taken as analyzer traffic.
        var myPid = Environment.ProcessId;
        // Cache of PID to process name for this pass, so repeated lookups over the TCP table ask
        // NetScan once per PID.
        var procCache = new Dictionary<int, string>();
        // On a miss, the assignment stores the name and also yields it as the result.
        string Proc(int pid) => procCache.TryGetValue(pid, out var s) ? s : (procCache[pid] = NetScan.ProcessName(pid));

        // Only raw configuration entries are converted; the list drives the listener ports and the
        // per-connection loop in step 9.
        var conns = _snap.Current.Where(TapConfig.IsRaw).Select(TapConfig.From).ToList();
        // Ports the agent itself listens on: active (non-passive) TCP connections with a positive
        // ListenPort. FindLisLinks and the firewall step both use them.
        var listenPorts = conns.Where(c => c.ConnectionType == "TCP" && !c.IsPassive && c.ListenPort is > 0).Select(c => c.ListenPort!.Value).ToHashSet();
        // Holds every local address, private or not, so a connection to any of them counts as
        // local.
        var localIpSet = ips.Select(i => i.Ip).ToHashSet();
        // Off Windows this stays empty, so every later use of lisLinks sees no links.
        var lisLinks = win ? NetScan.FindLisLinks(rows, Proc, localIpSet, listenPorts) : new List<NetScan.LisLink>();

        // Keeps ARP neighbours in the same subnet as one of this PC's private addresses. It drops
        // broadcast (FF-FF) and IPv4 multicast (01-00-5E) MAC entries and keeps at most 60; they
        // are only written to the report.
        var neighbours = NetScan.Neighbours()
            .Where(n => privIps.Any(i => NetScan.SameSubnet(i.Ip, n.Ip, i.Prefix)) && !n.Mac.StartsWith("FF-FF") && !n.Mac.StartsWith("01-00-5E")).Take(60).ToList();
        // One dictionary per discovered link; its "kind" value (network_in, network_out,
        // instrument_control, same_pc) decides how later steps read it.
        var analyzers = new List<Dictionary<string, object?>>();
        // Filled in step 3b; it stays empty off Windows or when that step fails.
        var dataSources = new List<Dictionary<string, object?>>();
        // Port moves proposed for same-PC links that cannot be read in place; only high-confidence
        // links get one.
        var portChanges = new List<object>();
        // Local links whose listening side is a data manager; step 9 also uses them for zero-touch
        // suggestions.
        var feeds = new List<NetScan.LocalLink>();
        if (win)
        {
            /* Links between two programs on this PC (this agent excluded). */
            var links = NetScan.FindLocalLinks(rows, Proc, localIpSet, new HashSet<int> { myPid });
            // Processes that already own an analyzer-to-LIS link; a same-PC link to one of them is
            // trusted more.
            var declaredProgs = lisLinks.Select(l => l.Process).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Counts the distinct listening ports per process name; a program with two or more is
            // also treated as a confident LIS below.
            var clientFanout = rows.Where(r => r.State == "LISTENING").GroupBy(r => Proc(r.Pid))
                .ToDictionary(g => g.Key, g => g.Select(x => x.Local.Port).Distinct().Count(), StringComparer.OrdinalIgnoreCase);
            // The loopback capture test runs only when programs on this PC talk to each other.
            // Item1 true means that traffic can be read with no changes; Item2 is its detail text.
            var probe = links.Count > 0 ? LoopbackCapture.Test() : (false, "");
            // Start of the free-port search for passthrough links; it moves past each port handed
            // out, so two links never get the same one.
            int passthroughPort = 5100;
            // Listening port to owning PID; when several rows share a port, such as IPv4 and IPv6,
            // the first row's PID is kept.
            Dictionary<int, int> listenPid = rows.Where(r => r.State == "LISTENING").GroupBy(r => r.Local.Port)
                .ToDictionary(g => g.Key, g => g.First().Pid);

            /* Programs that connect to a listener on this PC: analyzer software
               talking to its own parts or to the LIS. */
            var analyzerSoftware = rows.Where(r => r.State == "ESTABLISHED" && r.Remote is not null
                && (System.Net.IPAddress.IsLoopback(r.Remote.Address) || localIpSet.Contains(r.Remote.Address.ToString()))
                && listenPid.TryGetValue(r.Remote.Port, out var cp) && cp != r.Pid
                && r.Pid != myPid)
                .Where(r => !NetScan.NotAnalyzerPorts.Contains(r.Remote.Port)
                && (r.Remote.Port < 49152 || listenPid[r.Remote.Port] == myPid)
                && !NetScan.SystemProcesses.Contains(Proc(listenPid[r.Remote.Port])))
                .Select(r => Proc(r.Pid)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The set built above holds clients of a local listener owned by a different process.
            // It skips this agent as client, excluded ports, ephemeral ports of 49152 and up
            // unless the agent owns the listener, and listeners run by system processes. Programs
            // on the LIS side of local links are taken out of it next.
            var lisPrograms = links.Select(x => x.LisProgram).ToHashSet(StringComparer.OrdinalIgnoreCase);
            analyzerSoftware.ExceptWith(lisPrograms);

            /* Two programs of the same maker talking to each other are one system. */
            var internalLinks = links.Where(l => NetScan.SameVendor(l.ClientProgram, l.LisProgram, DataSourceScout.ExePath(l.ClientPid), DataSourceScout.ExePath(l.LisPid))).ToList();
            // Decides whether a process looks like analyzer data-manager software by matching its
            // executable path plus the file's company name against the AnalyzerMakers pattern.
            bool managerLike(int pid)
            {
                // A null path makes the concatenation below start with an empty string, so only
                // the company name (also empty here) is matched.
                var exe = DataSourceScout.ExePath(pid);
                var company = "";
                if (exe != null)
                {
                    // Unreadable version info is ignored and the company stays empty, so the match
                    // then rests on the path alone.
                    try { company = FileVersionInfo.GetVersionInfo(exe).CompanyName ?? ""; }
                    catch { }
                }
                return DataSourceScout.AnalyzerMakers.IsMatch(exe + " " + company);
            }
            // Links whose two programs share a vendor (judged from names and executable paths)
            // were collected just above as one system. Data managers are searched only among the
            // LIS links and the other local links.
            var dataManagers = NetScan.FindDataManagers(lisLinks, links.Except(internalLinks).ToList(), managerLike);
            // Data managers count as analyzer software even if the client test above missed them.
            analyzerSoftware.UnionWith(dataManagers);

            // For a link into a data manager, the connecting client is the LIS, so it is taken
            // back out of the analyzer-software set.
            foreach (var l in links.Where(l => dataManagers.Contains(l.LisProgram) && !internalLinks.Contains(l))) analyzerSoftware.Remove(l.ClientProgram);
            // Inside one vendor's system, the client is removed unless it is itself a data
            // manager.
            foreach (var l in internalLinks) if (!dataManagers.Contains(l.ClientProgram)) analyzerSoftware.Remove(l.ClientProgram);

            // Same-vendor links are dropped from here on, so they produce neither feed nor
            // passthrough entries.
            links = links.Except(internalLinks).ToList();
            // Feeds are data manager to LIS links; in their entries the data manager is "software"
            // and the connecting client is "lis".
            feeds = links.Where(l => dataManagers.Contains(l.LisProgram)).ToList();
            /* A link owned by analyzer software is the software's own connection
               to its instrument; any other is an analyzer -> LIS data link. */
            foreach (var l in lisLinks)
                analyzers.Add(!analyzerSoftware.Contains(l.Process)
                    ? new() { ["key"] = l.Direction == "inbound" ? $"net:{l.AnalyzerIp}:{l.LocalPort}" : $"out:{l.AnalyzerIp}:{l.AnalyzerPort}", ["kind"] = l.Direction == "inbound" ? "network_in" : "network_out", ["analyzer_ip"] = l.AnalyzerIp, ["analyzer_port"] = l.AnalyzerPort, ["lis_port"] = l.Direction == "inbound" ? l.LocalPort : 0, ["lis_program"] = l.Process, ["method"] = "zero_touch", ["confidence"] = "high" }
                    : new() { ["key"] = $"inst:{l.AnalyzerIp}:{l.LocalPort}", ["kind"] = "instrument_control", ["analyzer_ip"] = l.AnalyzerIp, ["lis_port"] = l.LocalPort, ["lis_program"] = l.Process, ["method"] = "via_software", ["confidence"] = "high" });
            // Links owned by analyzer software were just recorded as instrument_control, with key
            // inst:ip:localPort. The others became network_in or network_out data links with
            // lis_port 0 for outbound. Only true LIS links remain after this line; they drive step
            // 9 and the report's listeners.
            lisLinks = lisLinks.Where(l => !analyzerSoftware.Contains(l.Process)).ToList();

            /* A data manager on this PC passing results to the LIS. */
            foreach (var f in feeds)
                analyzers.Add(new() { ["key"] = $"feed:{f.LisProgram}:{f.LisPort}", ["kind"] = "same_pc", ["feed"] = "data_manager", ["client_program"] = f.ClientProgram, ["lis_port"] = f.LisPort, ["lis_program"] = f.LisProgram, ["software"] = f.LisProgram, ["lis"] = f.ClientProgram,
                    ["method"] = probe.Item1 ? "zero_touch_local" : "passthrough", ["agent_port"] = 0, ["confidence"] = probe.Item1 ? "high" : "low" });

            // Feeds were added just above with agent_port 0. The remaining same-PC links are
            // client to LIS pairs, each with its own confidence and read method.
            foreach (var f in links.Except(feeds))
            {
                // High confidence when the LIS program already serves an analyzer or listens on
                // two or more ports.
                var confident = declaredProgs.Contains(f.LisProgram) || clientFanout.GetValueOrDefault(f.LisProgram, 0) >= 2;
                // The same probe result decides the method for every link in this pass.
                var how = probe.Item1 ? "zero_touch_local" : "passthrough";
                // Stays 0 when loopback capture works, because then no port is handed out.
                int fixPort = 0;
                if (how == "passthrough")
                {
                    // Example: the first passthrough link gets the first free port from 5100; if
                    // that is 5100, the next search starts at 5101.
                    fixPort = NetScan.FreePort(rows, passthroughPort);
                    passthroughPort = fixPort + 1;
                    if (confident) portChanges.Add(new { type = "port_change", program = f.ClientProgram, host = "127.0.0.1", from = f.LisPort, to = fixPort, lis_program = f.LisProgram });
                }
                analyzers.Add(new() { ["key"] = $"pc:{f.ClientProgram}:{f.LisPort}", ["kind"] = "same_pc", ["client_program"] = f.ClientProgram, ["lis_port"] = f.LisPort, ["lis_program"] = f.LisProgram, ["method"] = how, ["agent_port"] = fixPort,
                    ["confidence"] = confident ? "high" : "low" });
            }
            // One info check lists all links, each summarised by its kind: instrument,
            // data-manager feed, same-PC link or network link.
            if (analyzers.Count > 0)
                checks.Add(new("analyzers", "info", $"Analyzer links found on this PC: {analyzers.Count}",
                    $"इस PC पर मिले एनालाइज़र लिंक: {analyzers.Count}",
                    extra: string.Join("; ", analyzers.Select(a => a["kind"] as string == "instrument_control"
                        ? $"{a["analyzer_ip"]} -> {a["lis_program"]} (instrument and its own software; results come from the software)"
                        : a["kind"] as string == "same_pc"
                            ? (a.GetValueOrDefault("feed") as string == "data_manager"
                                ? $"{a["software"]}:{a["lis_port"]} -> {a["lis"]} (analyzer software passes results to the LIS on this PC, {(a["method"] as string == "zero_touch_local" ? "read without changes" : "not readable without a change")})"
                                : $"{a["client_program"]} -> {a["lis_program"]}:{a["lis_port"]} (same PC, {(a["method"] as string == "zero_touch_local" ? "read without changes" : "needs one port change")})")
                            : $"{a["analyzer_ip"]} -> {a["lis_program"]}" + (a["kind"] as string == "network_in" ? $":{a["lis_port"]}" : "") + " (read without changes)"))));
            // Reported only when same-PC links survive the vendor filter. The probe, though, was
            // run whenever any local link was found.
            if (links.Count > 0)
                checks.Add(new("loopback", probe.Item1 ? "pass" : "info",
                    probe.Item1 ? "Programs on this PC can be read without changes" : "Programs on this PC talk internally - one port change needed",
                    probe.Item1 ? "इस PC के प्रोग्राम बिना बदलाव पढ़े जा सकते हैं" : "इस PC के प्रोग्राम आपस में बात करते हैं - एक पोर्ट बदलना होगा",
                    probe.Item1 ? "" : "Support changes the port once in the analyzer software (shown below); everything is passed on to the LIS unchanged.",
                    probe.Item1 ? "" : "सपोर्ट टीम एनालाइज़र सॉफ़्टवेयर में एक बार पोर्ट बदलेगी; LIS को सब कुछ वैसे ही मिलता रहेगा।", probe.Item2));
        }

        /* ---------------- 3b. the analyzer software's own records ----------------
           The analyzer-side programs found above are looked at for where they
           store their QC results; the LIS side is left out. */
        if (win)
        {
            // Any exception in this step becomes a single info check with its message, so the rest
            // of the pass still runs.
            try
            {
                // Owners are the analyzer-side program names whose own records are searched for QC
                // results.
                var owners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var a in analyzers)
                {
                    // For an instrument_control link, lis_program holds the analyzer software
                    // itself.
                    if (a["kind"] as string == "instrument_control" && a["lis_program"] is string inst) owners.Add(inst);
                    // The continue matters: a feed's client_program is the LIS, which must not
                    // become an owner.
                    if (a["kind"] as string == "same_pc" && a.GetValueOrDefault("feed") as string == "data_manager" && a["software"] is string software) { owners.Add(software); continue; }
                    // For other same-PC links, the client is the analyzer-side program.
                    if (a["kind"] as string == "same_pc" && a["client_program"] is string client) owners.Add(client);
                }
                // LIS-side names come from network and same-PC links. A name missing from an entry
                // turns into an empty string.
                var lisSide = new HashSet<string>(analyzers.Where(a => a["kind"] as string is "network_in" or "network_out" or "same_pc")
                    .Select(a => (a.GetValueOrDefault("feed") as string == "data_manager" ? a["lis"] : a["lis_program"]) as string ?? ""), StringComparer.OrdinalIgnoreCase);
                // A program that is both analyzer side and LIS side is kept only as an owner.
                lisSide.ExceptWith(owners);
                // Finds the programs to search from the owners, with the LIS-side names passed
                // separately.
                var programs = DataSourceScout.FindPrograms(owners, lisSide);
                // Only the triggers "remote", "lab_pc", "first_run" and "discovered" ask for the
                // deep search.
                var deep = trigger is "remote" or "lab_pc" or "first_run" or "discovered";
                dataSources = await DataSourceScout.RunAsync(programs, deep, ct, null, true);
                // A data source counts when at least one of its suggestions is rated high
                // confidence.
                var manager = dataSources.Where(d => d.GetValueOrDefault("suggestions") is List<Dictionary<string, object?>> sgs && sgs.Any(x => x["confidence"] as string == "high")).ToList();
                // A pass lists program, kind and file name of each such source; with programs but
                // no such source, an info check names them. With neither, no check is added.
                if (manager.Count > 0)
                    checks.Add(new("analyzer_data", "pass",
                        "QC results found in the analyzer software's own records",
                        "एनालाइज़र सॉफ़्टवेयर के अपने रिकॉर्ड में QC परिणाम मिले",
                        "TalvaVio can read them directly - live and for past dates - without changing anything.",
                        "TalvaVio इन्हें सीधे पढ़ सकता है - अभी के और पुराने - बिना कुछ बदले।",
                        string.Join("; ", manager.Select(d => $"{d["program"]} {d["kind"]} {Path.GetFileName(d["path"] as string ?? "")}"))));
                else if (programs.Count > 0)
                    checks.Add(new("analyzer_data", "info",
                        "Analyzer software found; its QC records were not recognised automatically",
                        "एनालाइज़र सॉफ़्टवेयर मिला; उसके QC रिकॉर्ड अपने-आप नहीं पहचाने गए",
                        "Support can look at the list below and set it up.",
                        "सपोर्ट टीम नीचे की सूची देखकर इसे सेट कर सकती है।",
                        string.Join("; ", programs.Select(p => p.Name)) + " - " + dataSources.Count + " data place(s)"));
            }
            catch (Exception e) { checks.Add(new("analyzer_data", "info", "Could not look into the analyzer software's records", "एनालाइज़र सॉफ़्टवेयर के रिकॉर्ड नहीं देख सके", extra: e.Message)); }
        }

        /* ---------------- 4. Windows Firewall ---------------- */
        if (win) checks.AddRange(CheckFirewall(listenPorts, autoFix));

        /* ---------------- 5. PC sleep ---------------- */
        if (win) { var s = CheckSleep(autoFix); if (s != null) checks.Add(s); }

        /* ---------------- 6. disk ---------------- */
        try
        {
            // Checks the drive that holds the agent's base directory; any exception here, such as
            // a root that cannot be resolved, skips the disk check.
            var di = new DriveInfo(Path.GetPathRoot(AgentPaths.BaseDir)!);
            // 500L << 20 is 524,288,000 bytes (500 MiB); the free space is shown in MiB by
            // shifting right by 20.
            if (di.AvailableFreeSpace < 500L << 20)
                checks.Add(new("disk", "warn", "Disk almost full", "डिस्क लगभग भर गई है",
                    $"Free some space on drive {di.Name} - results are stored there until uploaded.",
                    $"ड्राइव {di.Name} पर कुछ जगह खाली करें।", $"{di.AvailableFreeSpace >> 20} MB free"));
        }
        catch { }

        /* ---------------- 8. other firewalls / antivirus ---------------- */
        if (win)
        {
            // Asks Windows Security Center for registered firewall products and joins their
            // display names with commas.
            var (_, names) = SysRun.Run("powershell", "-NoProfile -Command \"(Get-CimInstance -Namespace root/SecurityCenter2 -ClassName FirewallProduct -ErrorAction SilentlyContinue | Select-Object -ExpandProperty displayName) -join ', '\"", 20_000);
            // Trimmed so that output made only of whitespace counts as empty.
            names = names.Trim();
            // Output that is empty, 200 characters or longer, or that contains "Exception" is
            // treated as no answer rather than as product names.
            if (names.Length > 0 && names.Length < 200 && !names.Contains("Exception"))
                checks.Add(new("thirdparty-fw", "warn", "Antivirus with its own firewall: " + names, "एंटीवायरस का अपना फ़ायरवॉल है: " + names,
                    "If the analyzer cannot connect, allow 'ZalmeVel' in " + names + " (or add the port as an exception).",
                    "अगर एनालाइज़र कनेक्ट न हो तो " + names + " में 'ZalmeVel' को अनुमति दें।"));
        }

        /* ---------------- 9. per-connection health ---------------- */
        var instructions = new List<object>();
        // Per-connection setup sheets (host IP and port) for connections that no analyzer has
        // connected to yet.
        var suggestions = new List<object>();
        // Read once and shared by every serial connection and the report.
        var serialPorts = SerialPortList();

        // Each connection gets checks tagged with its ConnectionId. The branch depends on type and
        // passive flag, and passive TCP connections without known ports stop early.
        foreach (var c in conns)
        {
            var dto = _diag.For(c.ConnectionId, c.Name);
            var name = c.Name;
            // Counters are written by the running agent; Interlocked.Read gives an untorn 64-bit
            // read.
            var bytes = Interlocked.Read(ref dto.BytesFromAnalyzer);
            var seen = Interlocked.Read(ref dto.MessagesSeen);
            var qc = Interlocked.Read(ref dto.QcForwarded);

            /* ---- TCP zero-touch connection with no ports known and nothing read yet:
               look for the LIS on this PC. */
            if (c.ConnectionType == "TCP" && c.IsPassive && c.PassiveLocalPort is not > 0 && c.PassiveRemotePort is not > 0 && bytes == 0 && win && dto.State != "error")
            {
                // This branch is for passive TCP connections with no known ports that have read
                // nothing and are not in error, on Windows. Candidate LIS programs are listeners
                // below 49152 that are not this agent, excluded ports or system processes, one
                // entry per port.
                var analyzerDoors = rows.Where(r => r.State == "LISTENING" && r.Pid != myPid && r.Local.Port < 49152
                                                    && !NetScan.NotAnalyzerPorts.Contains(r.Local.Port)
                                                    && !NetScan.SystemProcesses.Contains(Proc(r.Pid)))
                    .GroupBy(r => r.Local.Port).Select(g => $"{Proc(g.First().Pid)} (port {g.Key})").ToList();
                // Outbound LIS links, shown as process -> analyzer address; together with the
                // listeners above they decide between "waiting" and "wrong PC".
                var lis = lisLinks.Where(l => l.Direction == "outbound").Select(l => $"{l.Process} -> {l.AnalyzerIp}:{l.AnalyzerPort}").ToList();
                // The feed path is used only when no direct LIS link exists, and then only the
                // first feed is suggested.
                if (lisLinks.Count == 0 && feeds.Count > 0)
                {
                    var f = feeds[0];
                    // eth_in_port is the data manager's listening port; channel is null because no
                    // analyzer IP is known for a feed.
                    suggestions.Add(new { type = "zero_touch", connection_id = c.ConnectionId, channel = (string?)null, direction = "inbound", eth_in_port = f.LisPort, eth_out_port = 0, program = f.LisProgram + " -> " + f.ClientProgram, software = f.LisProgram });
                    checks.Add(new("zerotouch", "pass", $"{name}: the analyzer's software ({f.LisProgram}) passes results to the LIS ({f.ClientProgram}) on this PC", $"{name}: एनालाइज़र का सॉफ़्टवेयर ({f.LisProgram}) इसी PC पर LIS ({f.ClientProgram}) को रिज़ल्ट देता है",
                        "TalvaVio reads that link. Run a QC - nothing needs to be changed.", "TalvaVio उसी लिंक को पढ़ेगा। एक QC चलाएँ - कुछ नहीं बदलना है।",
                        $"{f.LisProgram}:{f.LisPort} <-> {f.ClientProgram}", c.ConnectionId));
                }
                else
                {
                    // With LIS links, the first inbound link is suggested if there is one,
                    // otherwise the first link.
                    if (lisLinks.Count > 0)
                    {
                        var judged = lisLinks.FirstOrDefault(l => l.Direction == "inbound") ?? lisLinks[0];
                        // Inbound links fill eth_in_port with the local port, outbound ones fill
                        // eth_out_port with the analyzer's port; the other field stays 0.
                        suggestions.Add(new { type = "zero_touch", connection_id = c.ConnectionId, channel = judged.AnalyzerIp, direction = judged.Direction, eth_in_port = judged.Direction == "inbound" ? judged.LocalPort : 0, eth_out_port = judged.Direction == "outbound" ? judged.AnalyzerPort : 0, program = judged.Process });
                    }
                    // LIS links give a pass; candidate programs only give a warn; nothing at all
                    // gives a wrongpc fail.
                    if (lisLinks.Count > 0)
                        checks.Add(new("zerotouch", "pass", $"{name}: LIS found on this PC - analyzer at {lisLinks[0].AnalyzerIp} is connected to it",
                            $"{name}: इस PC पर LIS मिला - एनालाइज़र {lisLinks[0].AnalyzerIp} उससे जुड़ा है",
                            "Run a QC on the analyzer. Nothing needs to be changed on the analyzer.", "एनालाइज़र पर एक QC चलाएँ। एनालाइज़र में कुछ नहीं बदलना है।",
                            string.Join("; ", lisLinks.Select(l => $"{l.Process}:{l.LocalPort} <- {l.AnalyzerIp}")), c.ConnectionId));
                    else if (analyzerDoors.Count + lis.Count > 0)
                        checks.Add(new("zerotouch", "warn", $"{name}: waiting for the analyzer to send a result to the LIS", $"{name}: एनालाइज़र के LIS को रिज़ल्ट भेजने का इंतज़ार",
                            "Run a QC on the analyzer (or send one QC result to the LIS). Nothing needs to be changed on the analyzer.",
                            "एनालाइज़र पर एक QC चलाएँ (या एक QC रिज़ल्ट LIS को भेजें)। एनालाइज़र में कुछ नहीं बदलना है।",
                            "programs that could be the LIS: " + string.Join(", ", analyzerDoors.Concat(lis)), c.ConnectionId));
                    else
                        checks.Add(new("wrongpc", "fail", "No LIS software found on this PC", "इस PC पर LIS सॉफ़्टवेयर नहीं मिला",
                            "Install the agent on the computer where the LIS software runs (where analyzer results appear). If the lab has no LIS, choose 'No LIS' on the test page - the analyzer company's engineer then sets 2 values on the analyzer.",
                            "एजेंट उस कंप्यूटर पर इंस्टॉल करें जहाँ LIS सॉफ़्टवेयर चलता है (जहाँ एनालाइज़र के रिज़ल्ट दिखते हैं)। अगर लैब में LIS नहीं है तो टेस्ट पेज पर 'No LIS' चुनें।",
                            null, c.ConnectionId));
                }
                // Skips the TCP, serial and format checks below for this connection, which has no
                // traffic yet.
                continue;
            }
            // Passive TCP with known ports or with data: an error state wins, then no bytes means
            // waiting, otherwise messages and QC counts are reported.
            if (c.ConnectionType == "TCP" && c.IsPassive)
            {
                if (dto.LastError is { } ze && dto.State == "error")
                    checks.Add(new("zerotouch", "fail", $"{name}: zero-touch reading is not working", $"{name}: ज़ीरो-टच रीडिंग काम नहीं कर रही",
                        "Support will switch this connection to the standard method.", "सपोर्ट टीम इसे सामान्य तरीके पर बदल देगी।", ze, c.ConnectionId));
                else if (bytes == 0)
                    checks.Add(new("zerotouch", "warn", $"{name}: waiting for the analyzer to send a result to the LIS", $"{name}: एनालाइज़र के LIS को रिज़ल्ट भेजने का इंतज़ार",
                        "Run a QC on the analyzer. Nothing needs to be changed on the analyzer or the LIS.", "एनालाइज़र पर एक QC चलाएँ। एनालाइज़र या LIS में कुछ बदलना नहीं है।", dto.Listen, c.ConnectionId));
                else
                    checks.Add(new("zerotouch", "pass", $"{name}: reading the analyzer's results (zero-touch)", $"{name}: एनालाइज़र के रिज़ल्ट पढ़ रहे हैं (ज़ीरो-टच)", "",
                        "", $"{seen} messages, {qc} QC", c.ConnectionId));
            }
            /* ---- TCP ---------------- */
            else if (c.ConnectionType == "TCP")
            {
                // Only active connections with a listen port are checked against the Windows TCP
                // table.
                if (c.ListenPort is > 0 && win)
                {
                    // Distinct PIDs listening on the configured port.
                    var listeners = rows.Where(r => r.State == "LISTENING" && r.Local.Port == c.ListenPort).Select(r => r.Pid).Distinct().ToList();
                    var others = listeners.Where(p => p != myPid).ToList();
                    // Another program holds the port and the agent does not, so the agent could
                    // not bind it.
                    if (others.Count > 0 && !listeners.Contains(myPid))
                    {
                        // Example: port 9100 held by another program; the search for a free port
                        // starts at 9101.
                        var free = NetScan.FreePort(rows, c.ListenPort!.Value + 1);
                        suggestions.Add(new { type = "free_port", connection_id = c.ConnectionId, suggested_port = free, owner = Proc(others[0]) });
                        checks.Add(new("port", "fail", $"{name}: port {c.ListenPort} is used by another program ({Proc(others[0])})", $"{name}: पोर्ट {c.ListenPort} किसी दूसरे प्रोग्राम ({Proc(others[0])}) के पास है",
                            $"TalvaVio will move this connection to port {free} automatically (before the analyzer is set up).", $"TalvaVio इस कनेक्शन को अपने आप पोर्ट {free} पर कर देगा।", null, c.ConnectionId));
                    }
                    else if (listeners.Count == 0)
                        checks.Add(new("port", "fail", $"{name}: agent is not listening on port {c.ListenPort}", $"{name}: एजेंट पोर्ट {c.ListenPort} पर नहीं सुन रहा",
                            "Restart the ZalmeVel service (or restart the PC).", "ZalmeVel सर्विस (या PC) रीस्टार्ट करें।", dto.LastError, c.ConnectionId));
                    else
                        checks.Add(new("port", "pass", $"{name}: agent listening on port {c.ListenPort}", $"{name}: एजेंट पोर्ट {c.ListenPort} पर सुन रहा है", "", "", null, c.ConnectionId));
                }
                /* upstream LIS reachability */
                if (c.HasUpstream)
                {
                    bool selfLoop = (c.UpstreamHost == "127.0.0.1" || localIpSet.Contains(c.UpstreamHost!)) && c.UpstreamPort == c.ListenPort;
                    if (selfLoop)
                        checks.Add(new("lis", "fail", $"{name}: LIS address points back to the agent", $"{name}: LIS का पता वापस एजेंट पर ही है",
                            "The LIS IP/port must be the LIS's own address, not the agent port.", "LIS IP/पोर्ट में LIS का अपना पता डालें, एजेंट का पोर्ट नहीं।", $"{c.UpstreamHost}:{c.UpstreamPort}", c.ConnectionId));
                    else if (dto.UpstreamState is "connected" or "closed")
                        checks.Add(new("lis", "pass", $"{name}: LIS reachable at {c.UpstreamHost}:{c.UpstreamPort}", $"{name}: LIS {c.UpstreamHost}:{c.UpstreamPort} पर मिल रहा है", "", "", null, c.ConnectionId));
                    else
                    {
                        // Upstream states other than connected or closed lead to a direct 4 second
                        // probe.
                        var (ok, err) = await TcpProbe(c.UpstreamHost!, c.UpstreamPort!.Value, ct);
                        var refused = !ok && (err ?? "").Contains("refused", StringComparison.OrdinalIgnoreCase);
                        // A reachable upstream passes. A refused connection (error text containing
                        // "refused") means the host answered with no listener, so it only warns;
                        // other errors, timeouts included, fail.
                        if (ok) checks.Add(new("lis", "pass", $"{name}: LIS reachable at {c.UpstreamHost}:{c.UpstreamPort}", $"{name}: LIS {c.UpstreamHost}:{c.UpstreamPort} पर मिल रहा है", "", "", null, c.ConnectionId));
                        else if (refused) checks.Add(new("lis", "warn", $"{name}: LIS program is not running ({c.UpstreamHost}:{c.UpstreamPort})", $"{name}: LIS प्रोग्राम चल नहीं रहा ({c.UpstreamHost}:{c.UpstreamPort})",
                            "The LIS PC answers but nothing is listening on that port — the LIS software is closed. Open it when the lab starts; the analyzer keeps its results meanwhile and QC still reaches TalvaVio.",
                            "LIS PC जवाब दे रहा है पर उस पोर्ट पर कोई प्रोग्राम नहीं — LIS सॉफ़्टवेयर बंद है। लैब शुरू होने पर उसे खोलें; तब तक एनालाइज़र रिज़ल्ट रखता है और QC TalvaVio तक पहुँचता रहता है।", err, c.ConnectionId));
                        else checks.Add(new("lis", "fail", $"{name}: LIS not reachable at {c.UpstreamHost}:{c.UpstreamPort}", $"{name}: LIS {c.UpstreamHost}:{c.UpstreamPort} पर नहीं मिल रहा",
                            "Check the LIS IP and port, and that the LIS PC is on. Until this works the analyzer keeps its results (nothing is lost).",
                            "LIS का IP और पोर्ट जाँचें और देखें कि LIS PC चालू है।", err, c.ConnectionId));
                    }
                }
                /* Analyzer-start mode: the analyzer owns the port and the agent
                   connects to it, so probe the analyzer instead of a listener. */
                if (c.ProxyMode == "analyzer_server" && c.HasUpstream && !(c.ListenPort is > 0))
                {
                    // This branch is for analyzer_server mode with an upstream and no listen port.
                    // Only a failed probe adds a check, and a success adds nothing. When this
                    // branch runs, the "not connected yet" branch below is skipped.
                    var (ok, err) = await TcpProbe(c.UpstreamHost!, c.UpstreamPort!.Value, ct);
                    if (!ok)
                        checks.Add(new("analyzer", "fail", $"{name}: analyzer not reachable at {c.UpstreamHost}:{c.UpstreamPort}", $"{name}: एनालाइज़र {c.UpstreamHost}:{c.UpstreamPort} पर नहीं मिल रहा",
                            "Check that the analyzer is on, its network cable is connected and its LIS/host port is enabled.", "देखें कि एनालाइज़र चालू है, नेटवर्क केबल लगी है और उसका LIS पोर्ट चालू है।", err, c.ConnectionId));
                }
                /* dto.AnalyzerPeer == null means no analyzer traffic has arrived
                   since this agent started. */
                else if (dto.AnalyzerPeer == null)
                {
                    // An inbound LIS link is preferred for the advice and the zero-touch
                    // suggestion; with none the first link is used, and with no links it is null.
                    var lisLink = lisLinks.FirstOrDefault(l => l.Direction == "inbound") ?? lisLinks.FirstOrDefault();
                    var analyzerIp = lisLink?.AnalyzerIp;
                    // Picks the PC address the analyzer should be pointed at, matching the
                    // analyzer's subnet when its IP is known.
                    var hostIp = BestLocalIp(privIps, analyzerIp);
                    instructions.Add(new { connection_id = c.ConnectionId, name, host_ip = hostIp, port = c.ListenPort });
                    if (lisLink is not null)
                        suggestions.Add(new { type = "zero_touch", connection_id = c.ConnectionId, channel = lisLink.AnalyzerIp, direction = lisLink.Direction, eth_in_port = lisLink.Direction == "inbound" ? lisLink.LocalPort : 0, eth_out_port = lisLink.Direction == "outbound" ? lisLink.AnalyzerPort : 0, program = lisLink.Process });
                    checks.Add(new("analyzer", "warn", $"{name}: analyzer has not connected yet",
                        $"{name}: एनालाइज़र अभी तक कनेक्ट नहीं हुआ",
                        lisLink is null
                            ? $"If the lab has LIS software, install the agent on the LIS computer instead - then nothing changes on the analyzer. " +
                              $"Otherwise the analyzer company's engineer sets: host IP {hostIp}, port {c.ListenPort} (print the engineer sheet from the test page)."
                            : $"The analyzer at {lisLink.AnalyzerIp} already sends to the LIS ({lisLink.Process}) on this PC - " +
                              $"TalvaVio can read that copy without changing the analyzer (zero-touch).",
                        lisLink is null
                            ? $"अगर लैब में LIS सॉफ़्टवेयर है तो एजेंट LIS वाले कंप्यूटर पर इंस्टॉल करें - तब एनालाइज़र में कुछ नहीं बदलना पड़ेगा। " +
                              $"नहीं तो एनालाइज़र कंपनी का इंजीनियर सेट करेगा: IP {hostIp}, पोर्ट {c.ListenPort}।"
                            : $"एनालाइज़र {lisLink.AnalyzerIp} इसी PC पर LIS ({lisLink.Process}) को पहले से भेज रहा है - TalvaVio बिना एनालाइज़र बदले इसे पढ़ सकता है।",
                        null, c.ConnectionId));
                }
            }
            /* ---- Serial ---------------- */
            else if (c.ConnectionType == "SERIAL")
            {
                // Port names are compared case-insensitively, so "com3" matches "COM3".
                bool portExists = serialPorts.Any(p => p.Name.Equals(c.SerialPort, StringComparison.OrdinalIgnoreCase));
                if (!portExists && win)
                {
                    // Without a LIS link the advice gives host IP and port for an engineer, with
                    // one it points to zero-touch reading. The serial branch starts below and
                    // reports missing ports only on Windows.
                    var names = serialPorts.Select(p => p.Name).ToList();
                    // An automatic switch is suggested only when exactly one serial port exists;
                    // with several the operator must choose.
                    if (names.Count == 1) suggestions.Add(new { type = "serial_port", connection_id = c.ConnectionId, port = names[0] });
                    checks.Add(new("com", "fail", $"{name}: {c.SerialPort} does not exist on this PC", $"{name}: इस PC पर {c.SerialPort} नहीं है",
                        names.Count == 0
                            ? "No serial port found. Plug in the serial cable / USB-serial adapter (install its driver if Windows asks)."
                            : "Serial ports on this PC: " + string.Join(", ", serialPorts.Select(p => p.Name + (p.Kind == null ? "" : " (" + p.Kind + ")"))) + "." + (names.Count == 1 ? " TalvaVio will switch to " + names[0] + " automatically." : ""),
                        names.Count == 0
                            ? "कोई सीरियल पोर्ट नहीं मिला। सीरियल केबल / USB-सीरियल एडेप्टर लगाएँ।"
                            : $"इस PC के सीरियल पोर्ट: {string.Join(", ", names)}।", null, c.ConnectionId));
                }
                else
                {
                    // A port that exists (or any port off Windows) is judged from the last error,
                    // then from the byte count.
                    var err = dto.LastError;
                    // The last error text containing "Cannot open" is taken to mean another
                    // program holds the port open.
                    if (err != null && err.Contains("Cannot open", StringComparison.OrdinalIgnoreCase))
                        checks.Add(new("com", "fail", $"{name}: {c.SerialPort} is busy (another program has it open)", $"{name}: {c.SerialPort} किसी दूसरे प्रोग्राम के पास है",
                            "Usually the LIS uses this port. Either connect the analyzer cable to a second COM port for TalvaVio and set 'Forward to LIS' to the LIS port, or ask support for a Y-splitter cable.",
                            "आम तौर पर LIS इसी पोर्ट को इस्तेमाल करता है। सपोर्ट टीम से बात करें।", err, c.ConnectionId));
                    else if (bytes == 0)
                        checks.Add(new("com", "warn", $"{name}: {c.SerialPort} open, nothing received yet", $"{name}: {c.SerialPort} खुला है, अभी कुछ नहीं आया",
                            "Run a QC (or send a QC result) on the analyzer. If still nothing: check the cable is in the analyzer's LIS/host port and the analyzer's LIS output is ON.",
                            "एनालाइज़र पर QC चलाएँ / भेजें। फिर भी कुछ न आए तो केबल और एनालाइज़र का LIS आउटपुट ON है, यह देखें।", $"{c.BaudRate} {c.Serial.Describe()}", c.ConnectionId));
                }
                // Saved line-setting override for this connection, or null when none has been
                // tried.
                var ov = LocalOverrides.For(c.ConnectionId);
                // At least 32 bytes, no parsed message and over 30 % noise count as garbled data;
                // noise is judged only after 32 bytes, so a few stray bytes do not start
                // autotuning.
                if (bytes >= 32 && seen == 0 && dto.NoiseRatio > 0.30)
                {
                    // Next candidate index: -1 without an override makes 0; an override at step 2
                    // makes 3.
                    var nextStep = (ov?.Step ?? -1) + 1;
                    // When the candidate list is used up, or without autoFix, a fail is reported
                    // instead.
                    if (autoFix && nextStep < LocalOverrides.Candidates.Length)
                    {
                        var candidate = LocalOverrides.Candidates[nextStep];
                        // The new override is stored unconfirmed; the branch below confirms it
                        // once messages arrive.
                        LocalOverrides.Set(c.ConnectionId, new LocalOverrides.SerialLine(candidate.baud, candidate.db, candidate.parity, candidate.stop, nextStep, false));
                        // Logged once per connection, however many candidates are tried.
                        if (!ChangeJournal.Has("serial-override:" + c.ConnectionId))
                            ChangeJournal.Add("serial-override:" + c.ConnectionId, "Serial line settings for " + name + " are being found automatically");
                        // Zeroing these counters restarts the 32-byte threshold, so the next pass
                        // judges only data received after the switch.
                        Interlocked.Exchange(ref dto.NoiseBytes, 0); Interlocked.Exchange(ref dto.CleanBytes, 0); Interlocked.Exchange(ref dto.BytesFromAnalyzer, 0);
                        // The parity string's first character is shown, e.g. a parity value "None"
                        // at 9600 baud, 8 data bits and 1 stop bit reads "9600 baud 8-N-1".
                        checks.Add(new("baud", "fixed", $"{name}: data was garbled - now trying {candidate.baud} baud {candidate.db}-{candidate.parity[0]}-{candidate.stop}",
                            $"{name}: डेटा बिगड़ा आ रहा था - अब {candidate.baud} बॉड आज़माया जा रहा है",
                            "Send one more QC from the analyzer; the agent keeps trying until the data reads correctly.",
                            "एनालाइज़र से एक और QC भेजें; सही सेटिंग मिलने तक एजेंट कोशिश करता रहेगा।", $"noise {dto.NoiseRatio:P0}", c.ConnectionId));
                    }
                    else
                        checks.Add(new("baud", "fail", $"{name}: data is garbled (wrong serial settings or cable)", $"{name}: डेटा बिगड़ा आ रहा है (गलत सीरियल सेटिंग या केबल)",
                            "Check the baud rate / data bits / parity in the analyzer's LIS settings and the cable (a null-modem cable may be needed).",
                            "एनालाइज़र की LIS सेटिंग में बॉड रेट/पैरिटी और केबल जाँचें।", $"noise {dto.NoiseRatio:P0}", c.ConnectionId));
                }
                else if (ov is not null && !ov.Confirmed && seen > 0)
                {
                    // An unconfirmed override that now yields messages is marked confirmed, so
                    // this check and its suggestion are made once.
                    LocalOverrides.Set(c.ConnectionId, ov with { Confirmed = true });
                    // Reports the settings that worked so they can be saved in the connection's
                    // configuration.
                    suggestions.Add(new { type = "serial_detected", connection_id = c.ConnectionId, baud = ov.Baud, data_bits = ov.DataBits, parity = ov.Parity, stop_bits = ov.StopBits });
                    checks.Add(new("baud", "fixed", $"{name}: serial settings found automatically: {ov.Baud} baud {ov.DataBits}-{ov.Parity[0]}-{ov.StopBits}",
                        $"{name}: सीरियल सेटिंग अपने आप मिल गई: {ov.Baud} बॉड", "", "", null, c.ConnectionId));
                }
                // Only more than 3 damaged frames raises a warning.
                if (dto.ChecksumErrors > 3)
                    checks.Add(new("checksum", "warn", $"{name}: {dto.ChecksumErrors} damaged frames", $"{name}: {dto.ChecksumErrors} खराब फ़्रेम",
                        "The cable may be loose or too long, or there is electrical noise. Re-seat the cable.", "केबल ढीली या बहुत लंबी हो सकती है। केबल ठीक से लगाएँ।", null, c.ConnectionId));
            }

            // Passive TCP connections that have read data also reach these format and QC checks.
            if (c.ConnectionType is "TCP" or "SERIAL")
            {
                // The format fail is skipped for serial data with over 30 % noise, since the
                // line-settings check above already covers it.
                if (bytes >= 32 && seen == 0 && !(c.ConnectionType == "SERIAL" && dto.NoiseRatio > 0.3))
                    checks.Add(new("format", "fail", $"{name}: data arrives but is not in a known format", $"{name}: डेटा आ रहा है पर पहचाना नहीं जा रहा",
                        "Support will look at the shape of the data (no patient details are sent) and add this analyzer.",
                        "सपोर्ट टीम डेटा का ढाँचा देखकर इस एनालाइज़र को जोड़ेगी (मरीज़ की जानकारी नहीं भेजी जाती)।",
                        $"framing {dto.FramingSeen}; {CaptureRing.ControlSummary(c.ConnectionId)}; shape: {CaptureRing.Shape(c.ConnectionId, 400)}", c.ConnectionId));
                else if (seen > 0 && qc == 0)
                    checks.Add(new("qc", "warn", $"{name}: results arrive, but none is marked as QC", $"{name}: रिज़ल्ट आ रहे हैं, पर कोई QC नहीं पहचाना गया",
                        "Run a control on the analyzer and make sure 'send QC to host/LIS' is ON. If the lab names controls (e.g. QC1, CTRL), choose 'Sample ID starts with' as the QC rule.",
                        "एनालाइज़र पर कंट्रोल चलाएँ और 'QC को LIS पर भेजें' ON करें।", $"{seen} messages; framing {dto.FramingSeen}", c.ConnectionId));
                else if (qc > 0)
                    checks.Add(new("qc", "pass", $"{name}: {qc} QC result(s) received", $"{name}: {qc} QC रिज़ल्ट मिले", "", "", dto.LastMessageAt?.ToString("g"), c.ConnectionId));
            }
            /* ---- FILE ---------------- */
            else if (c.ConnectionType == "FILE" && !string.IsNullOrEmpty(c.FilePath))
            {
                // Only FILE connections with a path get checked; Directory.Exists gives false for
                // a missing or unreachable folder.
                bool exists = Directory.Exists(c.FilePath);
                checks.Add(exists
                    ? new("folder", "pass", $"{name}: export folder found", $"{name}: एक्सपोर्ट फ़ोल्डर मिला", "", "", c.FilePath, c.ConnectionId)
                    : new("folder", "fail", $"{name}: export folder not found: {c.FilePath}", $"{name}: एक्सपोर्ट फ़ोल्डर नहीं मिला", "Check the folder path (a network folder must be reachable from this PC even when nobody is logged in).", "फ़ोल्डर का पता जाँचें।", c.FilePath, c.ConnectionId));
            }
        }

        // Only registered agents get this warning; an unregistered one already failed the first
        // check.
        if (conns.Count == 0 && !string.IsNullOrEmpty(token))
            checks.Add(new("connections", "warn", "No analyzer connection is assigned to this agent", "इस एजेंट को कोई एनालाइज़र कनेक्शन नहीं दिया गया",
                "In TalvaVio: Auto QC > Setup / Connections > edit the connection > tick 'Run on agent'.", "TalvaVio में कनेक्शन खोलकर 'Run on agent' चुनें।"));

        // Any fail makes the overall status fail, otherwise any warn makes it warn; "pass",
        // "fixed" and "info" all leave it at pass.
        var report = new Dictionary<string, object?>
        {
            ["schema"] = 1, ["at"] = DateTimeOffset.Now, ["trigger"] = trigger,
            ["agent_version"] = ThisAssembly.Version, ["machine"] = Environment.MachineName,
            ["os"] = Environment.OSVersion.VersionString, ["took_ms"] = sw.ElapsedMilliseconds,
            ["overall"] = checks.Any(c => c.status == "fail") ? "fail" : checks.Any(c => c.status == "warn") ? "warn" : "pass",
            ["checks"] = checks,
            ["instructions"] = instructions,
            ["port_changes"] = portChanges,
            ["analyzers"] = analyzers,
            ["profiles"] = analyzers.Select(a => new
            {
                analyzer_ip = a.GetValueOrDefault("analyzer_ip"),
                program = a.GetValueOrDefault("lis_program") ?? a.GetValueOrDefault("program"),
                match = Profiles.AnalyzerProfiles.Match(null, new[] { a.GetValueOrDefault("lis_program") as string ?? "", a.GetValueOrDefault("program") as string ?? "", a.GetValueOrDefault("analyzer_program") as string ?? "" }.Where(x => x != ""))
            }).Where(x => x.match != null).ToList(),
            ["profile_library"] = Profiles.AnalyzerProfiles.LibraryVersion,
            ["data_sources"] = dataSources,
            ["suggestions"] = suggestions,
            ["network"] = new { ips = privIps.Select(i => new { ip = i.Ip, prefix = i.Prefix, gateway = i.Gateway, nic = i.Interface }),
                listeners = lisLinks.Select(l => new { analyzer_ip = l.AnalyzerIp, analyzer_port = l.AnalyzerPort, lis_port = l.LocalPort, lis_program = l.Process, direction = l.Direction }),
                neighbours = neighbours.Select(n => new { ip = n.Ip, mac = n.Mac }),
                listen_ports = win
                    ? rows.Where(r => r.State == "LISTENING" && !NetScan.NotAnalyzerPorts.Contains(r.Local.Port) && r.Local.Port < 49152)
                        .DistinctBy(r => r.Local.Port).Take(40).Select(r => new { port = r.Local.Port, program = Proc(r.Pid) })
                    : null },
            ["serial_ports"] = serialPorts,
            ["changes"] = ChangeJournal.All().Where(e => !e.Undone).TakeLast(20)
        };
        // The report is built fresh for each pass, so callers get their own dictionary.
        return report;
    }

    /* ------------------------------------------------------------------ */

    static string BestLocalIp(List<LocalIp> ips, string? peer)
    {
        if (peer != null) { var same = ips.FirstOrDefault(i => NetScan.SameSubnet(i.Ip, peer, i.Prefix)); if (same is not null) return same.Ip; }
        return ips.FirstOrDefault(i => i.Gateway is not null)?.Ip ?? ips.FirstOrDefault()?.Ip ?? "this PC's IP";
    }

    /// <summary>
    /// Any HTTP response counts as reachable, since GetAsync does not throw on error status codes.
    /// Clock skew comes from the response Date header, so it is accurate only to about a second.
    /// </summary>
    async Task<(bool ok, string? detail, TimeSpan? skew)> CheckInternet(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // The ping goes to the saved cloud address's scheme, host and port, like every other cloud call.
        var cloud = new Uri(TalvaVioApiClient.BaseAddress);
        try
        {
            // A fresh factory client with a 15 second timeout, so a hung proxy cannot stall the
            // pass for longer.
            using var http = _http.CreateClient();
            http.Timeout = TimeSpan.FromSeconds(15);
            // The path starts with a slash, so it replaces any path in the base address and keeps
            // only scheme, host and port.
            using var r = await http.GetAsync(new Uri(cloud, "/app/api/agent/ping.php"), ct);
            TimeSpan? skew = null;
            // Positive skew means the PC clock is ahead of the server's.
            if (r.Headers.Date is { } d) skew = DateTimeOffset.UtcNow - d;
            // The detail gives status code and round-trip time, e.g. "200 in 340 ms".
            return (true, $"{(int)r.StatusCode} in {sw.ElapsedMilliseconds} ms", skew);
        }
        catch (Exception ex)
        {
            /* DNS / proxy detail helps the operator far more than a generic "fail" */
            string dns;
            // A separate DNS lookup shows whether the name resolves at all when the request
            // failed.
            try { dns = string.Join(",", (await Dns.GetHostAddressesAsync(cloud.DnsSafeHost, ct)).Select(a => a.ToString())); }
            catch (Exception e2) { dns = "DNS failed: " + e2.Message; }
            // The WinHTTP proxy configuration is flattened to one line so it fits in the check's
            // detail text.
            var proxy = OperatingSystem.IsWindows() ? SysRun.Run("netsh", "winhttp show proxy").output.Trim().Replace("\r", " ").Replace("\n", " ") : "";
            // Skew is null on failure, so RunInner skips the clock check.
            return (false, $"{ex.GetBaseException().Message}; dns {dns}; {proxy}", null);
        }
    }

    /// <summary>
    /// Plain TCP connect test; it never throws and gives (true, null) or (false, reason).
    /// </summary>
    static async Task<(bool ok, string? err)> TcpProbe(string host, int port, CancellationToken ct)
    {
        using var c = new TcpClient();
        try
        {
            // The linked source adds a 4 second limit on top of the caller's token.
            using var to = CancellationTokenSource.CreateLinkedTokenSource(ct);
            to.CancelAfter(4000);
            await c.ConnectAsync(host, port, to.Token);
            // The socket is disposed on return, so only the connect handshake is tested.
            return (true, null);
        }
        catch (Exception e) { return (false, e is OperationCanceledException ? "no answer (timeout) - wrong IP, device off, or a firewall" : e.Message); }
    }

    /// <summary>
    /// Fixed name of the program-wide rule; it is both looked up and added under this name.
    /// </summary>
    public const string FirewallRule = "TalvaVio Analyzer Agent";

    /// <summary>
    /// The firewall counts as on when any profile line shows the word ON.
    /// </summary>
    IEnumerable<DiagCheck> CheckFirewall(HashSet<int> ports, bool autoFix)
    {
        var list = new List<DiagCheck>();
        // The exit code is ignored here; only the text is searched.
        var (_, state) = SysRun.Run("netsh", "advfirewall show allprofiles state");
        var on = Regex.IsMatch(state, @"\bON\b", RegexOptions.IgnoreCase);
        var (rc, rule) = SysRun.Run("netsh", $"advfirewall firewall show rule name=\"{FirewallRule}\"");
        // The rule counts as present only with exit code 0 and its name in the output.
        var hasRule = rc == 0 && rule.Contains(FirewallRule);

        /* Allow all our own listeners.  One rule for the program plus one per
           agent port so an operator can see them in Windows Firewall. */
        string progExe = Environment.ProcessPath ?? "";
        // Names of the rules added in this call; a non-empty list makes the result "fixed".
        var opened = new List<string>();
        // The program rule is added only with autoFix and a known process path; the journal entry
        // stores the netsh delete command as its undo.
        if (!hasRule && autoFix && progExe.Length > 0)
        {
            var (code, _) = SysRun.Run("netsh", $"advfirewall firewall add rule name=\"{FirewallRule}\" dir=in action=allow program=\"{progExe}\" enable=yes profile=any");
            if (code == 0) { hasRule = true; opened.Add("program"); ChangeJournal.Add("fw-program", "Allowed ZalmeVel through Windows Firewall", "netsh", $"advfirewall firewall delete rule name=\"{FirewallRule}\""); }
        }
        // One named inbound TCP rule per agent listener port, so each shows separately in the
        // Windows Firewall list.
        foreach (var port in ports)
        {
            string portRuleName = $"ZalmeVel port {port}";
            var (portRc, portRule) = SysRun.Run("netsh", $"advfirewall firewall show rule name=\"{portRuleName}\"");
            if (portRc != 0 || !portRule.Contains(portRuleName))
            {
                // A missing port rule without autoFix marks the setup as incomplete, so the result
                // fails if the firewall is on.
                if (!autoFix) { hasRule = false; continue; }
                var (code, _) = SysRun.Run("netsh", $"advfirewall firewall add rule name=\"{portRuleName}\" dir=in action=allow protocol=TCP localport={port} enable=yes profile=any");
                // A failed add is not recorded and does not change hasRule.
                if (code == 0) { opened.Add("port " + port); ChangeJournal.Add("fw-port-" + port, $"Opened port {port} in Windows Firewall", "netsh", "advfirewall firewall delete rule name=\"" + portRuleName + "\""); }
            }
        }
        // Order of results: anything opened gives fixed, a missing rule with the firewall on gives
        // fail, everything else gives pass.
        if (opened.Count > 0)
            list.Add(new DiagCheck("firewall", "fixed",
                "Windows Firewall was blocking - opened for TalvaVio",
                "Windows फ़ायरवॉल रोक रहा था - TalvaVio के लिए खोल दिया",
                extra: string.Join(", ", opened)));
        else if (!hasRule && on)
            list.Add(new DiagCheck("firewall", "fail", "Windows Firewall may block the analyzer",
                "Windows फ़ायरवॉल एनालाइज़र को रोक सकता है",
                "Reinstall the agent (run as administrator).", "एजेंट को दोबारा इंस्टॉल करें (Run as administrator)।"));
        else
            list.Add(new DiagCheck("firewall", "pass", "Windows Firewall allows TalvaVio", "Windows फ़ायरवॉल TalvaVio को अनुमति देता है"));
        return list;
    }

    /// <summary>
    /// Returns null, meaning no check, when powercfg fails or prints fewer than two hex values.
    /// </summary>
    static DiagCheck? CheckSleep(bool autoFix)
    {
        /* current standby timeout in seconds (0 = never) */
        var (rc, output) = SysRun.Run("powercfg", "/query SCHEME_CURRENT SUB_SLEEP STANDBYIDLE");
        // Every eight-digit hex number in the output is parsed as a 64-bit value in seconds.
        var vals = Regex.Matches(output, @"0x([0-9a-fA-F]{8})").Select(m => Convert.ToInt64(m.Groups[1].Value, 16)).ToList();
        /* AC value is the second-to-last of the two numbers shown */
        if (rc != 0 || vals.Count < 2) return null;
        // Example: a value of 1800 seconds reports as 30 min.
        long ac = vals[vals.Count - 2];
        // Zero means the PC never sleeps on mains power.
        if (ac == 0) return new DiagCheck("sleep", "pass", "PC does not go to sleep", "PC स्लीप में नहीं जाता");
        if (autoFix)
        {
            // Sets mains-power standby to never; the hibernate change that follows has its exit
            // code ignored.
            var (c, _) = SysRun.Run("powercfg", "/change standby-timeout-ac 0");
            SysRun.Run("powercfg", "/change hibernate-timeout-ac 0");
            // The undo restores the old timeout in minutes, at least 1: 30 seconds would round to
            // 0, so 1 minute is restored.
            if (c == 0) { ChangeJournal.Add("sleep-ac", $"Stopped the PC from sleeping (was {ac / 60} min)", "powercfg", $"/change standby-timeout-ac {Math.Max(1, ac / 60)}"); return new DiagCheck("sleep", "fixed", $"PC was set to sleep after {ac / 60} min - turned off", $"PC {ac / 60} मिनट में स्लीप हो जाता था - बंद कर दिया", extra: "results stop when the PC sleeps"); }
        }
        // Without autoFix, or when powercfg failed, only a warning with manual steps is returned.
        return new DiagCheck("sleep", "warn", $"PC sleeps after {ac / 60} min", $"PC {ac / 60} मिनट में स्लीप हो जाता है", "Set Windows sleep to 'Never' (Settings > System > Power).", "Windows में Sleep को 'Never' करें।");
    }

    /// <summary>
    /// Kind is null when the device map has no entry for the port.
    /// </summary>
    public sealed record SerialInfo(string Name, string? Kind);

    /// <summary>
    /// The serial ports of this PC, each with what the device map says is
    /// behind it: a built-in port or a USB adapter.
    /// </summary>
    static List<SerialInfo> SerialPortList()
    {
        // Any exception leaves the list as filled so far, possibly empty, which the serial checks
        // read as no ports found.
        var ports = new List<SerialInfo>();
        try
        {
            // Names are de-duplicated and sorted, so the order in checks and suggestions stays
            // stable.
            var names = System.IO.Ports.SerialPort.GetPortNames().Distinct().OrderBy(n => n).ToList();
            /* reg query prints "\Device\Serial0    REG_SZ    COM1"-style lines
               whose device name says what is plugged into each port. */
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (OperatingSystem.IsWindows())
            {
                var (_, outp) = SysRun.Run("reg", "query HKLM\\HARDWARE\\DEVICEMAP\\SERIALCOMM", 15_000);
                // Device names starting with Serial plus a digit are built-in; names matching
                // common USB-serial drivers are USB adapters; any other raw device name is kept as
                // it is.
                foreach (Match m in Regex.Matches(outp, @"\\Device\\(\S+)\s+REG_SZ\s+(COM\d+)", RegexOptions.IgnoreCase))
                    map[m.Groups[2].Value] = Regex.IsMatch(m.Groups[1].Value, @"^Serial\d", RegexOptions.IgnoreCase) ? "built-in"
                        : Regex.IsMatch(m.Groups[1].Value, @"VCP|Silab|Prolific|USBSER|CH34|ch341|FTDI", RegexOptions.IgnoreCase) ? "USB adapter"
                        : m.Groups[1].Value;
            }
            // Only ports reported by GetPortNames are listed; registry entries for other ports are
            // ignored.
            foreach (var n in names) ports.Add(new SerialInfo(n, map.TryGetValue(n, out var k) ? k : null));
        }
        catch { }
        return ports;
    }
}
