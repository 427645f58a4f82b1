using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using CynoRen.MemGuard;

namespace CynoRen.MemGuard {

internal sealed class TrayApp : ApplicationContext {
    private const int HotkeyId = 1;
    private const double GiB = 1073741824.0;
    private readonly Config cfg;
    private readonly JsonlLog log;
    private readonly NotifyIcon icon;
    private readonly System.Windows.Forms.Timer tick;
    private readonly QuietNotices quiet = new QuietNotices();
    private readonly GrowthWatch growth = new GrowthWatch();
    private readonly Queue<double> window = new Queue<double>();
    private readonly AlarmState alarm;
    private readonly Unloader unloader = new Unloader();
    private readonly Dashboard dash;
    private readonly EventWaitHandle stopEvent;
    private IntPtr iconHandle = IntPtr.Zero;
    private string iconKey = "";
    private DateTime lastTop = DateTime.MinValue;
    private Sample last;
    private double lastSmooth;
    private FamilyReport lastReport;
    private int errors;
    private MiniForm mini;
    private Snapshot lastSnap;
    private UsageDays usage;
    private BatteryHistory batteryHistory;
    private readonly TempProbe temps = new TempProbe();
    private Action balloonAction;
    // CPU load by difference of the machine's kernel counters (kernel already
    // includes the idle thread; used = kernel + user - idle); no threads,
    // no WMI, so it gathers with whatever windows are open.
    private long cpuIdle, cpuKern, cpuUser;
    private bool cpuHave;
    private bool hotkeyOn;
    private bool cleanupAttached;
    private readonly Dictionary<string, DateTime> moduleErrorAt = new Dictionary<string, DateTime>();
    private const string CleanupOfferKey = "CleanupOfferShown";
    private bool trialUiCompleted;
    // Set once the updater's GUI start-up step has run (or there is no updater).
    private bool automaticGuiCompleted;
    private Action completeTrialUi;
    private readonly BatteryAlerts batteryAlerts = new BatteryAlerts();
    private int wearShown;
    private SynchronizationContext uiContext;

