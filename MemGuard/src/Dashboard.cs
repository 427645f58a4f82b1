/*
 * Hosts a resizable window with four sections: section 0 is painted directly by this form, and
 * sections 1 to 3 are delegated to the MonitorView, TasksView and DHostView held in `views`.
 * Navigation, window size, simple mode, history period and resource tab are kept in UserState, so
 * a reopened window returns to the same place. Each Render pass rebuilds the `hits` rectangles and
 * `tips` texts. Mouse and keyboard handlers match them through HitAt and `hover`, or pass input to
 * the active section view. A real PurgeInstallControl sits in a clip panel on the memory page,
 * positioned by re-running Render off-screen. Closing by the user only hides the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Management;
using System.Runtime;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CynoRen.MemGuard {
internal sealed class Dashboard : ToolForm {
    private const int WM_HOTKEY = 0x0312;
    private const int WM_APPCOMMAND = 0x0319;
    /// <summary>
    /// WndProc compares this with the command code taken from the high word of LParam, masked with
    /// 4095 to drop the device and key bits.
    /// </summary>
    private const int APPCOMMAND_BROWSER_BACKWARD = 1;

    /// <summary>
    /// Supplies the next Snapshot for Reload. A null result leaves the previous snapshot in place.
    /// </summary>
    private readonly Func<Snapshot> fetch;
    private readonly Config cfg;
    private readonly Action openLogs;
    private readonly Action openSettings;
    private readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer();
    /// <summary>
    /// Indexed by section number. Slot 0 stays null because section 0 is painted by this form, so
    /// each use of views[section] first checks that section is above 0.
    /// </summary>
    private readonly SectionView[] views = new SectionView[4];
    private readonly ShellNavigation shellNavigation;
    /// <summary>
    /// Any stored value other than "full" counts as compact, so a missing or unknown value starts
    /// in simple mode.
    /// </summary>
    private bool simpleMode = UserState.Get("WindowViewV2", "compact") != "full";
    /// <summary>
    /// Captured once at construction. ConsiderFirstPanel then skips the release notice for a
    /// profile that did not exist yet.
    /// </summary>
    private readonly bool profileWasMissing = UserState.ReadQuality == UserStateReadQuality.Missing;
    /// <summary>
    /// Makes ConsiderFirstPanel run its deferred check at most once per show. The deferred callback
    /// resets it when the window is hidden or has left section 3 by the time the callback runs.
    /// </summary>
    private bool firstPanelConsidered;
    /// <summary>
    /// True only inside ShowForTrial, so that one Show call does not take focus.
    /// </summary>
    private bool withoutActivation;
    public UsageDays Usage;
    public BatteryHistory BatteryHistory;
    private Snapshot snap;
    private HistoryResult hist;
    private string selected;
    /// <summary>
    /// Section 0 scroll offset in pixels, clamped to 0..contentHeight - memoryViewport wherever it
    /// changes.
    /// </summary>
    private int scrollY;
    /// <summary>
    /// Full height of the memory page without scrolling, recomputed by each RenderMemory pass.
    /// </summary>
    private int contentHeight;
    /// <summary>
    /// Footer height measured by the first LayoutFooter pass in Render. Scrolling and cleanup
    /// clipping use it to find the viewport bottom.
    /// </summary>
    private int footerHeight;
    private int section;
    /// <summary>
    /// Height of the area between navigation and footer at the last RenderMemory, used as the
    /// visible scroll window.
    /// </summary>
    private int memoryViewport;
    /// <summary>
    /// -1 means no metric origin is captured. It holds the section that was shown when a metric
    /// page was opened from outside section 3.
    /// </summary>
    private int metricOriginSection = -1;
    private Size metricOriginClient;
    private float metricOriginScale;
    private Control metricOriginFocus;
    private Rectangle plotRect;
    /// <summary>
    /// X coordinate of the pointer over the history plot, or -1 when the pointer is not over the
    /// plot.
    /// </summary>
    private int hoverPlotX = -1;
    private HelpForm help;
    private PurgeInstallCoordinator cleanupCoordinator;
    /// <summary>
    /// A live control, unlike the rest of section 0, which is painted. It is placed inside
    /// legacyCleanupClip so the parts scrolled out of the viewport are cut off.
    /// </summary>
    private readonly PurgeInstallControl legacyCleanup = new PurgeInstallControl();
    private readonly Panel legacyCleanupClip = new Panel();
    /// <summary>
    /// Set by DrawAutoCard during Render. LayoutLegacyCleanup reads it to place the control.
    /// </summary>
    private Rectangle legacyCleanupRect;
    /// <summary>
    /// Composite of everything that affects cleanup placement. A match skips relayout, and null
    /// forces it.
    /// </summary>
    private string cleanupLayoutKey;
    private string cleanupTextKey;
    /// <summary>
    /// Bumped when the cleanup text or preferred height changes, so the layout key differs even at
    /// the same size and scroll.
    /// </summary>
    private int cleanupRevision;
    /// <summary>
    /// Stops re-entry: moving the panel inside LayoutLegacyCleanup can raise Invalidated, which
    /// calls LayoutLegacyCleanup again.
    /// </summary>
    private bool cleanupLayingOut;
    public Action ThemeChanged;
    public Action<string> CloseRequested;
    public JsonlLog Log;
    public Func<bool> MiniOn;
    public Action MiniToggle;
    public string HotkeyNote;
    public readonly MonitorFeed Feed;
    public Action HotkeyPressed;
    /// <summary>
    /// Caches the WebView2 owner for each "pid:created" key, with "" when no owner was found.
    /// WebViewOwnerOf clears it once it exceeds 500 entries and a new report arrives.
    /// </summary>
    private readonly Dictionary<string, string> owners = new Dictionary<string, string>();
    private FamilyReport ownersOf;
    private Dictionary<uint, ProcInfo> ownersByPid;
    /// <summary>
    /// Rebuilt on each Render, mapping "tip:N" hit keys to tooltip text so DrawTipBox can find the
    /// text for the hovered key.
    /// </summary>
    private readonly Dictionary<string, string> tips = new Dictionary<string, string>();

    protected override bool ShowWithoutActivation {
        get { return withoutActivation; }
    }

    /// <summary>
    /// The flag is cleared in finally, so later Show calls activate the window even if ShowHome or
    /// Show throws.
    /// </summary>
    internal void ShowForTrial() {
        withoutActivation = true;
        try {
            ShowHome();
            Show();
        } finally {
            withoutActivation = false;
        }
    }

    /// <summary>
    /// Reading Handle on the form and on the page forces both window handles to exist before the
    /// snapshot is built and applied. The feed snapshot is built from the given memory sample, the
    /// current UTC time and 0L.
    /// </summary>
    internal void PrepareTrial(Snapshot memory) {
        IntPtr handle = Handle;
        IntPtr pageHandle = DView.Page.Handle;
        Feed.Snapshot = Feed.Builder.Build(cfg, Feed.Data, memory, DateTime.UtcNow, 0L);
        DView.Page.Apply(Feed.Snapshot);
        DView.Page.EnsureIndicatorRecovery();
    }

    /// <summary>
    /// All checks must pass before a trial can proceed: form alive, handle created, page present,
    /// snapshot and indicator set, and the page reporting recovery ready.
    /// </summary>
    internal bool TrialReady {
        get {
            return !IsDisposed && IsHandleCreated && DView != null && DView.Page.Snap != null && DView.Page.Indicator != null && DView.Page.TrialRecoveryReady;
        }
    }

    internal void CompleteTrialRecovery() {
        DView.Page.RepeatRecoveryAfterTrial();
    }

    /// <summary>
    /// Leaves any open metric page and goes to section 3 without writing the section to UserState.
    /// The first-panel check runs only when the form is already visible; otherwise VisibleChanged
    /// does it later.
    /// </summary>
    internal void ShowHome() {
        if (DView != null) {
            DView.Page.HomeFromMetric();
        }
        NavigateSection(3, false);
        if (Visible) {
            ConsiderFirstPanel();
        }
    }

    /// <summary>
    /// All three keys are written in one TrySetMany call. On failure it returns false before
    /// touching simpleMode or the section, so memory and profile never disagree.
    /// </summary>
    internal bool OpenNewView() {
        if (!UserState.TrySetMany(new Dictionary<string, string> { { "ShellMode", "simple" }, { "Section", "3" }, { "WindowViewV2", "compact" } })) {
            return false;
        }
        simpleMode = true;
        NavigateSection(3, false);
        if (DView != null) {
            DView.Page.ModeChanged();
        }
        return true;
    }

    /// <summary>
    /// Brings section 3 forward without persisting it. The repeated flag does not change the
    /// outcome.
    /// </summary>
    internal void StartUserOpen(bool repeated) {
        if (section != 3) {
            NavigateSection(3, false);
        }
    }

    internal bool SimpleMode {
        get { return simpleMode; }
    }

    internal Snapshot ShellSnapshot {
        get { return snap; }
    }

    internal void SetSimple(bool simple) {
        SetSimpleChecked(simple);
    }

    /// <summary>
    /// simpleMode changes only when the profile write succeeds. The page is still told about the
    /// mode and the form is invalidated either way, so it can redraw with the unchanged mode.
    /// Callers use the return value to show a save failure.
    /// </summary>
    internal bool SetSimpleChecked(bool simple) {
        bool saved = UserState.TrySet("WindowViewV2", simple ? "compact" : "full");
        if (saved) {
            simpleMode = simple;
        }
        if (DView != null) {
            DView.Page.ModeChanged();
        }
        Invalidate();
        return saved;
    }

    internal DHostView DView {
        get { return views[3] as DHostView; }
    }

    /// <summary>
    /// ReferenceEquals is used so the theme is pushed to the page only when FollowTheme replaced
    /// the theme object.
    /// </summary>
    internal void FollowThemeForPage() {
        FollowTheme();
        if (DView != null && !ReferenceEquals(DView.Page.Th, th)) {
            DView.Page.ApplyTheme(th);
        }
    }

    internal void ShowCommands() {
        CommandPalette.Open(this);
    }

    internal void ShellOpenLogs() {
        openLogs();
    }

    internal void ShellOpenSettings() {
        openSettings();
    }

    internal void ShellCopySummary() {
        CopySummary();
    }

    /// <summary>
    /// Returns false for text boxes and editable combo boxes so Ctrl+C keeps its native copy. A
    /// DropDownList combo has no editable text and falls through. The section copy runs first; if
    /// it is missing or declines, the overview copy runs, and the method then reports the key as
    /// handled.
    /// </summary>
    internal static bool RouteCopy(Control active, Func<bool> sectionCopy, Action overviewCopy) {
        ComboBox combo = active as ComboBox;
        if (active is TextBoxBase || combo != null && combo.DropDownStyle != ComboBoxStyle.DropDownList) {
            return false;
        }
        if (sectionCopy != null && sectionCopy()) {
            return true;
        }
        overviewCopy();
        return true;
    }

    internal void PrepareShellModulesForRender() {
        PrepareShellModulesForRender(false);
    }

    /// <summary>
    /// Schedules a page update and pumps messages every 10 ms until the page replaces its Details
    /// object or 5 seconds pass. One last DoEvents flushes work posted by the replacement. Reading
    /// Handle first ensures there is a window to pump for.
    /// </summary>
    internal void PrepareShellModulesForRender(bool expanded) {
        IntPtr handle = Handle;
        DHost page = DView.Page;
        DHostDetails details = page.Details;
        DView.Schedule(true);
        DateTime deadline = DateTime.UtcNow.AddSeconds(5d);
        while (ReferenceEquals(page.Details, details) && DateTime.UtcNow < deadline) {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Application.DoEvents();
    }

    /// <summary>
    /// Before a coordinator is attached this returns a placeholder titled as checking, with Install
    /// hidden. After that it is built from the coordinator's flow. The third argument is false only
    /// when the profile read failed.
    /// </summary>
    internal PurgeInstallView CleanupView {
        get {
            if (cleanupCoordinator != null) {
                return PurgeInstallPresentation.Create(cleanupCoordinator.Flow, UiText.English, UserState.ReadQuality != UserStateReadQuality.ReadError, cleanupCoordinator.Busy);
            }
            return new PurgeInstallView { Title = UiText.T("Проверяем плановую очистку", "Checking scheduled cleanup"), ShowInstall = false };
        }
    }

    internal void InstallCleanup() {
        if (cleanupCoordinator != null) {
            cleanupCoordinator.Install();
        }
    }

    internal void CheckCleanup() {
        if (cleanupCoordinator != null) {
            cleanupCoordinator.CheckStatus();
        }
    }

    /// <summary>
    /// Only one coordinator may be attached. Startup runs at handle creation, and at once if the
    /// handle already exists. If RecoverDeliveries reports recovery, Tick and Refresh are skipped.
    /// On each show the status is refreshed only when nothing was recovered and no new Flow.Read
    /// object arrived while hidden. The final CleanupChanged draws the initial state.
    /// </summary>
    internal void AttachCleanup(PurgeInstallCoordinator coordinator) {
        if (cleanupCoordinator != null) {
            throw new InvalidOperationException("Cleanup owner already attached");
        }
        cleanupCoordinator = coordinator;
        coordinator.Changed += CleanupChanged;
        Action start = () => {
            if (IsDisposed) {
                return;
            }
            if (!coordinator.RecoverDeliveries()) {
                coordinator.Tick();
                coordinator.Refresh();
            }
        };
        HandleCreated += (sender, args) => start();
        if (IsHandleCreated) {
            start();
        }
        // Holds the Flow.Read object seen at the last hide. Comparing by reference tells whether a
        // read completed while the window was hidden.
        PurgeInstallRead readWhenHidden = coordinator.Flow.Read;
        VisibleChanged += (sender, args) => {
            if (!Visible) {
                readWhenHidden = coordinator.Flow.Read;
                return;
            }
            bool recovered = coordinator.RecoverDeliveries();
            PurgeInstallRead read = coordinator.Flow.Read;
            if (!recovered && (read == null || ReferenceEquals(read, readWhenHidden))) {
                coordinator.Refresh();
            }
        };
        CleanupChanged();
    }

    /// <summary>
    /// Wires the embedded cleanup control. The clip panel stays hidden until LayoutLegacyCleanup
    /// finds section 0 with a snapshot. Install and check requests go to the coordinator. A layout
    /// request bumps the revision so the next Invalidated pass relayouts.
    /// </summary>
    private void InitCleanupUi() {
        legacyCleanupClip.Name = "legacy-cleanup-clip";
        legacyCleanupClip.Visible = false;
        legacyCleanupClip.TabStop = false;
        legacyCleanupClip.Controls.Add(legacyCleanup);
        Controls.Add(legacyCleanupClip);
        legacyCleanup.TabIndex = 30;
        legacyCleanup.InstallRequested += UpdatePurgeTask;
        legacyCleanup.CheckRequested += CheckCleanup;
        legacyCleanup.LayoutRequested += () => {
            cleanupRevision++;
            Invalidate();
        };
        // Scrolls the memory page just enough to show a focused cleanup button. For example, with
        // viewTop 60 and a button top of 20, delta is -40 and scrollY drops by 40, clamped to
        // 0..contentHeight - memoryViewport.
        legacyCleanup.FocusRequested += button => {
            if (section != 0 || !legacyCleanupClip.Visible) {
                return;
            }
            int top = PointToClient(button.PointToScreen(Point.Empty)).Y;
            int bottom = top + button.Height;
            int viewTop = ClientSize.Height - footerHeight - memoryViewport;
            int viewBottom = ClientSize.Height - footerHeight;
            int delta = top < viewTop ? top - viewTop : bottom > viewBottom ? bottom - viewBottom : 0;
            if (delta != 0) {
                scrollY = Math.Max(0, Math.Min(Math.Max(0, contentHeight - memoryViewport), scrollY + delta));
                Invalidate();
            }
        };
        // Each invalidation re-checks placement. The layout key makes repeat calls return early
        // unless something relevant changed.
        Invalidated += (sender, args) => LayoutLegacyCleanup();
        // Clearing the key forces relayout after a resize, even if the key parts would match.
        SizeChanged += (sender, args) => {
            cleanupLayoutKey = null;
            LayoutLegacyCleanup();
        };
    }

    /// <summary>
    /// Joins every visible cleanup text and flag into one key. When it changes, the revision is
    /// bumped and the layout key cleared so the control's new preferred height is measured. The
    /// control and the page are then updated, and placement is recomputed.
    /// </summary>
    private void CleanupChanged() {
        PurgeInstallView view = CleanupView;
        string textKey = string.Join("\n", new string[] { view.Title, view.Copy, view.CopySummary, view.Task, view.Outcome, view.Warning, view.ActionText, view.ShowInstall.ToString(), view.ShowLater.ToString(), UiText.English.ToString() });
        if (cleanupTextKey != textKey) {
            cleanupTextKey = textKey;
            cleanupRevision++;
            cleanupLayoutKey = null;
        }
        if (DView != null) {
            FontKit fonts = DView.Page.Fk;
            legacyCleanup.Apply(view, th, fonts.Body, fonts.Section, fonts.Button, k, UiText.English);
            DView.Page.CleanupChanged();
        }
        LayoutLegacyCleanup();
        Invalidate();
    }

    /// <summary>
    /// Hides the panel when minimized, too narrow, outside section 0 or before the first snapshot.
    /// Otherwise it renders the whole form into a 1x1 bitmap to refresh legacyCleanupRect,
    /// footerHeight and memoryViewport without painting the screen. It then clips the control to
    /// the viewport.
    /// </summary>
    private void LayoutLegacyCleanup() {
        if (cleanupLayingOut || IsDisposed || Disposing || DView == null || fSmall == null) {
            return;
        }
        if (WindowState == FormWindowState.Minimized || ClientSize.Width <= D(32f) || ClientSize.Height <= 0) {
            legacyCleanupClip.Visible = false;
            cleanupLayoutKey = null;
            return;
        }
        if (section != 0 || snap == null) {
            legacyCleanupClip.Visible = false;
            cleanupLayoutKey = null;
            return;
        }
        // The identity hash of th changes only when the theme object is replaced, not when its
        // colours are read.
        string key = ClientSize.ToString() + ":" + k + ":" + scrollY + ":" + snap.At.Ticks + ":" + (hist == null ? 0L : hist.ComputedUtc.Ticks) + ":" + cleanupRevision + ":" + UiText.English + ":" + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(th) + ":" + HotkeyNote + ":" + UserState.ReadQuality;
        if (cleanupLayoutKey == key) {
            return;
        }
        cleanupLayingOut = true;
        try {
            cleanupLayoutKey = key;
            FontKit fonts = DView.Page.Fk;
            legacyCleanup.Apply(CleanupView, th, fonts.Body, fonts.Section, fonts.Button, k, UiText.English);
            using (Bitmap bitmap = new Bitmap(1, 1)) {
                using (Graphics g = Graphics.FromImage(bitmap)) {
                    Render(g, ClientSize.Width, ClientSize.Height);
                }
            }
            // Example: viewport Y 60 to 560 and control rect Y 500 with height 120 give a clip
            // from Y 500 with height 60. The control sits at offset 0 inside the clip, and its
            // lower 60 pixels are cut off.
            Rectangle viewport = new Rectangle(0, ClientSize.Height - footerHeight - memoryViewport, ClientSize.Width, memoryViewport);
            Rectangle clip = Rectangle.Intersect(legacyCleanupRect, viewport);
            // A control fully scrolled out gives an empty intersection. It is replaced by a
            // zero-size panel at the viewport origin, so nothing shows.
            if (clip.IsEmpty) {
                clip = new Rectangle(viewport.X, viewport.Y, 0, 0);
            }
            legacyCleanupClip.Bounds = clip;
            // The control keeps its full size and is shifted by the clip origin, so when scrolled
            // upward its top part lies above the panel and is hidden.
            legacyCleanup.Bounds = new Rectangle(legacyCleanupRect.X - clip.X, legacyCleanupRect.Y - clip.Y, legacyCleanupRect.Width, legacyCleanupRect.Height);
            legacyCleanupClip.Visible = true;
            legacyCleanupClip.BringToFront();
        } finally {
            cleanupLayingOut = false;
        }
    }

    internal MonitorView Monitor {
        get { return (MonitorView)views[1]; }
    }

    internal TasksView Tasks {
        get { return (TasksView)views[2]; }
    }

    public int Section {
        get { return section; }
    }

    /// <summary>
    /// The feed reads the current snapshot through a delegate, so it always sees the latest Reload.
    /// The Indicator full-view toggle keeps the current size when the save fails and shows a
    /// notice. On success it clears the notice and reapplies the size anchored at the current
    /// bottom-right corner.
    /// </summary>
    public Dashboard(Func<Snapshot> fetch, Config cfg, Action openLogs, Action openSettings) {
        this.fetch = fetch;
        this.cfg = cfg;
        this.openLogs = openLogs;
        this.openSettings = openSettings;
        Feed = new MonitorFeed(this) { Cfg = cfg };
        Feed.Memory = () => snap;
        views[1] = new MonitorView(this, cfg);
        views[2] = new TasksView(this);
        views[3] = new DHostView(this, cfg);
        DView.Page.OpenNewViewAction = OpenNewView;
        DView.Page.BindIndicatorFull(() => {
            if (!SetSimpleChecked(!simpleMode)) {
                DView.Page.Indicator.SetProfileNotice(UserState.ReadQuality == UserStateReadQuality.ReadError ? DHost.ReadErrorText : UiText.T("Не удалось сохранить настройку", "Could not save the setting"));
                return;
            }
            DView.Page.Indicator.SetProfileNotice("");
            ApplyDSize(Right, Bottom);
        });
        ResourceKey lastResource;
        // An unparsable stored value leaves the indicator on its default resource.
        if (Enum.TryParse(UserState.Get("LastResourceTabV2", "Memory"), out lastResource)) {
            DView.Page.Indicator.RestoreResource(lastResource);
        }
        DView.Page.Indicator.ResourceChanged += key => {
            DView.Page.Indicator.SetProfileNotice(UserState.TrySet("LastResourceTabV2", key.ToString()) ? "" : UiText.Unsaved);
        };
        // Captures the origin only if none is held, so opening a chain of metric pages still
        // returns to the first place.
        DView.Page.MetricOpened = () => {
            if (metricOriginSection < 0) {
                CaptureMetricOrigin();
            }
        };
        DView.Page.MetricCancelled = () => {
            metricOriginSection = -1;
        };
        DView.Page.MetricReturn = RestoreMetricOrigin;
        shellNavigation = new ShellNavigation(this);
        InitCleanupUi();
        int savedSection;
        // The stored section is used only when it parses and lies in 0..3; anything else,
        // including a missing key, falls back to 3. Simple mode then forces 3.
        section = int.TryParse(UserState.Get("Section", "3"), out savedSection) && savedSection >= 0 && savedSection <= 3 ? savedSection : 3;
        if (simpleMode) {
            section = 3;
        }
        Text = WindowTitle(section);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = true;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.Manual;
        // Reload every 10000 ms, and only while the memory section is visible. UpdateActivity also
        // enables the timer only in that state.
        refresh.Interval = 10000;
        refresh.Tick += (sender, args) => {
            if (Visible && section == 0) {
                Reload();
            }
        };
        VisibleChanged += (sender, args) => {
            UpdateActivity();
            if (!Visible) {
                return;
            }
            if (section == 0) {
                Reload();
            }
            ConsiderFirstPanel();
        };
        ResizeEnd += (sender, args) => SaveSize();
        Resize += (sender, args) => UpdateActivity();
        // User, unknown and Task Manager closes are cancelled and the form is hidden. Other
        // reasons, such as shutdown or an application exit call, let it close.
        FormClosing += (sender, e) => {
            if (e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.None || e.CloseReason == CloseReason.TaskManagerClosing) {
                e.Cancel = true;
                Hide();
            }
        };
    }

    /// <summary>
    /// Pushes theme and k to the page once the handle exists. It then places the window against the
    /// bottom-right of the primary screen's working area, 12 units in through D.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        if (DView != null) {
            DView.Page.ApplyTheme(th);
            DView.Page.SetScale(k);
        }
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        ApplySize(area.Right - D(12f), area.Bottom - D(12f));
    }

    /// <summary>
    /// Unsubscribes before disposing the coordinator so a late Changed event cannot reach a
    /// disposed form. Section views, the refresh timer and the feed are disposed only on the
    /// disposing path.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing && cleanupCoordinator != null) {
            cleanupCoordinator.Changed -= CleanupChanged;
            cleanupCoordinator.Dispose();
        }
        if (disposing) {
            refresh.Dispose();
            foreach (SectionView view in views) {
                if (view != null) {
                    view.Dispose();
                }
            }
            Feed.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Views 1 and 3 run only while visible and not minimized, while view 2 runs whenever the form
    /// is visible. Only the view for the current section is activated; every other view is
    /// deactivated on each call.
    /// </summary>
    private void UpdateActivity() {
        bool visible = Visible;
        bool shown = visible && WindowState != FormWindowState.Minimized;
        refresh.Enabled = visible && section == 0;
        for (int i = 1; i < views.Length; i++) {
            bool active = i == 1 || i == 3 ? shown : visible;
            if (active && i == section) {
                views[i].Activate();
            } else {
                views[i].Deactivate();
            }
        }
    }

    /// <summary>
    /// A registered hotkey is consumed only when a handler is set. A Browser Back app command in
    /// section 3 is marked handled with Result 1 only when the indicator took it; otherwise the
    /// default handling runs.
    /// </summary>
    protected override void WndProc(ref Message m) {
        if (m.Msg == WM_HOTKEY && HotkeyPressed != null) {
            HotkeyPressed();
            return;
        }
        if (m.Msg == WM_APPCOMMAND && section == 3 && DView != null) {
            if ((int)(m.LParam.ToInt64() >> 16 & 4095L) == APPCOMMAND_BROWSER_BACKWARD && DView.Page.IndicatorBack()) {
                m.Result = (IntPtr)1;
                return;
            }
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// If the indicator already exists, no notice is needed and the check is marked done. Otherwise
    /// the check is posted with BeginInvoke so it runs after the current show completes. Read
    /// errors and a profile missing at startup suppress the notice. It also appears only when
    /// ReleaseNoticeSeen differs from the current release string.
    /// </summary>
    private void ConsiderFirstPanel() {
        if (DView != null && DView.Page.Indicator != null) {
            firstPanelConsidered = true;
            return;
        }
        if (firstPanelConsidered || !Visible || section != 3) {
            return;
        }
        firstPanelConsidered = true;
        BeginInvoke(new Action(() => {
            if (!Visible || section != 3) {
                firstPanelConsidered = false;
                return;
            }
            if (UserState.ReadQuality == UserStateReadQuality.ReadError) {
                return;
            }
            if (profileWasMissing) {
                return;
            }
            if (UserState.Get("ReleaseNoticeSeen", "") != "0.26.0" && DView != null) {
                DView.Page.ShowReleaseNotice();
            }
        }));
    }

    /// <summary>
    /// Section 3 keeps the plain product title. Other sections add their entry from SectionTitles.
    /// </summary>
    private static string WindowTitle(int s) {
        return "MemGuard 0.26.0" + (s == 3 ? "" : " — " + SectionTitles[s]);
    }

    public void ShowSection(int s) {
        NavigateSection(s, true);
    }

    /// <summary>
    /// Clamps to 0..3. Re-selecting the current section only refreshes title and paint. The old
    /// section's size is saved before section changes, because SizeKey depends on section; the new
    /// section's size is applied after. Swapping those steps would store one section's size under
    /// another's key.
    /// </summary>
    private void NavigateSection(int s, bool persist) {
        s = Math.Max(0, Math.Min(3, s));
        if (s == section) {
            Text = WindowTitle(s);
            Invalidate();
            return;
        }
        if (IsHandleCreated && WindowState == FormWindowState.Normal) {
            SaveSize();
        }
        section = s;
        if (persist) {
            UserState.Set("Section", s.ToString(CultureInfo.InvariantCulture));
        }
        Text = WindowTitle(s);
        if (IsHandleCreated && WindowState == FormWindowState.Normal) {
            ApplySize(Right, Bottom);
        }
        UpdateActivity();
        if (s == 0 && Visible) {
            Reload();
        }
        Invalidate();
    }

    /// <summary>
    /// Records section, client size, k and focused control so RestoreMetricOrigin can return to the
    /// same place.
    /// </summary>
    private void CaptureMetricOrigin() {
        metricOriginSection = section;
        metricOriginClient = ClientSize;
        metricOriginScale = k;
        metricOriginFocus = ActiveControl;
    }

    /// <summary>
    /// Switches section without saving the old size, writing the profile or reloading, because the
    /// switch is undone when the metric page returns.
    /// </summary>
    private void TransientSection(int target) {
        section = target;
        Text = WindowTitle(target);
        if (IsHandleCreated && WindowState == FormWindowState.Normal) {
            ApplySize(Right, Bottom);
        }
        UpdateActivity();
        Invalidate();
    }

    /// <summary>
    /// Ids outside 0..5 are ignored. The origin is captured only when no metric page is open yet.
    /// </summary>
    internal void ShowMetric(MetricPageId id) {
        if ((int)id < 0 || (int)id > 5) {
            return;
        }
        if (DView.Page.CurrentMetric == MetricPageId.None) {
            CaptureMetricOrigin();
        }
        if (section != 3) {
            TransientSection(3);
        }
        DView.Page.OpenMetric(id, "user:mini-metric");
    }

    /// <summary>
    /// Returns false when nothing was captured or the origin was section 3, leaving the return to
    /// the page. The saved client size is rescaled by k over the scale at capture: 470x760 captured
    /// at 1 and restored at 1.5 becomes 705x1140. The window is then pushed back inside the working
    /// area.
    /// </summary>
    private bool RestoreMetricOrigin() {
        int origin = metricOriginSection;
        metricOriginSection = -1;
        if (origin < 0 || origin == 3) {
            return false;
        }
        TransientSection(origin);
        // A capture taken before any scale was set leaves metricOriginScale at 0; the guard avoids
        // dividing by it.
        if (IsHandleCreated && metricOriginScale > 0f) {
            ClientSize = new Size((int)Math.Round((double)(metricOriginClient.Width * k / metricOriginScale)), (int)Math.Round((double)(metricOriginClient.Height * k / metricOriginScale)));
            Rectangle area = Screen.FromControl(this).WorkingArea;
            Location = new Point(Math.Max(area.Left, Math.Min(Left, area.Right - Width)), Math.Max(area.Top, Math.Min(Top, area.Bottom - Height)));
        }
        if (metricOriginFocus != null && !metricOriginFocus.IsDisposed && metricOriginFocus.CanFocus) {
            metricOriginFocus.Focus();
        } else {
            Focus();
        }
        return true;
    }

    /// <summary>
    /// Picks the monitor holding the bottom-right corner. Starts from SectionSizes, uses a saved
    /// "w,h" only when both parts exceed 100, caps the window 16 units inside the working area,
    /// then re-anchors the bottom-right corner. For example, right 1920 with Width 500 gives Left
    /// 1420.
    /// </summary>
    private void ApplySize(int right, int bottom) {
        if (section == 3) {
            ApplyDSize(right, bottom);
            return;
        }
        Rectangle area = Screen.FromPoint(new Point(Math.Max(0, right - 1), Math.Max(0, bottom - 1))).WorkingArea;
        int width = D(SectionSizes[section][0]);
        int height = D(SectionSizes[section][1]);
        string[] saved = UserState.Get(SizeKey, "").Split(',');
        int savedWidth, savedHeight;
        if (saved.Length == 2 && int.TryParse(saved[0], out savedWidth) && int.TryParse(saved[1], out savedHeight) && savedWidth > 100 && savedHeight > 100) {
            width = D(savedWidth);
            height = D(savedHeight);
        }
        // Clearing MinimumSize first lets the new ClientSize shrink below the old section's
        // minimum.
        MinimumSize = Size.Empty;
        ClientSize = new Size(width, height);
        if (Width > area.Width - D(16f)) {
            Width = area.Width - D(16f);
        }
        if (Height > area.Height - D(16f)) {
            Height = area.Height - D(16f);
        }
        MinimumSize = new Size(Math.Min(D(SectionMin[section][0]), area.Width - D(16f)), Math.Min(D(SectionMin[section][1]), area.Height - D(16f)));
        Location = new Point(Math.Max(area.Left, Math.Min(right, area.Right) - Width), Math.Max(area.Top, Math.Min(bottom, area.Bottom) - Height));
    }

    /// <summary>
    /// Defaults to 560x600 in simple mode, or the section 3 table entry otherwise, and uses a saved
    /// size when valid. Without a saved size the width is raised to the indicator row width. The
    /// minimum size is applied only when it fits the working area. Otherwise it stays empty, so the
    /// window can still be made smaller than the content.
    /// </summary>
    private void ApplyDSize(int right, int bottom) {
        Rectangle area = Screen.FromPoint(new Point(right - 1, bottom - 1)).WorkingArea;
        int width = D(simpleMode ? 560 : SectionSizes[3][0]);
        int height = D(simpleMode ? 600 : SectionSizes[3][1]);
        int savedWidth = 0;
        int savedHeight = 0;
        string[] saved = UserState.Get(SizeKey, "").Split(',');
        bool hasSaved = saved.Length == 2 && int.TryParse(saved[0], out savedWidth) && int.TryParse(saved[1], out savedHeight) && savedWidth > 100 && savedHeight > 100;
        if (hasSaved) {
            width = D(savedWidth);
            height = D(savedHeight);
        }
        // Uses the page snapshot when there is one to decide whether the battery tile shows.
        // Before that it falls back to the battery reader's presence flag.
        bool battery = DView == null || DView.Page.Snap == null ? BatteryReader.Presence == true : BatteryText.TileShown(DView.Page.Snap);
        int rowWidth = IndicatorView.RowClientWidth(battery, k);
        int minHeight = D(600f);
        if (DView != null && DView.Page.Indicator != null) {
            DView.Page.Size = new Size(rowWidth, Math.Max(D(600f), DView.Page.Height));
            minHeight = Math.Max(minHeight, DView.Page.Indicator.PreferredCompactHeight + D(44f));
        }
        if (!hasSaved) {
            width = Math.Max(width, rowWidth);
        }
        Size minClient = new Size(Math.Min(rowWidth, D(360f)), minHeight);
        Size minWindow = SizeFromClientSize(minClient);
        bool fits = area.Width >= minWindow.Width && area.Height >= minWindow.Height;
        MinimumSize = Size.Empty;
        Size wanted = SizeFromClientSize(new Size(Math.Max(minClient.Width, width), Math.Max(minClient.Height, height)));
        Size = new Size(Math.Min(area.Width, wanted.Width), Math.Min(area.Height, wanted.Height));
        MinimumSize = fits ? minWindow : Size.Empty;
        Location = new Point(Math.Max(area.Left, Math.Min(right, area.Right) - Width), Math.Max(area.Top, Math.Min(bottom, area.Bottom) - Height));
    }

    /// <summary>
    /// Each painted section has its own key, "Size0" to "Size2". Section 3 stores full and compact
    /// sizes separately, so toggling modes restores each one's own size.
    /// </summary>
    private string SizeKey {
        get {
            if (section != 3) {
                return "Size" + section;
            }
            if (!simpleMode) {
                return "SizeFullV2";
            }
            return "SizeCompactV2";
        }
    }

    /// <summary>
    /// Stores the client size divided by k, rounded, and only for a normal window state, so
    /// maximized or minimized bounds are never saved. ApplySize later passes the stored numbers
    /// through D. The k &lt;= 0 guard avoids a division by zero.
    /// </summary>
    private void SaveSize() {
        if (!IsHandleCreated || WindowState != FormWindowState.Normal || k <= 0f) {
            return;
        }
        UserState.Set(SizeKey, ((int)Math.Round((double)(ClientSize.Width / k))).ToString(CultureInfo.InvariantCulture) + "," + ((int)Math.Round((double)(ClientSize.Height / k))).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Unparsable or out-of-range stored values, including indexes at or past
    /// HistoryStore.Spans.Length, read as 0. The setter stores values as given.
    /// </summary>
    private int Period {
        get {
            int period;
            if (!int.TryParse(UserState.Get("HistoryPeriod", "0"), out period) || period < 0 || period >= HistoryStore.Spans.Length) {
                return 0;
            }
            return period;
        }
        set {
            UserState.Set("HistoryPeriod", value.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// A null snapshot from fetch leaves all state unchanged. The selection is dropped when its
    /// family has left the report. History is recomputed only for the memory section, where it is
    /// shown.
    /// </summary>
    public void Reload() {
        Snapshot next = fetch();
        if (next == null) {
            return;
        }
        FollowTheme();
        if (DView != null && !ReferenceEquals(DView.Page.Th, th)) {
            DView.Page.ApplyTheme(th);
        }
        snap = next;
        if (selected != null && !snap.R.Rows.Any(x => x.Name == selected)) {
            selected = null;
        }
        if (section == 0) {
            RefreshHistory(false);
        }
        Invalidate();
    }

    /// <summary>
    /// Cached history is reused while its period matches and it is younger than 9 seconds for
    /// period 0 or 55 seconds for the others; force bypasses the cache. A load failure sets hist to
    /// null, which the history card shows as no data.
    /// </summary>
    private void RefreshHistory(bool force) {
        int period = Period;
        double maxAge = period == 0 ? 9 : 55;
        if (!force && hist != null && hist.Period == period && (DateTime.UtcNow - hist.ComputedUtc).TotalSeconds < maxAge) {
            return;
        }
        try {
            hist = HistoryStore.Load(cfg.Abs(cfg.LogDir), period, DateTime.UtcNow, 240);
        } catch (Exception) {
            hist = null;
        }
    }

    /// <summary>
    /// Prefers the explanation panel of the section 3 page. The separate HelpForm is used only
    /// without a page, and is recreated if it was closed.
    /// </summary>
    public void ShowHelp() {
        if (section != 3) {
            ShowSection(3);
        }
        if (DView != null) {
            DView.Page.ShowExplanation("user:help");
            return;
        }
        if (help == null || help.IsDisposed) {
            help = new HelpForm(cfg);
        }
        help.SetTheme(th);
        help.ShowNear(this);
    }

    /// <summary>
    /// Advances the theme mode and applies the resolved theme to the form, page and help window. It
    /// shows the mode label as a toast and returns the same label.
    /// </summary>
    public string CycleTheme() {
        Theme.Mode = Theme.NextMode();
        SetTheme(Theme.Resolve());
        if (DView != null) {
            DView.Page.ApplyTheme(th);
        }
        if (help != null && !help.IsDisposed) {
            help.SetTheme(th);
        }
        Toast(Theme.ModeLabel());
        if (ThemeChanged != null) {
            ThemeChanged();
        }
        return Theme.ModeLabel();
    }

    /// <summary>
    /// Returns "" until the first snapshot arrives. Lists the top six families, then the hidden
    /// system share. The peak sentence is added only when history exists and has a non-NaN peak.
    /// </summary>
    public string SummaryText() {
        if (snap == null) {
            return "";
        }
        Sample s = snap.S;
        FamilyReport report = snap.R;
        StringBuilder text = new StringBuilder();
        text.AppendFormat(Ru, "Память ПК {0:HH:mm}: выделено программами (commit) {1:0.0} из {2:0.0} ГиБ ({3:0}%), RAM свободно {4:0.0} из {5:0.0} ГиБ", snap.At.ToLocalTime(), s.CommitGiB, s.LimitGiB, s.Pct, s.AvailGiB, s.TotalGiB);
        if (s.ListsKnown) {
            text.AppendFormat(Ru, ", кэш Windows {0:0.0} ГиБ", s.StandbyGiB);
        }
        text.Append(". Больше всех: ");
        // Units.Gb is 2^30, so bytes are shown in GiB.
        text.Append(string.Join("; ", report.Rows.Take(6).Select(x => string.Format(Ru, "{0} {1:0.0} ГиБ ({2} проц.)", x.Name, x.Bytes / Units.Gb, x.Count))));
        text.AppendFormat(Ru, ". Система и закрытые процессы: {0:0.0} ГиБ.", report.SystemGiB);
        if (hist != null && !double.IsNaN(hist.PeakPct)) {
            text.AppendFormat(Ru, " Пик за {0}: {1:0}% в {2:HH:mm}.", HistoryStore.Labels[hist.Period].ToLowerInvariant(), hist.PeakPct, hist.PeakUtc.ToLocalTime());
        }
        return text.ToString();
    }

    /// <summary>
    /// Section 0 uses SummaryText; other sections supply their own. Clipboard.SetText throws when
    /// another process holds the clipboard, and that case becomes a retry toast.
    /// </summary>
    private void CopySummary() {
        string text = section == 0 ? SummaryText() : views[section].Summary();
        if (string.IsNullOrEmpty(text)) {
            Toast("Сводка ещё не готова — подождите замер");
            return;
        }
        try {
            Clipboard.SetText(text);
            Toast("Сводка скопирована");
        } catch (Exception) {
            Toast("Буфер обмена занят — повторите");
        }
    }

    /// <summary>
    /// Short notice with a duration argument of 3. Notify uses 8 for messages from outside the
    /// form.
    /// </summary>
    private void Toast(string text) {
        Toast(text, 3);
    }

    public void Notify(string text) {
        Toast(text, 8);
    }

    /// <summary>
    /// Acts only on a family in the snapshot's close list and only when a handler is set. The
    /// dialog defaults to the second button, so Enter does not confirm.
    /// </summary>
    private void AskClose(string family) {
        FamilyRow row = snap == null ? null : snap.Close.FirstOrDefault(x => x.Name == family);
        if (row == null || CloseRequested == null) {
            return;
        }
        string question = string.Format(Ru, "Закрыть все окна «{0}»?\n\nЭто как нажать крестик в каждом окне: программа завершится штатно и сохранит, что умеет (браузер обычно восстанавливает вкладки). Несохранённые формы и черновики могут потеряться.\n\nОсвободится около {1:0.0} ГиБ выделенной памяти ({2} проц.). Здесь окна только закрываются; снять семью целиком — кнопка «Снять» в списке ниже.", family, row.Bytes / Units.Gb, row.Count);
        if (MessageBox.Show(this, question, "MemGuard — закрыть «" + family + "»", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes) {
            CloseRequested(family);
        }
    }

    /// <summary>
    /// In the tasks section, arrows, page keys, Home and End reach OnKeyDown instead of moving
    /// focus between controls.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) {
        Keys code = keyData & Keys.KeyCode;
        if (section == 2 && (code == Keys.Up || code == Keys.Down || code == Keys.Prior || code == Keys.Next || code == Keys.Home || code == Keys.End)) {
            return true;
        }
        return base.IsInputKey(keyData);
    }

    /// <summary>
    /// Order matters: an open metric page gets Escape and Alt+Left first, then section 3 offers
    /// Alt+Left and Browser Back to the page. Ctrl+K opens commands everywhere. In section 3, F1,
    /// Escape and Ctrl+1..6 without Alt go to the page, and an unhandled Escape hides the window.
    /// Ctrl+4 is reached here only if the page declined it.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keys) {
        if (section == 3 && DView != null && DView.Page.CurrentMetric != MetricPageId.None) {
            if (keys == Keys.Escape || keys == (Keys.Alt | Keys.Left)) {
                if (DView.Page.HandleKey(keys)) {
                    return true;
                }
            }
        }
        if (section == 3 && DView != null) {
            if (keys == (Keys.Alt | Keys.Left) || keys == Keys.BrowserBack) {
                if (DView.Page.HandleKey(keys)) {
                    return true;
                }
            }
        }
        if (keys == (Keys.Control | Keys.K)) {
            ShowCommands();
            return true;
        }
        if (section == 3 && DView != null) {
            Keys code = keys & Keys.KeyCode;
            if (keys == Keys.F1 || keys == Keys.Escape || (keys & Keys.Control) == Keys.Control && code >= Keys.D1 && code <= Keys.D6 && (keys & Keys.Alt) == 0) {
                if (DView.Page.HandleKey(keys)) {
                    return true;
                }
                if (keys == Keys.Escape) {
                    Hide();
                    return true;
                }
            }
        }
        if (keys == (Keys.Control | Keys.D4)) {
            ShowSection(3);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keys);
    }

    /// <summary>
    /// Handled starts true and is reset only by the final else, so every recognised key also
    /// suppresses its KeyPress. Ctrl+1..3 select sections 0..2. In section 0, plain 1..4 choose
    /// history periods 0..3. F5 reloads section 0 or refreshes the current view.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) {
        e.Handled = true;
        if (section != 3 || DView == null || !DView.Page.HandleKey(e.KeyData)) {
            if (e.Control && e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D3) {
                ShowSection(e.KeyCode - Keys.D1);
            } else if (e.Control && e.KeyCode == Keys.C) {
                // Section 0 passes no section copy, so Ctrl+C there copies the overview unless a
                // text field has focus.
                e.Handled = RouteCopy(ActiveControl, section > 0 ? new Func<bool>(() => views[section].Key(e)) : null, CopySummary);
            } else if (e.Control && e.KeyCode == Keys.T) {
                CycleTheme();
            } else if (e.KeyCode == Keys.F1) {
                ShowHelp();
            } else if (section <= 0 || !views[section].Key(e)) {
                if (e.KeyCode == Keys.Escape) {
                    Hide();
                } else if (e.KeyCode == Keys.F5) {
                    if (section == 0) {
                        Reload();
                    } else {
                        views[section].Refresh();
                    }
                } else if (section == 0 && !e.Control && e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D4) {
                    Period = e.KeyCode - Keys.D1;
                    RefreshHistory(true);
                    Invalidate();
                } else {
                    e.Handled = false;
                }
            }
        }
        if (e.Handled) {
            e.SuppressKeyPress = true;
        }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Only the active section view sees typed characters; section 0 has no character input.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs e) {
        if (section > 0 && views[section].Char(e.KeyChar)) {
            e.Handled = true;
        }
        base.OnKeyPress(e);
    }

    /// <summary>
    /// Section 0 scrolls by D(48) per event in the wheel's direction, whatever the delta size. For
    /// example, scrollY 200 with delta +120 becomes 200 - D(48), clamped to 0..contentHeight -
    /// memoryViewport.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) {
        if (section > 0) {
            views[section].Wheel(e.Delta);
        } else {
            int maxScroll = Math.Max(0, contentHeight - memoryViewport);
            scrollY = Math.Max(0, Math.Min(maxScroll, scrollY - Math.Sign(e.Delta) * D(48f)));
            Invalidate();
        }
        base.OnMouseWheel(e);
    }

    /// <summary>
    /// The plot hover is set only inside plotRect and above the footer, and repaint happens only
    /// when the column changes. Other sections report whether their view needs a repaint.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (section == 0) {
            int plotX = !plotRect.Contains(e.Location) || e.Location.Y >= ClientSize.Height - footerHeight ? -1 : e.X;
            if (plotX != hoverPlotX) {
                hoverPlotX = plotX;
                Invalidate();
            }
        } else if (views[section].MouseMove(e.Location)) {
            Invalidate();
        }
    }

    /// <summary>
    /// Clears plot hover and sends an off-screen point to the view so it drops its own hover.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) {
        hoverPlotX = -1;
        if (section > 0) {
            views[section].MouseMove(new Point(-1, -1));
        }
        Invalidate();
        base.OnMouseLeave(e);
    }

    /// <summary>
    /// Left clicks on tooltip and row hits count as empty space, because those hits only drive
    /// hover tips and right-click menus. Right clicks open the memory menu in section 0 or go to
    /// the view. Other hits are dispatched by prefix, and the text after the prefix is passed on.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e) {
        string hit = HitAt(e.Location);
        if (hit != null && (hit.StartsWith("tip:", StringComparison.Ordinal) || hit.StartsWith("row:", StringComparison.Ordinal)) && e.Button == MouseButtons.Left) {
            hit = null;
        }
        if (e.Button == MouseButtons.Right) {
            if (section == 0 && hit != null) {
                MemoryMenu(hit, e.Location);
            } else if (section > 0) {
                views[section].RightClick(e.Location);
            }
            base.OnMouseClick(e);
            return;
        }
        if (hit == null) {
            if (section > 0) {
                views[section].ClickArea(e.Location);
            }
            base.OnMouseClick(e);
            return;
        }
        if (hit.StartsWith("nav:", StringComparison.Ordinal)) {
            ShowSection(int.Parse(hit.Substring(4), CultureInfo.InvariantCulture));
        } else if (hit.StartsWith("task:", StringComparison.Ordinal)) {
            views[2].Click(hit.Substring(5));
        } else if (hit.StartsWith("mon:", StringComparison.Ordinal)) {
            views[1].Click(hit.Substring(4));
        } else if (hit.StartsWith("fam:", StringComparison.Ordinal)) {
            string family = hit.Substring(4);
            selected = selected == family ? null : family;
            Invalidate();
        } else if (hit.StartsWith("hist:", StringComparison.Ordinal)) {
            Period = int.Parse(hit.Substring(5), CultureInfo.InvariantCulture);
            RefreshHistory(true);
            Invalidate();
        } else if (hit == "act:help") {
            ShowHelp();
        } else if (hit == "act:copy") {
            CopySummary();
        } else if (hit == "act:logs") {
            openLogs();
        } else if (hit == "act:settings") {
            openSettings();
        } else if (hit == "act:pin") {
            TopMost = !TopMost;
            Invalidate();
        } else if (hit == "act:theme") {
            CycleTheme();
        } else if (hit == "act:mini") {
            if (MiniToggle != null) {
                MiniToggle();
            }
            Invalidate();
        } else if (hit.StartsWith("famkill:", StringComparison.Ordinal)) {
            FamilyKill.Ask(this, hit.Substring(8), 0u, 0L);
        } else if (hit.StartsWith("ownkill:", StringComparison.Ordinal)) {
            FamilyKill.Ask(this, "WebView2", 0u, 0L, hit.Substring(8));
        } else if (hit.StartsWith("prockill:", StringComparison.Ordinal)) {
            uint pid;
            long created;
            if (ParseProc(hit.Substring(9), out pid, out created)) {
                FamilyKill.Ask(this, (string)null, pid, created);
            }
        } else if (hit.StartsWith("close:", StringComparison.Ordinal)) {
            AskClose(hit.Substring(6));
        }
        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Render(e.Graphics, ClientSize.Width, ClientSize.Height);
    }

    /// <summary>
    /// Parses "pid:created". The pid must be plain digits (NumberStyles.None), and created may
    /// carry a sign. "1234:5678" gives pid 1234 and created 5678, while "1234" alone fails because
    /// parts.Length is 1.
    /// </summary>
    private static bool ParseProc(string s, out uint pid, out long created) {
        created = 0L;
        string[] parts = s.Split(':');
        return uint.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out pid) && parts.Length > 1 && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out created);
    }

    /// <summary>
    /// Works out the family from the hit. Process hits are matched on both pid and creation time,
    /// so a reused pid is not confused with an earlier process. WebView2 owner hits build their own
    /// menu and return. Kill items are disabled while a Why mark exists, and keep/allow items are
    /// disabled for built-in families.
    /// </summary>
    private void MemoryMenu(string h, Point at) {
        string family = null;
        string procName = null;
        uint pid = 0u;
        long created = 0L;
        if (h.StartsWith("fam:", StringComparison.Ordinal)) {
            family = h.Substring(4);
        } else if (h.StartsWith("famkill:", StringComparison.Ordinal)) {
            family = h.Substring(8);
        } else if (h.StartsWith("row:proc:", StringComparison.Ordinal) && ParseProc(h.Substring(9), out pid, out created) || h.StartsWith("prockill:", StringComparison.Ordinal) && ParseProc(h.Substring(9), out pid, out created)) {
            ProcInfo proc = snap != null ? snap.R.All.FirstOrDefault(x => x.Pid == pid && x.Created == created) : null;
            if (proc != null) {
                family = proc.Family;
                procName = proc.Name;
            }
        }
        string owner = h.StartsWith("row:own:", StringComparison.Ordinal) ? h.Substring(8) : h.StartsWith("ownkill:", StringComparison.Ordinal) ? h.Substring(8) : null;
        if (owner != null && snap != null) {
            string ownerFam = KillPlanner.OwnerFamily(owner, snap.R);
            string ownerWhy = FamilyMarks.Why(ownerFam) ?? FamilyMarks.Why(owner.ToLowerInvariant());
            ContextMenuStrip ownerMenu = new ContextMenuStrip();
            ToolStripItem killOwner = ownerMenu.Items.Add("Снять WebView2 для «" + owner + "»…", null, (sender, args) => FamilyKill.Ask(this, "WebView2", 0u, 0L, owner));
            killOwner.Enabled = ownerWhy == null && FamilyMarks.Why("WebView2") == null;
            killOwner.Font = new Font(killOwner.Font, FontStyle.Bold);
            if (ownerWhy != null) {
                ownerMenu.Items.Add("Не снимается: «" + ownerFam + "» — " + ownerWhy).Enabled = false;
            }
            ownerMenu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem keepOwner = new ToolStripMenuItem("Не трогать «" + ownerFam + "»") { Checked = ownerWhy != null, Enabled = !FamilyMarks.Builtin(ownerFam) };
            keepOwner.Click += (sender, args) => Mark(ownerFam, true);
            ToolStripMenuItem allowOwner = new ToolStripMenuItem("Можно снимать") { Checked = ownerWhy == null, Enabled = !FamilyMarks.Builtin(ownerFam) };
            allowOwner.Click += (sender, args) => Mark(ownerFam, false);
            ownerMenu.Items.Add(keepOwner);
            ownerMenu.Items.Add(allowOwner);
            // Disposal is posted with BeginInvoke rather than run inside the Closed event, so the
            // menu is not disposed while its own event is still being raised.
            ownerMenu.Closed += (sender, args) => BeginInvoke(new Action(ownerMenu.Dispose));
            ownerMenu.Show(this, at);
            return;
        }
        if (family == null) {
            return;
        }
        string why = FamilyMarks.Why(family);
        bool builtin = FamilyMarks.Builtin(family);
        ContextMenuStrip menu = new ContextMenuStrip();
        if (procName != null) {
            // Copied into locals so the menu lambdas keep the values from this call.
            uint procPid = pid;
            long procCreated = created;
            ToolStripItem killProc = menu.Items.Add("Снять процесс " + procName + " (PID " + pid + ")…", null, (sender, args) => FamilyKill.Ask(this, (string)null, procPid, procCreated));
            killProc.Enabled = why == null;
            killProc.Font = new Font(killProc.Font, FontStyle.Bold);
            menu.Items.Add("Открыть в «Задачах»", null, (sender, args) => {
                ShowSection(2);
                Tasks.SelectPid(procPid);
            });
            menu.Items.Add(new ToolStripSeparator());
        }
        ToolStripItem killFamily = menu.Items.Add("Снять «" + family + "» целиком…", null, (sender, args) => FamilyKill.Ask(this, family, 0u, 0L));
        killFamily.Enabled = why == null;
        if (procName == null) {
            killFamily.Font = new Font(killFamily.Font, FontStyle.Bold);
        }
        if (why != null) {
            menu.Items.Add("Не снимается: " + why).Enabled = false;
        }
        menu.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem keep = new ToolStripMenuItem("Не трогать «" + family + "»") { Checked = why != null, Enabled = !builtin };
        keep.Click += (sender, args) => Mark(family, true);
        ToolStripMenuItem allow = new ToolStripMenuItem("Можно снимать") { Checked = why == null, Enabled = !builtin };
        allow.Click += (sender, args) => Mark(family, false);
        menu.Items.Add(keep);
        menu.Items.Add(allow);
        if (builtin) {
            menu.Items.Add("Защита MemGuard — пометкой не снимается").Enabled = false;
        }
        menu.Closed += (sender, args) => BeginInvoke(new Action(menu.Dispose));
        menu.Show(this, at);
    }

    /// <summary>
    /// A false result from FamilyMarks.Set means a built-in family that cannot be re-marked. A
    /// failing log write is ignored so the toast and repaint still happen. The log line is JSON
    /// with time, kind "mark", family and "keep" or "allow".
    /// </summary>
    private void Mark(string family, bool keep) {
        if (!FamilyMarks.Set(family, keep)) {
            Toast("«" + family + "» защищена MemGuard — пометка не меняется.", 5);
            return;
        }
        if (Log != null) {
            try {
                Log.Write("{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"mark\",\"fam\":" + Json.S(family) + ",\"mark\":" + Json.S(keep ? "keep" : "allow") + "}");
            } catch (Exception) {
            }
        }
        Toast(keep ? "«" + family + "»: не трогать — кнопки «Снять» у неё нет." : "«" + family + "»: можно снимать.", 4);
        Invalidate();
    }

    /// <summary>
    /// Looks for the script in BaseDir and then its parent, returning null when neither has it.
    /// Trailing separators are trimmed first; otherwise GetDirectoryName of "C:\a\b\" would return
    /// "C:\a\b" instead of "C:\a".
    /// </summary>
    public static string PurgeScript(Config cfg) {
        string baseDir = cfg.BaseDir.TrimEnd('\\', '/');
        foreach (string dir in new string[] { baseDir, Path.GetDirectoryName(baseDir) }) {
            if (string.IsNullOrEmpty(dir)) {
                continue;
            }
            string script = Path.Combine(dir, "register-purge-task.ps1");
            if (File.Exists(script)) {
                return script;
            }
        }
        return null;
    }

    private void UpdatePurgeTask() {
        InstallCleanup();
    }

    /// <summary>
    /// Switches to the memory page with the family expanded. The kill prompt is posted so it opens
    /// after the navigation has been processed.
    /// </summary>
    public void OfferKill(string family) {
        ShowSection(0);
        selected = family;
        Invalidate();
        BeginInvoke(new Action(() => FamilyKill.Ask(this, family, 0u, 0L)));
    }

    /// <summary>
    /// Section 3 only gets a background fill, because its page draws itself. Otherwise hits and
    /// tips are rebuilt. The footer is measured without drawing to size the content area. The
    /// footer background is then painted over any content that ran into it before the footer, toast
    /// and tip are drawn on top.
    /// </summary>
    public void Render(Graphics g, int width, int height) {
        g.SmoothingMode = SmoothingMode.None;
        g.FillRectangle(BrushOf(th.Bg), 0, 0, width, height);
        if (section == 3) {
            return;
        }
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        hits.Clear();
        tips.Clear();
        int pad = D(16f);
        int x = pad;
        int w = width - 2 * pad;
        int top = DrawNav(g, x, w, width);
        if (UserState.ReadQuality == UserStateReadQuality.ReadError) {
            AccessibleDescription = DHost.ReadErrorText;
            top += PaintedForm.DrawWrapped(g, DHost.ReadErrorText, fText, th.Text, x, top + D(4f), w) + D(12f);
        }
        footerHeight = LayoutFooter(g, x, w, 0, false);
        int footerTop = height - footerHeight;
        Rectangle area = new Rectangle(0, top, width, Math.Max(0, footerTop - top));
        if (section == 0) {
            RenderMemory(g, area, width);
        } else {
            views[section].Render(g, area);
        }
        g.FillRectangle(BrushOf(th.Bg), 0, footerTop, width, height - footerTop);
        using (Pen line = new Pen(th.Line, Math.Max(1f, k))) {
            g.DrawLine(line, 0, footerTop, width, footerTop);
        }
        LayoutFooter(g, x, w, footerTop, true);
        DrawToast(g, width, section == 0 ? footerTop : views[section].ToastBottom(footerTop));
        DrawTipBox(g, width, height);
    }

    private int DrawNav(Graphics g, int x, int w, int width) {
        return shellNavigation.Render(g, width);
    }

    /// <summary>
    /// Content is drawn scrolled up by scrollY and clipped to the area. memoryViewport and
    /// contentHeight are refreshed for the scroll logic. Hits registered in this pass that lie
    /// fully outside the visible area are removed, so hidden rows cannot be clicked.
    /// </summary>
    private void RenderMemory(Graphics g, Rectangle area, int width) {
        int pad = D(16f);
        int x = pad;
        int w = width - 2 * pad;
        int bottom = area.Bottom;
        memoryViewport = area.Height;
        int y = area.Top + pad - scrollY;
        int firstHit = hits.Count;
        if (snap == null) {
            PaintedForm.DrawText(g, "Собираю первый замер…", fText, th.Muted, x, y);
            return;
        }
        g.SetClip(area);
        Sample s = snap.S;
        FamilyReport report = snap.R;
        Color tone = th.LevelColor(snap.Smooth, cfg);
        PaintedForm.DrawText(g, "Память ПК", fTitle, th.Text, x, y + D(4f));
        int titleWidth = PaintedForm.Measure(g, "Память ПК", fTitle).Width;
        string state = snap.Lv == Level.Critical ? "На пределе" : snap.Lv == Level.Warn ? "Внимание" : "Норма";
        Size stateSize = PaintedForm.Measure(g, state, fSmall);
        Rectangle chip = new Rectangle(x + titleWidth + D(10f), y + D(5f), stateSize.Width + D(18f), stateSize.Height + D(8f));
        using (GraphicsPath path = PaintedForm.Round(chip, chip.Height / 2)) {
            g.FillPath(BrushOf(th.ChipFill(tone)), path);
        }
        PaintedForm.DrawText(g, state, fSmall, tone, chip.X + D(9f), chip.Y + D(4f));
        string reason = MemoryText.Reason(snap.Lv, snap.Smooth, cfg);
        if (reason.Length > 0) {
            int reasonX = chip.Right + D(8f);
            TextRenderer.DrawText(g, reason, fSmall, new Rectangle(reasonX, chip.Y + D(4f), Math.Max(0, x + w - reasonX), chip.Height), tone, OneLine);
        }
        y += D(44f);
        string pct = s.Pct.ToString("0", Ru) + "%";
        Size pctSize = PaintedForm.Measure(g, pct, fBig);
        PaintedForm.DrawText(g, pct, fBig, tone, x - D(2f), y);
        int labelX = x + pctSize.Width + D(12f);
        Size commitSize = PaintedForm.Measure(g, "выделено программами (commit)", fBold);
        PaintedForm.DrawText(g, "выделено программами (commit)", fBold, th.Text, labelX, y + D(6f));
        Tip(new Rectangle(labelX, y + D(4f), commitSize.Width, commitSize.Height + D(4f)), "Commit — память, которую программы забронировали у Windows. Предел — оперативная память плюс файл подкачки. Когда выделенное доходит до предела, новым программам память не выдаётся, и они падают.");
        PaintedForm.DrawText(g, string.Format(Ru, "{0:0.0} из {1:0.0} ГиБ · до предела {2:0.0} ГиБ", s.CommitGiB, s.LimitGiB, Math.Max(0d, s.LimitGiB - s.CommitGiB)), fSmall, th.Muted, labelX, y + D(28f));
        y += pctSize.Height + D(10f);
        Rectangle bar = new Rectangle(x, y, w, D(10f));
        FillBar(g, bar, s.Pct / 100d, tone, th.Track);
        foreach (double level in new double[] { cfg.WarnPct, cfg.CritPct }) {
            // Places threshold marks by percent: width 400 and a level of 80 give a mark 320
            // pixels from the left.
            int lineX = x + (int)(w * level / 100d);
            using (Pen pen = new Pen(th.Dark ? th.Bg : Color.White, Math.Max(1f, k))) {
                g.DrawLine(pen, lineX, bar.Top - D(2f), lineX, bar.Bottom + D(2f));
            }
            PaintedForm.DrawText(g, level.ToString("0", Ru), fSmall, th.Muted, lineX - D(7f), bar.Bottom + D(4f));
        }
        y = bar.Bottom + D(24f);
        double usedRam = Math.Max(0d, s.TotalGiB - s.AvailGiB);
        string ram = string.Format(Ru, "RAM: занято {0:0.0} из {1:0.0} ГиБ · свободно {2:0.0}", usedRam, s.TotalGiB, s.AvailGiB);
        if (s.ListsKnown) {
            ram += string.Format(Ru, " (из них кэш Windows {0:0.0})", s.StandbyGiB);
        }
        PaintedForm.DrawText(g, ram, fSmall, th.Muted, x, y);
        if (s.ListsKnown) {
            Size ramSize = PaintedForm.Measure(g, ram, fSmall);
            Tip(new Rectangle(x, y - D(2f), ramSize.Width, ramSize.Height + D(4f)), "Кэш Windows (standby) — файлы, которые Windows держит в памяти про запас. Он входит в свободную память: Windows сразу отдаёт его программам, когда им нужно.");
        }
        y += D(20f);
        Rectangle ramBar = new Rectangle(x, y, w, D(6f));
        using (GraphicsPath path = PaintedForm.Round(ramBar, ramBar.Height / 2)) {
            using (SolidBrush brush = new SolidBrush(th.Track)) {
                g.FillPath(brush, path);
            }
        }
        if (s.TotalGiB > 0d) {
            // The used part is drawn from the left and the standby cache right after it. Standby
            // is capped at available memory, so the two never exceed the bar.
            int usedWidth = (int)(w * usedRam / s.TotalGiB);
            int cacheWidth = s.ListsKnown ? (int)(w * Math.Min(s.StandbyGiB, s.AvailGiB) / s.TotalGiB) : 0;
            using (SolidBrush brush = new SolidBrush(th.Dark ? Color.FromArgb(70, 110, 160) : Color.FromArgb(160, 196, 238))) {
                g.FillRectangle(brush, x + usedWidth, y, cacheWidth, ramBar.Height);
            }
            using (GraphicsPath path = PaintedForm.Round(new Rectangle(x, y, Math.Max(ramBar.Height, usedWidth), ramBar.Height), ramBar.Height / 2)) {
                using (SolidBrush brush = new SolidBrush(th.Muted)) {
                    g.FillPath(brush, path);
                }
            }
        }
        y += D(24f);
        if (!string.IsNullOrEmpty(HotkeyNote)) {
            y = DrawPlate(g, x, y, w, HotkeyNote, "Настройки", "act:settings", th.WarnText) + D(14f);
        }
        if (snap.Lv != Level.Normal && snap.Close.Count > 0) {
            y = DrawCloseCard(g, x, y, w);
        }
        y = DrawHistory(g, x, y, w);
        y = DrawAutoCard(g, x, y, w);
        PaintedForm.DrawText(g, "Кто занимает память", fTitle, th.Text, x, y);
        string hint = "щелчок — процессы · правый — действия";
        PaintedForm.DrawText(g, hint, fSmall, th.Muted, x + w - PaintedForm.Measure(g, hint, fSmall).Width, y + D(4f));
        y += D(30f);
        // At least 1 byte, so family shares cannot divide by zero on an empty report.
        double commitBytes = Math.Max(1d, (double)report.CommitBytes);
        int colorIndex = 0;
        foreach (FamilyRow row in report.Rows.Take(10)) {
            y = DrawFamily(g, row, Theme.FamilyColor(row.Name, colorIndex++), x, y, w, commitBytes, true);
            if (row.Name == selected) {
                y = DrawProcesses(g, row, x, y, w);
            }
        }
        ulong restBytes = 0ul;
        int restCount = 0;
        // Families past the first ten are merged into one non-clickable row so the list stays
        // bounded.
        foreach (FamilyRow row in report.Rows.Skip(10)) {
            restBytes += row.Bytes;
            restCount += row.Count;
        }
        if (restCount > 0) {
            y = DrawFamily(g, new FamilyRow { Name = "Остальные видимые", Bytes = restBytes, Count = restCount }, th.Muted, x, y, w, commitBytes, false);
        }
        y = DrawFamily(g, new FamilyRow { Name = "Система и закрытые процессы", Bytes = (ulong)(report.SystemGiB * Units.Gb), Count = report.Denied }, Theme.SystemGrey, x, y, w, commitBytes, false);
        y += PaintedForm.DrawWrapped(g, "ядро, WSL/Docker и службы: без прав администратора видна только их сумма", fSmall, th.Muted, x + D(18f), y - D(2f), w - D(18f)) + D(20f);
        // Adds scrollY back to get the unscrolled height from the area top, including the bottom
        // padding.
        contentHeight = y + scrollY + pad - area.Top;
        g.ResetClip();
        for (int i = hits.Count - 1; i >= firstHit; i--) {
            Rectangle hitRect = hits[i].Key;
            if (hitRect.Top < bottom && hitRect.Bottom > area.Top) {
                continue;
            }
            hits.RemoveAt(i);
        }
        // Thumb length is proportional to the visible fraction, with D(24) as the minimum. With an
        // area of 500 and content of 1000 it is about half the track. Its offset follows scrollY
        // over the scrollable range.
        if (contentHeight > area.Height) {
            int track = area.Height - D(8f);
            int thumb = Math.Max(D(24f), track * area.Height / contentHeight);
            int thumbY = area.Top + D(4f) + (track - thumb) * scrollY / Math.Max(1, contentHeight - area.Height);
            using (GraphicsPath path = PaintedForm.Round(new Rectangle(width - D(7f), thumbY, D(4f), thumb), D(2f))) {
                g.FillPath(BrushOf(Color.FromArgb(120, th.Muted)), path);
            }
        }
    }

    /// <summary>
    /// Called twice per Render: with draw false it only measures the height, and with draw true it
    /// paints and registers pill hits. A pill wraps to a new row when it would pass the right edge
    /// and is not already first on its row. English labels are used only in section 3.
    /// </summary>
    private int LayoutFooter(Graphics g, int x, int w, int top, bool draw) {
        int y = top + D(10f);
        if (draw && section > 0) {
            Text2(g, Fit(g, views[section].Status(), fSmall, w, false), fSmall, th.Muted, x, y);
        } else if (draw && snap != null) {
            PaintedForm.DrawText(g, string.Format(Ru, "Обновлено {0:HH:mm:ss} · замер {1} мс · видно {2} из {3} проц. · v{4}", snap.At.ToLocalTime(), snap.R.ElapsedMs, snap.R.Total - snap.R.Denied, snap.R.Total, "0.26.0"), fSmall, th.Muted, x, y);
        }
        y += D(22f);
        Tuple<string, string>[] actions = new Tuple<string, string>[] {
            Tuple.Create(section == 3 ? UiText.T("Скопировать сводку", "Copy overview") : "Скопировать сводку", "act:copy"),
            Tuple.Create(section == 3 ? UiText.T("Журнал", "Logs") : "Журнал", "act:logs"),
            Tuple.Create(section == 3 ? UiText.T("Настройки", "Settings") : "Настройки", "act:settings"),
            Tuple.Create(section == 3 && UiText.English ? "Theme: " + (Theme.Mode == "auto" ? "Windows" : Theme.Mode) : Theme.ModeLabel(), "act:theme"),
            Tuple.Create(section == 3 && UiText.English ? (TopMost ? "Always on top: on" : "Always on top: off") : (TopMost ? "Поверх окон: вкл" : "Поверх окон: выкл"), "act:pin")
        };
        int pillX = x - D(8f);
        int rowHeight = 0;
        foreach (Tuple<string, string> action in actions) {
            Size size = PaintedForm.Measure(g, action.Item1, fText);
            int pillWidth = size.Width + D(16f);
            if (pillX + pillWidth > x + w + D(8f) && pillX > x - D(8f)) {
                pillX = x - D(8f);
                y += rowHeight + D(2f);
            }
            if (draw) {
                Rectangle pill = Pill(g, action.Item1, pillX, y, false, hover == action.Item2);
                hits.Add(new KeyValuePair<Rectangle, string>(pill, action.Item2));
            }
            rowHeight = size.Height + D(12f);
            pillX += pillWidth + D(4f);
        }
        return y + rowHeight + D(10f) - top;
    }

    /// <summary>
    /// The card height includes the wrapped peak summary, so text never overlaps the next card. The
    /// period tabs are right-aligned, and each active or hovered tab registers a "hist:N" hit.
    /// plotRect is stored for the mouse hover logic.
    /// </summary>
    private int DrawHistory(Graphics g, int x, int y, int w) {
        int plotHeight = D(96f);
        int top = y;
        string[] labels = HistoryStore.Labels;
        int period = Period;
        int tabsWidth = 0;
        Size[] labelSizes = labels.Select(l => PaintedForm.Measure(g, l, fSmall)).ToArray();
        foreach (Size labelSize in labelSizes) {
            tabsWidth += labelSize.Width + D(16f);
        }
        string summary = SummaryLine2(hist);
        int summaryHeight = summary != null ? TextRenderer.MeasureText(g, summary, fSmall, new Size(w - D(24f), int.MaxValue), Wrap).Height : 0;
        int cardHeight = D(34f) + plotHeight + D(44f) + Math.Max(D(20f), summaryHeight) + D(14f);
        Rectangle card = new Rectangle(x, y, w, cardHeight);
        using (GraphicsPath path = PaintedForm.Round(card, D(8f))) {
            using (SolidBrush brush = new SolidBrush(th.Card)) {
                g.FillPath(brush, path);
            }
        }
        PaintedForm.DrawText(g, "История выделенной памяти", fBold, th.Text, x + D(12f), y + D(10f));
        int tabX = x + w - tabsWidth - D(10f);
        int tabY = y + D(8f);
        Rectangle tabStrip = new Rectangle(tabX - D(2f), tabY - D(2f), tabsWidth + D(4f), labelSizes[0].Height + D(12f));
        using (GraphicsPath path = PaintedForm.Round(tabStrip, D(7f))) {
            using (SolidBrush brush = new SolidBrush(th.Track)) {
                g.FillPath(brush, path);
            }
        }
        for (int i = 0; i < labels.Length; i++) {
            Rectangle tab = new Rectangle(tabX, tabY, labelSizes[i].Width + D(16f), labelSizes[i].Height + D(8f));
            bool active = i == period;
            bool hovered = hover == "hist:" + i;
            if (active || hovered) {
                using (GraphicsPath path = PaintedForm.Round(tab, D(6f))) {
                    using (SolidBrush brush = new SolidBrush(active ? th.Card : th.Hover)) {
                        g.FillPath(brush, path);
                    }
                }
            }
            PaintedForm.DrawText(g, labels[i], active ? new Font(fSmall, FontStyle.Bold) : fSmall, active ? th.Text : th.Muted, tab.X + D(8f), tab.Y + D(4f));
            hits.Add(new KeyValuePair<Rectangle, string>(tab, "hist:" + i));
            tabX += tab.Width;
        }
        Rectangle plot = new Rectangle(x + D(12f), y + D(40f), w - D(48f), plotHeight);
        plotRect = plot;
        HistoryResult h = hist;
        // The plot floor is 70% unless data dips lower. A minimum of 63.4 gives floor 63 minus 2,
        // so lo is 61, clamped at 0.
        double lo = 70d;
        if (h != null && h.Samples > 0) {
            lo = Math.Min(lo, Math.Floor(h.Max.Where(v => !double.IsNaN(v)).DefaultIfEmpty(lo).Min()) - 2d);
        }
        lo = Math.Max(0d, lo);
        // Maps lo..100 onto the plot height and clamps values outside it. With lo 70 and height
        // 96, a value of 85 lies 48 pixels above the bottom.
        Func<double, float> yOf = v => plot.Bottom - (float)((Math.Min(100d, Math.Max(lo, v)) - lo) / (100d - lo) * plot.Height);
        using (Pen axis = new Pen(th.Line, Math.Max(1f, k))) {
            g.DrawLine(axis, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
        }
        foreach (double level in new double[] { cfg.WarnPct, cfg.CritPct }) {
            using (Pen dash = new Pen(Color.FromArgb(150, level >= cfg.CritPct ? Theme.Bad : Theme.Warn), Math.Max(1f, k)) { DashStyle = DashStyle.Dash }) {
                g.DrawLine(dash, (float)plot.Left, yOf(level), (float)plot.Right, yOf(level));
            }
            PaintedForm.DrawText(g, level.ToString("0", Ru), fSmall, th.Muted, plot.Right + D(6f), (int)yOf(level) - D(8f));
        }
        int n = h == null ? 0 : h.Max.Length;
        Func<int, float> xOf = i => plot.Left + (n <= 1 ? 0f : (float)i / (float)(n - 1) * plot.Width);
        if (h != null && h.Samples > 0) {
            List<PointF> seg = new List<PointF>();
            // Draws one unbroken run of points. Two or more get a filled area and a line, coloured
            // by the run's highest value converted back to percent. A single isolated point
            // becomes a dot. The list is then emptied for the next run.
            Action flush = () => {
                if (seg.Count >= 2) {
                    List<PointF> area = new List<PointF>(seg) { new PointF(seg[seg.Count - 1].X, (float)plot.Bottom), new PointF(seg[0].X, (float)plot.Bottom) };
                    Color color = th.LevelColor(seg.Max(pt => 100d - (pt.Y - plot.Top) / plot.Height * (100d - lo)), cfg);
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(th.Dark ? 55 : 40, color))) {
                        g.FillPolygon(fill, area.ToArray());
                    }
                    using (Pen line = new Pen(color, Math.Max(1.5f, 1.6f * k))) {
                        g.DrawLines(line, seg.ToArray());
                    }
                } else if (seg.Count == 1) {
                    using (SolidBrush dot = new SolidBrush(th.LevelColor(h.PeakPct, cfg))) {
                        g.FillEllipse(dot, seg[0].X - D(2f), seg[0].Y - D(2f), (float)D(4f), (float)D(4f));
                    }
                }
                seg.Clear();
            };
            // NaN samples end the current run, so gaps in the log appear as breaks instead of
            // lines drawn across them.
            for (int i = 0; i < n; i++) {
                if (double.IsNaN(h.Max[i])) {
                    flush();
                } else {
                    seg.Add(new PointF(xOf(i), yOf(h.Max[i])));
                }
            }
            flush();
            if (hoverPlotX >= plot.Left && hoverPlotX <= plot.Right && n > 1) {
                // Maps the pointer to the nearest sample index: plot width 400, n 240 and a
                // pointer 100 pixels in give round(0.25 * 239), which is 60.
                int index = (int)Math.Round((double)(hoverPlotX - plot.Left) / (double)plot.Width * (n - 1));
                index = Math.Max(0, Math.Min(n - 1, index));
                float hoverX = xOf(index);
                using (Pen cursor = new Pen(Color.FromArgb(140, th.Muted), Math.Max(1f, k))) {
                    g.DrawLine(cursor, hoverX, (float)plot.Top, hoverX, (float)plot.Bottom);
                }
                // Sample time is FromUtc plus the span divided by n, times the index. A one-hour
                // span with 240 samples steps 15 seconds per index.
                DateTime local = h.FromUtc.AddTicks((h.ToUtc - h.FromUtc).Ticks / n * index).ToLocalTime();
                string when = h.Period >= 2 ? local.ToString("dd.MM HH:mm", Ru) : local.ToString("HH:mm", Ru);
                string tip = double.IsNaN(h.Max[index]) ? when + " · нет данных" : string.Format(Ru, "{0} · {1:0}%", when, h.Max[index]) + (h.Period > 0 ? string.Format(Ru, " (в среднем {0:0})", h.Avg[index]) : "");
                Size tipSize = PaintedForm.Measure(g, tip, fSmall);
                int tipX = (int)Math.Max((float)plot.Left, Math.Min((float)(plot.Right - tipSize.Width - D(12f)), hoverX - tipSize.Width / 2 - D(6f)));
                Rectangle tipRect = new Rectangle(tipX, plot.Top - D(2f), tipSize.Width + D(12f), tipSize.Height + D(6f));
                using (GraphicsPath path = PaintedForm.Round(tipRect, D(5f))) {
                    using (SolidBrush brush = new SolidBrush(th.Dark ? Color.FromArgb(230, 230, 230) : Color.FromArgb(45, 45, 45))) {
                        g.FillPath(brush, path);
                    }
                }
                PaintedForm.DrawText(g, tip, fSmall, th.Dark ? Color.Black : Color.White, tipRect.X + D(6f), tipRect.Y + D(3f));
                if (!double.IsNaN(h.Max[index])) {
                    using (SolidBrush dot = new SolidBrush(th.Accent)) {
                        g.FillEllipse(dot, hoverX - D(3f), yOf(h.Max[index]) - D(3f), (float)D(6f), (float)D(6f));
                    }
                }
            }
        }
        if (h != null) {
            string from = h.Period < 2 ? h.FromUtc.ToLocalTime().ToString("HH:mm", Ru) : h.FromUtc.ToLocalTime().ToString("dd.MM HH:mm", Ru);
            PaintedForm.DrawText(g, from, fSmall, th.Muted, plot.Left, plot.Bottom + D(4f));
            Size nowSize = PaintedForm.Measure(g, "сейчас", fSmall);
            PaintedForm.DrawText(g, "сейчас", fSmall, th.Muted, plot.Right - nowSize.Width, plot.Bottom + D(4f));
        }
        int textY = plot.Bottom + D(24f);
        if (h == null || h.Samples == 0) {
            PaintedForm.DrawWrapped(g, "За этот срок данных пока нет: история копится в журнале с момента запуска программы.", fSmall, th.Muted, x + D(12f), textY, w - D(24f));
        } else {
            string stats = string.Format(Ru, "Пик {0:0}% · {1} · в среднем {2:0}%", h.PeakPct, h.Period >= 2 ? h.PeakUtc.ToLocalTime().ToString("dd.MM в HH:mm", Ru) : h.PeakUtc.ToLocalTime().ToString("в HH:mm", Ru), h.AvgPct);
            stats += string.Format(Ru, " · предупреждений {0}, пределов {1}", h.Warn, h.Crit);
            PaintedForm.DrawText(g, stats, fSmall, th.Text, x + D(12f), textY);
            PaintedForm.DrawWrapped(g, summary, fSmall, th.Muted, x + D(12f), textY + D(20f), w - D(24f));
        }
        return top + cardHeight + D(18f);
    }

    /// <summary>
    /// Height is the header plus the wrapped note plus 40 units per closable family. A stripe in
    /// the current level colour marks the left edge. Each row registers a "close:" hit that opens
    /// AskClose.
    /// </summary>
    private int DrawCloseCard(Graphics g, int x, int y, int w) {
        int top = y;
        int textWidth = w - D(24f);
        string note = "Освободит выделенную память сразу. Закрывается штатно, как крестиком окна, после вашего подтверждения.";
        int noteHeight = TextRenderer.MeasureText(g, note, fSmall, new Size(textWidth, int.MaxValue), Wrap).Height;
        int rowHeight = D(40f);
        int cardHeight = D(36f) + noteHeight + D(8f) + snap.Close.Count * rowHeight + D(8f);
        Rectangle card = new Rectangle(x, y, w, cardHeight);
        Color tone = th.LevelColor(snap.Smooth, cfg);
        using (GraphicsPath path = PaintedForm.Round(card, D(8f))) {
            using (SolidBrush brush = new SolidBrush(th.Card)) {
                g.FillPath(brush, path);
            }
        }
        using (GraphicsPath path = PaintedForm.Round(new Rectangle(x, y, D(4f), cardHeight), D(2f))) {
            using (SolidBrush brush = new SolidBrush(tone)) {
                g.FillPath(brush, path);
            }
        }
        PaintedForm.DrawText(g, "Можно закрыть", fBold, th.Text, x + D(14f), y + D(10f));
        y += D(34f);
        PaintedForm.DrawWrapped(g, note, fSmall, th.Muted, x + D(14f), y, textWidth);
        y += noteHeight + D(8f);
        foreach (FamilyRow row in snap.Close) {
            PaintedForm.DrawText(g, row.Name, fBold, th.Text, x + D(14f), y + D(2f));
            PaintedForm.DrawText(g, string.Format(Ru, "около {0:0.0} ГиБ · {1} проц.", row.Bytes / Units.Gb, row.Count), fSmall, th.Muted, x + D(14f), y + D(20f));
            string label = "Закрыть";
            Size labelSize = PaintedForm.Measure(g, label, fText);
            Rectangle pill = Pill(g, label, x + w - labelSize.Width - D(30f), y + D(4f), false, hover == "close:" + row.Name);
            hits.Add(new KeyValuePair<Rectangle, string>(pill, "close:" + row.Name));
            y += rowHeight;
        }
        return top + cardHeight + D(18f);
    }

    /// <summary>
    /// Reserves space in the card for the live cleanup control using its preferred height at this
    /// width. It records legacyCleanupRect, where LayoutLegacyCleanup later places the control; the
    /// cleanup text itself is not painted here.
    /// </summary>
    private int DrawAutoCard(Graphics g, int x, int y, int w) {
        int top = y;
        int textWidth = w - D(24f);
        int noteHeight = string.IsNullOrEmpty(snap.AutoUnload) ? 0 : TextRenderer.MeasureText(g, snap.AutoUnload, fSmall, new Size(textWidth, int.MaxValue), Wrap).Height;
        int cleanupHeight = legacyCleanup.PreferredHeight(textWidth);
        int cardHeight = D(36f) + noteHeight + (noteHeight == 0 ? 0 : D(6f)) + cleanupHeight + D(12f);
        Rectangle card = new Rectangle(x, y, w, cardHeight);
        using (GraphicsPath path = PaintedForm.Round(card, D(8f))) {
            using (SolidBrush brush = new SolidBrush(th.Card)) {
                g.FillPath(brush, path);
            }
        }
        PaintedForm.DrawText(g, UiText.T("Автоочистка", "Automatic cleanup"), fBold, th.Text, x + D(12f), y + D(10f));
        y += D(34f);
        if (noteHeight != 0) {
            PaintedForm.DrawWrapped(g, snap.AutoUnload, fSmall, th.Muted, x + D(12f), y, textWidth);
            y += noteHeight + D(6f);
        }
        legacyCleanupRect = new Rectangle(x + D(12f), y, textWidth, cleanupHeight);
        return top + cardHeight + D(18f);
    }

    /// <summary>
    /// Returns null when there is no data. When the first sample is more than 5 minutes after the
    /// period start, the start of data is appended.
    /// </summary>
    private static string SummaryLine2(HistoryResult h) {
        if (h == null || h.Samples == 0) {
            return null;
        }
        string line = h.PeakTop.Count > 0 ? "В пик больше всех: " + string.Join(", ", h.PeakTop.Select(t => string.Format(Ru, "{0} {1:0.0} ГиБ", t.Key, t.Value))) : "Состав в пик неизвестен — снимок семей пишется раз в минуту.";
        if (h.FirstUtc > h.FromUtc.AddMinutes(5d)) {
            line += string.Format(Ru, " · данные с {0:dd.MM HH:mm}", h.FirstUtc.ToLocalTime());
        }
        return line;
    }

    /// <summary>
    /// Selected or hovered rows show either a kill button or the reason the family is protected,
    /// and the share bar shrinks to make room, never below D(40). Hovering the kill button keeps
    /// the row highlighted because its hit key is checked too.
    /// </summary>
    private int DrawFamily(Graphics g, FamilyRow row, Color color, int x, int y, int w, double commitBytes, bool clickable) {
        int rowHeight = D(38f);
        Rectangle rowRect = new Rectangle(x - D(6f), y, w + D(12f), rowHeight);
        string hit = clickable ? "fam:" + row.Name : null;
        bool isSelected = clickable && row.Name == selected;
        bool isHovered = hit != null && (hit == hover || hover == "famkill:" + row.Name);
        if (isSelected || isHovered) {
            using (GraphicsPath path = PaintedForm.Round(rowRect, D(6f))) {
                using (SolidBrush brush = new SolidBrush(isSelected ? th.Select : th.Hover)) {
                    g.FillPath(brush, path);
                }
            }
        }
        using (SolidBrush dot = new SolidBrush(color)) {
            g.FillEllipse(dot, x, y + D(9f), D(9f), D(9f));
        }
        string name = row.Name;
        if (clickable) {
            name = (isSelected ? "▾ " : "▸ ") + name;
        }
        PaintedForm.DrawText(g, name, fBold, th.Text, x + D(18f), y + D(4f));
        // Share of total commit: 2 GiB of a 16 GiB commit gives 0.125, shown as 13% and capped at
        // a full bar.
        double share = row.Bytes / commitBytes;
        string size = string.Format(Ru, "{0:0.0} ГиБ", row.Bytes / Units.Gb);
        Size sizeSize = PaintedForm.Measure(g, size, fBold);
        PaintedForm.DrawText(g, size, fBold, th.Text, x + w - sizeSize.Width, y + D(4f));
        string details = string.Format(Ru, "{0} проц. · {1:0}% выделенного", row.Count, share * 100d);
        Size detailsSize = PaintedForm.Measure(g, details, fSmall);
        PaintedForm.DrawText(g, details, fSmall, th.Muted, x + w - detailsSize.Width, y + D(22f));
        int barRight = x + w - detailsSize.Width - D(14f);
        Rectangle killRect = Rectangle.Empty;
        if (clickable && (isSelected || isHovered)) {
            int right = x + w - Math.Max(sizeSize.Width, detailsSize.Width) - D(12f);
            string why = FamilyMarks.Why(row.Name);
            if (why == null) {
                int buttonHeight = PaintedForm.Measure(g, "Снять", fText).Height + D(12f);
                killRect = Button(g, "Снять", right - ButtonWidth(g, "Снять", 3), y + (rowHeight - buttonHeight) / 2, 3, hover == "famkill:" + row.Name, true, false);
                barRight = killRect.X - D(8f);
            } else {
                Size whySize = PaintedForm.Measure(g, why, fSmall);
                PaintedForm.DrawText(g, why, fSmall, th.Muted, right - whySize.Width, y + D(13f));
                barRight = right - whySize.Width - D(10f);
            }
        }
        Rectangle bar = new Rectangle(x + D(18f), y + D(27f), Math.Max(D(40f), barRight - x - D(18f)), D(4f));
        FillBar(g, bar, Math.Min(1d, share), color, th.Track);
        if (hit != null) {
            hits.Add(new KeyValuePair<Rectangle, string>(rowRect, hit));
        }
        if (killRect != Rectangle.Empty) {
            hits.Add(new KeyValuePair<Rectangle, string>(killRect, "famkill:" + row.Name));
        }
        return y + rowHeight + D(2f);
    }

    /// <summary>
    /// WebView2 is listed by owning program instead of by process. Otherwise the top processes are
    /// listed, with a kill action only on hover, when the family is not protected and a creation
    /// time is known.
    /// </summary>
    private int DrawProcesses(Graphics g, FamilyRow row, int x, int y, int w) {
        bool canKill = FamilyMarks.Why(row.Name) == null;
        bool webView = string.Equals(row.Name, "WebView2", StringComparison.OrdinalIgnoreCase);
        if (webView && snap != null) {
            return DrawWebViewOwners(g, row, x, y, w, canKill);
        }
        int pidX = x + D(30f) + (int)(w * 0.48);
        foreach (ProcItem item in row.Top) {
            string rowHit = "row:proc:" + item.Pid + ":" + item.Created;
            string killHit = "prockill:" + item.Pid + ":" + item.Created;
            bool hovered = hover == rowHit || hover == killHit;
            Rectangle rowRect = new Rectangle(x + D(22f), y - D(2f), w - D(16f), D(20f));
            if (hovered) {
                using (GraphicsPath path = PaintedForm.Round(rowRect, D(5f))) {
                    g.FillPath(BrushOf(th.Hover), path);
                }
            }
            string size = string.Format(Ru, "{0:0.00} ГиБ", item.Bytes / Units.Gb);
            int sizeWidth = PaintedForm.Measure(g, size, fSmall).Width;
            TextRenderer.DrawText(g, item.Name, fSmall, new Rectangle(x + D(30f), y, Math.Max(0, pidX - x - D(38f)), D(18f)), th.Text, OneLine);
            PaintedForm.DrawText(g, "PID " + item.Pid.ToString(CultureInfo.InvariantCulture), fSmall, th.Muted, pidX, y);
            PaintedForm.DrawText(g, size, fSmall, th.Text, x + w - sizeWidth, y);
            hits.Add(new KeyValuePair<Rectangle, string>(rowRect, rowHit));
            if (hovered && canKill && item.Created > 0L) {
                hits.Add(new KeyValuePair<Rectangle, string>(SmallAction(g, "Снять", x + w - sizeWidth - D(10f), y - D(1f), hover == killHit), killHit));
            }
            y += D(20f);
        }
        if (row.Count > row.Top.Count) {
            PaintedForm.DrawText(g, string.Format(Ru, "и ещё {0} проц.", row.Count - row.Top.Count), fSmall, th.Muted, x + D(30f), y);
            y += D(20f);
        }
        return y + D(6f);
    }

    private int DrawWebViewOwners(Graphics g, FamilyRow row, int x, int y, int w, bool canKill) {
        // Groups the family's processes by resolved owner and sums private bytes per group,
        // largest first. Processes with no owner share the "" group.
        var groups = snap.R.All
            .Where(p => p.Family == row.Name)
            .GroupBy(p => WebViewOwnerOf(p.Pid, p.Created))
            .Select(grp => new { Owner = grp.Key, Bytes = grp.Aggregate(0ul, (acc, p) => acc + p.Private), Count = grp.Count() })
            .OrderByDescending(grp => grp.Bytes)
            .ToList();
        int countX = x + D(30f) + (int)(w * 0.56);
        foreach (var group in groups.Take(8)) {
            string rowHit = "row:own:" + group.Owner;
            string killHit = "ownkill:" + group.Owner;
            bool hovered = hover == rowHit || hover == killHit;
            Rectangle rowRect = new Rectangle(x + D(22f), y - D(2f), w - D(16f), D(20f));
            if (hovered) {
                using (GraphicsPath path = PaintedForm.Round(rowRect, D(5f))) {
                    g.FillPath(BrushOf(th.Hover), path);
                }
            }
            string size = string.Format(Ru, "{0:0.00} ГиБ", group.Bytes / Units.Gb);
            int sizeWidth = PaintedForm.Measure(g, size, fSmall).Width;
            string ownerText = group.Owner.Length > 0 ? "для " + group.Owner : "владелец не определён";
            TextRenderer.DrawText(g, ownerText, fSmall, new Rectangle(x + D(30f), y, Math.Max(0, countX - x - D(38f)), D(18f)), th.Text, OneLine);
            PaintedForm.DrawText(g, group.Count.ToString(CultureInfo.InvariantCulture) + " проц.", fSmall, th.Muted, countX, y);
            PaintedForm.DrawText(g, size, fSmall, th.Text, x + w - sizeWidth, y);
            // Rows without a known owner get no hit, so they open no menu and offer no kill.
            if (group.Owner.Length > 0) {
                hits.Add(new KeyValuePair<Rectangle, string>(rowRect, rowHit));
            }
            if (hovered && group.Owner.Length > 0) {
                // When the WebView2 family itself is protected, its reason is shown. Otherwise the
                // owner's family mark is checked first, then a mark on the lowercased owner name.
                string why = !canKill ? FamilyMarks.Why(row.Name) : FamilyMarks.Why(KillPlanner.OwnerFamily(group.Owner, snap.R)) ?? FamilyMarks.Why(group.Owner.ToLowerInvariant());
                if (why == null) {
                    hits.Add(new KeyValuePair<Rectangle, string>(SmallAction(g, "Снять", x + w - sizeWidth - D(10f), y - D(1f), hover == killHit), killHit));
                } else {
                    int whyWidth = PaintedForm.Measure(g, why, fSmall).Width;
                    PaintedForm.DrawText(g, why, fSmall, th.Muted, x + w - sizeWidth - D(16f) - whyWidth, y);
                }
            }
            y += D(20f);
        }
        if (groups.Count > 8) {
            PaintedForm.DrawText(g, string.Format(Ru, "и ещё программ: {0}", groups.Count - 8), fSmall, th.Muted, x + D(30f), y);
            y += D(20f);
        }
        return y + D(6f);
    }

    /// <summary>
    /// Draws a right-aligned small text button that ends at right, filled only while hovered, and
    /// returns its rectangle for the hit list.
    /// </summary>
    private Rectangle SmallAction(Graphics g, string text, int right, int y, bool hovered) {
        int textWidth = PaintedForm.Measure(g, text, fSmall).Width;
        Rectangle rect = new Rectangle(right - textWidth - D(12f), y, textWidth + D(12f), D(18f));
        if (hovered) {
            using (GraphicsPath path = PaintedForm.Round(rect, D(5f))) {
                g.FillPath(BrushOf(th.ChipFill(th.BadText)), path);
            }
        }
        PaintedForm.DrawText(g, text, fSmall, th.BadText, rect.X + D(6f), rect.Y + D(1f));
        return rect;
    }

    /// <summary>
    /// Rebuilds the pid lookup when a new report object arrives. The owner cache keys on pid and
    /// creation time, and a lookup also checks the creation time in the map, so a reused pid gets
    /// no stale owner.
    /// </summary>
    private string WebViewOwnerOf(uint pid, long created) {
        if (snap == null) {
            return "";
        }
        if (!ReferenceEquals(ownersOf, snap.R)) {
            ownersOf = snap.R;
            ownersByPid = new Dictionary<uint, ProcInfo>();
            foreach (ProcInfo proc in snap.R.All) {
                ownersByPid[proc.Pid] = proc;
            }
            if (owners.Count > 500) {
                owners.Clear();
            }
        }
        string key = pid.ToString(CultureInfo.InvariantCulture) + ":" + created.ToString(CultureInfo.InvariantCulture);
        string owner;
        if (owners.TryGetValue(key, out owner)) {
            return owner;
        }
        ProcInfo info;
        string found = ownersByPid.TryGetValue(pid, out info) && info.Created == created ? KillPlanner.WebViewOwner(info, ownersByPid, ownerFacts) : null;
        owner = found ?? "";
        owners[key] = owner;
        return owner;
    }

    /// <summary>
    /// Uses the same widths as DrawPlate, so the measured height matches what is drawn. The text
    /// column never drops below D(60).
    /// </summary>
    private int PlateHeight(Graphics g, int w, string text, string button) {
        int buttonSpace = button == null ? 0 : ButtonWidth(g, button, 1) + D(12f);
        int textHeight = TextRenderer.MeasureText(g, text, fSmall, new Size(Math.Max(D(60f), w - D(28f) - buttonSpace), int.MaxValue), Wrap).Height;
        int buttonHeight = button == null ? 0 : PaintedForm.Measure(g, button, fBold).Height + D(12f);
        return Math.Max(textHeight, buttonHeight) + D(20f);
    }

    /// <summary>
    /// Draws a tinted plate with a solid left stripe and vertically centred wrapped text. An
    /// optional button on the right registers the given hit key, and the bottom y is returned.
    /// </summary>
    private int DrawPlate(Graphics g, int x, int y, int w, string text, string button, string hit, Color tone) {
        int plateHeight = PlateHeight(g, w, text, button);
        Rectangle plate = new Rectangle(x, y, w, plateHeight);
        using (GraphicsPath path = PaintedForm.Round(plate, D(8f))) {
            g.FillPath(BrushOf(th.ChipFill(tone)), path);
        }
        using (GraphicsPath path = PaintedForm.Round(new Rectangle(x, y, D(4f), plateHeight), D(2f))) {
            g.FillPath(BrushOf(tone), path);
        }
        int buttonSpace = button == null ? 0 : ButtonWidth(g, button, 1) + D(12f);
        int textWidth = Math.Max(D(60f), w - D(28f) - buttonSpace);
        int textHeight = TextRenderer.MeasureText(g, text, fSmall, new Size(textWidth, int.MaxValue), Wrap).Height;
        PaintedForm.DrawWrapped(g, text, fSmall, th.Text, x + D(16f), y + (plateHeight - textHeight) / 2, textWidth);
        if (button != null) {
            int buttonHeight = PaintedForm.Measure(g, button, fBold).Height + D(12f);
            Rectangle buttonRect = Button(g, button, x + w - buttonSpace, y + (plateHeight - buttonHeight) / 2, 1, hover == hit, true, false);
            hits.Add(new KeyValuePair<Rectangle, string>(buttonRect, hit));
        }
        return y + plateHeight;
    }

    /// <summary>
    /// Keys count up from 0 in each render. They stay valid only until the next Render clears tips
    /// and hits.
    /// </summary>
    private void Tip(Rectangle r, string text) {
        string key = "tip:" + tips.Count.ToString(CultureInfo.InvariantCulture);
        tips[key] = text;
        hits.Add(new KeyValuePair<Rectangle, string>(r, key));
    }

    /// <summary>
    /// Shows the tip for the hovered "tip:" key near tipAt. It is clamped to the form width and
    /// flipped above the pointer when it would pass the bottom edge.
    /// </summary>
    private void DrawTipBox(Graphics g, int width, int height) {
        string text;
        if (hover == null || !hover.StartsWith("tip:", StringComparison.Ordinal) || !tips.TryGetValue(hover, out text)) {
            return;
        }
        Size size = TextRenderer.MeasureText(g, text, fSmall, new Size(D(320f), int.MaxValue), Wrap);
        int boxX = Math.Max(D(4f), Math.Min(width - size.Width - D(20f), tipAt.X + D(12f)));
        int boxY = tipAt.Y + D(20f);
        if (boxY + size.Height + D(14f) > height) {
            boxY = Math.Max(D(4f), tipAt.Y - size.Height - D(20f));
        }
        Rectangle box = new Rectangle(boxX, boxY, size.Width + D(16f), size.Height + D(12f));
        using (GraphicsPath path = PaintedForm.Round(box, D(6f))) {
            g.FillPath(BrushOf(th.Dark ? Color.FromArgb(232, 232, 232) : Color.FromArgb(44, 44, 44)), path);
        }
        PaintedForm.DrawWrapped(g, text, fSmall, th.Dark ? Color.Black : Color.White, box.X + D(8f), box.Y + D(6f), size.Width + D(2f));
    }

    /// <summary>
    /// The fraction is clamped to 0..1. A non-empty fill is at least as wide as the bar is tall, so
    /// its rounded end stays whole. Width 200 at 0.37 fills 74 pixels.
    /// </summary>
    private void FillBar(Graphics g, Rectangle bar, double fraction, Color fill, Color track) {
        using (GraphicsPath path = PaintedForm.Round(bar, bar.Height / 2)) {
            using (SolidBrush brush = new SolidBrush(track)) {
                g.FillPath(brush, path);
            }
        }
        int filled = (int)(bar.Width * Math.Max(0d, Math.Min(1d, fraction)));
        if (filled <= 0) {
            return;
        }
        using (GraphicsPath path = PaintedForm.Round(new Rectangle(bar.X, bar.Y, Math.Max(bar.Height, filled), bar.Height), bar.Height / 2)) {
            using (SolidBrush brush = new SolidBrush(fill)) {
                g.FillPath(brush, path);
            }
        }
    }

    internal void SelectFamily(string name) {
        selected = name;
    }

    /// <summary>
    /// Sets state directly for drawing without the live feed. It writes the given period to
    /// UserState, forces a history load and expands the first family.
    /// </summary>
    public void Prepare(Snapshot s, Theme t, float scale, int period, int hoverAtFraction) {
        snap = s;
        th = t;
        InitFonts(scale);
        if (DView != null) {
            DView.Page.ApplyTheme(t);
            DView.Page.SetScale(scale);
        }
        UserState.Set("HistoryPeriod", period.ToString(CultureInfo.InvariantCulture));
        RefreshHistory(true);
        if (s.R.Rows.Count > 0) {
            selected = s.R.Rows[0].Name;
        }
        if (hoverAtFraction >= 0) {
            hoverPlotX = int.MaxValue - hoverAtFraction;
        }
    }

    public void PrepareSection(int s, uint select, string search, bool staleDemo) {
        PrepareSection(s, select, search, staleDemo, 0);
    }

    /// <summary>
    /// Clamps to 0..3. Any section but 3 turns simple mode off. The monitor and tasks views get
    /// their own render preparation.
    /// </summary>
    public void PrepareSection(int s, uint select, string search, bool staleDemo, int sampleSeconds) {
        section = Math.Max(0, Math.Min(3, s));
        if (section != 3) {
            simpleMode = false;
        }
        if (section == 1) {
            Monitor.PrepareRender(staleDemo, sampleSeconds);
            return;
        }
        if (section == 2) {
            Tasks.PrepareRender(select, search, staleDemo);
        }
    }

    /// <summary>
    /// The first pass sets plotRect. The second pass redraws with the hover at a fraction of its
    /// width: a 400-pixel plot at 0.25 puts it 100 pixels in from plotRect.Left. A negative
    /// fraction keeps the first pass without hover.
    /// </summary>
    public void RenderWithHover(Graphics g, int width, int height, double fraction) {
        hoverPlotX = -1;
        Render(g, width, height);
        if (fraction < 0d) {
            return;
        }
        hoverPlotX = plotRect.Left + (int)(plotRect.Width * fraction);
        Render(g, width, height);
    }

    public static readonly string[] SectionNames = new string[] { "Память", "Показатели", "Задачи", "Сводка" };
    private static readonly string[] SectionTitles = new string[] { "MemGuard — память ПК", "MemGuard — показатели ПК", "MemGuard — задачи", "MemGuard — сводка" };
    /// <summary>
    /// Default client sizes per section, passed through D. ApplySize falls back to them when no
    /// valid saved size exists.
    /// </summary>
    private static readonly int[][] SectionSizes = new int[][] { new int[] { 470, 760 }, new int[] { 780, 700 }, new int[] { 960, 700 }, new int[] { 1024, 768 } };
    /// <summary>
    /// Minimum client sizes per section. ApplySize caps them at the working area minus 16 units.
    /// </summary>
    private static readonly int[][] SectionMin = new int[][] { new int[] { 420, 520 }, new int[] { 440, 460 }, new int[] { 760, 480 }, new int[] { 960, 720 } };
    /// <summary>
    /// Gives WebViewOwner access to process command lines when resolving owners.
    /// </summary>
    private static readonly ProcFacts ownerFacts = new ProcFacts { CommandLine = ProcQuery.CommandLine };
    /// <summary>
    /// Single line with an ellipsis when too long. NoPrefix keeps "&amp;" literal instead of
    /// treating it as a mnemonic.
    /// </summary>
    private static readonly TextFormatFlags OneLine = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
    private static readonly TextFormatFlags Wrap = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
}
}
