/*
 * Builds and drives a scrolling overview page: a status headline, a two-by-two tile grid, and
 * collapsible sections for slowdown causes, a health score, an event timeline with per-event
 * detail, before/after receipts and update status. UpdateMetrics recomputes the cheap headline and
 * tile values on the UI thread from the host snapshot and live feed. Schedule gathers the slower
 * module results on a thread-pool worker and posts them back through host.BeginInvoke in one
 * batch. The interlocked busy and momentBusy flags keep at most one module batch and one moment
 * lookup running, and the disposed flag stops posted callbacks after Dispose. LayoutPage must run
 * after any text or toggle change, because it sets widths, fonts, colors and section visibility.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    /// <summary>
    /// Controls are created once as fields and reused. The constructor adds them to page in their
    /// on-screen order, and later code only changes their text, size and visibility.
    /// </summary>
    internal sealed class ShellHomeView : SectionView
    {
        private readonly Config cfg;
        private readonly FlowLayoutPanel page = new FlowLayoutPanel();
        private readonly Label state = new Label();
        private readonly Label reason = new Label();
        private readonly Label stamp = new Label();
        private readonly Label whySummary = new Label();
        private readonly TableLayoutPanel metrics = new TableLayoutPanel();
        /// <summary>
        /// values and captions hold the four tile cells in grid order: 0 top-left, 1 top-right, 2
        /// bottom-left and 3 bottom-right, which shows CPU temperature.
        /// </summary>
        private readonly Label[] values = new Label[4];
        private readonly Label[] captions = new Label[4];
        private readonly Button whyButton = new Button();
        private readonly Button healthButton = new Button();
        private readonly Button eventsButton = new Button();
        private readonly Label why = new Label();
        private readonly Label health = new Label();
        private readonly Label moment = new Label();
        private readonly Label receipts = new Label();
        private readonly ListBox events = new ListBox();
        private readonly Label update = new Label();
        private readonly Label receiptNote = new Label();
        private readonly Button moreReceipts = new Button();
        private readonly ToolTip metricTip = new ToolTip();
        private readonly InsightTrend trend = new InsightTrend();
        private readonly Font large = new Font("Segoe UI Semibold", 22F);
        private readonly Font number = new Font("Segoe UI Semibold", 20F);
        /// <summary>
        /// followEnd keeps the page pinned to the bottom on each Render after End is pressed.
        /// focusTimeline asks the next timeline load to scroll to the event list and focus it.
        /// </summary>
        private bool active, whyOpen, healthOpen, eventsOpen, disposed, followEnd, focusTimeline;
        /// <summary>
        /// busy and momentBusy are 0 or 1 and are changed with Interlocked, so a pool thread can
        /// release them.
        /// </summary>
        private int busy, momentBusy;
        /// <summary>
        /// lastModules throttles non-forced batches and lastTimeline throttles timeline reloads;
        /// setting it to MinValue forces the next reload. cachedAt marks when the last batch of
        /// module results reached the UI.
        /// </summary>
        private DateTime lastModules = DateTime.MinValue, lastTimeline = DateTime.MinValue, cachedAt = DateTime.MinValue;
        /// <summary>
        /// receiptTimelineFrom is the oldest recent receipt start. chosenTimelineFrom, when set,
        /// replaces the default one-hour timeline window.
        /// </summary>
        private DateTime? receiptTimelineFrom, chosenTimelineFrom;
        private List<TimelineEvent> timeline = new List<TimelineEvent>();
        /// <summary>
        /// Error suffixes from the last module batch, appended to the stamp line.
        /// </summary>
        private string moduleError = "";
        private readonly object errorSync = new object();
        /// <summary>
        /// Per-module last log time and total failure count, guarded by errorSync because Error is
        /// called from pool threads.
        /// </summary>
        private readonly Dictionary<string, DateTime> lastErrorLog = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, int> errorCounts = new Dictionary<string, int>();

        /// <summary>
        /// Builds the control tree and hooks events but leaves the page hidden; Activate shows it
        /// and starts the first batch.
        /// </summary>
        public ShellHomeView(Dashboard host, Config cfg) : base(host)
        {
            this.cfg = cfg;
            page.FlowDirection = FlowDirection.TopDown;
            page.WrapContents = false; page.AutoScroll = true;
            page.AccessibleName = UiText.T("Сводка состояния компьютера", "Computer status overview");
            host.Controls.Add(page);
            state.Font = large; state.AutoSize = true;
            state.AccessibleRole = AccessibleRole.StaticText;
            reason.AutoSize = true; stamp.AutoSize = true;
            page.Controls.Add(state); page.Controls.Add(reason);
            page.Controls.Add(metrics);
            metrics.ColumnCount = 2; metrics.RowCount = 2;
            metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            metrics.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            metrics.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            for (int i = 0; i < 4; i++) {
                Panel cell = new Panel { Dock = DockStyle.Fill };
                captions[i] = new Label { AutoSize = false, Dock = DockStyle.Top,
                    TextAlign = ContentAlignment.MiddleLeft };
                values[i] = new Label { AutoSize = false, Dock = DockStyle.Fill,
                    Font = number, TextAlign = ContentAlignment.MiddleLeft };
                cell.Controls.Add(values[i]); cell.Controls.Add(captions[i]);
                // Cell i goes to column i % 2 and row i / 2, so indexes 0 to 3 fill the grid row
                // by row. The caption docks to the top and the value fills the rest of the cell.
                metrics.Controls.Add(cell, i % 2, i / 2);
            }
            SetupToggle(whyButton, UiText.T("Почему тормозит", "Why is it slow?"),
                delegate { whyOpen = !whyOpen; LayoutPage(); });
            SetupToggle(healthButton, UiText.T("Здоровье компьютера", "Computer health"),
                delegate { healthOpen = !healthOpen; LayoutPage(); });
            SetupToggle(eventsButton, UiText.T("Лента событий", "Event timeline"),
                delegate { eventsOpen = !eventsOpen; lastTimeline = DateTime.MinValue;
                    Schedule(true); LayoutPage(); });
            Label[] labels = new[] { why, health, moment, receipts };
            foreach (Label label in labels) {
                label.AutoSize = true; label.AutoEllipsis = false;
                label.AccessibleRole = AccessibleRole.StaticText;
            }
            why.AccessibleName = UiText.T("Причины замедления и доказательства", "Slowdown evidence");
            health.AccessibleName = UiText.T("Слагаемые оценки здоровья", "Health score breakdown");
            moment.AccessibleName = UiText.T("Что было в выбранный момент", "State at selected event");
            receipts.AccessibleName = UiText.T("Результаты действий до и после", "Before and after results");
            events.AccessibleName = UiText.T("События. Стрелками выбрать, Enter — подробности", "Events. Use arrow keys to select and view details");
            // Each selection change fetches the machine state at that event in the background.
            events.SelectedIndexChanged += delegate { LoadMoment(); };
            whySummary.AutoSize = true;
            // The order of these Add calls is the on-screen order, since page flows top-down
            // without wrapping.
            page.Controls.Add(whyButton); page.Controls.Add(whySummary); page.Controls.Add(trend);
            page.Controls.Add(why); page.Controls.Add(healthButton); page.Controls.Add(health);
            page.Controls.Add(eventsButton); page.Controls.Add(events);
            page.Controls.Add(moment); page.Controls.Add(receipts); page.Controls.Add(update); page.Controls.Add(stamp);
            receiptNote.Text = UiText.T("Изменение выделенной памяти на всём ПК. Не измеряет эффект только данного действия.",
                "Change in total committed memory. Not a measure of this action's effect alone.");
            receiptNote.AutoSize = true; page.Controls.Add(receiptNote);
            page.Controls.Add(moreReceipts);
            moreReceipts.FlatStyle = FlatStyle.Flat;
            // The extra-receipts link opens the timeline from the oldest receipt, stops
            // bottom-following, and asks for the list to be focused once events arrive.
            moreReceipts.Click += delegate {
                eventsOpen = true; followEnd = false; focusTimeline = true;
                chosenTimelineFrom = receiptTimelineFrom; lastTimeline = DateTime.MinValue;
                Schedule(true); LayoutPage();
            };
            page.SizeChanged += delegate { LayoutPage(); };
            page.MouseWheel += delegate { followEnd = false; };
            // Only dragging the thumb or scrolling up cancels bottom-following; scrolling down
            // keeps it.
            page.Scroll += delegate(object sender, ScrollEventArgs e) {
                if (e.Type == ScrollEventType.ThumbTrack || e.Type == ScrollEventType.ThumbPosition
                    || e.Type == ScrollEventType.SmallDecrement || e.Type == ScrollEventType.LargeDecrement) followEnd = false;
            };
            // Feed updates refresh the tiles; the handler is removed in Dispose.
            host.Feed.Updated += DataChanged;
            UpdateMetrics(); LayoutPage(); page.Visible = false;
        }

        /// <summary>
        /// Wires a collapsible-section button; the accessible name adds a hint that a click expands
        /// or collapses the section.
        /// </summary>
        private void SetupToggle(Button b, string title, Action action)
        {
            b.Text = title; b.AccessibleName = title + UiText.T(". Развернуть или свернуть", ". Expand or collapse");
            b.FlatStyle = FlatStyle.Flat;
            b.Click += delegate { action(); };
        }

        public override bool Polling { get { return active; } }

        public override void Activate()
        {
            // A repeated call while active does nothing, so the feed registration happens once per
            // activation.
            if (active) return;
            active = true; page.Visible = true;
            // Registers with the feed until Drop in Deactivate, then fills the tiles and forces a
            // module batch.
            host.Feed.Want(this, false); UpdateMetrics(); Schedule(true);
        }

        public override void Deactivate()
        {
            active = false; page.Visible = false; host.Feed.Drop(this);
        }

        private void DataChanged()
        {
            // Runs on each feed update but is skipped while hidden or disposed. The non-forced
            // Schedule starts at most one batch per 10 seconds.
            if (!active || disposed) return;
            UpdateMetrics(); Schedule(false);
        }

        public override void Refresh()
        {
            // Reloads host data, then refreshes the tiles and forces a module batch.
            host.Reload(); UpdateMetrics(); Schedule(true);
        }

        /// <summary>
        /// Recomputes the headline and the four tiles synchronously. The snapshot and live reading
        /// may both be null before the first sample, and each branch below falls back to a no-data
        /// text.
        /// </summary>
        private void UpdateMetrics()
        {
            DateTime now = DateTime.UtcNow;
            Snapshot s = host.ShellSnapshot;
            MonitorReading live = host.Feed.Data;
            string title, why;
            int sev = MiniForm.StatusOf(live, s, cfg, now, out title, out why);
            state.Text = UiText.State(title);
            state.AccessibleName = UiText.T("Состояние компьютера: ", "Computer status: ") + state.Text;
            // Severity 2 or more is shown as bad and 1 as a warning; anything lower uses the
            // normal text color.
            state.ForeColor = sev >= 2 ? th.BadText : sev == 1 ? th.WarnText : th.Text;
            reason.Text = why.Length > 0 ? UiText.StatusReason(why)
                : UiText.T("Показатели из последнего замера", "Values from the latest sample");

            List<MiniForm.Tile> tiles = MiniForm.SummaryTiles(cfg, host.Feed, live, s, false, now);
            // SummaryTiles entries 0, 1 and 3 fill cells 0 to 2. Entry 2 is not shown, and cell 3
            // is filled separately with CPU temperature.
            int[] indexes = new[] { 0, 1, 3 };
            for (int i = 0; i < 3; i++) {
                MiniForm.Tile t = tiles[indexes[i]];
                captions[i].Text = UiText.English ? (new[] { "CPU", "COMMITTED", "GPU" })[i] : t.Label;
                values[i].Text = t.Value;
                values[i].AccessibleName = captions[i].Text + ": " + t.Value + ". " + t.Sub;
                // A stale tile (Age not NaN) with severity below 1 is muted. A stale tile at
                // warning or bad level keeps its severity color, so alarms still stand out.
                values[i].ForeColor = !double.IsNaN(t.Age) && t.Sev < 1 ? th.Muted
                    : t.Sev >= 2 ? th.BadText : t.Sev == 1 ? th.WarnText : th.Text;
                captions[i].Text += double.IsNaN(t.Age) ? "" : UiText.T(" · застыло", " · stale");
            }
            // In simple mode the memory cell is relabelled and gets a commit tooltip; e.g.
            // CommitGiB 12.34 and LimitGiB 32 give "System commit: 12.3 of 32.0 GiB". The sample
            // comes from the snapshot, else from live data when MemOk, else from an empty Sample.
            if (host.SimpleMode) {
                captions[1].Text = UiText.T("ПАМЯТЬ", "MEMORY") + (double.IsNaN(tiles[1].Age) ? "" : UiText.T(" · застыло", " · stale"));
                Sample mem = s == null ? (live == null || !live.MemOk ? new Sample() : live.Mem) : s.S;
                string memTip = mem.LimitGiB > 0
                    ? UiText.T("Выделено системой: ", "System commit: ") + mem.CommitGiB.ToString("0.0", CultureInfo.CurrentCulture) + UiText.T(" из ", " of ") + mem.LimitGiB.ToString("0.0", CultureInfo.CurrentCulture) + UiText.T(" ГиБ", " GiB")
                    : UiText.T("Нет данных", "No data");
                metricTip.SetToolTip(captions[1], memTip); metricTip.SetToolTip(values[1], memTip);
                values[1].AccessibleDescription = memTip;
                values[1].AccessibleName = UiText.T("Память: ", "Memory: ") + values[1].Text + ". " + memTip;
            } else {
                // Outside simple mode the tooltip is cleared, since the same Label objects keep
                // their tooltips across calls.
                metricTip.SetToolTip(captions[1], ""); metricTip.SetToolTip(values[1], "");
                values[1].AccessibleDescription = tiles[1].Sub;
            }
            captions[3].Text = UiText.T("ТЕМПЕРАТУРА ЦП", "CPU TEMPERATURE");
            values[3].Text = live == null || double.IsNaN(live.CpuTempC)
                ? UiText.T("Нет данных", "No data") : live.CpuTempC.ToString("0", CultureInfo.CurrentCulture) + " °C";
            values[3].AccessibleName = captions[3].Text + ": " + values[3].Text;
            // Temperature staleness comes from the feed's freshness record; a NaN age means the
            // value is current.
            double tempAge = live == null ? double.NaN : live.Fresh.Stale("cputemp", now);
            if (!double.IsNaN(tempAge)) { captions[3].Text += UiText.T(" · застыло", " · stale");
                values[3].ForeColor = th.Muted; } else values[3].ForeColor = th.Text;
            // The stamp shows the memory sample time, then the time of the last module batch once
            // one has arrived, then any module error suffixes.
            stamp.Text = (s == null ? UiText.T("Ожидается первый замер", "Waiting for the first sample") : UiText.T("Замер памяти: ", "Memory sample: ") + s.At.ToLocalTime().ToString("HH:mm:ss"))
                + (cachedAt == DateTime.MinValue ? "" : UiText.T(" · попытка разбора: ", " · analysis attempt: ") + cachedAt.ToLocalTime().ToString("HH:mm:ss")) + moduleError;
        }

        /// <summary>
        /// Reapplies sizes, fonts, theme colors and section visibility to every child; it runs
        /// after each change of text or toggles.
        /// </summary>
        private void LayoutPage()
        {
            int labelWidth = D(160F);
            // Every child gets the same width: the client width minus D(32F) and the scrollbar
            // width, never below D(160F). E.g. if those give 32 and 160, an 800 wide page with a
            // 17 pixel scrollbar gives 751.
            int inner = Math.Max(labelWidth, page.ClientSize.Width - D(32F)
                - SystemInformation.VerticalScrollBarWidth);
            page.Padding = new Padding(D(16F)); page.BackColor = th.Bg; page.ForeColor = th.Text; page.Font = fText;
            foreach (Control c in page.Controls) {
                c.Width = inner; c.Margin = new Padding(0, 0, 0, D(10F));
                // The headline keeps its own font and severity color. Everything else is reset to
                // the page defaults, and the metrics settings below then override them.
                if (c != state) c.Font = fText; if (c != state) c.ForeColor = th.Text; c.BackColor = th.Bg;
                Label label = c as Label;
                // Capping the width makes AutoSize labels wrap long text instead of growing
                // sideways.
                if (label != null) label.MaximumSize = new Size(inner, 0);
            }
            metrics.Height = D(176F); metrics.Margin = new Padding(0, D(4F), 0, D(14F));
            for (int i = 0; i < 4; i++) { captions[i].Height = D(25F); captions[i].Font = fSmall;
                captions[i].ForeColor = th.Muted; values[i].Font = number; }
            Button[] toggles = new[] { whyButton, healthButton, eventsButton };
            foreach (Button b in toggles) { b.Height = D(34F); b.TextAlign = ContentAlignment.MiddleLeft;
                b.ForeColor = th.AccentText; b.FlatAppearance.BorderColor = th.Line; }
            // Each section button appears only when its module is present. A section body also
            // needs its toggle open, and the trend also needs points.
            whyButton.Visible = whySummary.Visible = Modules.Insight != null;
            why.Visible = Modules.Insight != null && whyOpen;
            trend.Visible = Modules.Insight != null && whyOpen && trend.HasPoints; trend.Height = D(100F);
            trend.LineColor = th.AccentText;
            healthButton.Visible = Modules.Insight != null;
            health.Visible = Modules.Insight != null && healthOpen;
            eventsButton.Visible = Modules.Timeline != null;
            events.Visible = moment.Visible = Modules.Timeline != null && eventsOpen;
            // The timeline button shows the chosen start time or the default past hour, matching
            // the window Schedule loads.
            eventsButton.Text = chosenTimelineFrom.HasValue
                ? UiText.T("Лента событий · с ", "Event timeline · from ") + chosenTimelineFrom.Value.ToLocalTime().ToString("g")
                : UiText.T("Лента событий · последний час", "Event timeline · past hour");
            events.Height = D(112F);
            receipts.Visible = Modules.Receipts != null;
            receiptNote.Visible = Modules.Receipts != null; receiptNote.Font = fSmall; receiptNote.ForeColor = th.Muted;
            // The link stays hidden while its text is empty, which is the case when there are no
            // more than three receipts.
            moreReceipts.Visible = Modules.Receipts != null && moreReceipts.Text.Length > 0;
            moreReceipts.Enabled = Modules.Timeline != null; moreReceipts.Height = D(34F);
            moreReceipts.ForeColor = th.AccentText; moreReceipts.FlatAppearance.BorderColor = th.Line;
            update.Visible = Modules.Updater != null; stamp.ForeColor = th.Muted;
        }

        /// <summary>
        /// Records a module failure from any thread. Every call raises that module's count, but at
        /// most one log entry is written per module every 5 minutes, carrying the running count.
        /// E.g. failures at minutes 0, 1 and 6 log counts 1 and 3; the one at minute 1 is counted
        /// but not written.
        /// </summary>
        private void Error(string module, Exception error)
        {
            DateTime now = DateTime.UtcNow; int count;
            lock (errorSync) {
                int previous; errorCounts.TryGetValue(module, out previous);
                count = previous + 1; errorCounts[module] = count;
                DateTime last; if (lastErrorLog.TryGetValue(module, out last) && (now - last).TotalMinutes < 5) return;
                lastErrorLog[module] = now;
            }
            // Exceptions from writing the log are caught and dropped, so Error never throws back
            // into the worker that called it. Only the exception type name is logged.
            try {
                if (host.Log != null) host.Log.Write("{\"t\":" + Json.T(now) + ",\"k\":\"ui_module_error\",\"module\":"
                    + Json.S(module) + ",\"type\":" + Json.S(error.GetType().Name)
                    + ",\"count\":" + count.ToString(CultureInfo.InvariantCulture) + "}");
            } catch { }
        }

        /// <summary>
        /// Fills the sections synchronously for a render while the view may be inactive. It can
        /// open every section first, starts a batch even when inactive, and pumps messages for up
        /// to 5 seconds until cachedAt changes.
        /// </summary>
        internal void PrepareForRender(bool expanded)
        {
            if (expanded) { whyOpen = healthOpen = eventsOpen = true; lastTimeline = DateTime.MinValue; }
            // Reading Handle creates the host window if it doesn't exist yet; the worker posts its
            // results only when host.IsHandleCreated.
            IntPtr ignored = host.Handle;
            DateTime before = cachedAt;
            DateTime stop = DateTime.UtcNow.AddSeconds(5);
            Schedule(true, true);
            // The results arrive through BeginInvoke on this same UI thread, so the loop must call
            // DoEvents for the callback to run and change cachedAt. Sleep(10) keeps the loop from
            // spinning.
            while (!disposed && cachedAt == before && DateTime.UtcNow < stop) {
                Application.DoEvents(); Thread.Sleep(10);
            }
            // One more pump processes messages the callback queued, such as the invalidation.
            Application.DoEvents();
            // If no batch arrived within 5 seconds, the placeholders say the analysis is not
            // ready.
            if (cachedAt == before) {
                moduleError = UiText.T(" · разбор ещё не готов", " · analysis is not ready yet");
                whySummary.Text = UiText.T("Нет готового вывода", "No result yet");
                healthButton.Text = UiText.T("Здоровье · нет данных", "Health · no data");
            }
        }

        private void Schedule(bool force) { Schedule(force, false); }
        /// <summary>
        /// Starts one background batch that asks the insight, timeline, receipt and update modules
        /// for text and posts it to the UI. The call is skipped when the view is hidden (unless
        /// rendering) or disposed. It is also skipped when it isn't forced and less than 10 seconds
        /// have passed, or when a batch is already running. Skipped calls are not queued.
        /// </summary>
        private void Schedule(bool force, bool rendering)
        {
            if ((!active && !rendering) || disposed) return;
            if (!force && (DateTime.UtcNow - lastModules).TotalSeconds < 10) return;
            // Claims the busy flag atomically; the worker's finally block releases it.
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return;
            lastModules = DateTime.UtcNow;
            // Inputs and module references are read here on the UI thread, so the worker uses one
            // consistent set even if they change meanwhile.
            Snapshot snapshot = host.ShellSnapshot;
            MonitorReading live = host.Feed.Data;
            DateTime now = DateTime.UtcNow;
            IInsight insight = Modules.Insight;
            ITimeline timelineModule = Modules.Timeline;
            IReceipts receiptModule = Modules.Receipts;
            IUpdater updater = Modules.Updater;
            // Events reload only while the timeline is open and at least 30 seconds after the last
            // load. Callers that need a reload set lastTimeline to MinValue.
            bool loadTimeline = eventsOpen && (now - lastTimeline).TotalSeconds >= 30;
            string logDir = cfg.Abs(cfg.LogDir);
            DateTime timelineFrom = chosenTimelineFrom.HasValue ? chosenTimelineFrom.Value : now.AddHours(-1);
            System.Globalization.CultureInfo uiCulture = System.Globalization.CultureInfo.CurrentUICulture;
            // Pool threads are reused, so the caller's UI culture is set for the text built here
            // and restored in finally.
            ThreadPool.QueueUserWorkItem(delegate {
                System.Globalization.CultureInfo previousCulture = System.Globalization.CultureInfo.CurrentUICulture;
                System.Globalization.CultureInfo.CurrentUICulture = uiCulture;
                string whyText = ""; string whyBrief = UiText.T("Нет данных", "No data"); string healthBrief = UiText.T("Здоровье · нет данных", "Health · no data");
                string healthText = "", receiptText = "", updateText = "", errors = "";
                List<TimelineEvent> items = null; List<InsightPoint> trendPoints = null;
                int receiptExtra = 0; bool receiptCapped = false; DateTime? oldestReceipt = null;
                try {
                    if (insight != null) {
                        // Each module call has its own catch, so one failing module leaves the
                        // other results intact. errors collects suffixes that are shown in the
                        // stamp line.
                        try {
                            InsightReport why = insight.Why(snapshot, live, logDir, now);
                            // whyBrief is the one-line summary, and whyText holds the details,
                            // which stay empty unless the report is Known. The reason is appended
                            // only when it differs from the summary. The top cause adds family,
                            // resource, share, evidence, confidence and its time span.
                            whyBrief = why == null ? UiText.T("Нет данных для вывода", "Not enough data") : (!why.Known ? (string.IsNullOrEmpty(why.Reason) ? UiText.T("Нет данных для вывода", "Not enough data") : why.Reason) : why.Summary);
                            whyText = why == null || !why.Known ? "" : (why.Partial ? UiText.T("Частичные данные. ", "Partial data. ") : "") + (why.Reason == why.Summary ? "" : why.Reason);
                            if (why != null && why.Known && why.Top != null) whyText += "\r\n"
                                + why.Top.Family + " · " + UiText.Resource(why.Top.Resource) + " · " + why.Top.Share.ToString("P0")
                                + "\r\n" + why.Top.Evidence + "\r\n" + UiText.T("Индекс уверенности по данным: ", "Data confidence index: ") + why.Top.Confidence.ToString("P0")
                                + "\r\n" + why.Top.FromUtc.ToLocalTime().ToString("HH:mm") + " — " + why.Top.ToUtc.ToLocalTime().ToString("HH:mm");
                            // Trend points are copied into new objects before they are handed to
                            // the UI thread.
                            if (why != null && why.Known && why.Top != null)
                                trendPoints = new List<InsightPoint>(why.Top.Trend.Select(delegate(InsightPoint p) {
                                    return new InsightPoint { Utc = p.Utc, Share = p.Share, Known = p.Known };
                                }));
                        } catch (Exception error) { whyBrief = UiText.T("Ошибка раздела", "Section error"); whyText = UiText.T("Ошибка раздела. Повторите обновление.", "Section error. Refresh to try again."); errors += UiText.T(" · ошибка причин", " · insight error"); Error("insight.why", error); }
                        try {
                            HealthScore score = insight.Health(snapshot, live, logDir, now);
                            healthText = score == null || !score.Known ? UiText.T("Нет данных для оценки", "Not enough data for a score")
                                : UiText.T("Оценка: ", "Score: ") + score.Score + "/100";
                            healthBrief = score == null || !score.Known ? UiText.T("Здоровье · нет данных", "Health · no data")
                                : UiText.T("Здоровье · ", "Health · ") + score.Score + "/100";
                            // E.g. 3 of 5 parts known gives "Health · 72/100 · measured 3 of 5".
                            // The suffix is left off when every part is known, and a score with no
                            // parts shows "measured 0 of 0".
                            if (score != null && score.Known) { int measured = System.Linq.Enumerable.Count(score.Parts, delegate(HealthPart p) { return p.Known; }); int total = score.Parts.Count;
                                if (measured < total || total == 0) healthBrief += UiText.T(" · измерено ", " · measured ") + measured + UiText.T(" из ", " of ") + total; }
                            if (score != null) healthText += "\r\n" + string.Join("\r\n", System.Linq.Enumerable.Select(score.Parts, delegate(HealthPart p) { return p.Name + ": " + (p.Known ? (p.Points + "/" + p.Max) : UiText.T("нет данных", "no data")) + ". " + p.Hint; })) + "\r\n" + score.Raise;
                        } catch (Exception error) { healthBrief = UiText.T("Здоровье · ошибка раздела", "Health · section error"); healthText = UiText.T("Ошибка раздела. Балл не определён.", "Section error. Score is unavailable."); errors += UiText.T(" · ошибка здоровья", " · health error"); Error("insight.health", error); }
                    }
                    if (timelineModule != null && loadTimeline) {
                        // Loads at most 50 events. A null result becomes an empty list, so the UI
                        // still clears the list and reports no events.
                        try { items = timelineModule.Load(logDir, timelineFrom, now, 50) ?? new List<TimelineEvent>(); }
                        catch (Exception error) { errors += UiText.T(" · ошибка ленты", " · timeline error"); Error("timeline", error); }
                    }
                    if (receiptModule != null) {
                        try {
                            // The last 100 receipt rows are read. The text lists at most three
                            // real receipts, and receiptExtra counts the rest, e.g. 7 gives 4.
                            // Exactly 100 rows means more may exist, so the link says "At least".
                            List<ReceiptView> receiptRows = receiptModule.Recent(100) ?? new List<ReceiptView>();
                            receiptText = FormatReceipts(receiptRows);
                            List<ReceiptView> visible = receiptRows.Where(IsReceipt).ToList();
                            receiptExtra = Math.Max(0, visible.Count - 3); receiptCapped = receiptRows.Count >= 100;
                            // The oldest start among real receipts, ignoring MinValue and future
                            // times, becomes the start of the timeline the link opens.
                            List<DateTime> recent = visible.Where(delegate(ReceiptView r) { return r.StartedUtc > DateTime.MinValue && r.StartedUtc <= now; })
                                .Select(delegate(ReceiptView r) { return r.StartedUtc; }).ToList();
                            if (recent.Count > 0) oldestReceipt = recent.Min();
                        } catch (Exception error) { receiptText = UiText.T("Ошибка квитанций", "Receipt error"); errors += UiText.T(" · ошибка квитанций", " · receipt error"); Error("receipts", error); }
                    }
                    if (updater != null) {
                        try { UpdateState state = updater.State;
                            updateText = state == null ? UiText.T("Обновления: нет данных", "Updates: no data") : UiText.T("Обновления: ", "Updates: ") + state.Stage + " · " + state.Reason;
                        } catch (Exception error) { updateText = UiText.T("Ошибка состояния обновления", "Update status error"); Error("updater.state", error); }
                    }
                    // Results are posted only while the host window exists. If BeginInvoke throws
                    // InvalidOperationException, the results of this batch are dropped.
                    if (!disposed && !host.IsDisposed && host.IsHandleCreated) {
                        try { host.BeginInvoke(new Action(delegate {
                            // Checked again on the UI thread, because Dispose may have run after
                            // the results were posted.
                            if (disposed) return;
                            why.Text = whyText; whySummary.Text = whyBrief; healthButton.Text = healthBrief; health.Text = healthText; receipts.Text = receiptText; update.Text = updateText;
                            healthButton.AccessibleName = healthBrief + UiText.T(". Развернуть или свернуть", ". Expand or collapse");
                            trend.SetData(trendPoints);
                            receiptTimelineFrom = oldestReceipt;
                            moreReceipts.Text = receiptExtra == 0 ? "" : (receiptCapped ? UiText.T("Не менее ещё ", "At least ") : UiText.T("Ещё ", "")) + receiptExtra + UiText.T(" · открыть ленту", " more · open timeline");
                            moreReceipts.AccessibleName = moreReceipts.Text;
                            // Setting cachedAt here is what PrepareForRender waits for.
                            moduleError = errors; cachedAt = now;
                            // The event list is rebuilt only when this batch loaded events.
                            // timeline and the list rows stay index-aligned, which LoadMoment
                            // relies on.
                            if (items != null) { timeline = items; lastTimeline = now; events.BeginUpdate(); events.Items.Clear(); foreach (TimelineEvent item in items) events.Items.Add(item.AtUtc.ToLocalTime().ToString("HH:mm:ss") + " · " + item.Title); events.EndUpdate(); if (items.Count == 0) moment.Text = UiText.T("В выбранном диапазоне событий нет", "No events in the selected range"); }
                            UpdateMetrics(); LayoutPage();
                            // Focus moves only after a timeline load, so a batch without one
                            // leaves focusTimeline set for the next batch.
                            if (focusTimeline && items != null) { focusTimeline = false; page.ScrollControlIntoView(events); if (active) events.Focus(); }
                            host.Invalidate();
                        })); } catch (InvalidOperationException) { }
                    }
                } finally {
                    System.Globalization.CultureInfo.CurrentUICulture = previousCulture;
                    // Released in finally, so later Schedule calls can run even if this batch
                    // threw.
                    Interlocked.Exchange(ref busy, 0);
                }
            });
        }

        /// <summary>
        /// Formats a memory change in GiB with an explicit sign: 0.5 gives "+0.50 GiB", -0.25 gives
        /// "-0.25 GiB" and zero gives "0.00 GiB". Null, NaN and infinities read as not measured
        /// yet.
        /// </summary>
        private static string Freed(double? value)
        {
            if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value)) return UiText.T("ещё нет замера", "not measured yet");
            return value.Value.ToString("+0.00;-0.00;0.00", CultureInfo.CurrentCulture) + UiText.T(" ГиБ", " GiB");
        }

        /// <summary>
        /// A row counts as a receipt when it names an action or a target; a null row never does.
        /// </summary>
        internal static bool IsReceipt(ReceiptView value)
        {
            return value != null && (!string.IsNullOrWhiteSpace(value.ActionId) || !string.IsNullOrWhiteSpace(value.Target));
        }

        /// <summary>
        /// Builds the receipts text. It lists at most three receipts, each labelled by target else
        /// by action id, with the change right away, after 30 seconds and after 5 minutes, then
        /// state, result and any reason. Each distinct reason of the non-receipt rows follows as a
        /// history note, and entries are separated by blank lines.
        /// </summary>
        internal static string FormatReceipts(List<ReceiptView> rows)
        {
            if (rows == null || rows.Count == 0) return UiText.T("Квитанций пока нет — появятся после снятия процесса", "No receipts yet — they will appear after ending a process");
            IEnumerable<string> receiptRows = rows.Where(IsReceipt).Take(3).Select(delegate(ReceiptView r) {
                return (string.IsNullOrWhiteSpace(r.Target) ? r.ActionId : r.Target) + UiText.T(": сразу ", ": now ") + Freed(r.FreedNowGiB)
                    + UiText.T(", 30 с ", ", 30 s ") + Freed(r.Freed30sGiB) + UiText.T(", 5 мин ", ", 5 min ") + Freed(r.Freed5mGiB)
                    + "\r\n" + UiText.ReceiptState(r.State) + " · " + UiText.ReceiptResult(r.Result)
                    + (string.IsNullOrEmpty(r.Reason) ? "" : "\r\n" + r.Reason);
            });
            IEnumerable<string> other = rows.Where(delegate(ReceiptView r) { return r != null && !IsReceipt(r); })
                .Select(delegate(ReceiptView r) { return UiText.T("История квитанций: ", "Receipt history: ") + (string.IsNullOrWhiteSpace(r.Reason) ? UiText.T("нет данных", "no data") : r.Reason.Replace('\r', ' ').Replace('\n', ' ')); })
                .Distinct();
            return string.Join("\r\n\r\n", receiptRows.Concat(other));
        }

        /// <summary>
        /// Describes the machine state nearest an event: commit percentage, sample time and age,
        /// summary, and up to five process families. The age appears only when the sample predates
        /// the event; e.g. a sample at 12:00:00 for an event at 12:00:42 adds "age 42 s".
        /// </summary>
        internal static string FormatMoment(TimelineMoment value, DateTime eventUtc)
        {
            if (value == null || !value.Known) return UiText.T("Нет замера рядом с этим моментом", "No sample near this event");
            string memory = double.IsNaN(value.CommitPct) || double.IsInfinity(value.CommitPct)
                ? UiText.T("Память: нет данных", "Memory: no data")
                : UiText.T("Выделено ", "Committed ") + value.CommitPct.ToString("0.#", CultureInfo.CurrentCulture) + UiText.T("% от лимита", "% of the limit");
            string sample = value.SampleUtc == DateTime.MinValue ? UiText.T("время замера не указано", "sample time unavailable")
                : UiText.T("замер ", "sample ") + value.SampleUtc.ToLocalTime().ToString("HH:mm:ss");
            if (value.SampleUtc != DateTime.MinValue && value.SampleUtc < eventUtc)
                sample += UiText.T(" · возраст ", " · age ") + Math.Max(0, (eventUtc - value.SampleUtc).TotalSeconds).ToString("0", CultureInfo.CurrentCulture) + UiText.T(" с", " s");
            List<FamilyRow> families = value.Families ?? new List<FamilyRow>();
            return memory + " · " + sample + "\r\n" + value.Summary + "\r\n" + (families.Count == 0
                ? UiText.T("Нет списка программ для этого замера", "No process families for this sample")
                : string.Join("\r\n", families.Take(5).Select(delegate(FamilyRow f) { return f.Name + " · " + (f.Bytes / 1073741824.0).ToString("0.00", CultureInfo.CurrentCulture) + UiText.T(" ГиБ · процессов: ", " GiB · processes: ") + f.Count; })));
        }

        /// <summary>
        /// Shows the selected event's detail at once, then reads the state at that time on a pool
        /// thread.
        /// </summary>
        private void LoadMoment()
        {
            int index = events.SelectedIndex;
            // The index must fall inside timeline, which holds the same items in the same order as
            // the list rows.
            if (index < 0 || index >= timeline.Count || Modules.Timeline == null) return;
            // If a lookup is already running, this call is dropped; the running lookup checks the
            // selection again when it returns.
            if (Interlocked.CompareExchange(ref momentBusy, 1, 0) != 0) return;
            TimelineEvent item = timeline[index];
            ITimeline module = Modules.Timeline; string logDir = cfg.Abs(cfg.LogDir);
            moment.Text = item.Detail + UiText.T("\r\nЧитаю состояние в этот момент…", "\r\nReading state at this time…");
            System.Globalization.CultureInfo uiCulture = System.Globalization.CultureInfo.CurrentUICulture;
            ThreadPool.QueueUserWorkItem(delegate {
                System.Globalization.CultureInfo previousCulture = System.Globalization.CultureInfo.CurrentUICulture;
                System.Globalization.CultureInfo.CurrentUICulture = uiCulture;
                string text;
                try { text = item.Detail + "\r\n" + FormatMoment(module.MomentAt(logDir, item.AtUtc), item.AtUtc); }
                catch (Exception error) { text = UiText.T("Ошибка раздела. Повторите выбор события.", "Section error. Select the event again."); Error("timeline.moment", error); }
                // Released before posting, so the LoadMoment that the callback may call can claim
                // it again.
                Interlocked.Exchange(ref momentBusy, 0);
                try {
                    if (!disposed && host.IsHandleCreated) host.BeginInvoke(new Action(delegate {
                        if (disposed) return;
                        // The text is applied only if the same item is still selected. Otherwise
                        // the lookup restarts for the current selection, which also covers
                        // selections dropped while busy.
                        if (events.SelectedIndex == index && index < timeline.Count && ReferenceEquals(timeline[index], item)) moment.Text = text;
                        else LoadMoment();
                    }));
                } catch (InvalidOperationException) { }
                finally { System.Globalization.CultureInfo.CurrentUICulture = previousCulture; }
            });
        }

        public override void Render(Graphics g, Rectangle area)
        {
            // Sizes and refreshes the page to the given area before handing it to
            // ShellRender.NativePanel. The callback pins the scroll position to the bottom while
            // followEnd is set.
            page.Bounds = area; page.Visible = true; UpdateMetrics(); LayoutPage();
            ShellRender.NativePanel(page, host, g, area.Location, delegate {
                if (followEnd) page.AutoScrollPosition = new Point(0, int.MaxValue);
            });
        }

        public override string Status() { return UiText.T("Сводка · ", "Overview · ") + stamp.Text; }
        /// <summary>
        /// Plain-text copy of the page: headline, reason, all four tiles as caption and value, then
        /// the why, health, moment and receipts texts.
        /// </summary>
        public override string Summary()
        {
            return state.Text + "\r\n" + reason.Text + "\r\n"
                + string.Join("; ", captions.Select(delegate(Label c, int i) { return c.Text + ": " + values[i].Text; })) + "\r\n"
                + why.Text + "\r\n" + health.Text + "\r\n" + moment.Text + "\r\n" + receipts.Text;
        }

        public override bool Key(KeyEventArgs e)
        {
            // Handles Page Up, Page Down, Home and End by scrolling the page. It returns false to
            // leave keys to a focused event list and to Ctrl or Alt combinations.
            if (events.Focused || e.Control || e.Alt) return false;
            // AutoScrollPosition.Y is negative, so it is negated to get the offset, and the target
            // is clamped to 0 through max. E.g. if D(40F) is 40, a 600 pixel client gives a step
            // of 560; from y = 100, Page Down targets 660, cut to max if that is smaller.
            int max = Math.Max(0, page.DisplayRectangle.Height - page.ClientSize.Height);
            int y = -page.AutoScrollPosition.Y;
            int pageStep = Math.Max(D(48F), page.ClientSize.Height - D(40F));
            int target;
            if (e.KeyCode == Keys.Next) target = y + pageStep;
            else if (e.KeyCode == Keys.Prior) target = y - pageStep;
            else if (e.KeyCode == Keys.Home) target = 0;
            else if (e.KeyCode == Keys.End) target = max;
            else return false;
            // End turns bottom-following on; any other handled key turns it off.
            followEnd = e.KeyCode == Keys.End;
            page.AutoScrollPosition = new Point(0, Math.Max(0, Math.Min(max, target))); return true;
        }

        public override void Wheel(int delta)
        {
            followEnd = false;
            // Scrolls a fixed D(48F) per call whatever the size of delta, upward when delta is
            // positive, never above the top, and stops bottom-following.
            page.AutoScrollPosition = new Point(0, Math.Max(0, -page.AutoScrollPosition.Y - Math.Sign(delta) * D(48F)));
        }

        public override void Dispose()
        {
            // disposed is set first so pending worker callbacks return early. Deactivate detaches
            // the feed before the controls, tooltip and fonts are freed.
            disposed = true; Deactivate(); host.Feed.Updated -= DataChanged;
            page.Dispose(); metricTip.Dispose(); large.Dispose(); number.Dispose();
        }
    }
}