    public TrayApp(Config c, EventWaitHandle stop, int section, LaunchIntent intent = null) {
        cfg = c;
        stopEvent = stop;
        log = new JsonlLog(cfg.Abs(cfg.LogDir));
        icon = new NotifyIcon();
        tick = new System.Windows.Forms.Timer();
        // Official modules before any initial or timer observation.
        Program.InstallModules(cfg, log, true);
        alarm = new AlarmState(cfg);
        UserState.Load(cfg.BaseDir);
        DLanguage.Apply();
        dash = new Dashboard(FetchForForm, cfg, OpenLogs, OpenSettings);
        AttachCleanup();
        dash.Feed.Memory = () => lastSnap;
        string installId = "";
        try {
            string installIdentity = UpdateEffects.MayWrite
                ? UpdateStore.StableInstallationId(UpdateTrust.Root)
                : UpdateStore.ExistingInstallationId(UpdateTrust.Root);
            installId = (installIdentity ?? "").Trim();
        } catch (Exception e) { installId = ""; log.Error("usage-install-id", e); }
        usage = new UsageDays(cfg.BaseDir, installId, Program.Version);
        try { usage.Load(); } catch (Exception e) { log.Error("usage-load", e); }
        dash.Usage = usage;
        batteryHistory = new BatteryHistory(cfg.BaseDir);
        dash.BatteryHistory = batteryHistory;
        dash.CloseRequested = CloseFamily;
        dash.Log = log;
        dash.MiniOn = delegate { return mini != null && !mini.IsDisposed && mini.Visible; };
        dash.MiniToggle = ToggleMini;
        dash.HotkeyPressed = delegate { ShowSection(2); dash.Tasks.FocusSearch(); };
        ActionJournal.Before = delegate { return lastSnap; };
        dash.Feed.Updated += delegate { ObserveInsight(); };

        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("MemGuard " + Program.Version).Enabled = false;
        menu.Items.Add(new ToolStripSeparator());
        ToolStripItem openItem = menu.Items.Add(UiText.T("Открыть MemGuard ", "Open MemGuard ") + Program.Version,
            null, delegate { ShowDash(); });
        openItem.Font = new Font(openItem.Font, FontStyle.Bold);
        menu.Items.Add("Память", null, delegate { ShowSection(0); });
        menu.Items.Add("Показатели", null, delegate { ShowSection(1); });
        menu.Items.Add("Задачи", null, delegate { ShowSection(2); });
        ToolStripMenuItem miniItem = new ToolStripMenuItem("Мини-окно поверх окон");
        miniItem.Click += delegate { ToggleMini(); };
        menu.Opening += delegate { miniItem.Checked = dash.MiniOn(); };
        menu.Items.Add(miniItem);
        menu.Items.Add("Скопировать сводку", null, delegate { CopySummary(); });
        menu.Items.Add("Журнал", null, delegate { OpenLogs(); });
        menu.Items.Add("Настройки", null, delegate { OpenSettings(); });
        ToolStripItem themeItem = null;
        themeItem = menu.Items.Add(Theme.ModeLabel(), null, delegate { dash.CycleTheme(); });
        dash.ThemeChanged = delegate { themeItem.Text = Theme.ModeLabel(); };
        menu.Items.Add(UiText.T("О программе", "About"), null, delegate { ShowDash(); dash.ShowHelp(); });
        ToolStripItem unloadItem = null;
        if (cfg.UnloadEnabled) {
            unloadItem = menu.Items.Add(UnloadLabel(), null, delegate {
                // "UnloadOff" is written as "1" when unload is currently on, so each click flips
                // the state that UnloadOn reads back on the next line.
                UserState.Set("UnloadOff", UnloadOn() ? "1" : "0");
                unloadItem.Text = UnloadLabel();
                log.Write("{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"ev\",\"ev\":" +
                          Json.S(UnloadOn() ? "unload-on" : "unload-off") + "}");
                dash.Reload();
            });
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Выход", null, delegate { ExitThread(); });

        Application.ThreadException += delegate(object o, ThreadExceptionEventArgs e) {
            errors++;
            log.Error("ui", e.Exception);
        };
        foreach (string note in cfg.Notes) {
            log.Write("{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"ev\",\"ev\":\"config-note\",\"note\":" + Json.S(note) + "}");
        }

        icon.ContextMenuStrip = menu;
        icon.MouseClick += delegate(object o, MouseEventArgs e) { if (e.Button == MouseButtons.Left) ShowDash(); };
        icon.MouseDoubleClick += delegate(object o, MouseEventArgs e) { if (e.Button == MouseButtons.Left) ShowDash(); };
        icon.BalloonTipClicked += delegate {
            // A balloon's click action is consumed once and cleared, so a later click on an old
            // balloon falls back to opening the dashboard.
            Action a = balloonAction ?? new Action(ShowDash);
            balloonAction = null;
            a();
        };
        // A copy that may not write (for example during an update trial) starts with the icon
        // hidden and the dashboard disabled. completeTrialUi turns both on once the trial passes.
        icon.Visible = UpdateEffects.MayWrite;
        dash.Enabled = UpdateEffects.MayWrite;

        log.Write("{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"start\",\"version\":" + Json.S(Program.Version) +
                  ",\"warn\":" + Json.N(cfg.WarnPct) + ",\"crit\":" + Json.N(cfg.CritPct) + ",\"clear\":" + Json.N(cfg.ClearPct) +
                  ",\"sample_s\":" + cfg.SampleSeconds + ",\"purge_enabled\":" + (cfg.PurgeEnabled ? "true" : "false") + "}");

        tick.Interval = cfg.SampleSeconds * 1000;
        BatterySaver.SampleSeconds = cfg.SampleSeconds;
        BatterySaver.Factor = BatterySaver.ClampFactor(cfg.BatterySaverFactor);
        ApplyPowerCadence();
        uiContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        BatteryLife.LoadInBackground();
        Microsoft.Win32.SystemEvents.PowerModeChanged +=
            new Microsoft.Win32.PowerModeChangedEventHandler(OnPowerModeChanged);
        // The battery page's saver switch asks for the cadence to be reapplied.
        BatterySaver.Wake = delegate {
            try { uiContext.Post(delegate { ApplyPowerCadence(); }, null); } catch (Exception) { }
        };
        tick.Tick += delegate {
            Step();
            // The update confirmation is retried on every tick until the updater's GUI step and
            // any trial have both completed. After that the tick stops calling it.
            if (!automaticGuiCompleted || (UpdateEffects.Trial != null && !trialUiCompleted)) ConfirmUpdate();
            ApplyPowerCadence();
            CheckBatteryAlerts();
            // A notice held back while the user was busy comes out on a later tick once
            // Native.UserBusy() turns false. Its click action replaces balloonAction at the moment
            // it is shown.
            QuietNotices.Held held = quiet.Release(Native.UserBusy());
            if (held != null) {
                balloonAction = held.OnClick;
                icon.ShowBalloonTip(held.Ms, held.Title, held.Text, held.Kind);
            }
        };
        tick.Start();

        SynchronizationContext ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        // The stop thread blocks on the shared stop event, then posts ExitThread to the UI context
        // captured above, because ApplicationContext teardown must run on the UI thread. A Post
        // that throws during shutdown is ignored.
        Thread watch = new Thread(delegate() {
            stopEvent.WaitOne();
            try { ui.Post(delegate { ExitThread(); }, null); } catch { }
        });
        watch.IsBackground = true;
        watch.Name = "memguard-stop";
        // Each named auto-reset event wakes exactly one WaitAny and then resets itself. Another
        // process can therefore set it again to raise the window without anyone clearing it.
        WaitHandle[] showEvents = new WaitHandle[] {
            new EventWaitHandle(false, EventResetMode.AutoReset, Program.Name("Show")),
            new EventWaitHandle(false, EventResetMode.AutoReset, Program.Name("ShowMonitor")),
            new EventWaitHandle(false, EventResetMode.AutoReset, Program.Name("ShowTasks"))
        };
        Thread show = new Thread(delegate() {
            while (true) {
                // The WaitAny index is the position in showEvents. 0 means a plain user open; 1
                // and 2 go to ShowSection with the same number, which opens Monitor or Tasks.
                int which = WaitHandle.WaitAny(showEvents);
                try { ui.Post(delegate {
                    if (which == 0) ShowUserOpen(true);
                    else ShowSection(which);
                }, null); } catch { }
            }
        });
        show.IsBackground = true;
        show.Name = "memguard-show";
        // Reading Handle creates the dashboard's window handle now. RegisterHotKey needs it, and
        // so does the cleanup coordinator's BeginInvoke, even while the form has never been shown.
        IntPtr h = dash.Handle;
        watch.Start();
        show.Start();
        RegisterHotkey();

        Step();
        bool inTrial = UpdateEffects.Trial != null;
        if (inTrial) {
            dash.PrepareTrial(lastSnap);
        } else {
            if (section >= 0) {
                ShowSection(section);
            } else if (intent != null && intent.Kind == LaunchKind.UserOpen) {
                ShowUserOpen(false);
            } else if (UserState.ReadQuality != UserStateReadQuality.ReadError &&
                       UserState.Get("ReleaseTrayCueAttempted", "") != Program.Version) {
                Balloon(6000, "MemGuard " + Program.Version + UiText.T(" работает в трее", " is running in the system tray"),
                    UiText.T("Нажмите на значок, чтобы открыть окно.", "Select the icon to open the window."),
                    ToolTipIcon.Info);
                UserState.TrySet("ReleaseTrayCueAttempted", Program.Version);
            }
            RestoreBarMode();
        }
        // This is run by ConfirmUpdate only after the trial's health check succeeds. It repeats
        // the start-up steps that were skipped while the copy could not write: cleanup, hotkey,
        // chosen section and bar mode.
        completeTrialUi = delegate {
            dash.Enabled = true;
            icon.Visible = true;
            AttachCleanup();
            RegisterHotkey();
            dash.CompleteTrialRecovery();
            if (section >= 0) ShowSection(section);
            else if (intent != null && intent.Kind == LaunchKind.UserOpen) ShowUserOpen(false);
            RestoreBarMode();
        };
        // The health attempt runs on the UI thread.
        ui.Post(delegate { ConfirmUpdate(); }, null);
    }

    // Attaches the scheduled-cleanup install coordinator once, only when this
    // copy may write; its work runs off the UI thread and reports back
    // through the dashboard.
    private void AttachCleanup() {
        if (cleanupAttached || !UpdateEffects.MayWrite) return;
        cleanupAttached = true;
        string raw = UserState.Get("PurgeInstallIntentV1", null);
        string baseDir = cfg.BaseDir.TrimEnd('\\', '/');
        PurgeInstallRuntime runtime = new PurgeInstallRuntime(
            Application.ExecutablePath, "C:\\ProgramData\\CynoRen\\MemGuard\\MemGuard.exe",
            Program.Version, new string[] {
                Path.Combine(baseDir, "register-purge-task.ps1"),
                Path.Combine(Path.GetDirectoryName(baseDir) ?? baseDir, "register-purge-task.ps1")
            });
        PurgeInstallCoordinator coordinator = new PurgeInstallCoordinator(
            new PurgeInstallFlow(raw, Program.Version,
                delegate(string json) { return UserState.TrySet("PurgeInstallIntentV1", json); },
                UserState.TrySetCleanupNotStarted, UserState.ReadCleanupIntent),
            runtime, delegate { return UserState.ReadQuality != UserStateReadQuality.ReadError; },
            delegate(Action done) { dash.BeginInvoke(done); },
            delegate(Action work) { if (!ThreadPool.QueueUserWorkItem(delegate { work(); })) throw new InvalidOperationException("Could not queue cleanup work"); },
            delegate { return DateTime.UtcNow; }, true,
            delegate(string w, Exception ex) { log.Error(w, ex); });
        dash.AttachCleanup(coordinator);
    }

    // Feeds the optional Insight module the latest snapshot and monitor data;
    // a missing module or snapshot does nothing.
    private void ObserveInsight() {
        IInsight ins = Modules.Insight;
        Snapshot snap = lastSnap;
        if (ins == null || snap == null) return;
        try {
            ins.Observe(snap, dash.Feed.Data, DateTime.UtcNow);
        } catch (Exception e) { ModuleError("insight", e); }
    }

    private void ObserveModules() {
        ObserveInsight();
        IReceipts rec = Modules.Receipts;
        Snapshot snap = lastSnap;
        if (rec == null || snap == null) return;
        try {
            rec.Observe(snap);
        } catch (Exception e) { ModuleError("receipts", e); }
    }

    // A failing module is counted every time but logged at most once per
    // 5 minutes for the same source.
    private void ModuleError(string what, Exception e) {
        errors++;
        DateTime t0;
        // Example: a failure at 10:00 is logged, failures at 10:02 and 10:04 are only counted, and
        // the next one at 10:05 or later is logged again.
        if (moduleErrorAt.TryGetValue(what, out t0) && (DateTime.UtcNow - t0).TotalMinutes < 5) return;
        moduleErrorAt[what] = DateTime.UtcNow;
        log.Error(what, e);
    }

    // Confirms a pending update once the dashboard is ready and the user
    // state and settings are readable; an update trial must pass its own
    // health check first.
    private void ConfirmUpdate() {
        if (!dash.TrialReady || UserState.ReadQuality == UserStateReadQuality.ReadError ||
            !UpdateEffects.ReadableConfig(cfg.BaseDir)) return;
        UpdateTrial trial = UpdateEffects.Trial;
        if (trial != null && !trialUiCompleted) {
            if (!trial.ConfirmHealthy()) return;
            // Trust the recovery trial only after the trial's own engine call
            // returned true, then complete the UI sequence.
            trialUiCompleted = true;
            // The trial marker is cleared from this process's environment once the trial is
            // confirmed. Child processes started afterwards are then no longer seen as part of the
            // trial.
            Environment.SetEnvironmentVariable("MEMGUARD_UPDATE_TRIAL", null);
            try { Program.CreateDataDir(cfg.BaseDir); } catch { }
            SelfInstall.SyncEntryVersion();
            if (completeTrialUi != null) completeTrialUi();
            if (usage != null) usage.Observe(DateTime.UtcNow);
        }
        // Snapshot once: the timer thread may replace the instance between a
        // check and a second read.
        IUpdater upd = Modules.Updater;
        // With no updater there is no GUI step to wait for, so the flag is set and the tick stops
        // retrying.
        if (upd == null) { automaticGuiCompleted = true; return; }
        try {
            upd.ConfirmHealthy();
            if (!automaticGuiCompleted) {
                LocalUpdater local = upd as LocalUpdater;
                // The automatic GUI step runs once per process. The flag is set even when the
                // updater is not a LocalUpdater.
                if (local != null) local.StartAutomaticForGui(cfg.BaseDir);
                automaticGuiCompleted = true;
            }
            UpdateState us = upd.State;
            if (us.Stage == "applied" || us.Stage == "error") {
                log.Write("{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"ev\",\"ev\":" +
                          Json.S("update-" + us.Stage) + ",\"version\":" +
                          Json.S(Program.Version) +
                          ",\"msg\":" + Json.S(us.Reason) + "}");
            }
        } catch (Exception e) { log.Error("update-confirm", e); }
    }

    // Global hotkey that opens Tasks with the search focused. If another
    // application already holds the chord, registration fails and the
    // dashboard says so.
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mods, uint vk);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    private void RegisterHotkey() {
        // Only a copy that may write registers.
        if (!UpdateEffects.MayWrite || hotkeyOn) return;
        if (HotkeySpec.Off(cfg.Hotkey)) return; // Hotkey=off: nothing registers
        uint mods, vk;
        string why;
        if (!HotkeySpec.Parse(cfg.Hotkey, out mods, out vk, out why)) {
            dash.HotkeyNote = "Горячая клавиша в настройках не распознана: " + why +
                ". Пример: Hotkey=Ctrl+Alt+Shift+M; выключить — Hotkey=off.";
            log.Write("{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"ev\",\"ev\":\"hotkey-bad\",\"hotkey\":" +
                Json.S(cfg.Hotkey) + ",\"msg\":" + Json.S(why) + "}");
            return;
        }
        // MOD_NOREPEAT stops a held chord from firing repeated WM_HOTKEY messages.
        if (RegisterHotKey(dash.Handle, HotkeyId, mods | 0x4000u /*MOD_NOREPEAT*/, vk)) {
            hotkeyOn = true;
            log.Write("{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"ev\",\"ev\":\"hotkey-on\",\"hotkey\":" + Json.S(cfg.Hotkey) + "}");
        } else {
            // GetLastWin32Error is valid here only because the import declares SetLastError =
            // true.
            int err = Marshal.GetLastWin32Error();
            dash.HotkeyNote = "Сочетание " + cfg.Hotkey + " уже занято другой программой — " +
                "MemGuard его не перехватывает. Поменяйте Hotkey в настройках и перезапустите MemGuard.";
            log.Write("{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"ev\",\"ev\":\"hotkey-busy\",\"hotkey\":" +
                Json.S(cfg.Hotkey) + ",\"code\":" + err + "}");
        }
    }

