using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Control;
using ZalmeVel.Service.Tap;

namespace ZalmeVel.Service.Workers;

/// <summary>
/// Connection-test / first-QC-received signal for the tray.
///
/// "Connection test" sends a known-harmless test record (its own MSH sender so it's identifiable in
/// talvavio.com) from THIS PC through the same forwarder/spool the real traffic uses, and marks the
/// connection verified only once the server confirms it stored that record (uid matched in the
/// delivery ack).
///
/// "First QC received": recorded once a genuine record has been delivered successfully.
///
/// Requests: the tray Test button (Request) or a control signal; one automatic test also runs after activation.
/// </summary>
public sealed class VerifyWorker : BackgroundService
{
    private readonly RawForwarder _fwd;
    private readonly AgentDiagnostics _diag;
    private readonly ConnectionSnapshot _snapshot;
    private readonly Microsoft.Extensions.Logging.ILogger<VerifyWorker> _log;

    /// <summary>Test messages always carry this MSH-3 sender, so they're trivially identifiable in talvavio.com.</summary>
    public const string TestSender = "ZALMEVEL";
    /// <summary>
    /// 1 means a test is requested; it is cleared atomically by Interlocked.Exchange in the loop,
    /// so one press starts at most one test.
    /// </summary>
    private static int _requested; // written by the tray Test button (any thread)


    public VerifyWorker(RawForwarder fwd, AgentDiagnostics diag, ConnectionSnapshot snapshot,
                        Microsoft.Extensions.Logging.ILogger<VerifyWorker> log)
    { _fwd = fwd; _diag = diag; _snapshot = snapshot; _log = log; }

    /// <summary>
    /// Static so Reset can be called without an instance; the loop clears it back to MinValue once
    /// it has cleared the diagnostics.
    /// </summary>
    private static DateTimeOffset _resetAt = DateTimeOffset.MinValue; // last hard reset

    private static string StateFile => Path.Combine(AgentPaths.SecureDir, "verified.json");
    public static void Request() => Interlocked.Exchange(ref _requested, 1);

    public sealed record State(DateTimeOffset? verified_at, string? verified_uid,
                               DateTimeOffset? first_qc_stored_at, DateTimeOffset? requested_at);

