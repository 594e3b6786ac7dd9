using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ZalmeVel.Service.Tap;

/// <summary>
/// Watch-folder LIS feed: the analyser writes its export files to a folder and this worker polls it every 10 seconds,
/// instead of receiving a socket connection.
/// Each new or changed file that matches the pattern is read once it has stopped changing, and the QC gate decides whether
/// it is uploaded. What it sends is queued on this PC first, so a dropped connection to the internet does not lose anything.
/// </summary>
public sealed class WatchFolderWorker : IAsyncDisposable
{
    private readonly TapConfig _cfg;
    private readonly RawForwarder _fwd;
    private readonly ListenerDiag _d;
    private readonly AgentDiagnostics _diag;
    private readonly ILogger _log;
    private readonly CancellationTokenSource _cts = new();
    private Task? _run;

    public bool Stopped => _run?.IsCompleted == true;
    public long ConnectionId => _cfg.ConnectionId;
    public string Signature => _cfg.Signature;
    public string Name => _cfg.Name;

    /// <summary>
    /// Every file already handled, remembered across restarts so a service restart or a service update does not turn a folder that still holds files from the last few days into a flood of re-uploads.
    /// Persisted in the agent's data folder.
    /// Full path -> "length|last-write ticks"; a file is re-uploaded if either changes, which is how the agent picks a corrected re-export.
    /// </summary>
    private Dictionary<string, string> _sent = [];
    private readonly string _indexPath;

