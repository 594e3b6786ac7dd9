/*
 * Runs the configurator window, which talks to a background agent service in two ways: JSON
 * requests over the control pipe (ControlPipe.SendAsync, wrapped by Ask), and JSON files the agent
 * writes, which are read straight from disk. Two DispatcherTimers poll those files: the status
 * snapshot every 5 seconds in RefreshStatus, and the diagnostics report every 2 seconds in
 * RefreshCheck. Button handlers send actions such as register, diagnostics, verify or undo, then
 * read the reply with Ok, NeedsAdmin and Err. StartCheck and RefreshCheck share _checkAskedAt to
 * tell a fresh report from an old one, and _shownAt lets RefreshCheck skip a report it has already
 * drawn. The _hindi flag picks the language of most labels and banners, and closing the window
 * only hides it, so the timers keep running.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Control;
using ZalmeVel.Service.Workers;
using ZalmeVel.Service.Diag;

namespace ZalmeVel.Configurator;

public partial class MainWindow : Window
{
    /// <summary>
    /// Calls RefreshStatus every 5 seconds. Nothing in this class stops it, so it keeps polling
    /// while the window is hidden.
    /// </summary>
    private readonly DispatcherTimer _statusTimer;
    private readonly DispatcherTimer _checkTimer;
    /// <summary>
    /// Key of the last diagnostics report drawn: its "at" time in round-trip format followed by the
    /// language flag as "True" or "False". A new report or a language switch changes the key; an
    /// identical poll does not.
    /// </summary>
    private string _shownAt = "";
    /// <summary>
    /// Language flag flipped by LangButton_Click. Most banners, labels and instructions read it;
    /// some dialogs and errors stay English.
    /// </summary>
    private bool _hindi;
    /// <summary>
    /// Set only after the service accepts a diagnostics request. While it is non-null, RefreshCheck
    /// waits for a report stamped after this time and gives up after 90 seconds with no file or 120
    /// seconds with only an old report.
    /// </summary>
    private DateTimeOffset? _checkAskedAt;

    /// <summary>
    /// ShowStoredRegistrationState is async void and is not awaited, so its ping reply can arrive
    /// after the first RefreshStatus. It may then replace the banner RefreshStatus set until the
    /// next 5-second tick.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        VersionText.Text = "Configurator v" + ThisAssemblyVersion();
        ApiBaseBox.Text = TalvaVioApiClient.DefaultBase;
        ShowStoredRegistrationState();
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _statusTimer.Tick += (_, _) => RefreshStatus();
        _statusTimer.Start();
        // First pass runs now, so the status box is filled without waiting for the first tick.
        RefreshStatus();

        // fast check poller: picks up results almost immediately
        _checkTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _checkTimer.Tick += (_, _) => RefreshCheck();
        _checkTimer.Start();
        // Shows whatever diagnostics report already exists, without waiting for a new check.
        RefreshCheck(force: true);

        // hide instead of closing
        Closing += (_, ev) => { ev.Cancel = true; Hide(); };
    }

    /// <summary>
    /// Each tone maps to the same background, border and text colours in both SetRegistrationState
    /// and SetBanner.
    /// </summary>
    private enum Tone { Neutral, Success, Error }

    /// <summary>
    /// Paints the registration banner. With pulse, the background fades to a light green and back
    /// (0.35 s each way) three times, about 2.1 s in all. FillBehavior.Stop then puts the tone's
    /// own colour back.
    /// </summary>
    private void SetRegistrationState(string text, Tone tone, bool pulse = false)
    {
        var (bg, border, fg) = tone switch
        {
            Tone.Success => ("#DCFCE7", "#16A34A", "#14532D"),
            Tone.Error => ("#FEE2E2", "#DC2626", "#7F1D1D"),
            _ => ("#F3F4F6", "#D1D5DB", "#374151")
        };
        var from = (Color)ColorConverter.ConvertFromString(bg);
        RegistrationBanner.Background = new SolidColorBrush(from);
        RegistrationBanner.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(border));
        RegistrationStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fg));
        RegistrationStatus.Text = text;

        if (pulse)
        {
            var animation = new System.Windows.Media.Animation.ColorAnimation
            {
                From = from,
                To = (Color)ColorConverter.ConvertFromString("#4ADE80"),
                Duration = TimeSpan.FromSeconds(0.35),
                AutoReverse = true,
                RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(3),
                FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
            };
            RegistrationBanner.Background.BeginAnimation(SolidColorBrush.ColorProperty, animation);
        }
    }

    /// <summary>
    /// Asks the service for its stored state with a short 5-second ping. A null reply means the
    /// pipe gave nothing back, so only the error banner is shown.
    /// </summary>
    private async void ShowStoredRegistrationState()
    {
        var r = await Ask(new { action = "ping" }, 5);
        if (r is null)
        {
            SetRegistrationState("The agent service is not running yet. Use Restart Agent, then reopen this window.", Tone.Error, pulse: false);
            return;
        }
        // The try covers a non-string api_base, where GetString throws; the box then keeps its
        // default base address.
        try
        {
            if (r.RootElement.TryGetProperty("api_base", out var apiBase))
                ApiBaseBox.Text = apiBase.GetString() ?? ApiBaseBox.Text;
        }
        catch { }
        // Only a JSON true counts as registered. A missing flag, false or "true" as a string all
        // show the not-registered text.
        if (r.RootElement.TryGetProperty("registered", out var reg) && reg.ValueKind == JsonValueKind.True)
            SetRegistrationState("This computer is registered. Paste a code here only to move it to a different laboratory.", Tone.Success, pulse: false);
        else
            SetRegistrationState("Not registered yet. Paste the registration code above, then click Register.", Tone.Neutral, pulse: false);
    }

    // ---------- Pipe plumbing ----------

    private static async Task<JsonDocument?> Ask(object req, int seconds = 10)
    {
        // Any exception from the pipe call turns into null. Callers treat null as "service not
        // running" (see Err), so this task never faults and t.Result in the continuations below is
        // always safe to read.
        try { return await ControlPipe.SendAsync(req, TimeSpan.FromSeconds(seconds)); }
        catch { return null; }
    }
    /// <summary>
    /// Success needs "ok" to be the JSON literal true. A string "true" or the number 1 counts as
    /// failure.
    /// </summary>
    private static bool Ok(JsonDocument? d) => d is not null && d.RootElement.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
    /// <summary>
    /// The reply code "admin_required" marks a request the service refused without elevation;
    /// callers then offer an elevated relaunch.
    /// </summary>
    private static bool NeedsAdmin(JsonDocument? d) => d is not null && d.RootElement.TryGetProperty("code", out var c) && c.GetString() == "admin_required";
    private void OfferElevation(string why)
    {
        var r = MessageBox.Show(why + "\n\nOpen ZalmeVel as administrator now?",
            "ZalmeVel", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Relaunches only if the user answers Yes; No leaves the window as it is.
        if (r == MessageBoxResult.Yes) ((App)Application.Current).RelaunchElevated();
    }
    /// <summary>
    /// Null becomes the not-running message. Otherwise "error" is shown via ToString, which gives
    /// the raw text of a string or the JSON text of any other value; a reply without it gives
    /// "unknown error".
    /// </summary>
    private static string Err(JsonDocument? d) => d is null ? "The agent service is not running. Start it (Restart Agent) and try again." : d.RootElement.TryGetProperty("error", out var e) ? e.ToString() : "unknown error";

    // ---------- Register ----------

    private async void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        // The code is trimmed first, so a whitespace-only paste is rejected before any pipe call.
        var code = CodeBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(code)) { SetRegistrationState("Please paste a registration code.", Tone.Error, false); return; }
        // The button stays disabled while the request is in flight, so a second click cannot send
        // a second registration. The finally turns it back on for every path, including the early
        // returns.
        RegisterButton.IsEnabled = false;
        SetRegistrationState("Contacting cloud...", Tone.Neutral, false);
        try
        {
            // Allows 45 seconds instead of the default 10, because the service contacts the cloud
            // for this request.
            var r = await Ask(new { action = "register", code }, 45);
            // On failure the banner shows the error, and if the service needs elevation the same
            // text is offered as a reason to relaunch.
            if (!Ok(r)) { SetRegistrationState(Err(r), Tone.Error, false); if (NeedsAdmin(r)) OfferElevation(Err(r)); return; }
            // Falls back to 0 when agent_id is missing or is a number that is not a whole 64-bit
            // value, e.g. 12.5.
            var agentId = r!.RootElement.TryGetProperty("agent_id", out var a) && a.TryGetInt64(out var id) ? id : 0;
            // The code is cleared only on success, so after a failed attempt it stays in the box
            // for a retry.
            CodeBox.Clear();
            SetRegistrationState($"Registered as agent #{agentId}. Starting the agent...", Tone.Neutral, pulse: false);
            // A failed restart does not stop the success banner and the connection check after a
            // registration the cloud has already accepted; the banner and dialog then say so.
            var agent = "the agent is running";
            // A failed restart only changes the wording in the banner and dialog; it does not undo
            // the registration.
            try { await ((App)Application.Current).RestartHostAsync(); } catch { agent = "the agent could not be started (use Restart Agent)"; }
            SetRegistrationState($"Registration complete. This computer is registered as agent #{agentId} and {agent}.", Tone.Success, pulse: true);
            // Starts a diagnostics run right away, so the check banner reflects the new
            // registration.
            StartCheck();
            MessageBox.Show($"Registration complete.\n\nThis computer is now registered as agent #{agentId}, " +
                            $"and {agent}.\n\nYou do not need to enter the registration code again.",
                            "ZalmeVel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        catch (Exception ex) { SetRegistrationState("Registration error: " + ex.Message, Tone.Error, false); }
        finally { RegisterButton.IsEnabled = true; }
    }

    private async void SaveEndpointButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the trimmed address is sent; the service decides whether to accept it.
        var r = await Ask(new { action = "set_endpoint", api_base = ApiBaseBox.Text.Trim() });
        if (Ok(r))
            MessageBox.Show("Cloud address saved. Restart the agent for it to take effect.", "ZalmeVel", MessageBoxButton.OK, MessageBoxImage.Information);
        else if (NeedsAdmin(r)) OfferElevation(Err(r));
        else MessageBox.Show("Not saved: " + Err(r) + "\n\nOnly https://…talvavio.com addresses are accepted.", "ZalmeVel", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Asks for confirmation, then sends update_now without awaiting it. The continuation runs on a
    /// pool thread and uses Dispatcher.Invoke to reach the controls.
    /// </summary>
    private void UpdateNowButton_Click(object sender, RoutedEventArgs e)
    {
        var msg = _hindi
            ? "अभी अपडेट करें? एजेंट सर्विस लगभग एक मिनट के लिए रुकेगी।"
            : "Install the update now? The agent service restarts for about a minute; registration and settings are kept.";
        if (MessageBox.Show(msg, "ZalmeVel", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _ = Ask(new { action = "update_now" }).ContinueWith(t => Dispatcher.Invoke(() =>
        {
            if (Ok(t.Result))
            {
                // Disabled and relabelled. RefreshStatus changes the label only while the button
                // is enabled, so "Updating…" stays in place.
                UpdateNowButton.IsEnabled = false;
                UpdateNowButton.Content = _hindi ? "अपडेट हो रहा है…" : "Updating…";
            }
            else
                MessageBox.Show("Could not start the update: " + Err(t.Result), "ZalmeVel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }));
    }

    private async void RestartServiceButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The restart is handled by App; any exception it throws is shown in the warning
            // below.
            await ((App)Application.Current).RestartHostAsync();
            MessageBox.Show("Agent restarted.", "ZalmeVel", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Couldn't restart the agent.\n\n" + ex.Message, "ZalmeVel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ---------- Status (file read — works even if pipe is busy) ----------

    private void RefreshStatus()
    {
        // Reads the snapshot file from disk instead of the pipe. Three separate parse passes build
        // a text header; each swallows its own errors, so a bad section only drops its part of the
        // header. The raw JSON is always shown below it.
        try
        {
            var path = StatusReporter.Path;
            // No file yet: a hint is shown in place of the JSON, and the banners are left as they
            // are.
            if (!File.Exists(path)) { StatusBox.Text = "The agent has not written a status snapshot yet.\n\nIt should appear within ~15 seconds of startup. Use Restart Agent if needed."; return; }
            var json = File.ReadAllText(path);

            // agent version badge: agent_version and the update the service has on offer
            string advisory = "";
            // First pass: the update badge and the Update now button.
            try
            {
                using var d = JsonDocument.Parse(json);
                var root = d.RootElement;
                string? ver = null, offered = null, phase = null;
                if (root.TryGetProperty("agent_version", out var av)) ver = av.GetString();
                if (root.TryGetProperty("update", out var updEl) && updEl.ValueKind == JsonValueKind.Object)
                {
                    if (updEl.TryGetProperty("offered", out var os) && os.ValueKind == JsonValueKind.String) offered = os.GetString();
                    if (updEl.TryGetProperty("phase", out var pe) && pe.ValueKind == JsonValueKind.String) phase = pe.GetString();
                }
                // Ready needs both an offered version and a phase containing "ready" in any case,
                // e.g. "download_ready". A phase of "downloading" keeps the button hidden.
                bool ready = offered != null && phase != null && phase.Contains("ready", StringComparison.OrdinalIgnoreCase);

                UpdateNowButton.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
                // The label is not touched while the button is disabled after an update request.
                if (ready && UpdateNowButton.IsEnabled)
                    UpdateNowButton.Content = (_hindi ? "अभी अपडेट करें " : "Update now to ") + offered;
                // The version line changes only when an update is offered; otherwise it keeps the
                // "Configurator v…" text from the constructor.
                if (offered is not null)
                    VersionText.Text = $"Agent {ver} — update {offered} {(ready ? "ready" : (phase ?? "available"))}";
            }
            catch { /* ignore */ }

            // plain-language bridge summary up front
            try
            {
                using var d = JsonDocument.Parse(json);
                if (d.RootElement.TryGetProperty("summary", out var sum) && sum.ValueKind == JsonValueKind.Array)
                {
                    // Every summary entry becomes a bullet line. A non-string entry throws, and
                    // the catch then skips this whole pass.
                    var lines = sum.EnumerateArray().Select(x => "• " + x.GetString()).ToList();
                    long qc = 0, seen = 0;
                    // Recognised QC messages and all messages seen are summed across listeners. A
                    // listener missing either counter ends this pass, and no STATUS header is
                    // shown.
                    if (d.RootElement.TryGetProperty("bridge", out var b) && b.TryGetProperty("listeners", out var ls))
                        foreach (var l in ls.EnumerateArray()) { qc += l.GetProperty("qc_forwarded").GetInt64(); seen += l.GetProperty("messages_seen").GetInt64(); }

                    // honest end-to-end delivery: did messages actually REACH talvavio.com?
                    long acked = 0;
                    bool delivering = false;
                    if (d.RootElement.TryGetProperty("bridge", out var bb) && bb.TryGetProperty("pipeline", out var p))
                    {
                        // Acknowledged means stored plus duplicates, e.g. 40 stored and 2
                        // duplicates give 42. A missing counter counts as 0.
                        acked = (p.TryGetProperty("stored", out var s) ? s.GetInt64() : 0)
                              + (p.TryGetProperty("duplicates", out var du) ? du.GetInt64() : 0);
                        if (p.TryGetProperty("ready", out var r2) && r2.ValueKind == JsonValueKind.True) delivering = true;
                    }
                    // Precedence is: tested pipeline, then any acknowledgement, then locally
                    // recognised QC, then any traffic, then nothing. For example, pipeline not
                    // ready, acked 0 and qc 3 gives the "3 QC message(s) recognised" line.
                    string plain = delivering
                        ? $"READY — connection tested and QC results are stored on talvavio.com ({acked} since the agent started)."
                        : acked > 0
                            ? $"QC DATA IS FLOWING — {acked} QC message(s) confirmed stored on talvavio.com since the agent started."
                            : qc > 0
                                ? $"{qc} QC message(s) recognised and saved on this PC — waiting for talvavio.com to confirm it stored them."
                                : seen > 0
                                    ? "Analyzer is talking to this PC, but no QC result has been recognised yet."
                                    : "No analyzer data has reached this PC yet.";
                    // The header ends with a divider line before the raw details.
                    advisory = "STATUS: " + plain + "\n\n" + string.Join("\n", lines) + "\n\n" + new string('-', 60) + "\nDetails (for support):\n";
                    // The tone depends on a tested pipeline, acknowledgements and traffic only.
                    // Locally recognised but unconfirmed QC messages still show as neutral.
                    var tone = delivering || acked > 0 ? Tone.Success : seen > 0 ? Tone.Neutral : Tone.Error;
                    // Matches the raw JSON text, not a parsed property, so "registered": true
                    // anywhere in the file counts; spaces after the colon are allowed. Without a
                    // match the registration banner is left alone.
                    if (Regex.IsMatch(json, "\"registered\":\\s*true"))
                        SetRegistrationState(plain, tone, pulse: false);
                }
            }
            catch { }
            // When the snapshot was written — so a stopped agent is obvious, not "silently dead".
            try
            {
                using var d = JsonDocument.Parse(json);
                // Third pass: the time the agent wrote the snapshot, shown so a stale file is easy
                // to spot.
                if (d.RootElement.TryGetProperty("written_at", out var w) && w.TryGetDateTimeOffset(out var wat))
                {
                    var local = wat.ToLocalTime();
                    var off = local.Offset;
                    // Duration drops the sign, so it is added back by hand, e.g. an offset of 5 h
                    // 30 min gives "UTC+05:30" and minus 4 h gives "UTC-04:00".
                    string tz = (off < TimeSpan.Zero ? "-" : "+") + off.Duration().ToString(@"hh\:mm");
                    advisory += $"Last updated {local.ToString("dd MMM yyyy, HH:mm:ss")} (local time, UTC{tz})\n\n";
                }
            }
            catch { }
            // If every pass failed, the advisory is empty and only the raw JSON is shown.
            StatusBox.Text = advisory + json;
        }
        catch (Exception ex) { StatusBox.Text = "Could not read status: " + ex.Message; }
    }

    // ---------- Connection check ----------

    private void CheckButton_Click(object sender, RoutedEventArgs e) => StartCheck();

    /// <summary>
    /// Sends a diagnostics request. Only after the service accepts it does this mark a check as
    /// pending and disable the button; RefreshCheck then watches for the new report. A failed
    /// request leaves any earlier pending state unchanged.
    /// </summary>
    private void StartCheck()
    {
        _ = Ask(new { action = "diagnostics" }).ContinueWith(t => Dispatcher.Invoke(() =>
        {
            if (!Ok(t.Result)) { SetBanner("Could not start the check: " + Err(t.Result), Tone.Error); return; }
            // The time is taken when the reply arrives. RefreshCheck allows for 2 seconds of
            // difference when it compares this with the report's time.
            _checkAskedAt = DateTimeOffset.Now;
            CheckButton.IsEnabled = false;
            SetBanner(_hindi ? "जाँच हो रही है… (लगभग 30 सेकंड)" : "Checking… (about 30 seconds)", Tone.Neutral);
        }));
    }

    /// <summary>
    /// Toggles the language. The button labels here are set directly, and the diagnostics view is
    /// redrawn at once.
    /// </summary>
    private void LangButton_Click(object sender, RoutedEventArgs e)
    {
        _hindi = !_hindi;
        LangButton.Content = _hindi ? "English" : "हिंदी";
        CheckButton.Content = _hindi ? "कनेक्शन जाँचें" : "Check my connection";
        UndoButton.Content = _hindi ? "अपने-आप किए बदलाव वापस लें" : "Undo automatic changes";
        RefreshCheck(force: true);
    }

    private void VerifyButton_Click(object sender, RoutedEventArgs e)
    {
        // The banner only confirms that the request was accepted; the test result itself appears
        // in the status snapshot later.
        _ = Ask(new { action = "verify" }).ContinueWith(t => Dispatcher.Invoke(() =>
            SetBanner(Ok(t.Result)
                ? (_hindi ? "कनेक्शन टेस्ट शुरू — लगभग एक मिनट" : "Connection test started — the result shows in the status within about a minute.")
                : Err(t.Result), Ok(t.Result) ? Tone.Neutral : Tone.Error)));
    }

    private void SupportButton_Click(object sender, RoutedEventArgs e)
    {
        // The banner only reports that the service accepted the support_bundle request.
        _ = Ask(new { action = "support_bundle" }).ContinueWith(t => Dispatcher.Invoke(() =>
            SetBanner(Ok(t.Result)
                ? (_hindi ? "सपोर्ट फ़ाइल भेजी जा रही है (मरीज़ की जानकारी हटाकर)" : "Support file is being sent to TalvaVio (patient details removed).")
                : Err(t.Result), Ok(t.Result) ? Tone.Neutral : Tone.Error)));
    }

    private void UndoButton_Click(object sender, RoutedEventArgs e)
    {
        var msg = _hindi ? "एजेंट ने इस PC पर जो बदलाव किए थे (फ़ायरवॉल, स्लीप, सीरियल सेटिंग) वापस लें?"
                         : "Undo the changes the agent made on this PC (firewall rules, sleep setting, serial settings)?";
        // Nothing is sent unless the user answers Yes.
        if (MessageBox.Show(msg, "ZalmeVel", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _ = Ask(new { action = "undo" }).ContinueWith(t => Dispatcher.Invoke(() =>
        {
            if (Ok(t.Result)) SetBanner(_hindi ? "बदलाव वापस लिए जा रहे हैं…" : "Undoing… (takes a few seconds)", Tone.Neutral);
            else SetBanner(Err(t.Result), Tone.Error);
        }));
    }

    /// <summary>
    /// Same colours as SetRegistrationState, but it targets the check banner and never pulses.
    /// </summary>
    private void SetBanner(string text, Tone tone)
    {
        var (bg, border, fg) = tone switch
        {
            Tone.Success => ("#DCFCE7", "#16A34A", "#14532D"),
            Tone.Error => ("#FEE2E2", "#DC2626", "#7F1D1D"),
            _ => ("#F3F4F6", "#D1D5DB", "#374151")
        };
        CheckBanner.Background = Brush(bg);
        CheckBanner.BorderBrush = Brush(border);
        CheckBannerText.Foreground = Brush(fg);
        CheckBannerText.Text = text;
    }

    private void RefreshCheck(bool force = false)
    {
        // Read straight from disk on every 2-second tick.
        var path = DiagnosticsWorker.ReportPath;
        if (!File.Exists(path))
        {
            // the service didn't answer our "check now" request — say so, don't wait forever
            if (_checkAskedAt is { } asked && DateTimeOffset.Now - asked > TimeSpan.FromSeconds(90))
            {
                SetBanner(_hindi ? "एजेंट जवाब नहीं दे रहा। नीचे 'Restart Service' दबाएँ और फिर जाँचें।"
                                 : "The agent is not answering. Click 'Restart Service' below, then check again.", Tone.Error);
                CheckButton.IsEnabled = true;
                _checkAskedAt = null;
            }
            return;
        }
        try
        {
            // A missing "at" or "checks" property, or a half-written file, throws. The catch
            // ignores it, and the next tick tries again.
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var r = doc.RootElement;
            var at = r.GetProperty("at").GetDateTimeOffset();
            if (_checkAskedAt is { } asked)
            {
                // A report counts as new if it is no more than 2 seconds older than the request.
                // Example: request at 10:00:00; a report at 09:59:59 is new, one at 09:59:57 is
                // old.
                if (at < asked.AddSeconds(-2))        // still the OLD report
                {
                    // An old report that lasts more than 120 seconds ends the wait: the button is
                    // turned back on and the pending state is cleared.
                    if (DateTimeOffset.Now - asked > TimeSpan.FromSeconds(120))
                    { SetBanner(_hindi ? "जाँच पूरी नहीं हुई। 'Restart Service' दबाकर फिर कोशिश करें।"
                                       : "The check did not finish. Click 'Restart Service' and try again.", Tone.Error);
                      CheckButton.IsEnabled = true; _checkAskedAt = null; }
                    return;
                }
                // The first report of a pending check clears the pending state and always gets
                // drawn.
                _checkAskedAt = null;
                CheckButton.IsEnabled = true;
                force = true;   // this is a NEW report — never skip rendering it
            }

            var stamp = at.ToString("o") + _hindi;
            // An unchanged report in the same language is not drawn again.
            if (!force && stamp == _shownAt) return;
            _shownAt = stamp;

            Render(r, at);
        }
        catch { /* mid-write; next poll */ }
    }

    private void Render(JsonElement r, DateTimeOffset at)
    {
        // Sorted by Rank: fail, warn, fixed, pass, then anything else. OrderBy is stable, so
        // checks with the same status keep their order from the file.
        var checks = r.GetProperty("checks").EnumerateArray().ToList();
        checks = checks.OrderBy(c => Rank(Str(c, "status"))).ToList();

        // Example: 1 fail, 2 warn and 3 fixed give "3 thing(s) need attention, 3 fixed
        // automatically" in the error tone. Warnings with no failures use the neutral tone.
        int fails = checks.Count(c => Str(c, "status") == "fail");
        int warns = checks.Count(c => Str(c, "status") == "warn");
        int fixedN = checks.Count(c => Str(c, "status") == "fixed");
        string tStr = at.ToLocalTime().ToString("dd MMM yyyy, HH:mm");

        if (fails == 0 && warns == 0)
            SetBanner((_hindi ? "सब ठीक है" : "Everything looks fine")
                      + (fixedN > 0 ? (_hindi ? $" ({fixedN} चीज़ें अपने-आप ठीक की गईं)" : $" ({fixedN} thing(s) fixed automatically)") : "")
                      + " — " + tStr, Tone.Success);
        else
            SetBanner((_hindi ? $"{fails + warns} बात(ें) ध्यान देने लायक" : $"{fails + warns} thing(s) need attention")
                      + (fixedN > 0 ? (_hindi ? $", {fixedN} अपने-आप ठीक की गईं" : $", {fixedN} fixed automatically") : "")
                      + " — " + tStr, fails > 0 ? Tone.Error : Tone.Neutral);

        // Hidden first, so the card disappears when a newer report has neither list.
        InstructionCard.Visibility = Visibility.Collapsed;
        // Port changes take precedence over instructions; each entry becomes its own paragraph.
        if (r.TryGetProperty("port_changes", out var pcs) && pcs.ValueKind == JsonValueKind.Array && pcs.GetArrayLength() > 0)
        {
            var lines = pcs.EnumerateArray().Select(x =>
            {
                // L gives a number as Int32 text, a string as it is, and an empty string for a
                // missing key. Any other value throws, and RefreshCheck's catch skips the whole
                // render.
                string L(string k) => x.TryGetProperty(k, out var v) ? (v.ValueKind == JsonValueKind.Number ? v.GetInt32().ToString() : v.GetString()) : "";
                return _hindi
                    ? $"इस PC पर {L("program")} की LIS / Host सेटिंग खोलें और सिर्फ़ पोर्ट बदलें:\nIP: {L("host")}     Port: {L("from")} → {L("to")}\nसेव करें, फिर डिस्कनेक्ट करके दोबारा कनेक्ट करें। {L("lis_program")} पहले की तरह चलता रहेगा।"
                    : $"On this PC open the LIS / Host settings of {L("program")} and change only the port:\nIP: {L("host")}     Port: {L("from")} → {L("to")}\nSave, then disconnect and connect again. {L("lis_program")} keeps working — TalvaVio passes every message on to it.";
            });
            InstructionText.Text = string.Join("\n\n", lines);
            InstructionCard.Visibility = Visibility.Visible;
        }
        else if (r.TryGetProperty("instructions", out var ins) && ins.ValueKind == JsonValueKind.Array && ins.GetArrayLength() > 0)
        {
            // Only the first instruction entry is shown.
            var first = ins[0];
            string ip = Str(first, "host_ip");
            string port = first.TryGetProperty("port", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32().ToString() : "";
            InstructionText.Text = (_hindi
                ? "ये दो मान एनालाइज़र कंपनी के इंजीनियर को दें (वे एनालाइज़र की LIS सेटिंग में डालेंगे):\n"
                : "Give these 2 values to the analyzer company's engineer (they enter them in the analyzer's LIS settings):\n")
                + "IP: " + ip + "     Port: " + port;
            InstructionCard.Visibility = Visibility.Visible;
        }

        // The list is rebuilt from scratch on every render.
        CheckList.Children.Clear();
        foreach (var c in checks)
        {
            var status = Str(c, "status");
            // Any unknown status gets a grey "i".
            var (icon, color) = status switch
            {
                "fail" => ("✖", "#DC2626"),
                "warn" => ("!", "#D97706"),
                "fixed" => ("↻", "#2563EB"),
                "pass" => ("✔", "#16A34A"),
                _ => ("i", "#6B7280")
            };
            // The title and advice come from the fields of the current language; Str turns a
            // missing field into an empty string.
            var title = _hindi ? Str(c, "title_hi") : Str(c, "title_en");
            var advice = _hindi ? Str(c, "advice_hi") : Str(c, "advice_en");

            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var mark = new TextBlock { Text = icon, FontSize = 18, FontWeight = FontWeights.Bold, Width = 28, Foreground = Brush(color) };
            DockPanel.SetDock(mark, Dock.Left);
            row.Children.Add(mark);

            var stack = new StackPanel();
            // Only fail and warn titles are bold.
            stack.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = status is "fail" or "warn" ? FontWeights.Bold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrWhiteSpace(advice))
                stack.Children.Add(new TextBlock { Text = advice, FontSize = 13, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            row.Children.Add(stack);
            CheckList.Children.Add(row);
        }
    }

    /// <summary>
    /// Unknown statuses get the highest rank, so they sort last.
    /// </summary>
    private static int Rank(string st) => st switch { "fail" => 0, "warn" => 1, "fixed" => 2, "pass" => 3, _ => 4 };
    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
    /// <summary>
    /// Returns an empty string for a missing key or a non-string value, never null.
    /// </summary>
    internal static string Str(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Falls back to "0.1.0" when the assembly has no version.
    /// </summary>
    private static string ThisAssemblyVersion() => typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "0.1.0";
}