    private void ToggleMini() {
        SetMiniVisible(mini == null || mini.IsDisposed || !mini.Visible, true);
    }

    // Start-time bar state comes from the saved setting, not from window
    // visibility. With the dashboard already shown the bar is turned off
    // (or only hidden when that cannot be saved); otherwise it is shown.
    private void RestoreBarMode() {
        if (!MiniForm.BarEnabled) return;
        if (dash.Visible) {
            // If saving the "off" choice fails, the bar is still hidden without being saved, so it
            // never covers the full window.
            if (!SetMiniVisible(false, true)) SetMiniVisible(false, false);
        }
        else SetMiniVisible(true, false);
    }

    // The single switch: the preference changes only after the file confirmed
    // it (a read-only folder says so instead of lying), and showing the bar
    // hides the full window.
    private bool SetMiniVisible(bool on, bool persist) {
        // When persist is set, the saved preference must be written first. On failure nothing else
        // changes and the caller gets false.
        if (persist && !MiniForm.SetEnabled(on)) {
            dash.DView.Page.Indicator.SetProfileNotice(UserState.ReadQuality == UserStateReadQuality.ReadError
                ? DHost.ReadErrorText
                : UiText.T("Не удалось сохранить настройку", "Could not save the setting"));
            return false;
        }
        if (mini == null || mini.IsDisposed) {
            // Turning off a bar that was never created needs no form, and counts as success.
            if (!on) return true;
            mini = new MiniForm(cfg, dash.Feed, delegate { return lastSnap; }, dash.DView.Page);
            mini.OpenFull = delegate { ShowDash(); };
            mini.OpenResource = delegate(ResourceKey? resource) {
                ShowDash();
                if (resource.HasValue) dash.DView.Page.ShowResource(resource.Value, "user:bar");
            };
            mini.TurnOff = delegate { SetMiniVisible(false, true); };
        }
        if (on) {
            if (dash.Visible) dash.Hide();
            mini.ShowMini();
        } else {
            mini.HideMini();
        }
        dash.Invalidate(); // the check state and the description
        return true;
    }

