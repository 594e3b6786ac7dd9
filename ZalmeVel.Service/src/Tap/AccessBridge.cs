/*
 * Reads Access databases by copying the file, running an embedded PowerShell script against the
 * copy, and parsing or handing back the TSV the script writes. Schema and Query each take a
 * snapshot, call Run with one of two scripts built on the shared OpenScript prefix, and delete the
 * copy in a finally block. Run passes the copy path, output path, SQL, row limit and timeout to
 * the script through environment variables. Schema deletes its TSV after parsing it, while Query
 * returns the TSV path, so Query's caller owns that file and must delete it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace ZalmeVel.Service.Tap;

/// Read-only access to Microsoft Access files (.mdb/.accdb).
///
/// A small PowerShell script opens the file with the Access provider
/// (ACE.OLEDB 16.0, then 12.0, then Jet.OLEDB.4.0) and writes TSV. A 64-bit
/// PowerShell is tried first and the 32-bit one (SysWOW64) second.
/// The file is copied first, so the script only works on the copy and the
/// original is never held open or locked (`.ldb`/`.laccdb` lock files of the
/// copy are removed with it).
public static class AccessBridge
{
    /// <summary>
    /// Creates the dbcopy folder on every access, so no caller has to check that it exists;
    /// snapshots, script files and TSV output all go here.
    /// </summary>
    static string WorkDir { get { var d = Path.Combine(AgentPaths.BaseDir, "dbcopy"); Directory.CreateDirectory(d); return d; } }

    /// <summary>
    /// Only the extension is tested, ignoring case; null gives false instead of throwing.
    /// </summary>
    public static bool IsAccess(string path) => path != null && (path.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".accdb", StringComparison.OrdinalIgnoreCase));

    public static string Snapshot(string src)
    {
        // The name is the first 16 hex characters of a SHA-1 of the lower-cased source path plus
        // six random hex characters, so copies of the same file share a prefix and two concurrent
        // snapshots still get different names.
        var tag = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(src.ToLowerInvariant()))).Substring(0, 16) + "-" + Guid.NewGuid().ToString("N")[..6];
        var dst = Path.Combine(WorkDir, tag + Path.GetExtension(src));
        // FileShare.ReadWrite and Delete let the copy proceed while Access or another program has
        // the original open for writing. A copy that fails midway is removed here, since the
        // caller never learns its name.
        try
        {
            using (var fsSrc = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var fsDst = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None))
                fsSrc.CopyTo(fsDst);
        }
        catch { TryDelete(dst); throw; }
        return dst;
    }

    /// <summary>
    /// Null is ignored so that finally blocks can pass a copy that was never made; failures are
    /// swallowed, and the two lock-file deletes share one try block.
    /// </summary>
    public static void TryDelete(string? p)
    { if (p is null) return; try { File.Delete(p); } catch { } try { File.Delete(Path.ChangeExtension(p, ".ldb")); File.Delete(Path.ChangeExtension(p, ".laccdb")); } catch { } }

    /// <summary>
    /// Type codes come from the DATA_TYPE values the schema script writes; a code that cannot be
    /// parsed becomes 0, which is neither a date nor a number.
    /// </summary>
    public sealed record Column(string Name, int OleDbType)
    {
        public bool IsDate => OleDbType is 7 or 133 or 135;
        public bool IsNumber => OleDbType is 2 or 3 or 4 or 5 or 6 or 14 or 16 or 17 or 18 or 19 or 20 or 21 or 131;
    }

    public sealed record Table(string Name, long Rows, List<Column> Columns);

    /// <summary>
    /// From a 64-bit process, System32 holds the 64-bit PowerShell and SysWOW64 the 32-bit one.
    /// </summary>
    static string PowerShell(bool x86)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), x86 ? "SysWOW64" : "System32",
                        "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>
    /// The script is rewritten only when its text differs, so repeated runs reuse the file. The
    /// byte-order mark lets Windows PowerShell read the script as UTF-8. Write errors are ignored,
    /// which leaves any existing file in place.
    /// </summary>
    static void WriteScript(string path, string contents)
    { try { if (!File.Exists(path) || File.ReadAllText(path) != contents) File.WriteAllText(path, contents, new UTF8Encoding(true)); } catch { } }

    /// <summary>Runs the script on a 64-bit host first, then falls back to x86 for drivers that live only in a 32-bit Office installation. exit 3 == driver failure, so we move to the next host.</summary>
    static (string? OutFile, string? Error) Run(string script, string dbCopy, string? sql, int maxRows, int timeoutSec)
    {
        if (!OperatingSystem.IsWindows()) return (null, "Access databases can only be read on Windows");
        string? lastError = null;
        foreach (var x86 in new[] { false, true })
        {
            var ps = PowerShell(x86);
            if (!File.Exists(ps)) continue;
            // Each attempt gets a fresh output name, so the 64-bit and 32-bit runs never read each
            // other's file.
            var outFile = Path.Combine(WorkDir, "out-" + Guid.NewGuid().ToString("N") + ".tsv");
            // All runs of the same kind share one fixed script file name, chosen by comparing the
            // text against SchemaScript.
            var scriptFile = Path.Combine(WorkDir, (script == SchemaScript ? "qcn-schema" : "qcn-query") + ".ps1");
            WriteScript(scriptFile, script);
            var psi = new ProcessStartInfo(ps, $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{scriptFile}\"")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // Environment variables keep the SQL and the paths out of the command line, so they
            // need no quoting.
            psi.Environment["QCN_DB"] = dbCopy;
            psi.Environment["QCN_OUT"] = outFile;
            psi.Environment["QCN_SQL"] = sql ?? "";
            psi.Environment["QCN_MAX"] = maxRows.ToString();
            psi.Environment["QCN_TMO"] = timeoutSec.ToString();
            try
            {
                using var proc = Process.Start(psi)!;
                // Both streams are read asynchronously before the wait, because a child process
                // that fills a redirected pipe would block and never exit.
                var errTask = proc.StandardError.ReadToEndAsync(); var outTask = proc.StandardOutput.ReadToEndAsync();
                // The host gets 30 seconds more than the query timeout, with at least 30 seconds
                // in all; for example, timeoutSec 120 gives Math.Max(30, 150) × 1000 = 150000 ms.
                if (!proc.WaitForExit(Math.Max(30, timeoutSec + 30) * 1000))
                { try { proc.Kill(true); } catch { } TryDelete(outFile); return (null, "reading the database took too long"); }
                if (proc.ExitCode == 0 && File.Exists(outFile)) return (outFile, null);
                // On failure the script writes "ERR " followed by the provider message into the
                // output file; stderr is used only when that file is missing or blank.
                var msg = File.Exists(outFile) ? File.ReadAllText(outFile) : "";
                if (string.IsNullOrWhiteSpace(msg)) msg = errTask.Result;
                if (msg.Length > 400) msg = msg[..400];
                TryDelete(outFile);
                lastError = (msg ?? "").Trim().Replace("ERR ", "");
                // Exit 3 means no provider could open the file, so the loop moves on to the next
                // host; any other failure, such as bad SQL, is returned at once.
                if (proc.ExitCode != 3) return (null, string.IsNullOrEmpty(lastError) ? $"PowerShell exit {proc.ExitCode}" : lastError);
            }
            catch (Exception ex) { lastError = ex.Message; TryDelete(outFile); }
        }
        // This is reached only when every host is missing, exits with 3, or throws.
        return (null, "no Access driver could open the file" + (string.IsNullOrEmpty(lastError) ? "" : ": " + lastError));
    }

    /// <summary>
    /// The shared prefix tries each provider in read mode, keeps the first connection that opens,
    /// and leaves $c and a UTF-8 writer $w without a byte-order mark for the script body appended
    /// after it.
    /// </summary>
    const string OpenScript = """
$ErrorActionPreference='Stop'
$c=$null; $err=''
foreach($pv in 'Microsoft.ACE.OLEDB.16.0','Microsoft.ACE.OLEDB.12.0','Microsoft.Jet.OLEDB.4.0'){
  try { $x=New-Object System.Data.OleDb.OleDbConnection("Provider=$pv;Data Source=$($env:QCN_DB);Mode=Read;"); $x.Open(); $c=$x; break } catch { $err=$_.Exception.Message }
}
if(-not $c){ [IO.File]::WriteAllText($env:QCN_OUT, 'ERR '+$err); exit 3 }
$w=New-Object IO.StreamWriter($env:QCN_OUT,$false,(New-Object Text.UTF8Encoding($false)))
""";

    public static (List<Table>? Tables, string? Error) Schema(string path)
    {
        string? copy = null;
        try
        {
            copy = Snapshot(path);
            // The schema script does not use QCN_MAX, so 0 is passed; 120 seconds bounds the host
            // wait at 150 seconds.
            var (tsv, err) = Run(SchemaScript, copy, null, 0, 120);
            if (tsv is null) return (null, err);
            var tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var line in File.ReadLines(tsv))
                {
                    var p = line.Split('\t');
                    // Lines are either "T, table, rowCount" or "C, table, column, type". A column
                    // line for an unknown table is dropped, and a count that cannot be parsed
                    // becomes -1, the same value the script writes when COUNT(*) fails.
                    if (p[0] == "T" && p.Length >= 3) tables[p[1]] = new Table(p[1], long.TryParse(p[2], out var n) ? n : -1, new());
                    else if (p[0] == "C" && p.Length >= 4 && tables.TryGetValue(p[1], out var t)) t.Columns.Add(new Column(p[2], int.TryParse(p[3], out var d) ? d : 0));
                }
            }
            finally { TryDelete(tsv); }
            // Tables whose names start with "MSys" or "~" are left out of the result.
            return (tables.Values.Where(t => !t.Name.StartsWith("MSys", StringComparison.OrdinalIgnoreCase) && !t.Name.StartsWith("~")).ToList(), null);
        }
        catch (Exception ex) { return (null, ex.Message); }
        finally { TryDelete(copy); }
    }

    /// <summary>
    /// Unlike Schema, this method throws on failure instead of returning an error. A Snapshot
    /// failure propagates before the try block, and Snapshot has already removed any partial copy.
    /// </summary>
    public static string Query(string path, string sql, int maxRows, int timeoutSec)
    {
        var copy = Snapshot(path);
        try
        {
            var (tsv, err) = Run(QueryScript, copy, sql, maxRows, timeoutSec);
            if (tsv is null) throw new InvalidOperationException(err ?? "Access query failed");
            // The copy is deleted but the TSV is not, so the caller reads and removes it; its
            // first line holds the column names.
            return tsv;
        }
        finally { TryDelete(copy); }
    }

    // In the query output, TSV escaping (tab/newline → space) keeps one record per line.
    const string SchemaScript = OpenScript + """
try {
$ts=$c.GetOleDbSchemaTable([Data.OleDb.OleDbSchemaGuid]::Tables,@($null,$null,$null,'TABLE'))
foreach($t in $ts.Rows){ $tn=[string]$t.TABLE_NAME
  $n=-1; try { $cm=$c.CreateCommand(); $cm.CommandText="SELECT COUNT(*) FROM [$tn]"; $n=[int]$cm.ExecuteScalar() } catch {}
  $w.WriteLine("T`t$tn`t$n")
  $cs=$c.GetOleDbSchemaTable([Data.OleDb.OleDbSchemaGuid]::Columns,@($null,$null,$tn,$null)).Rows | Sort-Object ORDINAL_POSITION
  foreach($k in $cs){ $w.WriteLine("C`t$tn`t$([string]$k.COLUMN_NAME)`t$([int]$k.DATA_TYPE)") }
}
} finally { $w.Close(); $c.Close() }
""";

    /// <summary>
    /// Dates are written as yyyy-MM-dd HH:mm:ss and DBNull as an empty field; the row counter is
    /// checked after each write, and reading stops once it reaches QCN_MAX.
    /// </summary>
    const string QueryScript = OpenScript + """
try {
$cm=$c.CreateCommand(); $cm.CommandText=$env:QCN_SQL; $cm.CommandTimeout=[int]$env:QCN_TMO; $r=$cm.ExecuteReader()
$h=@(); for($i=0;$i -lt $r.FieldCount;$i++){ $h+=$r.GetName($i) }; $w.WriteLine(($h -join "`t"))
$max=[int]$env:QCN_MAX; $n=0
while($r.Read()){
  $v=New-Object string[] $r.FieldCount
  for($i=0;$i -lt $r.FieldCount;$i++){ $x=$r.GetValue($i)
    if($x -is [DateTime]){ $v[$i]=$x.ToString('yyyy-MM-dd HH:mm:ss') } elseif($x -is [DBNull]){ $v[$i]='' } else { $v[$i]=(([string]$x) -replace "[\t\r\n]",' ') } }
  $w.WriteLine(($v -join "`t")); $n++; if($n -ge $max){ break }
}
$r.Close()
} finally { $w.Close(); $c.Close() }
""";
}
