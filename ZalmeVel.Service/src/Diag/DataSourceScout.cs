using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using ZalmeVel.Service.Tap;

namespace ZalmeVel.Service.Diag;

/// <summary>
/// Scouting — locates the analyzer's own database by walking its own folders,
/// then opens what it finds read-only, maps the columns by name, and hands back
/// candidate reads.
///
/// Nothing is ever returned as a finished answer: every row the scout produces is
/// a schema it READ and a column it MATCHED. The caller has to verify before it
/// acts.
///
/// Read-only end to end. Opened ReadOnly; never a write.
/// </summary>
public static class DataSourceScout
{
    /// <summary>
    /// The last scan, keyed by the programs and roots it covered. Reused for six
    /// hours, or for ten minutes when the caller forces a scan.
    /// </summary>
    private static (DateTime At, string Key, List<Dictionary<string, object?>> Sources)? _cache;

    // — Windows: get a process's executable path ——————————————————————————————

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint h, int flags, System.Text.StringBuilder name, ref int size);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    /// <summary>Column names lose punctuation: "Analyte Name" and "analyte_name" are the same thing to us.</summary>
    private static string Norm(string s) =>
        Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9]", "");

    /// <summary>
    /// Pick the column that best fits a role by its name and type. Only a
    /// positive score picks a column; otherwise the role stays unmapped.
    /// </summary>
    private static int Pick(IList<Col> cols, Func<string, Col, int> score)
    {
        // bestScore starts at 0 and the comparison is strict, so a zero or negative score never
        // picks a column, and on a tie the earlier column keeps the role.
        int best = -1, bestScore = 0;
        for (int i = 0; i < cols.Count; i++)
        {
            int s = score(Norm(cols[i].Name), cols[i]);
            if (s > bestScore) { bestScore = s; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Assign roles to columns. `date` first — a column named for another moment
    /// (expiry, opening, birth, creation…) is not the moment of measurement.
    /// </summary>
    public static Dictionary<string, int> MapColumns(IList<Col> cols)
    {
        var roles = new Dictionary<string, int>();
        int date = Pick(cols, (n, c) =>
        {
            // A name for some other moment can still win as date, but only with score 1 and only
            // when its type is a date, so any ordinary date-named column (score 3 or more) beats
            // it.
            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"(expir|exp$|^exp|open|prepar|modif|update|print|birth|valid|insert|create)"))
                return c.IsDate ? 1 : 0;
            int s = 0;
            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"(date|time|dt$|^dt|when|stamp)")) s += 3;
            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"(test|run|qc|result|measur|meas|analy|sample|check|detect)")) s += 2;
            if (c.IsDate)   s += 3;
            // A bare time-of-day column is not a date by itself.
            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"^(time|testtime|runtime|qctime|meastime)$") && !c.IsDate) s -= 2;
            // Under 3 the column is not a date candidate at all: a name that merely mentions
            // "test" or "result" (2) is not enough without a date word or date type.
            return s >= 3 ? s : 0;
        });
        if (date >= 0) roles["date"] = date;
        int time = Pick(cols, (n, c) =>
            System.Text.RegularExpressions.Regex.IsMatch(n, @"^(time|testtime|runtime|qctime|meastime|measuretime|resulttime)$") && (date < 0 || Norm(cols[date].Name) != n) ? 3 : 0);
        // The time role is kept only beside a date column whose name does not itself say "time"; a
        // DateTime column already carries the hour, and reading a second time column would double
        // it.
        if (time >= 0 && time != date && date >= 0 && !System.Text.RegularExpressions.Regex.IsMatch(Norm(cols[date].Name), @"time"))
            roles["time"] = time;
        int analyte = Pick(cols, (n, c) =>
        {
            int s = 0;
            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"(item|test|analyte|param|assay|project|chem|channel|method)")) s += 3;
            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"name")) s += 2;
            else if (System.Text.RegularExpressions.Regex.IsMatch(n, @"(code|abbr|short)")) s += 1;
            // But "TestResult" is not a test.
            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"(result|value|date|time|lot|level|unit|mean|sd|cv|flag|count)")) s = 0;
            return s;
        });
        if (analyte >= 0) roles["analyte"] = analyte;
        int value = Pick(cols, (n, c) =>
        {
            // "maxresult" / "maxvalue" are limits, not the reading — but an EXACT
            // "Result"/"Value" column is the reading, never a limit.
            if (LimitCol.IsMatch(n)
                && !System.Text.RegularExpressions.Regex.IsMatch(n, @"^(result|value|conc|testresult|resultvalue|qcresult|qcvalue)$"))
                return 0;
            int s = 0;
            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"^(result|value|conc|concentration|testresult|resultvalue|qcresult|qcvalue|measurevalue|measvalue|od|reading)$")) s += 5;
            else if (System.Text.RegularExpressions.Regex.IsMatch(n, @"(result|value|conc|measur|reading)")) s += 3;
            // Subtracting 3 lets "ResultText" or "ResultUnit" fall to 0 (3 - 3) while
            // "ResultValue" keeps 5, and an exact name with a clashing word still scores 2 or
            // more.
            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"(text|str|flag|unit|date|time|name|comment|remark)")) s -= 3;
            if (c.IsNumber) s += 1;
            return s;
        });
        if (value >= 0) roles["value"] = value;
        int lot = Pick(cols, (n, c) =>
            System.Text.RegularExpressions.Regex.IsMatch(n, @"(lot|batch)") && !System.Text.RegularExpressions.Regex.IsMatch(n, @"(exp|date|reagent|calib)")
                ? (System.Text.RegularExpressions.Regex.IsMatch(n, @"(no|num|number)$|^(lot|batch)$") ? 3 : 2) : 0);
        if (lot >= 0) roles["lot"] = lot;
        int level = Pick(cols, (n, c) =>
            System.Text.RegularExpressions.Regex.IsMatch(n, @"(level|lvl|^lev)") ? 3 : 0);
        if (level >= 0) roles["level"] = level;
        int control = Pick(cols, (n, c) =>
            System.Text.RegularExpressions.Regex.IsMatch(n, @"(control|ctrl|qcname|material|qcmat|qcno|qcid)")
            && !System.Text.RegularExpressions.Regex.IsMatch(n, @"(lot|level|date|time|result|value|mean|sd|exp)")
                ? (System.Text.RegularExpressions.Regex.IsMatch(n, @"name") ? 3 : 2) : 0);
        // A column that is already the analyte is not also the control.
        if (control >= 0 && control != analyte) roles["control"] = control;
        int unit = Pick(cols, (n, c) =>
            System.Text.RegularExpressions.Regex.IsMatch(n, @"^(unit|units|uom|resultunit)$") ? 3 : 0);
        if (unit >= 0) roles["unit"] = unit;

        // Nothing may play two parts: the date column keeps its role and every other
        // role on it is dropped; a value column is not also the analyte.
        foreach (var k in roles.Keys.ToList())
            if (k != "date" && roles.TryGetValue("date", out var d) && roles[k] == d) roles.Remove(k);
        // When value and analyte meet on one column, the reading is kept and the analyte goes
        // unmapped, since a suggestion needs a value but can stand without an analyte.
        if (roles.TryGetValue("value", out var v) && roles.TryGetValue("analyte", out var a) && v == a)
            roles.Remove("analyte");
        return roles;
    }

    /// <summary>
    /// One candidate read: the roles, the query that reads them, and the date it
    /// would read from.
    /// </summary>
    public sealed record Suggestion(
        string Table, string Query, string DateColumn, string? TimeColumn,
        Dictionary<string, string> Map, int Score, string Confidence);

    public static Suggestion? Suggest(string table, IList<Col> cols, long rows, string quoteOpen = "[", string quoteClose = "]")
    {
        // Doubling the closing quote keeps a bracket inside the name from ending the identifier
        // early: "a]b" becomes "[a]]b]".
        string q(string n) => quoteOpen + n.Replace(quoteClose, quoteClose + quoteClose) + quoteClose;
        // Only a table named for QC is a candidate; one named for another job
        // (patients, reports, reagents…) counts only when it also says qc/quality.
        bool qcness = QcTable.IsMatch(table);
        // A table must match the QC pattern first; a name like "QCPatient" also matching another
        // job survives only because it says qc or quality itself.
        if (!qcness || (NotQcTable.IsMatch(table) && !Regex.IsMatch(table, @"(qc|quality)", RegexOptions.IgnoreCase))) return null;
        var m = MapColumns(cols);
        if (!m.ContainsKey("date") || !m.ContainsKey("value")) return null;
        // Base 9 is earned by having date and value; analyte adds 2 and lot, level, control and a
        // non-empty table add 1 each, so the maximum is 15. "high" needs 13, for example 9+2+1+1
        // with an analyte and rows present.
        int score = 9 + (m.ContainsKey("analyte") ? 2 : 0) + (m.ContainsKey("lot") ? 1 : 0)
                      + (m.ContainsKey("level") ? 1 : 0) + (m.ContainsKey("control") ? 1 : 0)
                      + (rows > 0 ? 1 : 0);
        var ordered = new[] { "date", "time", "analyte", "value", "unit", "lot", "level", "control" }.Where(m.ContainsKey);
        // Every role is aliased to its role name, so the query always returns the columns as date,
        // time, analyte and so on, in this fixed order, whatever the table calls them.
        string select = string.Join(", ", ordered.Select(k => q(cols[m[k]].Name) + " AS " + q(k)));
        // A SQL Server table outside dbo is named "schema.table"; each part is quoted on its own.
        string query = "SELECT " + select + " FROM " + string.Join(".", table.Split('.', 2).Select(q));
        string confidence = m.ContainsKey("analyte") && rows > 0 && score >= 13
            ? "high"
            : "low";
        return new Suggestion(table, query, "date", m.ContainsKey("time") ? "time" : null,
            ordered.ToDictionary(k => k, k => cols[m[k]].Name), score, confidence);
    }

    // ——— where to look: the folders programs put this kind of file ———

    /// <summary>File types an analyzer writes its exports as.</summary>
    private static readonly string[] ExportExt =
        { ".txt", ".csv", ".xls", ".xlsx", ".xml", ".hl7", ".astm", ".dat", ".res", ".out", ".qc" };

    private static readonly string[] DbExt =
        { ".mdb", ".accdb", ".sqlite", ".sqlite3", ".db", ".db3", ".s3db", ".fdb", ".gdb", ".sdf" };
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase) {
        "Windows", "$Recycle.Bin", "node_modules", ".git", "Temp", "tmp", "Cache", "Microsoft", "dotnet",
        "Common Files", "WindowsApps", "Help", "Language", "Languages", "Resources", "Images", "Fonts"
    };

    /// <summary>
    /// The folders to walk for an analyzer: its install folder — climbing out of
    /// bin/x86/x64/release/debug-style folders, but never to a drive root or to
    /// Program Files — plus folders of the same name under ProgramData and the
    /// Public Documents.
    /// </summary>
    public static List<string> RootsFor(string exePath)
    {
        var dir = Path.GetDirectoryName(exePath);
        var roots = new List<string>();
        if (string.IsNullOrEmpty(dir)) return roots;
        var programFiles = new[] {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        }.Where(p => !string.IsNullOrEmpty(p)).Select(p => p.TrimEnd('\\', '/')).ToList();
        var left = dir;
        // At most two levels are climbed. The first step is always taken; the second only out of a
        // bin/x64/release-style folder.
        for (int up = 0; up < 2; up++)
        {
            var parent = Path.GetDirectoryName(left);
            if (parent == null) break;
            // A root that IS the whole drive is never walked.
            var parRoot = Path.GetPathRoot(parent);
            // Stopping here keeps the walk from sweeping a whole drive when the program sits one
            // folder below the root.
            if (parRoot != null && parRoot.TrimEnd('\\', '/') == parent.TrimEnd('\\', '/')) break;
            if (programFiles.Any(p => string.Equals(p, parent.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))) break;
            // Past the first step, only a build/bin-style folder is climbed out of.
            if (!Regex.IsMatch(Path.GetFileName(left), @"^(bin|x86|x64|release|debug|app|program|exe)$", RegexOptions.IgnoreCase) && up > 0) break;
            left = parent;
        }
        roots.Add(left);
        var leaf = Path.GetFileName(left);
        foreach (var common in new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                       Environment.GetEnvironmentVariable("PUBLIC") is { } pub ? Path.Combine(pub, "Documents") : null })
            if (!string.IsNullOrEmpty(common) && !string.IsNullOrEmpty(leaf))
            {
                var p = Path.Combine(common, leaf);
                if (Directory.Exists(p)) roots.Add(p);
            }
        // The ProgramData and Public Documents folders are added only when they exist and share
        // the install folder's name.
        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>One walk, both things the scan needs: every database file in it, and
    /// every folder of export-shaped files. Bounded by depth and by the number of
    /// entries seen.</summary>
    public static (List<FoundFile> Dbs, List<FoundFolder> Folders) Walk(
        IEnumerable<string> roots, int maxDepth = 5, int maxEntries = 40000)
    {
        var dbs = new List<FoundFile>();
        var folders = new List<FoundFolder>();
        int seen = 0;
        var cutoff = DateTime.Now.AddDays(-60);
        void Visit(string dir, int depth)
        {
            // The entry count is checked only on entering a folder, so a single large folder can
            // carry the total past maxEntries before the walk stops.
            if (depth > maxDepth || seen > maxEntries) return;
            string[] files, subdirs;
            try
            {
                files = Directory.GetFiles(dir);
                subdirs = Directory.GetDirectories(dir);
            }
            catch { return; }
            seen += files.Length + subdirs.Length;
            int n = 0; var newest = DateTime.MinValue;
            var exts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                var ext = Path.GetExtension(f);
                FileInfo fi;
                try { fi = new FileInfo(f); } catch { continue; }
                // Database files under 8192 bytes are skipped; a database extension never counts
                // toward an export folder even when the header test rejects it.
                if (DbExt.Contains(ext, StringComparer.OrdinalIgnoreCase) && fi.Length >= 8192)
                {
                    var kind = DbKind(f);
                    if (kind != null) dbs.Add(new(f, fi.Length, fi.LastWriteTime, kind));
                }
                else if (ExportExt.Contains(ext, StringComparer.OrdinalIgnoreCase)
                    && fi.LastWriteTime > cutoff && fi.Length > 0)
                {
                    n++;
                    if (fi.LastWriteTime > newest) newest = fi.LastWriteTime;
                    exts[ext] = exts.GetValueOrDefault(ext) + 1;
                }
            }
            // A folder of exports holds at least three recent, non-empty files and is
            // not a log/config/help/backup/temp folder.
            if (n >= 3 && !Regex.IsMatch(Path.GetFileName(dir), @"(log|logs|config|setting|lang|help|backup|temp|tmp)", RegexOptions.IgnoreCase))
                folders.Add(new(dir, n, newest, exts.OrderByDescending(x => x.Value).First().Key));
            foreach (var d in subdirs)
                if (!SkipDirs.Contains(Path.GetFileName(d))) Visit(d, depth + 1);
        }
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            if (Directory.Exists(root)) Visit(root, 0);
        // The same file reached from two overlapping roots is listed once; databases come newest
        // first, and only the five most recently written export folders are kept.
        return (dbs
            .GroupBy(x => x.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .OrderByDescending(x => x.Modified).ToList(),
            folders.OrderByDescending(x => x.Newest).Take(5).ToList());
    }

    /// <summary>
    /// What a file actually is: SQLite and Access from the header bytes,
    /// Firebird and SQL Server Compact by extension. Anything else is not a database.
    /// </summary>
    public static string? DbKind(string path)
    {
        try
        {
            var head = new byte[32];
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                if (s.Read(head, 0, head.Length) < 20) return null;
            var sig = Encoding.ASCII.GetString(head);
            if (sig.StartsWith("SQLite format 3")) return "sqlite";
            if (sig.Contains("Standard Jet DB") || sig.Contains("Standard ACE DB"))
                return "access";
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext is ".fdb" or ".gdb") return "firebird";
            if (ext == ".sdf") return "sqlce";
            return null;
        }
        catch { return null; }
    }

    private static List<TableInfo> SqliteSchema(string path)
    {
        var tables = new List<TableInfo>();
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = SqliteOpenMode.ReadOnly
        };
        using var cn = new SqliteConnection(csb.ConnectionString);
        cn.Open();
        var names = new List<string>();
        using (var cmd = cn.CreateCommand())
        {
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";
            using var r = cmd.ExecuteReader();
            while (r.Read()) names.Add(r.GetString(0));
        }
        // Only the first 200 tables are examined per file.
        foreach (var name in names.Take(200))
        {
            var cols = new List<Col>();
            long rows = -1;
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(\"" + name.Replace("\"", "\"\"") + "\")";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var type = (r.IsDBNull(2) ? "" : r.GetString(2)).ToUpperInvariant();
                    cols.Add(new(r.GetString(1), Regex.IsMatch(type, @"DATE|TIME"), Regex.IsMatch(type, @"INT|REAL|FLOA|DOUB|NUM|DEC")));
                }
            }
            try
            {
                using var cmd = cn.CreateCommand();
                // A table whose count fails keeps rows = -1, which Suggest treats as an empty
                // table for scoring.
                cmd.CommandText = "SELECT COUNT(*) FROM \"" + name.Replace("\"", "\"\"") + "\"";
                rows = Convert.ToInt64(cmd.ExecuteScalar());
            }
            catch { }
            tables.Add(new(name, rows, cols));
        }
        return tables;
    }

    /// <summary>
    /// The span of dated rows, with every date normalized: how many rows carry a
    /// readable date, and the earliest and latest of them. The first row the
    /// reader yields is the header and is skipped; a row without a date is skipped.
    /// </summary>
    private static async Task<(int, string?, string?)> DateSpan(
        TapDbConfig db, string dateCol, string? timeCol, string table,
        string quoteOpen, string quoteClose, CancellationToken ct)
    {
        string Q(string x) => quoteOpen + x.Replace(quoteClose, quoteClose + quoteClose) + quoteClose;
        var sql = "SELECT " + Q(dateCol) + (timeCol is null ? "" : ", " + Q(timeCol)) + " FROM " + string.Join(".", table.Split('.', 2).Select(Q));
        int n = 0; string? first = null, last = null;
        bool header = true;
        await foreach (var row in DbPullWorker.RowsAsync(db, sql, 60, 300_000, ct))
        {
            // The reader yields the column names as its first row, so it is skipped before any
            // date parsing; without this a header that happens to parse would widen the span.
            if (header) { header = false; continue; }
            var d = QcDates.Normalize(row.ElementAtOrDefault(0), row.ElementAtOrDefault(1));
            if (d is null) continue;
            n++;
            // Normalized dates compare as ordinal strings, which puts them in time order only
            // because Normalize gives one fixed sortable layout.
            if (first is null || string.CompareOrdinal(d, first) < 0) first = d;
            if (last is null || string.CompareOrdinal(d, last) > 0) last = d;
        }
        return (n, first, last);
    }

    /// <summary>One read of the SQL Server catalogue — every base table in the database
    /// with its columns and their type flags; row counts from sys.partitions where
    /// they can be read.</summary>
    private static List<TableInfo> SqlServerSchema(SqlConnection c)
    {
        var tables = new Dictionary<string, TableInfo>();
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT c.TABLE_SCHEMA, c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE "
                + "FROM INFORMATION_SCHEMA.COLUMNS c "
                + "JOIN INFORMATION_SCHEMA.TABLES t ON t.TABLE_SCHEMA=c.TABLE_SCHEMA AND t.TABLE_NAME=c.TABLE_NAME "
                + "WHERE t.TABLE_TYPE='BASE TABLE' ORDER BY c.TABLE_SCHEMA, c.TABLE_NAME, c.ORDINAL_POSITION";
            cmd.CommandTimeout = 20;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var key = r.GetString(0) + "." + r.GetString(1);
                if (!tables.TryGetValue(key, out var t))
                    tables[key] = t = new(r.GetString(0) == "dbo" ? r.GetString(1) : key, -1, new());
                var type = r.GetString(3).ToLowerInvariant();
                t.Cols.Add(new(r.GetString(2), type.Contains("date") || type.Contains("time"),
                               Regex.IsMatch(type, @"int|decimal|numeric|float|real|money")));
            }
        }
        // Counts wherever the bookkeeping is there to answer with; a table the
        // catalogue cannot count is still worth asking.
        try
        {
            using var cnt = c.CreateCommand();
            cnt.CommandText = "SELECT s.name + '.' + o.name, SUM(p.rows) FROM sys.partitions p "
                + "JOIN sys.objects o ON o.object_id=p.object_id JOIN sys.schemas s ON s.schema_id=o.schema_id "
                + "WHERE o.type='U' AND p.index_id IN (0,1) GROUP BY s.name, o.name";
            using var r = cnt.ExecuteReader();
            // Counts are joined on the full "schema.table" key, which matches the dictionary key
            // even for dbo tables named bare.
            while (r.Read()) if (tables.TryGetValue(r.GetString(0), out var t))
                    tables[r.GetString(0)] = t with { Rows = Convert.ToInt64(r.GetValue(1)) };
        }
        catch { }
        return tables.Values.ToList();
    }

    /// <summary>
    /// The executable path of a running process. On Windows through
    /// QueryFullProcessImageName with limited query rights; elsewhere through the
    /// process's main module.
    /// </summary>
    public static string? ExePath(int pid)
    {
        if (!OperatingSystem.IsWindows())
        {
            try { using var p = System.Diagnostics.Process.GetProcessById(pid); return p.MainModule?.FileName; }
            catch { return null; }
        }
        const uint QUERY_LIMITED = 0x1000;
        var h = OpenProcess(QUERY_LIMITED, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            var sb = new System.Text.StringBuilder(1024);
            int size = sb.Capacity;
            // size comes back as the number of characters written, so only that part of the buffer
            // is returned.
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally { CloseHandle(h); }
    }

    /// <summary>A running program: its process name and executable path.</summary>
    public sealed record ProgramRef(string Name, string? ExePath);

    /// <summary>
    /// The running programs that look like analyzers: a process whose name is
    /// known, or one whose executable path or company names an analyzer maker —
    /// never a LIS program, a system process, a Windows binary or a common desktop
    /// vendor's tool.
    /// </summary>
    public static List<ProgramRef> FindPrograms(IEnumerable<string> analyzerProgramNames, ISet<string> lisPrograms)
    {
        var found = new Dictionary<string, ProgramRef>(StringComparer.OrdinalIgnoreCase);
        var known = new HashSet<string>(analyzerProgramNames, StringComparer.OrdinalIgnoreCase);
        System.Diagnostics.Process[] all;
        try { all = System.Diagnostics.Process.GetProcesses(); }
        catch { return new(); }
        foreach (var p in all)
        {
            try
            {
                var name = p.ProcessName;
                if (lisPrograms.Contains(name) || NetScan.SystemProcesses.Contains(name) || found.ContainsKey(name)) continue;
                bool isKnown = known.Contains(name);
                string? exe = null;
                if (!isKnown)
                {
                    // Process ids 0 and 4 are the idle and system processes on Windows and have no
                    // executable to inspect.
                    if (p.Id <= 4) continue;
                    exe = ExePath(p.Id);
                    if (exe == null || exe.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase)) continue;
                    var company = ""; try { company = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).CompanyName ?? ""; } catch { }
                    // An unknown process stays only when its path or company names an analyzer
                    // maker and neither names a common desktop or remote-access vendor.
                    if (!AnalyzerMakers.IsMatch(exe) && !AnalyzerMakers.IsMatch(company)) continue;
                    if (Regex.IsMatch(exe + " " + company,
                            @"(microsoft|google|mozilla|adobe|intel|nvidia|realtek|talvavio|ultraviewer|teamviewer|anydesk)",
                            RegexOptions.IgnoreCase)) continue;
                }
                exe ??= ExePath(p.Id);
                found[name] = new(name, exe);
            }
            catch { continue; }
            finally { p.Dispose(); }
        }
        return found.Values.ToList();
    }

    public static async Task<List<Dictionary<string, object?>>> RunAsync(
        List<ProgramRef> programs, bool force, CancellationToken ct,
        IEnumerable<string>? extraRoots = null, bool sqlServer = true)
    {
        // The key names every program and extra root the scan covers.
        var key = string.Join("|", programs.Select(p => p.Name + "=" + p.ExePath).OrderBy(x => x))
                  + "|" + string.Join("|", extraRoots ?? Array.Empty<string>());
        // A forced scan still reuses a result under ten minutes old; an unforced one reuses it for
        // six hours. The key holds every program name and path, so a program starting or stopping
        // always rescans.
        if (_cache is { } c && c.Key == key && (DateTime.UtcNow - c.At) < (force ? TimeSpan.FromMinutes(10) : TimeSpan.FromHours(6)))
            return c.Sources;
        var outList = new List<Dictionary<string, object?>>();
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The whole scan shares a 150-second budget; once spent, remaining files and SQL Server
        // instances are left out rather than failing the scan.
        budget.CancelAfter(TimeSpan.FromSeconds(150));
        // Which running program owns each root — named in the result, because a
        // folder swept for one analyzer can hold a database of another.
        var rootOwner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in programs.Where(p => p.ExePath != null))
            foreach (var r in RootsFor(p.ExePath!))
                rootOwner.TryAdd(r, p.Name);
        foreach (var r in extraRoots ?? Array.Empty<string>())
            rootOwner.TryAdd(r, "");
        // The longest matching root wins, so a database in a nested folder is credited to the
        // program whose root lies closest to it.
        string ownerOf(string path) => rootOwner
            .Where(kv => path.StartsWith(kv.Key, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(kv => kv.Key.Length)
            .Select(kv => kv.Value).FirstOrDefault() ?? "";

        var (found, folders) = Walk(rootOwner.Keys, 5);
        // Only the eight most recently modified database files are opened.
        foreach (var f in found.Take(8))
        {
            if (budget.IsCancellationRequested) break;
            var item = new Dictionary<string, object?> {
                ["program"] = ownerOf(f.Path), ["kind"] = f.Kind,
                ["path"] = f.Path, ["size"] = f.Size,
                ["modified"] = f.Modified.ToString("yyyy-MM-dd HH:mm:ss")
            };
            outList.Add(item);
            try
            {
                List<TableInfo> tables;
                if (f.Kind == "sqlite") tables = SqliteSchema(f.Path);
                else if (f.Kind == "access")
                {
                    var (tl, er) = await Task.Run(() => AccessBridge.Schema(f.Path), budget.Token);
                    // An Access schema that cannot be read keeps the file in the result with its
                    // error instead of its tables.
                    if (tl == null) { item["error"] = er; continue; }
                    tables = tl.Select(t => new TableInfo(t.Name, t.Rows,
                        t.Columns.Select(x => new Col(x.Name, x.IsDate, x.IsNumber)).ToList())).ToList();
                }
                else { item["error"] = f.Kind == "firebird"
                        ? "Firebird database - not readable yet (needs the Firebird client)"
                        : "SQL Server Compact file - not readable yet"; continue; }
                await Describe(item, tables, new(f.Kind, null, null, f.Path, null, null, null, 15, null, null, null), "[", "]", budget.Token);
            }
            catch (Exception ex) { item["error"] = ex.Message; }
        }

        // SQL Server, as the analyzer would log in — Windows authentication,
        // the PC's own account, read-only intent.
        if (sqlServer && OperatingSystem.IsWindows() && !budget.IsCancellationRequested)
        foreach (var inst in SqlInstances())
        {
            if (budget.IsCancellationRequested) break;
            var host = inst == "MSSQLSERVER" ? "localhost" : "localhost\\" + inst;
            try
            {
                using var conn = new SqlConnection(new SqlConnectionStringBuilder
                {
                    DataSource = host, IntegratedSecurity = true, TrustServerCertificate = true, Encrypt = false,
                    ConnectTimeout = 5, ApplicationName = "ZalmeVel",
                    ApplicationIntent = ApplicationIntent.ReadOnly            }.ConnectionString);
                await conn.OpenAsync(budget.Token);
                var names = new List<string>();
                using (var cmd = conn.CreateCommand())
                {
                    // Ids 1 to 4 are the system databases; state 0 keeps only online ones.
                    cmd.CommandText = "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0";
                    using var r = await cmd.ExecuteReaderAsync(budget.Token);
                    while (await r.ReadAsync(budget.Token)) names.Add(r.GetString(0));
                }

                // At most ten user databases per instance are described.
                foreach (var n in names.Take(10))
                {
                    var item = new Dictionary<string, object?> {
                        ["program"] = "", ["kind"] = "sqlserver",
                        ["path"] = host + " / " + n, ["host"] = host, ["database"] = n
                    };
                    outList.Add(item);
                    try
                    {
                        // One connection is reused for each database in turn, so a failure
                        // switching to one database marks only that item.
                        conn.ChangeDatabase(n);
                        await Describe(item, SqlServerSchema(conn),
                            new("sqlserver", host, null, n, null, null, null, 15, null, null, null), "[", "]", budget.Token);
                    }
                    catch (Exception ex) { item["error"] = ex.Message; }
                }
            }
            catch (Exception ex)
            {
                outList.Add(new Dictionary<string, object?> {
                    ["program"] = "", ["kind"] = "sqlserver", ["path"] = host,
                    ["host"] = host, ["error"] = "cannot log in with the PC's own account: " + ex.Message
                });
            }
        }

        // Folders of analyzer exports — what an analyzer writes when it does not use a
        // database at all.
        foreach (var fo in folders)
            outList.Add(new Dictionary<string, object?> {
                ["program"] = ownerOf(fo.Path),
                ["kind"] = "folder", ["path"] = fo.Path,
                ["files"] = fo.Files,
                ["modified"] = fo.Newest.ToString("yyyy-MM-dd HH:mm:ss"),
                ["ext"] = fo.Ext
            });
        _cache = (DateTime.UtcNow, key, outList);
        return outList;
    }

    private static async Task Describe(Dictionary<string, object?> item, List<TableInfo> tables, TapDbConfig db, string quoteOpen, string quoteClose, CancellationToken ct)
    {
        // Proposals and date spans only for the three best QC candidates; the
        // table list shows QC-named tables first and their columns only.
        item["table_count"] = tables.Count;
        // Only three candidates per source get a date-span read, ranked by score and then by row
        // count.
        var cand = tables.Select(t => (t, s: Suggest(t.Name, t.Cols, t.Rows, quoteOpen, quoteClose)))
            .Where(x => x.s != null).OrderByDescending(x => x.s!.Score).ThenByDescending(x => x.t.Rows).Take(3).ToList();
        // The table list is capped at 40, QC-named tables first, and columns are listed only for
        // those tables.
        item["tables"] = tables.OrderByDescending(t => QcTable.IsMatch(t.Name)).ThenByDescending(t => t.Rows).Take(40)
            .Select(t => new Dictionary<string, object?> { ["name"] = t.Name, ["rows"] = t.Rows, ["qc"] = QcTable.IsMatch(t.Name), ["cols"] = QcTable.IsMatch(t.Name) ? t.Cols.Take(40).Select(c => c.Name).ToList() : null })
            .ToList();
        var outS = new List<Dictionary<string, object?>>();
        foreach (var (t, s) in cand)
        {
            var o = new Dictionary<string, object?> {
                ["table"] = s!.Table, ["query"] = s.Query,
                ["date_column"] = s.DateColumn, ["time_column"] = s.TimeColumn,
                ["map"] = s.Map, ["score"] = s.Score, ["rows"] = t.Rows, ["confidence"] = s.Confidence
            };
            try { var (dn, first, last) = await DateSpan(db, s.Map["date"], s.Map.GetValueOrDefault("time"), t.Name, quoteOpen, quoteClose, ct);
                  o["dated_rows"] = dn; o["first"] = first; o["last"] = last;
                  // Cannot be verified when it holds no dated row.
                  if (dn == 0) o["confidence"] = "low"; }
            catch (Exception ex) { o["date_error"] = ex.Message; o["confidence"] = "low"; }
            outS.Add(o);
        }
        // High-confidence suggestions come first, then the one whose latest date is newest; an
        // absent date sorts last as an empty string.
        item["suggestions"] = outS.OrderByDescending(x => x["confidence"] as string == "high").ThenByDescending(x => x.GetValueOrDefault("last") as string ?? "").ToList();
    }

    /// <summary>SQL Server instances installed on this PC, from the service list;
    /// `sc query` needs no elevation.</summary>
    private static List<string> SqlInstances()
    {
        var found = new List<string>();
        var (rc, output) = SysRun.Run("sc", "query type= service state= all", 15000);
        if (rc != 0) return found;
        foreach (Match m in Regex.Matches(output, @"SERVICE_NAME:\s*(MSSQL\$[^\s]+|MSSQLSERVER)\s*$", RegexOptions.Multiline))
            found.Add(m.Groups[1].Value.StartsWith("MSSQL$") ? m.Groups[1].Value[6..] : "MSSQLSERVER");
        // At most four instances are tried.
        return found.Distinct().Take(4).ToList();
    }

    private static readonly Regex QcTable = new("(qc|control|ctrl|quality|westgard|levey)", RegexOptions.IgnoreCase);

    /// <summary>Tables named for another job than QC.</summary>
    private static readonly Regex NotQcTable = new(@"(patient|specimen|report|order|request|user|login|log$|config|setting|reagent|calib|print|audit|doctor|bill|invoice|ward)", RegexOptions.IgnoreCase);

    /// <summary>Columns that are QC limit metadata or a flag — never the reading itself.</summary>
    private static readonly Regex LimitCol = new(@"(mean|target|sd$|^sd|stdev|cv|limit|range|high|low|min$|max$|^min|^max|expect|assign|ref|flag|rule|alarm|unit|lot|level|count|number|^no$|id$)");

    /// <summary>Words in an executable's path or company that name an analyzer maker.</summary>
    public static readonly Regex AnalyzerMakers = new(@"(mindray|sysmex|roche|cobas|beckman|siemens|abbott|erba|transasia|horiba|snibe|maglumi|tosoh|bio-?rad|ortho|vitros|diasys|randox|dirui|urit|rayto|genrui|getein|edan|nihon|kohden|sinnowa|biosystems|elitech|agappe|mispa|tulip|robonik|meril|accurex|biolis|aura|bioanalyzer|celltac|swelab|boule|medonic|nova|radiometer|ichroma|boditech|fujifilm|dri-?chem|stago|sebia|vital|wondfo|autobio|mago|chem\s?well|awareness|humalyzer|human\s?gmbh|selectra|analyzer|analyser)", RegexOptions.IgnoreCase);

    /// <summary>A database file found by the walk.</summary>
    public sealed record FoundFile(string Path, long Size, DateTime Modified, string Kind);

    /// <summary>A folder of recent export files: how many, the newest, and the commonest extension.</summary>
    public sealed record FoundFolder(string Path, int Files, DateTime Newest, string Ext);

    private sealed record TableInfo(string Name, long Rows, List<Col> Cols);

    /// <summary>One column as the scan uses it: its name and whether its type is a date or a number.</summary>
    public sealed record Col(string Name, bool IsDate, bool IsNumber);
}
