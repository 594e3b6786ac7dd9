using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Npgsql;

namespace ZalmeVel.Service.Tap;

/// <summary>
/// Pulls results from a lab/analyzer's **database** instead of a transport. Generic across
/// vendors: the user supplies a read-only <c>SELECT</c>. Each row is rendered as one
/// tab-separated text line, the file is gated + forwarded through the existing file-ingest
/// path, and a per-connection watermark file makes the pull resumable across restarts.
/// </summary>
public sealed class DbPullWorker : IAsyncDisposable
{
    public bool Stopped => _run is { IsCompleted: true };
    public long ConnectionId => _cfg.ConnectionId;
    public string Signature => _cfg.Signature;
    public string Name => _cfg.Name;
    private readonly TapConfig _cfg;
    private readonly RawForwarder _fwd;
    private readonly ListenerDiag _d;
    private readonly AgentDiagnostics _diag;
    private readonly ILogger _log;
    private readonly CancellationTokenSource _cts = new();
    private Task? _run;

    private static readonly Regex Forbidden = new(
        @";\s*\S|\b(INSERT|UPDATE|DELETE|DROP|ALTER|TRUNCATE|EXEC|EXECUTE|MERGE|GRANT|CREATE|INTO)\b",
        RegexOptions.IgnoreCase);

    private readonly string _statePath;
    private string? _watermark;          // last value of the cursor/date column
    private string? _fileSig;            // size:mtime of the watched database file (+ WAL) — unchanged = no new results

    public DbPullWorker(TapConfig cfg, RawForwarder fwd, AgentDiagnostics diag, ILogger log)
    {
        _cfg = cfg; _fwd = fwd; _diag = diag; _log = log;
        _d = diag.For(cfg.ConnectionId, cfg.Name);
        var db = cfg.Db;
        _d.Mode = db?.Kind is "access" or "sqlite"
            ? $"analyzer software database ({db.Kind}) every {db.EveryMinutes} min"
            : $"LIS database ({db?.Kind}) every {db?.EveryMinutes ?? 15} min";
        _d.Listen = db is null ? null
            : db.Kind is "access" or "sqlite" ? db.Database : $"{db.Kind}://{db.Host}/{db.Database}";
        _d.UpstreamState = "n/a";
        _statePath = Path.Combine(AgentPaths.BaseDir, $"dbpull-{cfg.ConnectionId}.json");
        // A missing or unreadable state file leaves _watermark null, so the first pull falls back
        // to the last 7 days.
        try { if (File.Exists(_statePath)) _watermark = JsonDocument.Parse(File.ReadAllText(_statePath)).RootElement.GetProperty("watermark").GetString(); } catch { }
    }

    public void Start() => _run = Task.Run(() => RunAsync(_cts.Token));

    private async Task RunAsync(CancellationToken ct)
    {
        // The interval is clamped to 1 minute to 1 day, and defaults to 15 minutes.
        var every = TimeSpan.FromMinutes(Math.Clamp(_cfg.Db?.EveryMinutes ?? 15, 1, 1440));
        while (!ct.IsCancellationRequested)
        {
            try { await PullOnce(ct); }
            catch (Exception ex)
            {
                _d.State = "query failed"; _d.Error(ex.Message);
                _diag.Event("error", $"{_cfg.Name}: {ex.Message}", _cfg.ConnectionId);
            }
            // Cancellation during the delay ends the loop. A failed pull only waits for the next
            // interval.
            try { await Task.Delay(every, ct); } catch { break; }
        }
    }

    // Cheap "did anything change?" signature for an Access/SQLite database we know the file of — so a
    // poll with nothing new doesn't run the query and rewrite the same result at all. Null where it can't
    // tell (a remote SQL Server or an odbc DSN has no single file) — those poll every time.
    private static string? FileSig(TapDbConfig db)
    {
        var kind = (db.Kind ?? "").ToLowerInvariant();
        if (kind is not ("access" or "sqlite") || string.IsNullOrEmpty(db.Database)) return null;
        try
        {
            var f = new FileInfo(db.Database);
            long wal = 0;                                      // an un-checkpointed WAL is still a change (SQLite)
            // XOR of length and write ticks folds the WAL state into one number. Any change to
            // either one changes the signature, so an uncheckpointed SQLite write still triggers a
            // query.
            try { var w = new FileInfo(db.Database + "-wal"); if (w.Exists) wal = w.Length ^ w.LastWriteTimeUtc.Ticks; } catch { }
            // A missing database file yields null, so the query runs on every poll and reports its
            // own error.
            return f.Exists ? $"{f.Length}:{f.LastWriteTimeUtc.Ticks}:{wal}" : null;
        }
        catch { return null; }
    }

