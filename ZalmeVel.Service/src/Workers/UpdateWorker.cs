using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalmeVel.Core;
using ZalmeVel.Outbox;

namespace ZalmeVel.Service.Workers {
    /// <summary>Downloads a newer agent installer offered by the control plane and verifies its checksum
    /// and signature. It runs the installer silently inside the update window, or on request, once no
    /// analyzer data is flowing. A rollback guard is armed first.</summary>
    public sealed partial class UpdateWorker : BackgroundService {
        private readonly Cloud.TalvaVioApiClient _api;
        private readonly ILogger<UpdateWorker> _log;
        private readonly ConnectionSnapshot _snapshot;
        private readonly Tap.AgentDiagnostics _diag;
        private readonly UpdateState _state;
        private bool _nowPending;
        public UpdateWorker(Cloud.TalvaVioApiClient api, ILogger<UpdateWorker> log, ConnectionSnapshot snapshot, Tap.AgentDiagnostics diag, UpdateState state)
        { _api = api; _log = log; _snapshot = snapshot; _diag = diag; _state = state; }

        /// <summary>Folder holding downloaded installers and the update state files.</summary>
        public static string UpdatesDir => AgentPaths.Updates;
        /// <summary>
        /// Created on every read, so callers can write into it without checking; the startup sweep
        /// and each install both go through here.
        /// </summary>
        private static string RunDir { get { string d = Path.Combine(UpdatesDir, "run"); Directory.CreateDirectory(d); return d; } }
        private static string PendingFile => Path.Combine(UpdatesDir, "pending.json");
        private static string HashesFile => Path.Combine(UpdatesDir, "hashes.json");
        private static string GuardTask => "ZalmeVelRollback";

        /// <summary>
        /// The rollback guard fires from about 4 minutes after arming and repeats every 4 minutes
        /// for 20, so staying up this long outlives every run of it before it is removed.
        /// </summary>
        internal static readonly TimeSpan HealthyFor = TimeSpan.FromMinutes(15);

        protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
            // Bookkeeping failures are only logged at debug level, so a damaged pending.json never
            // stops update checks.
            try { await FinishPreviousUpdateAsync(stoppingToken); } catch (Exception ex) { _log.LogDebug(ex, "post-update bookkeeping"); }

            DateTimeOffset started = DateTimeOffset.Now;
            bool disarmed = false;
            while (!stoppingToken.IsCancellationRequested) {
                // Once we've been healthy for a while, the rollback guard has done its job:
                // remove it and remember the installer of the running version.
                if (!disarmed && DateTimeOffset.Now - started >= HealthyFor && _diag.SpoolProblem == null) {
                    Disarm();
                    disarmed = true;
                    // Runs only after disarming, so the running build's own installer is trusted
                    // as a rollback target only once it has stayed up for HealthyFor.
                    RememberCurrentInstaller();
                }
                try { await TickAsync(stoppingToken); _diag.UpdateInfo = _state.Snapshot(); }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { _log.LogWarning(ex, "Update check failed"); _state.LastError = ex.Message; }
                // Re-check the offered update every 30 s, so an operator's "Apply update" lands within seconds.
                try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); } catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>Returns why an offer is refused, or null if it may be downloaded.</summary>
        internal static string? Validate(UpdateOffer? u) {
            // Each refusal string is stored with MarkFailed and shown in an event, so it must stay
            // short and readable.
            if (u is null) return "no offer";
            if (string.IsNullOrWhiteSpace(u.version) || !VersionRx.IsMatch(u.version)) return "bad version";
            if (!Security.TrustedHosts.IsTrusted(u.url, out string why)) return "installer address refused: " + why;
            // Exactly 64 hex digits, the length of a SHA-256 digest; surrounding whitespace is
            // allowed here and trimmed later.
            if (string.IsNullOrWhiteSpace(u.sha256) || !Regex.IsMatch(u.sha256.Trim(), "^[0-9a-fA-F]{64}$")) return "no checksum";
            return null;
        }

        /// <summary>Accepted version format: digits only, two to four parts, before the string becomes
        /// a file name or shows up in an event.</summary>
        private static readonly Regex VersionRx = new(@"^\d{1,4}(\.\d{1,5}){1,3}$");