    private void Balloon(int ms, string title, string text, ToolTipIcon kind) {
        Balloon(ms, title, text, kind, null);
    }

    // Only a copy that may write shows balloons; while the user is busy
    // QuietNotices holds the notice back.
    private void Balloon(int ms, string title, string text, ToolTipIcon kind, Action onClick) {
        if (!UpdateEffects.MayWrite) return;
        if (!quiet.Admit(Native.UserBusy(), ms, title, text, kind, onClick)) return;
        balloonAction = onClick;
        icon.ShowBalloonTip(ms, title, text, kind);
    }

    // The cleanup advisory is due only while no administrator install exists
    // and it has never been shown.
    internal static bool CleanupOfferDue(bool installed, bool shownBefore) {
        return !installed && !shownBefore;
    }

    private void OfferGrowth(FamilyReport r, DateTime now) {
        GrowthWatch.Finding g = growth.Observe(r.Rows.Select(delegate(FamilyRow x) {
            return new KeyValuePair<string, double>(x.Name, x.Bytes / GiB);
        }), now, delegate(string name) {
            return FamilyMarks.Why(name) == null && KillPlanner.RefusalShort(name, 1, 0) == null;
        });
        if (g == null) return;
        CultureInfo ru = CultureInfo.GetCultureInfo(UiText.T("ru-RU", "en-US"));
        log.Write("{\"t\":" + Json.T(now) + ",\"k\":\"growth\",\"fam\":" + Json.S(g.Name) +
                  ",\"gib\":" + Json.N(g.GrowthGiB) + ",\"now_gib\":" + Json.N(g.NowGiB) +
                  ",\"min\":" + Json.N(g.Minutes) + "}");
        string name2 = g.Name; // the groups are overwritten, do not reference the finding
        Balloon(12000, "MemGuard: " + name2 + UiText.T(" набирает память", " keeps using more memory"),
            GrowthWatch.Period(g.Minutes) + UiText.T(" выросла на ", " it grew by ") + g.GrowthGiB.ToString("0.0", ru) +
            UiText.T(" ГиБ, сейчас ", " GiB, now ") + g.NowGiB.ToString("0.0", ru) +
            UiText.T(" ГиБ. Щелчок: снять (с подтверждением).", " GiB. Click to close it (asks to confirm)."),
            ToolTipIcon.Warning, delegate { ShowDash(); dash.OfferKill(name2); });
    }

    // The first family that may be offered for closing: not protected, not
    // refused by the kill planner and at least CloseMinGiB in size.
    public static FamilyRow OfferFor(FamilyReport r, Config cfg) {
        if (r == null) return null;
        return r.Rows.FirstOrDefault(delegate(FamilyRow x) {
            return FamilyMarks.Why(x.Name) == null && KillPlanner.RefusalShort(x.Name, 1, 0) == null &&
                x.Bytes / GiB >= cfg.CloseMinGiB;
        });
    }

    private void ShowSection(int section) {
        if (dash.IsDisposed) return;
        if (section < 0) dash.ShowHome();
        else dash.ShowSection(section);
        ShowDashCore();
    }

    // Selects the process in the Tasks table.
    public void SelectTask(uint pid) {
        dash.Tasks.SelectPid(pid);
    }

    // Fresh snapshot for the dashboard on demand; it also refreshes the
    // family report that the balloons use.
    private Snapshot FetchForForm() {
        try {
            Sample s = Probe.Take();
            FamilyReport r = Probe.Families(s);
            lastReport = r;
            return new Snapshot {
                S = s,
                R = r,
                Lv = alarm.Current,
                Smooth = window.Count > 0 ? window.Average() : s.Pct,
                At = s.Utc,
                Close = CloseAdvisor.Candidates(r, cfg),
                AutoUnload = UnloadStatus(),
                AutoPurge = PurgeState.Describe(cfg, s.Utc),
                PurgeCopy = PurgeState.CopyVersion(cfg),
            };
        } catch (Exception e) { log.Error("form", e); return null; }
    }

    // Background unload runs only if the operator enabled it in memguard.ini
    // and the tray menu has not switched it off; the menu toggle does not
    // rewrite the ini.
    private bool UnloadOn() {
        return cfg.UnloadEnabled && UserState.Get("UnloadOff", "0") != "1";
    }

    private string UnloadLabel() {
        return UnloadOn() ? "Разгрузка фона: вкл" : "Разгрузка фона: выкл";
    }