    /// <summary>
    /// A missing or unreadable file yields an all-null State, which the loop treats as never
    /// verified.
    /// </summary>
    public static State Load() { try { return JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile)) ?? new(null, null, null, null); }
                                 catch { return new(null, null, null, null); } }
    public static void Reset() { try { if (File.Exists(StateFile)) File.Delete(StateFile); } catch { } _resetAt = DateTimeOffset.Now; }
    private static void Save(State s) { try { File.WriteAllText(StateFile, JsonSerializer.Serialize(s)); } catch { } }

    // -------- test message (harmless, identified by its sender and uid) --------
    public static string TestMessage(string uid)
    {
        var now = DateTime.Now.ToString("yyyyMMddHHmmss");
        return $"MSH|^~\\&|{TestSender}|AGENT|TALVAVIO|LAB|{now}||ORU^R01|VERIFY-{Sanitize(uid)}|T|2.5\r" +
               $"OBR|1||VERIFY|CONNECTION-TEST\r" +
               $"OBX|1|ST|VERIFY^Agent connection test||OK||||||F\r";
    }
    /// <summary>
    /// Keeps only letters and digits, up to 30, so the uid cannot inject HL7 separators like | or ^
    /// into MSH-10.
    /// </summary>
    private static string Sanitize(string s) => new(s.Where(char.IsLetterOrDigit).Take(30).ToArray());

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var st = Load();                        // hydrate persisted verification (display only)
        _diag.VerifiedAt = st.verified_at; _diag.FirstQcStoredAt = st.first_qc_stored_at;
        var resetAt = DateTimeOffset.MinValue;  // deliveries before the last hard reset do not count

        while (!ct.IsCancellationRequested)
        {
            // Cancellation during the delay ends the worker, so shutdown waits at most one cycle.
            try { await Task.Delay(TimeSpan.FromSeconds(15), ct); } catch { return; }
            try
            {
                // Reloaded each pass so a Reset that deleted the file is seen as unverified.
                st = Load();
                // --- hard reset requested ---
                if (_resetAt > DateTimeOffset.MinValue) { resetAt = _resetAt; _resetAt = DateTimeOffset.MinValue; _diag.VerifiedAt = null; _diag.FirstQcStoredAt = null; _diag.PendingVerifyUid = null; }

                // --- timeout a stuck test (no confirm within 10 min — or the server explicitly refused it) ---
                // A clean REJECTION (verify_rejected_uid matches) fails fast — no need to sit out the full timeout.
                if (_diag.PendingVerifyUid is not null
                    && (_diag.VerifyRejectedUid == _diag.PendingVerifyUid
                        || DateTimeOffset.Now - (_diag.VerifyStartedAt ?? DateTimeOffset.Now) > TimeSpan.FromMinutes(10)))
                {
                    // A rejection takes priority in the wording: if both apply, the message says
                    // refused.
                    var timedOut = _diag.VerifyRejectedUid != _diag.PendingVerifyUid;
                    _diag.Event("error",
                        timedOut ? "Connection test failed: no confirmation from talvavio.com within 10 minutes."
                                 : "Connection test failed: talvavio.com refused the test record.");
                    _diag.PendingVerifyUid = null;
                    // Stamp the failure time so the automatic test below waits an hour before retrying.
                    _diag.VerifyFailedAt = DateTimeOffset.Now;
                }

                // --- first QC stored ---
                // The in-memory value also counts, so a state file that cannot be written does
                // not move the time to each later delivery.
                if (st.first_qc_stored_at is null && _diag.FirstQcStoredAt is null && Interlocked.Read(ref _diag.Stored) + Interlocked.Read(ref _diag.Duplicates) > 0
                    && _diag.LastStoredAt > resetAt)
                {
                    // LastStoredAt is the latest delivery, not necessarily the first, so the time
                    // is only as precise as the 15-second poll.
                    st = st with { first_qc_stored_at = _diag.LastStoredAt }; Save(st);
                    _diag.FirstQcStoredAt = st.first_qc_stored_at;
                }

                // --- our pending test confirmed by the server? ---
                if (_diag.PendingVerifyUid is not null && _diag.VerifyStoredUid == _diag.PendingVerifyUid)
                {
                    // Only a uid matching the pending test counts; a late confirm of an earlier,
                    // abandoned test is ignored because the pending uid has changed.
                    st = st with { verified_at = DateTimeOffset.Now, verified_uid = _diag.PendingVerifyUid };
                    Save(st); _diag.VerifiedAt = st.verified_at; _diag.PendingVerifyUid = null;
                    _diag.Event("info", "Connection test passed: a test record went from this PC to talvavio.com and was confirmed stored.");
                }

                // --- manual test request (tray button) — OR ONE automatic test after activation ---
                bool manual = Interlocked.Exchange(ref _requested, 0) == 1 || ControlSignals.TakeVerify();
                // Auto runs only while never verified, registered, with at least one good
                // heartbeat and no test in flight, and at most once per hour after a failure.
                // A pass kept only in memory (state file not writable) also counts as verified.
                bool auto = st.verified_at is null && _diag.VerifiedAt is null && _diag.Registered
                    && _diag.LastHeartbeatOkAt is not null                      // activation in
                    && _diag.PendingVerifyUid is null
                    && (_diag.VerifyFailedAt is null                            // never tried, OR…
                        || DateTimeOffset.Now - _diag.VerifyFailedAt.Value > TimeSpan.FromHours(1)); // …the last attempt failed over an hour ago
                // Reading manual first consumes the request even when the Registered check below
                // then skips it.
                if (!manual && !auto) continue;
                if (!_diag.Registered) continue;

                // Send to the server already assigned — that's talvavio.com (test sent via normal talvavio URL).
                var ingestUrl = _snapshot.Current.Select(c => TapConfig.From(c).IngestUrl).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u))
                           ?? "https://talvavio.com/app/api/connect/ingest.php";
                // Guid makes each test uid unique, so confirmations from different runs or PCs
                // cannot match.
                var uid = $"{Environment.MachineName}-verify-{Guid.NewGuid():N}";
                // Set before Enqueue so a fast confirmation is not missed; cleared again if
                // Enqueue fails.
                _diag.PendingVerifyUid = uid; _diag.VerifyStartedAt = DateTimeOffset.Now;
                var item = new RawForwarder.SpoolItem(0, "hl7v2", TestMessage(uid), "verify", ingestUrl, DateTimeOffset.Now, "")
                           { uid = uid, test = true };
                if (!_fwd.Enqueue(item))
                {
                    _diag.PendingVerifyUid = null;
                    _diag.Event("error", "Connection test: could not save the test record on this PC.");
                    continue;
                }
                _diag.Event("info", "Connection test started (test record saved on this PC; waiting for talvavio.com to confirm).");
            }
            catch (Exception ex) { _log.LogDebug(ex, "verify"); }
        }
    }
}