    private readonly Dictionary<string, (long Len, DateTime At)> _pending = [];
    public WatchFolderWorker(TapConfig cfg, RawForwarder fwd, AgentDiagnostics diag, ILogger log)
    {
        _cfg = cfg; _fwd = fwd; _diag = diag; _log = log;
        _d = diag.For(cfg.ConnectionId, cfg.Name);
        _d.Mode = "watch folder";
        _d.Listen = $"{cfg.FilePath} ({cfg.FilePattern})";
        _d.UpstreamState = "n/a";
        _indexPath = Path.Combine(AgentPaths.BaseDir, $"watch-{cfg.ConnectionId}.json");
        // A missing, unreadable or malformed index starts empty, so every file already in the
        // folder is treated as new and uploaded again on the first polls.
        try { if (File.Exists(_indexPath)) _sent = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_indexPath)) ?? []; } catch { }
    }

    public void Start() => _run = Task.Run(() => RunAsync(_cts.Token));

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A failing poll only marks the connection as errored; the loop keeps going and tries
            // again 10 seconds later.
            try { Poll(); }
            catch (Exception ex) { _d.State = "error"; _d.Error(ex.Message); _diag.Event("error", $"{_cfg.Name}: {ex.Message}", _cfg.ConnectionId); }
            // Cancellation during the wait ends the loop; this is the only way out besides the
            // token check above.
            try { await Task.Delay(TimeSpan.FromSeconds(10), ct); } catch { break; }
        }
    }

    private void Poll()
    {
        var dir = _cfg.FilePath ?? "";
        if (!Directory.Exists(dir)) { _d.State = "folder not found: " + dir + " — create it (or fix the path) and make sure the LIS export goes there"; return; }
        // Several patterns may be given, separated by ';' or ','. Example: "*.csv; *.txt" searches
        // for "*.csv" and "*.txt".
        var patterns = (_cfg.FilePattern ?? "*.*").Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var files = new List<FileInfo>();
        foreach (var p in patterns)
            files.AddRange(new DirectoryInfo(dir).GetFiles(p.Length == 0 ? "*.*" : p, SearchOption.TopDirectoryOnly));
        // A file matched by two patterns is kept once. Oldest writes come first, so exports are
        // queued in the order the analyser wrote them.
        files = [.. files.DistinctBy(f => f.FullName).OrderBy(f => f.LastWriteTimeUtc)];
        _d.State = $"watching — {files.Count} file(s) in folder, {_sent.Count} already uploaded";
        _d.AnalyzerPeer ??= dir; _d.AnalyzerConnectedAt ??= DateTimeOffset.Now;
        foreach (var f in files)
        {
            // Empty files are skipped without being recorded, so they are picked up once they have
            // content.
            if (f.Length == 0) continue;
            // Oversized files are not recorded either, so this error is reported again on every
            // poll until the file is changed or removed.
            if (f.Length > 6_000_000) { _d.Error($"{f.Name}: {f.Length:N0} bytes is larger than the 6 MB upload limit - split the export (e.g. one day per file)"); continue; }
            // A re-export with the same length but a new write time gets a different signature, so
            // it is uploaded again.
            var sig = $"{f.Length}|{f.LastWriteTimeUtc.Ticks}";
            if (_sent.TryGetValue(f.FullName, out var done) && done == sig) continue; // already uploaded this exact version
                                                                                      // Skip a file that is still being written: the size has to be the same on two looks at least 8 seconds apart.
            if (_pending.TryGetValue(f.FullName, out var p) && p.Len == f.Length && DateTime.UtcNow - p.At > TimeSpan.FromSeconds(8)) { Upload(f, sig); _pending.Remove(f.FullName); }
            else if (!_pending.ContainsKey(f.FullName) || _pending[f.FullName].Len != f.Length) _pending[f.FullName] = (f.Length, DateTime.UtcNow);
        }
    }

    /// <summary>
    /// A file that fails QC is still recorded, so it is not evaluated again until it changes. A
    /// file that cannot be queued is not recorded, so the next poll retries it.
    /// </summary>
    private void Upload(FileInfo f, string sig)
    {
        byte[] bytes;
        try { bytes = ReadSettled(f); }
        catch (IOException ex) { _d.Error($"{f.Name}: still being written ({ex.Message}); will retry"); _pending.Remove(f.FullName); return; }
        string content; var encoding = "";
        if (f.Extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) || f.Extension.Equals(".xlsm", StringComparison.OrdinalIgnoreCase))
        { content = Convert.ToBase64String(bytes); encoding = "base64"; }
        else
        {
            // Strict UTF-8 throws on invalid bytes. Latin-1 accepts any byte, so the fallback
            // always decodes.
            try { content = new UTF8Encoding(false, true).GetString(bytes); } catch { content = Encoding.Latin1.GetString(bytes); }
            // A leading byte-order mark is removed so the QC gate sees the first real character.
            if (content.Length > 0 && content[0] == '\uFEFF') content = content[1..];
        }
        Interlocked.Increment(ref _d.MessagesSeen); _d.LastMessageAt = DateTimeOffset.Now; _d.FramingSeen = "file";
        var dec = QcGate.DecideFile(_cfg, content, encoding, _d, f.Name);
        if (!dec.Send) { _sent[f.FullName] = sig; SaveIndex(); _diag.Event("info", $"{_cfg.Name}: {f.Name} not uploaded ({dec.Why})", _cfg.ConnectionId); return; }
        Interlocked.Increment(ref _d.QcForwarded);
        if (!_fwd.Enqueue(new RawForwarder.SpoolItem(_cfg.ConnectionId, "file", dec.Payload, "file:" + f.Name, _cfg.IngestUrl, DateTimeOffset.Now, encoding)))
        { _d.Error($"{f.Name}: could not be stored on this PC; will retry"); return; }
        // The file is recorded only after it has been stored in the local queue, so a failed
        // enqueue leaves it to be retried.
        _sent[f.FullName] = sig; SaveIndex();
        _diag.Event("info", $"{_cfg.Name}: {f.Name} ({f.Length:N0} bytes) saved on this PC and queued for upload", _cfg.ConnectionId);
    }

    /// <summary>Persist the upload index after a file has been handled, so a restart between two polls cannot upload the same file twice.</summary>
    private void SaveIndex() { try { var tmp = _indexPath + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(_sent)); File.Move(tmp, _indexPath, true); } catch { } }

    /// <summary>
    /// Read a file only when it is quiet and complete. The size has to match the first look when the file is opened, and the size and
    /// write time have to still match after the read - otherwise the analyser might still be writing it and the start of the file would be handed to TalvaVio.
    /// </summary>
    internal static byte[] ReadSettled(FileInfo f)
    {
        f.Refresh();
        var len = f.Length; var wrote = f.LastWriteTimeUtc;
        byte[] bytes;
        // Sharing read, write and delete lets the analyser keep the file open, or replace it,
        // while this read is in progress.
        using (var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            if (fs.Length != len) throw new IOException("size changed while opening");
            bytes = new byte[fs.Length];
            fs.ReadExactly(bytes);
        }
        f.Refresh();
        if (f.Length != len || f.LastWriteTimeUtc != wrote) throw new IOException("file changed while it was being read");
        return bytes;
    }


    /// <summary>
    /// One-off "fetch from date range" run for this watch folder: uploads every file whose last-write date is in [from..to] and that the QC gate lets through.
    /// Does not touch the upload index.
    /// </summary>
    public static (int Sent, int Skipped) FetchRange(TapConfig cfg, RawForwarder fwd, DateOnly from, DateOnly to, long jobId)
    {
        var dir = cfg.FilePath ?? "";
        if (!Directory.Exists(dir)) throw new InvalidOperationException("folder not found: " + dir);
        var patterns = (cfg.FilePattern ?? "*.*").Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var files = new List<FileInfo>();
        foreach (var p in patterns)
            files.AddRange(new DirectoryInfo(dir).GetFiles(p.Length == 0 ? "*.*" : p, SearchOption.TopDirectoryOnly));
        int sent = 0, skipped = 0;
        // Ordering and the day test use local time here, while Poll orders by UTC.
        foreach (var f in files.DistinctBy(x => x.FullName).OrderBy(x => x.LastWriteTime))
        {
            // Both ends of the range are inclusive. Example: from = to = 2 selects every file last
            // written at any time on that day.
            var day = DateOnly.FromDateTime(f.LastWriteTime);
            if (day < from || day > to) continue;
            // Unlike Poll, a skipped file here is only counted. There is no stability wait, so a
            // partly written file is caught only by ReadSettled.
            if (f.Length == 0 || f.Length > 6_000_000) { skipped++; continue; }
            byte[] bytes;
            try { bytes = ReadSettled(f); } catch (IOException) { skipped++; continue; }
            string content; var encoding = "";
            if (f.Extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) || f.Extension.Equals(".xlsm", StringComparison.OrdinalIgnoreCase))
            { content = Convert.ToBase64String(bytes); encoding = "base64"; }
            else
            {
                try { content = new UTF8Encoding(false, true).GetString(bytes); } catch { content = Encoding.Latin1.GetString(bytes); }
                if (content.Length > 0 && content[0] == '\uFEFF') content = content[1..];
            }
            var dec = QcGate.DecideFile(cfg, content, encoding, new ListenerDiag { ConnectionId = cfg.ConnectionId }, f.Name);
            if (!dec.Send) { skipped++; continue; }
            // The "fetch:{jobId}:" prefix keeps these items apart from regular watch uploads of
            // the same file.
            if (!fwd.Enqueue(new RawForwarder.SpoolItem(cfg.ConnectionId, "file", dec.Payload, $"fetch:{jobId}:file:{f.Name}", cfg.IngestUrl, DateTimeOffset.Now, encoding)))
                throw new InvalidOperationException("could not store the files on the agent PC (disk full?)");
            sent++;
        }
        return (sent, skipped);
    }


    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        // Waits at most 5 seconds for the loop. A timeout or fault is ignored, so disposal always
        // goes on to remove the diagnostics entry.
        if (_run is not null) { try { await _run.WaitAsync(TimeSpan.FromSeconds(5)); } catch { } }
        _diag.Remove(_cfg.ConnectionId);
        _cts.Dispose();
    }
}
