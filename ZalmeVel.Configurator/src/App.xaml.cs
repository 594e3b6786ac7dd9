/*
 * Keeps one configurator per session as a tray app. A named mutex decides which process stays, and
 * a named auto-reset event lets later launches ask that process to show its window; a background
 * thread waits on the event and hands the request to the dispatcher. Unless ServiceInstalled
 * reports the service, an agent host runs in-process, and a control-pipe ping decides whether the
 * window opens at startup. A 20-second timer reads the status file and updates the tray when hold
 * rules appear or clear.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Hosting;
using ZalmeVel.Service;
using ZalmeVel.Service.Control;
using ZalmeVel.Service.Workers;
using Forms = System.Windows.Forms;

namespace ZalmeVel.Configurator;

public partial class App : Application
{
    private const string InstanceMutexName = @"Local\ZalmeVel.Configurator.SingleInstance";
    private const string ShowWindowEventName = @"Local\ZalmeVel.Configurator.ShowWindow";
    private Mutex? _instanceMutex;
    private EventWaitHandle? _showWindowSignal;
    private IHost? _host;
    private Forms.NotifyIcon? _tray;
    private DispatcherTimer? _holdTimer;
    /// <summary>
    /// Hold-rule texts last announced, joined with "|". An empty string means no hold is shown, so
    /// a balloon appears only when the set of rules changes.
    /// </summary>
    private string _holdShown = "";

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Asking for initial ownership makes "created" true only when this call made the mutex;
        // otherwise this process does not own it yet.
        _instanceMutex = new Mutex(true, InstanceMutexName, out var created);

        // An elevated relaunch waits for the previous instance to release the mutex.
        if (!created && e.Args.Contains("--elevated"))
        {
            // This gains ownership if the previous instance releases within 10 seconds. An
            // abandoned mutex is still acquired, so it counts as created.
            try { created = _instanceMutex!.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { created = true; }
        }

        if (!created)
        {
            // Ask the resident instance to surface itself, then exit.
            try
            {
                if (EventWaitHandle.TryOpenExisting(ShowWindowEventName, out var signal))
                    using (signal)
                        signal.Set();
            }
            catch { }

            // The mutex was never owned here, so it is disposed without release. Nulling it keeps
            // OnExit from trying to release it.
            _instanceMutex!.Dispose();
            _instanceMutex = null;
            Shutdown();
            return;
        }

        // Only the owning instance creates the event. Auto-reset means each Set wakes one wait, so
        // ShowMain runs once per request.
        _showWindowSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowWindowEventName);
        new Thread(WaitForShowWindowRequests) { IsBackground = true, Name = "show-window-signal" }.Start();

        _tray = new Forms.NotifyIcon { Text = "ZalmeVel", Icon = System.Drawing.SystemIcons.Application, Visible = true };
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open Configurator", null, (_, _) => ShowMain());
        menu.Items.Add("Exit", null, (_, _) => ExitApp());
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowMain();

        _holdTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _holdTimer.Tick += (_, _) => CheckHold();
        _holdTimer.Start();

        // Fallback bridge host (service install supersedes it).
        await StartHostAsync();

        var registered = false;
        try
        {
            // A failed, timed-out or malformed ping leaves registered false, and the window opens.
            using var reply = await ControlPipe.SendAsync(new { action = "ping" }, TimeSpan.FromSeconds(8));
            registered = reply.RootElement.TryGetProperty("registered", out var value)
                && value.ValueKind == System.Text.Json.JsonValueKind.True;
        }
        catch
        {
            registered = false;
        }

        if (!registered || e.Args.Contains("--elevated"))
            ShowMain();
    }

    private void WaitForShowWindowRequests()
    {
        var signal = _showWindowSignal;
        if (signal is null) return;

        while (true)
        {
            try
            {
                // This blocks until another launch sets the event. When OnExit disposes the
                // handle, the wait throws and the catch ends the thread.
                if (!signal.WaitOne()) break;
                Dispatcher.Invoke(ShowMain);
            }
            catch { break; }
        }
    }

    public static bool ServiceInstalled
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            // An existing key counts as installed. Any registry failure reads as not installed, so
            // a host is started.
            try { using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\ZalmeVel"); return key is not null; }
            catch { return false; }
        }
    }

    private async Task StartHostAsync()
    {
        if (ServiceInstalled) return;
        try
        {
            _host = AgentHostFactory.Create(windowsService: false);
            await _host.StartAsync();
        }
        catch (Exception ex)
        {
            // A host that failed to start is dropped, and the tray says why no bridge runs.
            try { _host?.Dispose(); } catch { }
            _host = null;
            _tray?.ShowBalloonTip(15000, "ZalmeVel", "The agent could not start on this PC: " + ex.Message, Forms.ToolTipIcon.Warning);
        }
    }

    /// <summary>Restart the fallback host after settings/mappings change (no-op under the service).</summary>
    public async Task RestartHostAsync()
    {
        if (ServiceInstalled) return;
        // The old host is stopped and disposed before a new one is created, so two hosts never run
        // at once.
        if (_host is not null) { await _host.StopAsync(); _host.Dispose(); _host = null; }
        await StartHostAsync();
        // StartHostAsync swallows start failures, so a null host is the only sign of failure. It
        // is turned into an exception for the caller.
        if (_host is null) throw new InvalidOperationException("The agent could not start on this PC.");
    }

    private void CheckHold()
    {
        if (_tray is null) return;
        try
        {
            var path = StatusReporter.Path;
            if (!File.Exists(path)) return;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            var rules = new List<string>();
            if (doc.RootElement.TryGetProperty("bridge", out var bridge)
                && bridge.TryGetProperty("hold", out var holdDigest)
                && holdDigest.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var entry in holdDigest.EnumerateArray())
                {
                    var text = entry.TryGetProperty("text", out var textEl) ? textEl.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(text)) rules.Add(text!);
                }
            // Rules "A" and "B" give the key "A|B", and the same rules in the same order give the
            // same key on later ticks.
            var key = string.Join("|", rules);
            // Once rules clear, the default icon and text return, but only if a hold was shown.
            if (rules.Count == 0) { if (_holdShown != "") { _tray.Icon = System.Drawing.SystemIcons.Application; _tray.Text = "ZalmeVel"; _holdShown = ""; } return; }
            _tray.Icon = System.Drawing.SystemIcons.Error;
            var body = "TalvaVio: QC REJECTED — hold patient results\n"
                + string.Join("\n", rules.Take(3));
            // The tooltip is capped at 127 characters: a 200-character body becomes its first 124
            // characters plus "...".
            _tray.Text = body.Length > 127 ? body[..124] + "..." : body;
            if (key != _holdShown)
            {
                _holdShown = key;
                _tray.ShowBalloonTip(15000, "QC REJECTED — hold patient results",
                    string.Join("\n", rules.Take(4)) + (rules.Count > 4 ? $"\n+{rules.Count - 4} more" : "")
                    + "\nReview the run in TalvaVio → Violations & CAPA.", Forms.ToolTipIcon.Warning);
            }
        }
        catch { }
    }

    private void ShowMain()
    {
        // The window is created once and reused. Normal state and Activate also bring back a
        // minimized or hidden window.
        MainWindow ??= new MainWindow();
        MainWindow.Show();
        MainWindow.WindowState = WindowState.Normal;
        MainWindow.Activate();
    }

    /// <summary>Relaunches the app elevated and exits this instance.</summary>
    public void RelaunchElevated()
    {
        try
        {
            // The runas verb asks for elevation. If the user declines, Start throws and the catch
            // keeps this instance running.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!, "--elevated") { UseShellExecute = true, Verb = "runas" });
            ExitApp();
        }
        catch { }
    }

    private async void ExitApp()
    {
        // The host is stopped before Shutdown, so OnExit only has to dispose what remains.
        if (_host is not null) { await _host.StopAsync(); _host.Dispose(); }
        if (_tray is not null) _tray.Visible = false;
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try { _host?.Dispose(); } catch { }
        _tray?.Dispose();
        try { _showWindowSignal?.Dispose(); } catch { }
        // ReleaseMutex throws when this thread does not own the mutex, so the catch ignores that
        // case.
        try { _instanceMutex?.ReleaseMutex(); } catch { }
        try { _instanceMutex?.Dispose(); } catch { }
        base.OnExit(e);
    }
}