    // One-line state of background unload for the dashboard.
    private string UnloadStatus() {
        CultureInfo ru = CultureInfo.GetCultureInfo("ru-RU");
        if (!cfg.UnloadEnabled) return "Разгрузка фона: выключена в настройках";
        if (!UnloadOn()) return "Разгрузка фона: выключена в меню значка";
        UnloadResult last = unloader.Last;
        // A null or zero-trim last result is reported as "does not trim automatically", not as a
        // failed scan.
        if (last == null || last.Trimmed == 0) return "Разгрузка фона: по вашему выбору — автоматически MemGuard фон не обрезает";
        string s = string.Format(ru, "Разгрузка фона: вкл · {0:HH:mm} разгружено {1} проц. ({2}), ≈{3:0.0} ГиБ RAM",
            last.Utc.ToLocalTime(), last.Trimmed, last.Families.Length > 0 ? last.Families : "нет доступа", last.TrimmedGiB);
        return s + (last.Denied > 0 ? string.Format(ru, ", без доступа {0}", last.Denied) : "");
    }

    // Asks the family's windows to close and ~10 s later reports how much
    // commit was actually freed; the count only proves that it asked.
    private void CloseFamily(string name) {
        int procs, asked;
        try {
            Sample before = Probe.Take();
            asked = CloseAdvisor.CloseWindows(name, cfg, out procs);
            log.Write("{\"t\":" + Json.T(before.Utc) + ",\"k\":\"close\",\"fam\":" + Json.S(name) +
                ",\"windows\":" + asked + ",\"procs\":" + procs + ",\"c\":" + Json.N(before.CommitGiB) +
                ",\"p\":" + Json.N(before.Pct) + "}");
            if (asked == 0) {
                dash.Notify("У «" + name + "» нет открытых окон — закройте программу из её значка в трее.");
                return;
            }
            dash.Notify("«" + name + "»: закрываю окна (" + asked + "). Через 10 с покажу, сколько освободилось.");
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 10000;
            t.Tick += delegate {
                // The one-shot timer stops and disposes itself on its first tick, so each close
                // request leaves no timer running.
                t.Stop();
                t.Dispose();
                try {
                    Sample after = Probe.Take();
                    // freed is commit before minus commit 10 s later. Example: 12.4 GiB before and
                    // 11.1 GiB after gives 1.3 GiB. Below 0.05 GiB, including a negative value
                    // when commit grew, the "nothing notable freed" text is shown.
                    double freed = before.CommitGiB - after.CommitGiB;
                    CultureInfo ru = CultureInfo.GetCultureInfo("ru-RU");
                    log.Write("{\"t\":" + Json.T(after.Utc) + ",\"k\":\"close-result\",\"fam\":" + Json.S(name) +
                        ",\"freed_gib\":" + Json.N(freed) + ",\"p_before\":" + Json.N(before.Pct) + ",\"p_after\":" + Json.N(after.Pct) + "}");
                    string line = freed >= 0.05
                        ? string.Format(ru, "Освободилось {0:0.0} ГиБ commit: было {1:0}%, стало {2:0}%.", freed, before.Pct, after.Pct)
                        : string.Format(ru, "Заметно не освободилось ({0:0}% → {1:0}%): программа могла свернуться в трей или ещё закрывается.", before.Pct, after.Pct);
                    Balloon(8000, "MemGuard: " + name, line, ToolTipIcon.Info);
                    dash.Reload();
                } catch (Exception e) { log.Error("close-result", e); }
            };
            t.Start();
        } catch (Exception e) { log.Error("close", e); dash.Notify("Не удалось закрыть: " + e.Message); }
    }

    // A user-initiated open of the dashboard.
    private void ShowUserOpen(bool repeated) {
        dash.StartUserOpen(repeated);
        ShowDashCore();
    }

    private void ShowDash() {
        ShowUserOpen(true);
    }

    // Brings the full window forward; a visible bar is turned off (or only
    // hidden when the setting cannot be saved), otherwise collapsed.
    private void ShowDashCore() {
        // If the bar is visible it is switched off and that choice saved, or just hidden when
        // saving fails. A bar that exists but is hidden is collapsed instead.
        if (mini != null && !mini.IsDisposed && mini.Visible && !SetMiniVisible(false, true))
            SetMiniVisible(false, false); // the setting could not be saved: hide only
        else if (mini != null && !mini.IsDisposed) mini.Collapse(); // full window returns from it
        if (!dash.Visible) dash.Show();
        if (dash.WindowState == FormWindowState.Minimized) dash.WindowState = FormWindowState.Normal;
        dash.Activate();
    }

    private void ToggleDash() {
        if (dash.Visible && dash.WindowState != FormWindowState.Minimized) dash.Hide();
        else ShowDash();
    }

    // Copies the ready summary; only when it is still empty is the dashboard
    // reloaded first.
    private void CopySummary() {
        try {
            // Reloading only when the text is empty keeps the copy matching what the dashboard
            // currently shows.
            if (dash.SummaryText().Length == 0) dash.Reload();
            Clipboard.SetText(dash.SummaryText());
            Balloon(3000, "MemGuard", "Сводка памяти скопирована в буфер обмена.", ToolTipIcon.Info);
        } catch (Exception e) { log.Error("copy", e); }
    }