        /// <summary>
        /// One pass: a download when the offer isn't ready yet, then an install if the window and
        /// activity rules allow it. Most calls return early.
        /// </summary>
        private async Task TickAsync(CancellationToken ct) {
            UpdateOffer? u = _state.Offered;
            if (u is null || string.IsNullOrWhiteSpace(u.version) || string.IsNullOrWhiteSpace(u.url)) return;
            // Equal or older offers are ignored without an event, so an offer matching the running
            // version causes no noise.
            if (!IsNewer(u.version, ThisAssembly.Version)) return;

            string? reject = Validate(u);
            if (reject != null) {
                // Reports a refused offer once while FailedRecently holds, rather than every 30 s.
                if (!_state.FailedRecently(u.version)) {
                    _state.MarkFailed(u.version, reject);
                    _diag.Event("warn", $"Update {u.version} refused: {reject}.");
                }
                return;
            }
            // Validate passed, so version, url and sha256 are known not to be blank here.
            string version = u.version!, url = u.url!;
            string sha = u.sha256!.Trim().ToLowerInvariant();
            // The version has already matched VersionRx, so only digits and dots reach this file
            // name.
            string file = Path.Combine(UpdatesDir, $"ZalmeVel-Setup-{version}.exe");

            if (!_state.Ready(version)) {
                // The same back-off covers checksum, signature and network failures, since all of
                // them go through MarkFailed.
                if (_state.FailedRecently(version)) return;  // don't hammer a download that keeps failing
                _state.Phase = $"downloading {version}";
                try {
                    await DownloadAsync(url, file, ct);
                    string got = Sha256Of(file);
                    if (!string.Equals(got, sha, StringComparison.OrdinalIgnoreCase)) {
                        try { File.Delete(file); } catch { }
                        _state.MarkFailed(version, "checksum mismatch");
                        // Only 12 hex characters of each hash go into the event, enough to tell
                        // them apart.
                        _diag.Event("warn", $"Update {version}: downloaded installer failed its SHA-256 check and was deleted (expected {sha[..12]}…, got {got[..12]}…).");
                        _log.LogWarning("Update {V}: checksum mismatch", version);
                        return;
                    }
                    var sig = Security.Authenticode.Check(file);
                    // An invalid signature always rejects the file; an unsigned file passes here
                    // and is caught below only when the offer says signed.
                    if (sig.Signed && !sig.Valid) {
                        try { File.Delete(file); } catch { }
                        _state.MarkFailed(version, "invalid signature: " + sig.Detail);
                        _diag.Event("warn", $"Update {version}: the installer's digital signature is not valid ({sig.Detail}); deleted.");
                        return;
                    }
                    if (u.signed == true && !sig.Valid) {
                        try { File.Delete(file); } catch { }
                        _state.MarkFailed(version, "expected a signed installer");
                        _diag.Event("warn", $"Update {version}: talvavio.com said this release is signed but the download is not; deleted.");
                        return;
                    }
                    // Hashes are only recorded after checksum and signature pass; StillVerified
                    // relies on this record to pick rollback targets.
                    RecordHash(file, got);
                    _state.MarkReady(version, file);
                    _diag.Event("info", $"Update {version} downloaded and verified; will install {(u.now ? "now" : $"in the quiet window ({u.window_start ?? "01:00"}–{u.window_end ?? "04:00"}) when no analyzer data is flowing.")}");
                }
                // A stop of the service is no failure; its cancellation ends the loop in ExecuteAsync.
                catch (Exception ex) when (!ct.IsCancellationRequested) {
                    _state.MarkFailed(version, ex.Message);
                    _diag.Event("warn", $"Update {version}: download failed — {ex.Message}");
                    return;
                }
            }

            // Quiet hours: unless forced, wait for the update window and for 10 minutes without analyzer activity.
            bool force = u.now || TakeUpdateNow();
            DateTimeOffset? lastRx = _diag.LastAnalyzerMessageAt();
            if (!force) {
                if (!InWindow(u.window_start ?? "01:00", u.window_end ?? "04:00")) {
                    _state.Phase = $"{version} ready; waiting for the update window";
                    return;
                }
                // A null lastRx means no analyzer message has been recorded, and the install does
                // not wait for it.
                if (lastRx is DateTimeOffset rx && DateTimeOffset.Now - rx < TimeSpan.FromMinutes(10)) {
                    _state.Phase = $"{version} ready; analyzer busy, waiting";
                    return;
                }
            }
            else if (lastRx is DateTimeOffset rx && DateTimeOffset.Now - rx < TimeSpan.FromSeconds(60)) {
                // "Apply now" while a run is in progress shouldn't interrupt the test it's mid-way through.
                _nowPending = true;
                _state.Phase = $"{version}: installing as soon as the analyzer has been quiet for a minute";
                return;
            }
            // Cleared only when installation actually proceeds, so a forced request is never lost
            // while it waits.
            _nowPending = false;

            // Run a copy under a fresh name and re-check its hash and signature, so the installer
            // can't be swapped between the check and the run.
            string staging = RunDir;
            // A new GUID name per attempt means a leftover or locked copy can't be reused; old
            // copies are swept on the next startup.
            string run = Path.Combine(staging, $"setup-{version}-{Guid.NewGuid():N}.exe");
            File.Copy(file, run, overwrite: true);
            string onStage = Sha256Of(run);
            var sig2 = Security.Authenticode.Check(run);
            if (!string.Equals(onStage, sha, StringComparison.OrdinalIgnoreCase)
                || (sig2.Signed && !sig2.Valid) || (u.signed == true && !sig2.Valid)) {
                // Both copies are deleted, so the next tick downloads again instead of trusting
                // the cached file.
                try { File.Delete(run); File.Delete(file); } catch { }
                _state.MarkFailed(version, "installer changed after download");
                _diag.Event("error", $"Update {version}: the installer no longer matches what was downloaded; not run.");
                return;
            }

            _state.Phase = $"installing {version}";
            // Chosen before pending.json is written so the rollback target goes into that record.
            string? prevInstaller = PreviousInstaller();
            // Written before the installer starts; if it is present at the next startup,
            // FinishPreviousUpdateAsync knows an update was attempted.
            await File.WriteAllTextAsync(PendingFile,
                JsonSerializer.Serialize(new { from = ThisAssembly.Version, to = version, started = DateTimeOffset.Now, rollback = prevInstaller }), ct);
            _diag.Event("info", $"Updating agent {ThisAssembly.Version} → {version} (installer runs silently; the service restarts in about a minute).");
            // Reporting is best-effort: an unreachable control plane must not block the install.
            try { await _api.ReportEventAsync(new { events = new[] { new { type = "agent_update_started", occurred_at = DateTimeOffset.Now, from = ThisAssembly.Version, to = version } } }, ct); } catch { }

            // Arm the rollback guard before starting the installer.
            if (prevInstaller != null && !ArmGuard(prevInstaller))
                _diag.Event("warn", "Rollback guard could not be created; updating without it.");

            var psi = new ProcessStartInfo(run, "/S") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = staging };
            // Not awaited, because the installer is expected to stop this service while it runs.
            Process.Start(psi);
            // The installer stops the service and may end this process; wait before the next tick.
            await Task.Delay(TimeSpan.FromMinutes(3), ct);
        }

        /// <summary>Takes the "Apply update now" signal, or a request left pending by an earlier tick.</summary>
        private bool TakeUpdateNow() => Control.ControlSignals.TakeUpdateNow() || _nowPending;

        /// <summary>If <c>pending.json</c> is still here on startup, the previous run started an update. This
        /// records whether the new version took effect and reports it.</summary>
        private async Task FinishPreviousUpdateAsync(CancellationToken ct) {
            // Staged installer copies from earlier runs are no longer needed.
            try { foreach (string f in Directory.GetFiles(RunDir)) File.Delete(f); } catch { }
            // No pending file means the last run did not start an update, so there is nothing to
            // report.
            if (!File.Exists(PendingFile)) return;
            string? from = null, to = null;
            // A corrupt or partial file leaves `to` null and is then discarded without a report.
            try { using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(PendingFile, ct)); from = doc.RootElement.GetProperty("from").GetString(); to = doc.RootElement.GetProperty("to").GetString(); } catch { }
            // Deleted before the result is reported, so a crash here can't report the same outcome
            // twice.
            try { File.Delete(PendingFile); } catch { }
            if (to == null) return;

            // Success means the service came back reporting exactly the target version.
            bool ok = string.Equals(to, ThisAssembly.Version, StringComparison.OrdinalIgnoreCase);
            _diag.Event(ok ? "info" : "warn", ok
                ? $"Updated to {ThisAssembly.Version} (from {from}). Rollback stays ready for {HealthyFor.TotalMinutes:0} minutes."
                : $"Update to {to} did not take effect; running {ThisAssembly.Version}.");
            _state.LastResult = ok ? $"updated to {to} at {DateTimeOffset.Now:yyyy-MM-dd HH:mm}" : "update to " + to + " failed; running " + ThisAssembly.Version;
            // Blocks an immediate retry of a version that installed but didn't take.
            if (!ok) _state.MarkFailed(to, "service came back on the old version");
            Prune();
            try { await _api.ReportEventAsync(new { events = new[] { new { type = ok ? "agent_updated" : "agent_update_failed", occurred_at = DateTimeOffset.Now, from, to, current = ThisAssembly.Version } } }, ct); } catch { }
        }

        /// <summary>Keeps the two newest installers and deletes the rest.</summary>
        internal static void Prune() {
            try {
                // Sorted by parsed version, not by name, so "10.0" ranks above "9.0"; names that
                // won't parse sort as 0.0 and go first.
                foreach (string old in Directory.GetFiles(UpdatesDir, "ZalmeVel-Setup-*.exe")
                                                .OrderByDescending(f => ParseVersion(VersionOf(f))).Skip(2))
                    File.Delete(old);
            } catch { }
        }

        /// <summary>Records the hash of the installer this build shipped with (named for its own
        /// version), so it can serve as a rollback target and so a file sitting in this folder that
        /// we don't recognise is never trusted.</summary>
        private void RememberCurrentInstaller() {
            try {
                string mine = Path.Combine(UpdatesDir, $"ZalmeVel-Setup-{ThisAssembly.Version}.exe");
                // Never overwrites an existing entry, so a file swapped in later can't take over a
                // recorded hash.
                if (File.Exists(mine) && !Hashes().ContainsKey(Path.GetFileName(mine)))
                    RecordHash(mine, Sha256Of(mine));
            } catch { }
        }
    }
}