    // Dialect-aware date/time literal for the {since} placeholder: '...' for SQL Server/MySQL/Postgres, #...# for Access.
    private static string Lit(TapDbConfig db, string v) =>
        string.Equals(db.Kind, "access", StringComparison.OrdinalIgnoreCase) ? $"#{v}#" : $"'{v.Replace("'", "''")}'";

    private static void CheckSql(string sql)
    {
        // The query must start with SELECT or WITH and contain no write keyword. A ';' followed by
        // more text is also rejected, so a second statement cannot be appended, although a
        // trailing ';' alone is allowed.
        if (!Regex.IsMatch(sql, @"^(SELECT|WITH)\b", RegexOptions.IgnoreCase) || Forbidden.IsMatch(sql))
            throw new InvalidOperationException("Query rejected: only a single read-only SELECT is allowed");
    }

    // the read-only SELECT — one tab-separated line per row, files of up to 2000 rows gated + spooled
    private async Task PullOnce(CancellationToken ct)
    {
        var db = _cfg.Db ?? throw new InvalidOperationException("No database settings on this connection");
        var sql = (db.Query ?? "").Trim();
        CheckSql(sql);

        // nothing changed in the database since the last successful pull → don't query or rewrite at all
        var sig = FileSig(db);
        if (sig is not null && sig == _fileSig)
        {
            _d.State = $"no new results (checked {DateTimeOffset.Now:HH:mm})";
            return;
        }

        var since = _watermark ?? DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var pullStart = DateTime.Now;
        // {until} gets a far-future literal on regular pulls, so a query written for range imports
        // still works here with no upper bound.
        sql = sql.Replace("{since}", Lit(db, since), StringComparison.OrdinalIgnoreCase)
                 .Replace("{until}", Lit(db, "9999-12-31 00:00:00"), StringComparison.OrdinalIgnoreCase);
        _d.State = "querying database";

        string[]? cols = null;  // also the header line written at the top of every chunk file
        string header = "";
        DateFilter? flt = null;
        var chunk = new StringBuilder();
        var chunks = new List<string>();
        int inChunk = 0;
        int wmIx = -1;
        string? maxWm = null;
        int n = 0;
        // rows filtered by date are accepted from 5 minutes before the watermark on
        var overlapSince = DateTime.TryParse(since, CultureInfo.InvariantCulture, DateTimeStyles.None, out var sinceTime)
            ? sinceTime.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : since;

        // Rows are capped at 200,000 by the reader and again at 20,000 below. The lower cap ends
        // the run early, and the watermark from the rows already read lets the next run continue;
        // without a date or watermark column there is nothing to continue from, so it does not apply.
        bool cut = false;
        await foreach (var row in RowsAsync(db, sql, 60, 200_000, ct))
        {
            if (cols is null)
            {
                cols = row;
                header = string.Join('\t', cols.Select(Clean)) + "\n";
                chunk.Append(header);
                flt = new DateFilter(db, cols);
                wmIx = string.IsNullOrWhiteSpace(db.WatermarkColumn) ? -1
                     : Array.FindIndex(cols, c => c.Equals(db.WatermarkColumn, StringComparison.OrdinalIgnoreCase));
                _d.UpstreamState = "connected";
                _d.AnalyzerPeer = db.Kind is "access" or "sqlite" ? Path.GetFileName(db.Database) : db.Host + "/" + db.Database;
                _d.AnalyzerConnectedAt ??= DateTimeOffset.Now;
                continue;
            }
            if (flt.Active)
            {
                var when = flt.When(row);
                // Rows are compared as text with CompareOrdinal, which orders correctly only
                // because When returns the fixed "yyyy-MM-dd HH:mm:ss" form. The 5-minute overlap
                // re-reads rows written just before the last watermark, so a row committed late
                // with an earlier timestamp is still picked up. Example: watermark 10:00:00
                // accepts rows from 09:55:00 on.
                if (when is null || string.CompareOrdinal(when, overlapSince) < 0) continue; // not parseable / already ingested
                if (maxWm is null || string.CompareOrdinal(when, maxWm) > 0) maxWm = when;
            }
            else if (wmIx >= 0 && wmIx < row.Length && row[wmIx] != "")
            {
                if (maxWm is null || string.CompareOrdinal(row[wmIx], maxWm) > 0) maxWm = row[wmIx];
            }
            chunk.AppendJoin('\t', row).Append('\n');
            n++;
            // A chunk is closed at 2000 rows or about 3 million characters, whichever comes first.
            // Each new chunk restarts with the header line so every file can be parsed on its own.
            if (++inChunk >= 2000 || chunk.Length > 3_000_000)
            {
                chunks.Add(chunk.ToString());
                chunk.Clear();
                chunk.Append(header);
                inChunk = 0;
            }
            if (n >= 20_000 && (flt.Active || wmIx >= 0))
            {
                cut = true;
                _diag.Event("warn", $"{_cfg.Name}: 20,000 rows in one run - the rest are read next run", _cfg.ConnectionId);
                break;
            }
        }
        _d.State = $"last run {DateTimeOffset.Now:HH:mm:ss}: {n} row(s) since {since}";
        Interlocked.Increment(ref _d.MessagesSeen);
        _d.LastMessageAt = DateTimeOffset.Now; _d.FramingSeen = "sql";
        // The last partial chunk is added only if it holds rows, so no header-only file is queued.
        if (inChunk > 0) chunks.Add(chunk.ToString());
        if (n > 0)
        {
            Interlocked.Increment(ref _d.QcForwarded);
            int npart = 0;
            foreach (var part in chunks)
            {
                npart++;
                var d = QcGate.DecideFile(_cfg, part, "", _d, "database read");
                if (d.Send && !_fwd.Enqueue(new(_cfg.ConnectionId, "file", d.Payload,
                        $"db:{db.Kind}/{Path.GetFileName(db.Database ?? "")}@{pullStart:yyyyMMdd-HHmmss}#{npart}", _cfg.IngestUrl, DateTimeOffset.Now, "")))
                { _d.Error("could not store the rows on this PC; the same rows will be read again next run"); return; }
            }
            _diag.Event("info", $"{_cfg.Name}: {n} row(s) read from the database", _cfg.ConnectionId);
        }
        // With a date filter, the watermark never moves backwards: it stays at since unless a
        // newer row was seen. Without a filter, it takes the largest watermark-column value, or
        // pullStart minus 5 minutes when no such column yields a value. Example: a pull started at
        // 14:30:00 stores 14:25:00.
        _watermark = flt?.Active == true
            ? (maxWm is not null && string.CompareOrdinal(maxWm, since) > 0 ? maxWm : since)
            : maxWm ?? pullStart.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // The file signature is recorded only after every chunk was queued, and not after a run
        // cut at 20,000 rows, so the rest is read next run although the file is unchanged. An
        // Enqueue failure returns earlier, so neither the signature nor the watermark advances and
        // the same rows are read again.
        _fileSig = cut ? null : sig;
        try
        {
            // Writing to a .tmp file and then moving it over the state file means a crash
            // mid-write leaves the previous watermark intact instead of a truncated JSON file.
            var tmp = _statePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new { watermark = _watermark }));
            File.Move(tmp, _statePath, overwrite: true);
        }
        catch { }
    }

    /// <summary>Range import: runs the query for [<paramref name="from"/>, <paramref name="to"/>] and queues the rows in files of up to 2000 rows. Returns the row and file counts.</summary>
    public static async Task<(int Rows, int Parts)> FetchRangeAsync(TapConfig cfg, TapDbConfig db, RawForwarder fwd, DateOnly from, DateOnly to, long jobId, CancellationToken ct)
    {
        var sql = (db.Query ?? "").Trim();
        CheckSql(sql);
        // The range is half-open, [from 00:00:00, day after to 00:00:00). Example: from = to =
        // 2024-03-05 covers 2024-03-05 00:00:00 up to but excluding 2024-03-06 00:00:00.
        var since = from.ToString("yyyy-MM-dd") + " 00:00:00";
        var until = to.AddDays(1).ToString("yyyy-MM-dd") + " 00:00:00";
        var hasUntil = sql.Contains("{until}", StringComparison.OrdinalIgnoreCase);
        sql = sql.Replace("{since}", Lit(db, since), StringComparison.OrdinalIgnoreCase)
                 .Replace("{until}", Lit(db, until), StringComparison.OrdinalIgnoreCase);

        string[]? cols = null;
        string header = "";
        DateFilter? flt = null;
        int wmIx = -1;
        var chunk = new StringBuilder();
        int n = 0, inChunk = 0, parts = 0;

        bool Flush()  // -> false if the chunk could not be queued
        {
            // An empty chunk counts as success and adds no part, so the final Flush after an exact
            // 2000-row boundary queues nothing extra.
            if (inChunk == 0) return true;
            parts++;
            var gate = QcGate.DecideFile(cfg, chunk.ToString(), "", new ListenerDiag { ConnectionId = cfg.ConnectionId }, "database read");
            // A chunk held back by the QC gate still counts as stored. Only an Enqueue failure
            // returns false.
            var okEnq = !gate.Send || fwd.Enqueue(new(cfg.ConnectionId, "file", gate.Payload,
                $"fetch:{jobId}:db#{parts}", cfg.IngestUrl, DateTimeOffset.Now, ""));
            chunk.Clear();
            chunk.Append(header);
            inChunk = 0;
            return okEnq;
        }

        await foreach (var row in RowsAsync(db, sql, 120, 2_000_000, ct))
        {
            if (cols is null)
            {
                cols = row;
                header = string.Join('\t', cols.Select(Clean)) + "\n";
                chunk.Append(header);
                flt = new DateFilter(db, cols);
                wmIx = string.IsNullOrWhiteSpace(db.WatermarkColumn) ? -1
                     : Array.FindIndex(cols, c => c.Equals(db.WatermarkColumn, StringComparison.OrdinalIgnoreCase));
                continue;
            }
            if (flt.Active)
            {
                var when = flt.When(row);
                if (when is null || string.CompareOrdinal(when, since) < 0 || string.CompareOrdinal(when, until) >= 0) continue;
            }
            else if (!hasUntil && wmIx >= 0 && wmIx < row.Length && row[wmIx] != "" && string.CompareOrdinal(row[wmIx], until) >= 0)
                continue;
            chunk.AppendJoin('\t', row).Append('\n');
            n++;
            if (++inChunk >= 2000 || chunk.Length > 3_000_000)
                if (!Flush()) throw new InvalidOperationException("could not store the rows on the agent PC (disk full?)");
            // Exceeding 500,000 rows aborts the whole import, but files already flushed stay
            // queued.
            if (n >= 500_000)
                throw new InvalidOperationException("more than 500,000 rows - choose a shorter date range");
        }
        if (!Flush()) throw new InvalidOperationException("could not store the rows on the agent PC (disk full?)");
        return (n, parts);
    }

    public static Task<(int Rows, int Parts)> FetchRangeAsync(TapConfig cfg, RawForwarder fwd, DateOnly from, DateOnly to, long jobId, CancellationToken ct)
        => FetchRangeAsync(cfg, cfg.Db ?? throw new InvalidOperationException("No database settings on this connection"), fwd, from, to, jobId, ct);

    /// <summary>Yields the column names first, then one string cell array per row.</summary>
    public static async IAsyncEnumerable<string[]> RowsAsync(TapDbConfig db, string sql, int timeoutSec, int maxRows, [EnumeratorCancellation] CancellationToken ct)
    {
        if (string.Equals(db.Kind, "access", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrEmpty(db.Database) || !File.Exists(db.Database))
                throw new InvalidOperationException("database file not found: " + db.Database);
            // The Access query runs on a worker thread. The cancellation token only stops it from
            // starting, not a query already running.
            var file = await Task.Run(() => AccessBridge.Query(db.Database, sql, maxRows, timeoutSec), ct);
            try
            {
                foreach (var line in File.ReadLines(file))
                {
                    ct.ThrowIfCancellationRequested();
                    yield return line.Split('\t');
                }
            }
            finally { AccessBridge.TryDelete(file); }
            yield break;
        }

        using var conn = Open(db);
        await conn.OpenAsync(ct);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = timeoutSec;
        // SequentialAccess requires columns to be read in ascending order, which the inner loop
        // does. SingleResult ignores any further result sets.
        using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess, ct);
        yield return Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        int rows = 0;
        while (await reader.ReadAsync(ct))
        {
            var cells = new string[reader.FieldCount];
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // DBNull becomes an empty cell, which is why empty watermark cells are skipped
                // above.
                var v = reader.IsDBNull(i) ? "" : reader.GetValue(i);
                cells[i] = v switch
                {
                    DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    DateTimeOffset dto => dto.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    byte[] bytes => Convert.ToBase64String(bytes),
                    _ => Clean(Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""),
                };
            }
            yield return cells;
            // The cap counts data rows only; the column-name row is not counted.
            if (++rows >= maxRows) yield break;
        }
    }

    private static string Clean(string s) => s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

    private static DbConnection Open(TapDbConfig db)
    {
        var port = db.Port;
        switch ((db.Kind ?? "").ToLowerInvariant())
        {
            case "sqlserver":
                return new SqlConnection(new SqlConnectionStringBuilder
                {
                    DataSource = port > 0 ? $"{db.Host},{port}" : db.Host,
                    InitialCatalog = db.Database,
                    UserID = db.User,
                    Password = db.Pass,
                    IntegratedSecurity = string.IsNullOrEmpty(db.User),
                    ApplicationIntent = ApplicationIntent.ReadOnly,
                    ConnectTimeout = 15,
                    ApplicationName = "ZalmeVel",
                }.ConnectionString);
            case "mysql":
                return new MySqlConnection(new MySqlConnectionStringBuilder
                {
                    Server = db.Host,
                    Port = (uint)(port > 0 ? port.Value : 3306),
                    Database = db.Database,
                    UserID = db.User,
                    Password = db.Pass,
                    ConnectionTimeout = 15,
                    ApplicationName = "ZalmeVel",
                }.ConnectionString);
            case "postgres":
                return new NpgsqlConnection(new NpgsqlConnectionStringBuilder
                {
                    Host = db.Host,
                    Port = port > 0 ? port.Value : 5432,
                    Database = db.Database,
                    Username = db.User,
                    Password = db.Pass,
                    Timeout = 15,
                    ApplicationName = "ZalmeVel",
                }.ConnectionString);
            case "sqlite":
                return new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = db.Database,
                    Mode = SqliteOpenMode.ReadOnly,
                }.ConnectionString);
            case "odbc":
                // For odbc the Host field carries the full connection string or DSN, which is why
                // it has no file signature.
                return new OdbcConnection(db.Host);
            default:
                throw new InvalidOperationException($"Unsupported database type '{db.Kind}'");
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        if (_run is not null)
        {
            // Shutdown waits at most 5 seconds. A query stuck past that keeps running while the
            // diagnostics entry is removed.
            try { await _run.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        }
        _diag.Remove(_cfg.ConnectionId);
        _cts.Dispose();
    }

    private sealed class DateFilter
    {
        public bool Active => _dateIndex >= 0;
        private readonly int _dateIndex = -1, _timeIndex = -1;   // single date column (+ split time column)
        public int Unparsed;
        public DateFilter(TapDbConfig db, string[] cols)
        {
            if (string.IsNullOrWhiteSpace(db.DateColumn)) return;
            _dateIndex = Array.FindIndex(cols, c => c.Equals(db.DateColumn, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(db.TimeColumn))
                _timeIndex = Array.FindIndex(cols, c => c.Equals(db.TimeColumn, StringComparison.OrdinalIgnoreCase));
            // A configured date column that is missing from the result fails the whole pull,
            // rather than silently disabling the filter.
            if (_dateIndex < 0) throw new InvalidOperationException($"date column '{db.DateColumn}' is not in the query result");
        }
        public string? When(string[] row)   // canonical "yyyy-MM-dd HH:mm:ss", or null when unparseable
        {
            var norm = QcDates.Normalize(_dateIndex < row.Length ? row[_dateIndex] : null, _timeIndex >= 0 && _timeIndex < row.Length ? row[_timeIndex] : null);
            if (norm is null) { Unparsed++; return null; }
            // The row is rewritten in place, so the written file carries the normalised date and
            // an emptied time column.
            row[_dateIndex] = norm;
            if (_timeIndex >= 0 && _timeIndex < row.Length) row[_timeIndex] = "";   // the time is merged into the date cell
            return norm;
        }
    }
}