    private void OpenLogs() {
        try {
            // The path is quoted so folders with spaces reach explorer.exe as one argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
                "\"" + cfg.Abs(cfg.LogDir) + "\"") { UseShellExecute = false });
        } catch (Exception e) { log.Error("open-logs", e); }
    }

    private void OpenSettings() {
        try {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe",
                "\"" + Path.Combine(cfg.BaseDir, "memguard.ini") + "\"") { UseShellExecute = false });
            Balloon(5000, "MemGuard", "Изменения настроек вступят в силу после перезапуска утилиты (меню «Выход», затем ярлык).", ToolTipIcon.Info);
        } catch (Exception e) { log.Error("open-settings", e); }
    }

    // Sets the sampling cadence and the battery saver state from the current
    // power source; runs every tick and on power events.
    private void ApplyPowerCadence() {
        try {
            bool hasBattery, onAc; int percent;
            bool known = BatterySaver.PowerNow(out hasBattery, out onAc, out percent);
            BatterySaver.Percent = percent;
            ReceiptModule rcpt = Modules.Receipts as ReceiptModule;
            // The saver stays off while an update step is pending or the
            // receipts module is measuring.
            bool recovery = (!automaticGuiCompleted ||
                (UpdateEffects.Trial != null && !trialUiCompleted)) ||
                (rcpt != null && rcpt.Measuring());
            bool active = BatterySaver.IsActive(known, hasBattery, onAc, BatterySaver.Factor, recovery);
            BatterySaver.Known = known;
            BatterySaver.HasBattery = hasBattery;
            BatterySaver.OnAc = onAc;
            int want = BatterySaver.IntervalMs(cfg.SampleSeconds, active, BatterySaver.Factor);
            bool changed = active != BatterySaver.Active;
            BatterySaver.Active = active;
            // Interval is assigned only on change, because setting a running WinForms Timer's
            // Interval restarts its countdown.
            if (tick.Interval != want) tick.Interval = want;
            if (changed)
                log.Write("{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"ev\",\"ev\":\"battery-saver\",\"on\":" +
                    (active ? "true" : "false") + ",\"sample_s\":" + (want / 1000) + "}");
        } catch (Exception e) { ModuleError("battery-saver", e); }
    }

    // Low-charge and wear notices; each wear level is announced once.
    private void CheckBatteryAlerts() {
        try {
            if (!UpdateEffects.MayWrite) return;
            if (UserState.ReadQuality == UserStateReadQuality.ReadError) return;
            int th = BatteryAlerts.Threshold(UserState.Get("BatteryNotify", ""));
            BatteryNotice low = batteryAlerts.Low(th, BatterySaver.Known, BatterySaver.HasBattery,
                BatterySaver.OnAc, BatterySaver.Percent);
            if (low != null) {
                log.Write("{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"ev\",\"ev\":\"battery-low\",\"pct\":" +
                    BatterySaver.Percent + ",\"threshold\":" + th + "}");
                Balloon(8000, low.Title, low.Text, ToolTipIcon.Info, ShowDash);
            }
            BatterySnapshot fresh = batteryHistory == null ? null : batteryHistory.Fresh;
            if (fresh == null) return;
            batteryHistory.Fresh = null; // consumed unconditionally — no second shout
            // No battery reported: nothing to judge.
            if (!fresh.SystemHasBattery || fresh.Units.Count == 0) return;
            // The higher of the in-memory level and the saved level is used, so a failed save does
            // not repeat the wear notice in this session.
            int notified = System.Math.Max(wearShown, BatteryAlerts.NotifiedLevel(UserState.Get("BatteryWearNotified", "")));
            int level;
            BatteryNotice worn = BatteryAlerts.Wear(th, fresh.Units[0].WearPct, notified, out level);
            wearShown = level;
            // The level is saved only when it changed. A failed save is logged but does not stop
            // the notice.
            if (level != notified && !UserState.TrySet("BatteryWearNotified",
                    level.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                log.Write("{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"ev\",\"ev\":\"battery-wear-save-failed\",\"level\":" + level + "}");
            if (worn != null) {
                log.Write("{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"ev\",\"ev\":\"battery-wear\",\"level\":" + level + "}");
                Balloon(10000, worn.Title, worn.Text, ToolTipIcon.Info, ShowDash);
            }
        } catch (Exception e) { ModuleError("battery-alerts", e); }
    }

    // SystemEvents calls on its own thread; the cadence is reapplied on the
    // UI thread, and a Post that fails during shutdown is ignored.
    private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e) {
        if (e.Mode != Microsoft.Win32.PowerModes.StatusChange) return;
        try {
            if (uiContext != null)
                uiContext.Post(delegate { ApplyPowerCadence(); }, null);
        } catch (Exception) { }
    }

    private void Step() {
        try {
            Sample s = Probe.Take();
            last = s;
            window.Enqueue(s.Pct);
            // The smoothing window holds about SmoothSeconds of samples at the current interval,
            // so a slower battery cadence keeps fewer samples. Extra old samples are dropped from
            // the front.
            int keep = BatterySaver.SmoothKeep(cfg.SmoothSeconds, tick.Interval / 1000);
            while (window.Count > keep) window.Dequeue();
            double smooth = window.Average();
            lastSmooth = smooth;
            // Alarm transitions are judged on the smoothed value, not the raw sample, so one spike
            // does not flip the level.
            List<string> events = alarm.Update(smooth, s.Utc);

            UpdateIcon(s, smooth);
            lastSnap = new Snapshot {
                S = s, R = lastReport ?? new FamilyReport(), Lv = alarm.Current,
                Smooth = smooth, At = s.Utc
            };
            // Day-over-day usage: every pass.
            if (usage != null) {
                try { usage.Observe(s.Utc); }
                catch (Exception e) { log.Error("usage", e); }
            }
            if (batteryHistory != null) {
                try { batteryHistory.Tick(s.Utc); }
                catch (Exception e) { log.Error("battery-history", e); }
            }

            // CPU load for the monitor feed: every pass, from the difference
            // of the kernel counters.
            long ci, ck, cu;
            // The first successful read only stores a baseline. CPU load needs two readings, so
            // the feed starts from the second pass.
            if (GetSystemTimes(out ci, out ck, out cu)) {
                if (cpuHave)
                    dash.Feed.Sparks.FeedBackground(
                        SystemMonitor.CpuLoad(cpuIdle, cpuKern, cpuUser, ci, ck, cu), s);
                cpuIdle = ci; cpuKern = ck; cpuUser = cu; cpuHave = true;
            }

            // Ordinary sample line: every pass.
            log.Write("{\"t\":" + Json.T(s.Utc) + ",\"k\":\"s\",\"c\":" + Json.N(s.CommitGiB) + ",\"l\":" + Json.N(s.LimitGiB) +
                ",\"p\":" + Json.N(s.Pct) + ",\"sm\":" + Json.N(smooth) + ",\"a\":" + Json.N(s.AvailGiB) +
                ",\"sb\":" + (s.ListsKnown ? Json.N(s.StandbyGiB) : "null") + ",\"m\":" + (s.ListsKnown ? Json.N(s.ModifiedGiB) : "null") +
                ",\"lv\":" + Json.S(alarm.Current.ToString()) + "}");

            // Family census: on its cadence or on any alarm event.
            bool need = (s.Utc - lastTop).TotalMinutes >= BatterySaver.TopEveryMinutes(cfg.TopEveryMinutes, BatterySaver.Active, BatterySaver.Factor) || events.Count > 0;
            if (need) {
                lastTop = s.Utc;
                FamilyReport r = Probe.Families(s);
                lastReport = r;
                // Families that keep growing are announced from the census.
                OfferGrowth(r, s.Utc);
                System.Diagnostics.Process proc = System.Diagnostics.Process.GetCurrentProcess();
                log.Write("{\"t\":" + Json.T(s.Utc) + ",\"k\":\"top\",\"fam\":" +
                    Json.Families(r, cfg.TopRows) + ",\"vis\":" + Json.N(r.VisibleBytes / GiB) + ",\"sys\":" + Json.N(r.SystemGiB) +
                    ",\"n\":" + r.Total + ",\"den\":" + r.Denied + ",\"ms\":" + r.ElapsedMs +
                    ",\"self_private_mb\":" + Json.N(proc.PrivateMemorySize64 / 1048576.0) + ",\"self_cpu_s\":" +
                    Json.N(proc.TotalProcessorTime.TotalSeconds) + ",\"err\":" + errors + "}");
                // Per-measurement FACTS beside the census, never judged here.
                if (cfg.TempHistory) {
                    try { log.Write(temps.Record(r, s.Utc, RecentGpuTemp(s.Utc))); }
                    catch (Exception e) { log.Error("tmp", e); }
                }
            }
            // Replaced again after the census so that it carries this step's report.
            lastSnap = new Snapshot {
                S = s, R = lastReport ?? new FamilyReport(), Lv = alarm.Current,
                Smooth = smooth, At = s.Utc
            };
            ObserveModules();

            // Background unload reacts to low available RAM, at most once per
            // 55 s; only a reported scan with results is logged.
            if (UnloadOn() && s.AvailGiB < cfg.UnloadMinAvailGiB + 1
                && (s.Utc - unloader.LastScan).TotalSeconds >= 55) {
                // A report taken in this pass is reused. Otherwise a fresh census is taken,
                // because lastReport may be several minutes old.
                FamilyReport r = (need && lastReport != null) ? lastReport : Probe.Families(s);
                bool reported = !Unloader.CoolingDown(unloader.LastAct, s.Utc, cfg.UnloadCooldownMinutes);
                UnloadResult lr = unloader.Scan(cfg, r, s.Utc, reported);
                if (reported && (lr.Trimmed > 0 || lr.Denied > 0 || lr.Skipped > 0))
                    log.Write("{\"t\":" + Json.T(s.Utc) + ",\"k\":\"unload\",\"n\":" + lr.Trimmed + ",\"denied\":" + lr.Denied +
                        ",\"skipped\":" + lr.Skipped + ",\"trimmed_gib\":" + Json.N(lr.TrimmedGiB) +
                        ",\"fam\":" + Json.S(lr.Families) + ",\"fg\":" + Json.S(lr.Foreground) + ",\"a\":" + Json.N(s.AvailGiB) + "}");
            }

            // Events are handled last, after lastReport and lastSnap carry this pass's census, so
            // balloons name current families.
            foreach (string ev in events) Handle(ev, s, smooth);
        } catch (Exception e) {
            errors++;
            log.Error("step", e);
        }
    }


    // Hottest fresh GPU temperature from the dashboard feed for the
    // temperature log; data older than a minute gives NaN.
    private double RecentGpuTemp(DateTime now) {
        MonitorReading data = dash.Feed.Data;
        if (data == null || (now - data.Utc).TotalSeconds > 60) return double.NaN;
        double hottest = double.NaN;
        foreach (GpuReading g in data.Gpus) {
            // A reading is used only when its value is known and Stale returns NaN, meaning the
            // GPU key is currently fresh.
            if (double.IsNaN(g.TempC) || !double.IsNaN(data.Fresh.Stale("gpu:" + g.Key, now))) continue;
            if (double.IsNaN(hottest) || g.TempC > hottest) hottest = g.TempC;
        }
        return hottest;
    }
    private void Handle(string ev, Sample s, double smooth) {
        // Only a copy that may write acts on alarm events (log line, balloons,
        // signal file, sound).
        if (!UpdateEffects.MayWrite) return;
        log.Write("{\"t\":" + Json.T(s.Utc) + ",\"k\":\"ev\",\"ev\":" + Json.S(ev) +
            ",\"ep\":" + alarm.Episode + ",\"p\":" + Json.N(s.Pct) + ",\"sm\":" + Json.N(smooth) + "}");
        CultureInfo ru = CultureInfo.GetCultureInfo("ru-RU");
        string names = "";
        if (lastReport != null && lastReport.Rows.Count > 0) {
            names = String.Join(", ", lastReport.Rows.Take(3)
                .Select(delegate(FamilyRow x) { return x.Name + " " + (x.Bytes / GiB).ToString("0.0", ru); })
                .ToArray());
        }
        // Closing is offered only for warn and critical. Clear and the signal event never carry an
        // offer.
        FamilyRow offer = (ev == "warn" || ev == "critical") ? OfferFor(lastReport, cfg) : null;
        string tail = offer == null ? " Щелчок — подробности."
            : " " + offer.Name + " занимает " + (offer.Bytes / GiB).ToString("0.0", ru)
              + " ГиБ — щелчок: снять " + offer.Name + " (с подтверждением).";
        Action offerAct = null;
        // The name is copied into a local so the click action keeps this family even if lastReport
        // is replaced before the balloon is clicked.
        if (offer != null) { string fam = offer.Name; offerAct = delegate { ShowDash(); dash.OfferKill(fam); }; }
        // The cleanup advisory replaces the normal warn balloon the first time only. Later warns
        // take the branch below.
        if (ev == "warn" && CleanupOfferDue(SelfInstall.AdminInstallPresent(),
                UserState.Get(CleanupOfferKey, null) != null)) {
            // At most once: the flag is stored before the advisory is shown.
            UserState.TrySet(CleanupOfferKey, "1");
            Balloon(10000, "Память ПК: выделено " + smooth.ToString("0", ru) + "%",
                "Свободно " + s.AvailGiB.ToString("0.0", ru) + " ГиБ. " +
                UiText.T("Плановая очистка кэша поможет реже доходить до", "Scheduled cache cleanup helps avoid") +
                " " + UiText.T("этого: нужен один запрос Windows. Щелчок: открыть настройку.", "this: it needs one Windows prompt. Click to open the setting."), ToolTipIcon.Warning,
                delegate { ShowSection(0); });
        } else if (ev == "warn") {
            Balloon(10000, "Память ПК: выделено " + smooth.ToString("0", ru) + "%",
                "Свободно " + s.AvailGiB.ToString("0.0", ru) + " ГиБ. Больше всех: " + names + "." + tail,
                ToolTipIcon.Warning, offerAct);
        } else if (ev == "critical") {
            Balloon(15000, "ПАМЯТЬ ПК НА ПРЕДЕЛЕ: " + smooth.ToString("0", ru) + "%",
                "Выделено " + s.CommitGiB.ToString("0.0", ru) + " из " + s.LimitGiB.ToString("0.0", ru) +
                " ГиБ. Больше всех: " + names + "." + tail, ToolTipIcon.Error, offerAct);
            if (cfg.Sound) System.Media.SystemSounds.Hand.Play();
        } else if (ev == "critical-signal" && cfg.AlarmFile) {
            // The signal file for other programs; a failure is counted and logged.
            try {
                string file = Alarm.WriteSignal(cfg, s, lastReport ?? Probe.Families(s), alarm.Episode);
                log.Write("{\"t\":" + Json.T(s.Utc) + ",\"k\":\"signal\",\"file\":" + Json.S(file) + "}");
            } catch (Exception e) { errors++; log.Error("signal", e); }
        } else if (ev == "clear") {
            Balloon(5000, "Память ПК в норме", "Выделено " + smooth.ToString("0", ru) + "%.", ToolTipIcon.Info);
        }
    }

    // The tray icon: the percentage in white on a rounded square of the status colour.
    public static Bitmap DrawTrayBitmap(int size, int pct, Color back) {
        Bitmap b = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(b)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.Clear(Color.Transparent);
            // The corner radius is a fifth of the size but at least 2 px. Example: 16 px gives
            // radius 3 and diameter 6; 32 px gives 6 and 12.
            int rad = Math.Max(2, size / 5), dia = rad * 2;
            using (GraphicsPath path = new GraphicsPath()) {
                path.AddArc(0, 0, dia, dia, 180, 90);
                // Right and bottom arcs start at size - dia - 1, so the path ends on the last
                // pixel row and column and is not clipped.
                path.AddArc(size - dia - 1, 0, dia, dia, 270, 90);
                path.AddArc(size - dia - 1, size - dia - 1, dia, dia, 0, 90);
                path.AddArc(0, size - dia - 1, dia, dia, 90, 90);
                path.CloseFigure();
                using (SolidBrush bg = new SolidBrush(back)) g.FillPath(bg, path);
            }
            // From 100 % on, the two-character field shows "!!".
            string txt = pct >= 100 ? "!!" : pct.ToString(CultureInfo.InvariantCulture);
            using (Font f = new Font("Segoe UI", size * 0.60f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (StringFormat sf = new StringFormat()) {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                // The text box is 8 % wider than the icon and moved 4 % left and 3 % down, so two
                // bold digits fit and look centred.
                g.DrawString(txt, f, Brushes.White, new RectangleF(-size * 0.04f, size * 0.03f, size * 1.08f, size), sf);
            }
        }
        return b;
    }

    public static Color IconColor(Level lv) { // one status colour for icon, button and monitor surfaces
        return lv == Level.Critical ? Theme.Red : (lv == Level.Warn ? Theme.Amber : Theme.Green);
    }

    internal static string TooltipText(string trayState) {
        string prefix = "MemGuard 0.26.0 — ";
        if (trayState.StartsWith("MemGuard", StringComparison.Ordinal))
            trayState = trayState.Substring(8).TrimStart(' ', ':', '—', '-', '·');
        // The tray text allows at most 63 characters, so the detail is cut to
        // fit after the prefix.
        return prefix + trayState.Substring(0, Math.Min(trayState.Length, Math.Max(0, 63 - prefix.Length)));
    }

    // Тултип пишется ВСЕГДА: именно он — иконка+текст в свёрнутых стрелках. Иконка же перерисовывается
    // ТОЛЬКО при смене выведенного целого или уровня: иначе пересоздание дескриптора на каждый тик +
    // удаление предыдущего (DestroyIcon) — без утечек, но с лишней работой каждые 2 с.
    private void UpdateIcon(Sample s, double smooth) {
        // The icon shows the rounded smoothed value. Example: 79.5 becomes 80 with .NET's default
        // banker's rounding, and 80.5 also becomes 80.
        int pct = (int)Math.Round(smooth);
        Level lv = alarm.Current;
        // Tray text comes from one presentation model.
        string iconKeyNow = pct + "|" + lv.ToString();
        string tip = MemoryText.Tray(lv, smooth, s, cfg);
        // The tooltip is written on every pass even when the icon stays the same, because its text
        // can change without the integer changing.
        icon.Text = TooltipText(tip); // ≤ 63 chars: the limit is absolute
        if (iconKeyNow == iconKey) return;
        iconKey = iconKeyNow;
        int size = Math.Max(16, Native.GetSystemMetrics(Native.SM_CXSMICON));
        Color back = IconColor(lv);
        using (Bitmap bmp = DrawTrayBitmap(size, pct, back)) {
            // GetHicon creates an unmanaged icon handle that the Bitmap does not own. It is kept
            // in iconHandle and destroyed only after the tray shows the next icon.
            IntPtr h = bmp.GetHicon();
            Icon old = icon.Icon;
            icon.Icon = Icon.FromHandle(h);
            // The old Icon is disposed and its handle destroyed only after the new one is
            // assigned, so the tray never points at a destroyed handle.
            if (old != null) old.Dispose();
            if (iconHandle != IntPtr.Zero) Native.DestroyIcon(iconHandle);
            iconHandle = h;
        }
    }

    protected override void ExitThreadCore() {
        // An updater that holds resources is disposed first.
        System.IDisposable updDisposable = Modules.Updater as System.IDisposable;
        // The updater is released before the stop line is written.
        if (updDisposable != null) updDisposable.Dispose();
        // Actions still waiting for an answer are closed as unfinished and
        // counted in the stop line.
        int interrupted = ActionJournal.Abandon();
        try { log.Write("{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"stop\",\"err\":" + errors + ",\"unfinished\":" + interrupted + "}"); } catch { }
        // The timer stops before the icon and forms are disposed, so no Step runs against disposed
        // objects.
        tick.Stop();
        try { Microsoft.Win32.SystemEvents.PowerModeChanged -=
                new Microsoft.Win32.PowerModeChangedEventHandler(OnPowerModeChanged); }
        catch (Exception) { }
        icon.Visible = false;
        icon.Dispose();
        if (iconHandle != IntPtr.Zero) Native.DestroyIcon(iconHandle);
        // The hotkey is unregistered only while the dashboard's handle still exists, since it was
        // registered on that window.
        if (hotkeyOn && !dash.IsDisposed && dash.IsHandleCreated) UnregisterHotKey(dash.Handle, HotkeyId);
        // The mini form is disposed before the dashboard.
        if (mini != null && !mini.IsDisposed) mini.Dispose();
        temps.Dispose();
        // The dashboard is disposed last among the forms: the bar holds its Feed and Page.
        dash.Dispose();
        base.ExitThreadCore();
    }
}

} // namespace
