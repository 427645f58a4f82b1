/*
 * The SectionView base gives each dashboard page the host's theme, fonts, scale, hit list and
 * drawing helpers by forwarding to the Dashboard on every access, and adds shared header,
 * progress-bar and scroll-thumb painting. DHostView does not paint; it shows a DHost control while
 * active, registers with the host feed, and re-applies each feed snapshot to that control. Slower
 * details are gathered by Schedule, which captures inputs on the UI thread, runs Fill on the
 * thread pool, and posts the filled DHostDetails back with BeginInvoke. A busy flag and the
 * lastDetails timestamp keep details runs throttled and never overlapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace CynoRen.MemGuard
{
    /// <summary>
    /// Pages move through Activate and Deactivate; Dispose calls Deactivate, so every override of
    /// Deactivate must also work on a page that was never activated.
    /// </summary>
    internal abstract class SectionView : IDisposable
    {
        protected readonly Dashboard host;

        protected SectionView(Dashboard host) { this.host = host; }

        /// <summary>
        /// These getters read the host on each access instead of copying values, so a theme or font
        /// change on the host shows up on the next paint.
        /// </summary>
        protected Theme th { get { return host.th; } }
        protected float k { get { return host.k; } }
        protected Font fTitle { get { return host.fTitle; } }
        protected Font fBig { get { return host.fBig; } }
        protected Font fText { get { return host.fText; } }
        protected Font fSmall { get { return host.fSmall; } }
        protected Font fBold { get { return host.fBold; } }
        protected Font fHead { get { return host.fHead; } }
        protected Font SmallBold { get { return host.SmallBold; } }
        protected string hover { get { return host.hover; } }
        protected List<KeyValuePair<Rectangle, string>> hits { get { return host.hits; } }
        protected bool Minimized { get { return host.WindowState == FormWindowState.Minimized; } }

        /// <summary>
        /// All pixel offsets in the helpers below go through D, the host's conversion.
        /// </summary>
        protected int D(float v) { return host.D(v); }
        protected Brush BrushOf(Color c) { return host.BrushOf(c); }
        protected void Text2(Graphics g, string t, Font f, Color c, float x, float y) { host.Text2(g, t, f, c, x, y); }
        protected void TextRight(Graphics g, string t, Font f, Color c, RectangleF r) { host.TextRight(g, t, f, c, r); }
        protected float Width2(Graphics g, string t, Font f) { return host.Width2(g, t, f); }
        protected int Wrapped2(Graphics g, string t, Font f, Color c, int x, int y, int w, bool draw)
        { return host.Wrapped2(g, t, f, c, x, y, w, draw); }
        protected string Fit(Graphics g, string t, Font f, float w, bool path) { return host.Fit(g, t, f, w, path); }
        protected Rectangle Button(Graphics g, string t, int x, int y, int kind, bool hv, bool en, bool foc)
        { return host.Button(g, t, x, y, kind, hv, en, foc); }
        protected int ButtonWidth(Graphics g, string t, int kind) { return host.ButtonWidth(g, t, kind); }
        protected Color SevColor(int sev) { return host.SevColor(sev); }
        protected static GraphicsPath Round(Rectangle r, int radius) { return PaintedForm.Round(r, radius); }
        protected void Toast(string t, int s) { host.Toast(t, s); }
        protected void Invalidate() { host.Invalidate(); }
        public virtual void Refresh() { }

        /// <summary>
        /// One ru-RU culture shared by all subclasses.
        /// </summary>
        protected static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        public abstract bool Polling { get; }
        public abstract void Activate();
        public abstract void Deactivate();
        public abstract void Render(Graphics g, Rectangle area);
        /// <summary>
        /// Input hooks do nothing by default; the bool-returning ones return false.
        /// </summary>
        public virtual bool Click(string hit) { return false; }
        public virtual void ClickArea(Point p) { }
        public virtual void RightClick(Point p) { }
        public virtual void Wheel(int delta) { }
        public virtual bool MouseMove(Point p) { return false; }
        public virtual bool Key(KeyEventArgs e) { return false; }
        public virtual bool Char(char c) { return false; }
        /// <summary>
        /// By default a toast may use the whole viewport height.
        /// </summary>
        public virtual int ToastBottom(int viewport) { return viewport; }
        public abstract string Status();

        /// <summary>Plain words for the narrator.</summary>
        public abstract string Summary();
        public virtual void Dispose() { Deactivate(); }

        /// <summary>Title, an optional status chip and its reason on one line; new y.</summary>
        protected int Header(Graphics g, int x, int y, int w, string title, string chip, Color chipText, string reason)
        {
            // The title is nudged down by D(4); its measured width then places the chip D(10) to
            // its right.
            PaintedForm.DrawText(g, title, fTitle, th.Text, x, y + D(4));
            int tw = PaintedForm.Measure(g, title, fTitle).Width;
            if (!string.IsNullOrEmpty(chip))
            {
                Size sz = PaintedForm.Measure(g, chip, fSmall);
                // The chip is padded by D(18) in width and D(8) in height, and its text is inset
                // by half of each (D(9), D(4)), which centres the text in the pill.
                Rectangle cr = new Rectangle(x + tw + D(10), y + D(5), sz.Width + D(18), sz.Height + D(8));
                // A radius of half the height makes the chip a pill with fully round ends.
                using (GraphicsPath p = Round(cr, cr.Height / 2)) g.FillPath(BrushOf(th.ChipFill(chipText)), p);
                PaintedForm.DrawText(g, chip, fSmall, chipText, cr.X + D(9), cr.Y + D(4));
                if (!string.IsNullOrEmpty(reason))
                {
                    int rx = cr.Right + D(8);
                    // The reason gets whatever width is left up to x + w, clamped to zero when the
                    // chip already passes that edge; EndEllipsis trims overlong text on its single
                    // line.
                    TextRenderer.DrawText(g, reason, fSmall, new Rectangle(rx, cr.Y + D(4), Math.Max(0, x + w - rx), cr.Height), chipText,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                }
            }
            // The header always takes D(44) of height, whether or not a chip is drawn.
            return y + D(44);
        }

        /// <summary>A rounded progress bar: quiet track, coloured fill.</summary>
        protected void FillBar(Graphics g, Rectangle bar, double fraction, Color fill)
        {
            using (GraphicsPath p = Round(bar, bar.Height / 2)) g.FillPath(BrushOf(th.Track), p);
            // The fraction is clamped to [0, 1] before scaling: a 200-wide bar at 0.37 gets a
            // 74-wide fill, and 1.4 fills all 200.
            int fw = (int)(bar.Width * Math.Max(0.0, Math.Min(1.0, fraction)));
            if (fw <= 0) return;
            // The fill is at least as wide as the bar is tall, so a tiny fraction still draws as a
            // round dot: on a 200×8 bar, 0.01 gives fw 2, drawn 8 wide.
            using (GraphicsPath p = Round(new Rectangle(bar.X, bar.Y, Math.Max(bar.Height, fw), bar.Height), bar.Height / 2))
                g.FillPath(BrushOf(fill), p);
        }

        /// <summary>Scroll cue: a rounded thumb over the track, only when content
        /// actually overflows.</summary>
        protected void ScrollThumb(Graphics g, Rectangle area, int content, int scroll)
        {
            if (content <= area.Height) return;
            // The track leaves D(4) at each end, and the thumb shows the visible share of the
            // content, never shorter than D(24): height 400 and content 1200 (at D = 1) give track
            // 392 and thumb 130.
            int track = area.Height - D(8), thumb = Math.Max(D(24), track * area.Height / content);
            // Scroll in [0, content − height] maps to [0, track − thumb]: at scroll 800 of 800 the
            // thumb starts at top + 4 + 262 and ends 4 px above the bottom. Math.Max keeps the
            // divisor at least 1.
            int ty = area.Top + D(4) + (track - thumb) * scroll / Math.Max(1, content - area.Height);
            // A 4-wide thumb sits 7 px in from the right edge, drawn in semi-transparent Muted.
            using (GraphicsPath p = Round(new Rectangle(area.Right - D(7), ty, D(4), thumb), D(2)))
                g.FillPath(BrushOf(Color.FromArgb(120, th.Muted)), p);
        }
    }

    /// <summary>The home page: snapshot on the UI thread, details off the UI
    /// thread. This page polls only while it is open.</summary>
    internal sealed class DHostView : SectionView
    {
        private readonly Config cfg;
        /// <summary>
        /// Caps both each timeline load and the merged list.
        /// </summary>
        internal const int TimelineMax = 30;
        /// <summary>
        /// An "unknown" event is kept only the first time its title appears in input order (a null
        /// title counts as ""); events of every other kind are kept even when repeated. The
        /// survivors are sorted newest first and cut to TimelineMax.
        /// </summary>
        internal static List<TimelineEvent> MergeTimeline(IEnumerable<TimelineEvent> events)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            return events.Where(e => e.Kind != "unknown" || seen.Add(e.Title ?? "")).OrderByDescending(e => e.AtUtc).Take(TimelineMax).ToList();
        }
        /// <summary>
        /// The page is added to the host's controls hidden; Activate shows it.
        /// </summary>
        public readonly DHost Page;
        private bool active;
        /// <summary>
        /// Checked again on the pool thread and inside the posted delegate, so results that arrive
        /// after Dispose are dropped.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// 0 or 1, switched only through Interlocked so two details runs can never overlap.
        /// </summary>
        private int busy;
        /// <summary>
        /// MinValue lets the first unforced Schedule pass the 10-second throttle.
        /// </summary>
        private DateTime lastDetails = DateTime.MinValue;

        public DHostView(Dashboard host, Config cfg) : base(host) {
            this.cfg = cfg;
            Page = new DHost(host.th, 1f, new LiveActions(host)) { Dock = DockStyle.Fill, Visible = false };
            Page.Simple = host.SimpleMode;
            Page.Indicator.SetCompact(host.SimpleMode);
            // A details request from the page forces a run and skips the throttle.
            Page.DetailsRequested = delegate { Schedule(true); };
            host.Controls.Add(Page);
            host.Feed.Updated += DataChanged;  /* Dispose unsubscribes */
        }

        public override bool Polling { get { return active; } }
        public override void Activate() {
            // A second Activate returns at once, so the feed registration and the forced refresh
            // happen once per opening.
            if (active) return;
            active = true;
            Page.Visible = true;
            Page.BringToFront();
            host.Feed.Want(this, true);
            // Applies the last snapshot right away, so the page has content before the next feed
            // tick.
            if (host.Feed.Snapshot != null) Page.Apply(host.Feed.Snapshot);
            Schedule(true);   /* opening the page refreshes it at once */
        }
        public override void Deactivate() {
            // Has no guard and runs every time, including from Dispose.
            active = false;
            Page.Visible = false;
            host.Feed.Drop(this);
        }

        private void DataChanged()
        {
            // Feed ticks are ignored while the page is hidden or after disposal.
            if (!active || disposed) return;
            Page.Apply(host.Feed.Snapshot);
            /* follow the system theme, throttled to the details pace, never per feed tick */
            if ((DateTime.UtcNow - lastDetails).TotalSeconds >= 10) host.FollowThemeForPage();
            /* details refresh at their own, slower pace while the page is open */
            Schedule(false);
        }

        /// <summary>
        /// Refreshes the feed and forces a details run.
        /// </summary>
        public override void Refresh() { host.Feed.Refresh(); Schedule(true); }
        public override void Render(Graphics g, Rectangle area) { /* the home page paints itself */ }
        public override string Status() { return ""; }
        public override string Summary()
        {
            // Before any snapshot exists the overall state reads as Collecting; each tile's
            // accessible text follows on its own line.
            DashboardSnapshot s = Page.Snap;
            return "MemGuard · " + UiText.Overall(s == null ? OverallState.Collecting : s.Overall) + "\r\n"
                + string.Join("\r\n", Page.Tiles.Select(t => t.Accessible).ToArray());
        }
        public override bool Key(KeyEventArgs e)
        {
            return Page.HandleKey(e.KeyData);
        }

        /// <summary>
        /// disposed is set first, so work already on the pool stops posting; the feed handler is
        /// then removed before the page control is disposed.
        /// </summary>
        public override void Dispose() { disposed = true; Deactivate(); host.Feed.Updated -= DataChanged; Page.Dispose(); }

        /// <summary>Details run off the UI thread, at most every 10 seconds unless forced,
        /// and never concurrently with themselves.</summary>
        internal void Schedule(bool force)
        {
            // Returns early when disposed, when an unforced call comes within 10 seconds of the
            // last run, or when a run is already going. The throttle is tested before
            // CompareExchange, so a throttled call never takes the guard, and even a forced call
            // is dropped while busy is 1.
            if (disposed || (!force && (DateTime.UtcNow - lastDetails).TotalSeconds < 10) ||
                Interlocked.CompareExchange(ref busy, 1, 0) != 0) return;
            // The stamp marks when a run starts, not when it finishes.
            lastDetails = DateTime.UtcNow;
            // All inputs are read here on the UI thread; the worker only uses these locals. When
            // the feed has no Memory delegate, or it returns null, the host's shell snapshot is
            // used.
            Snapshot snap = host.Feed.Memory != null ? host.Feed.Memory() : null;
            if (snap == null) snap = host.ShellSnapshot;
            MonitorReading live = host.Feed.Data;
            DateTime now = DateTime.UtcNow;
            IInsight insight = Modules.Insight;
            ITimeline timeline = Modules.Timeline;
            IReceipts receipts = Modules.Receipts;
            IUpdater updater = Modules.Updater;
            string logDir = cfg.Abs(cfg.LogDir);
            string purge = PurgeState.StatePath(cfg);
            // Falls back to the main log directory when no separate guard log directory is set.
            string guardLogDir = cfg.Abs(string.IsNullOrEmpty(cfg.GuardLogDir) ? cfg.LogDir : cfg.GuardLogDir);
            UsageDays usage = host.Usage;
            // The UI culture is carried to the worker so that UiText and date formats there match
            // the interface language.
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            BatteryHistory batteryHistory = host.BatteryHistory;
            ThreadPool.QueueUserWorkItem(delegate
            {
                var prior = Thread.CurrentThread.CurrentUICulture;
                Thread.CurrentThread.CurrentUICulture = culture;
                DHostDetails d = new DHostDetails { At = now };
                try
                {
                    // If Fill throws, the error flag is set, and every section filled before the
                    // throw stays in d.
                    Fill(d, snap, live, now, insight, timeline, receipts, updater, logDir, purge, usage, guardLogDir);
                }
                catch (Exception)
                {
                    d.WhyError = true;
                }
                try
                {
                    try
                    {
                        // Battery history is summarised only when a live reading shows a battery;
                        // a failure leaves it null.
                        if (batteryHistory != null && live != null && BatteryText.Present(live.Battery))
                            d.BatteryHistory = BatteryHistory.Summarize(batteryHistory.Path, now);
                    }
                    catch (Exception)
                    {
                        d.BatteryHistory = null;
                    }
                }
                finally
                {
                    /* the pooled thread leaves with the culture it arrived with */
                    Thread.CurrentThread.CurrentUICulture = prior;
                    /* always release the guard */
                    Interlocked.Exchange(ref busy, 0);
                }
                // The guard is already released at this point, so a new run may start while this
                // result is still queued.
                try
                {
                    // BeginInvoke can still throw InvalidOperationException if the handle goes
                    // away after the check; that is swallowed. The inner disposed test covers a
                    // Dispose that happens before the queued delegate runs.
                    if (!disposed && host.IsHandleCreated)
                        host.BeginInvoke((Action)delegate { if (!disposed) Page.ApplyDetails(d); });
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Each section has its own try, so one failing source marks only its own part of d as an
        /// error and the others still fill.
        /// </summary>
        private static void Fill(DHostDetails d, Snapshot snap, MonitorReading live, DateTime now, IInsight insight,
            ITimeline timeline, IReceipts receipts, IUpdater updater, string logDir, string purge, UsageDays usage,
            string guardLogDir)
        {
            // Takes at most the first 12 family rows; a family is protected when FamilyMarks gives
            // a reason, and it can be soft-closed when its name appears in the snapshot's Close
            // list.
            if (snap != null && snap.R != null)
                foreach (FamilyRow r in snap.R.Rows.Take(12))
                {
                    string why = FamilyMarks.Why(r.Name);
                    d.Families.Add(new DFamily { Name = r.Name, Bytes = r.Bytes, Count = r.Count,
                        Protected = why != null, ProtectedWhy = why ?? "",
                        CanSoftClose = snap.Close.Any(c => c.Name == r.Name) });
                }
            if (insight != null)
            {
                try
                {
                    InsightReport w = insight.Why(snap, live, logDir, now);
                    d.WhyPending = false;   /* resolved, whether or not a diagnosis holds */
                    /* the drain attribution comes from the same analyzer's hourly loads */
                    Insight projection = insight as Insight;
                    bool heavy = false;
                    d.Drain = projection == null ? null : BatteryDrain.Pick(
                        projection.Loads(now, out heavy), heavy);
                    d.WhyKnown = w != null && w.Known;
                    d.WhyCalm = w != null && w.Calm;
                    d.WhySummary = w == null ? "" : w.Summary ?? "";
                    d.WhyReason = w == null ? "" : w.Reason ?? "";
                    if (w != null && w.Known && w.Top != null)
                    {
                        // The top window shows as a local "HH:mm — HH:mm" range, and the evidence
                        // line is family · resource · share, with P0 turning 0.42 into 42% plus
                        // the culture's spacing.
                        d.WhyTime = w.Top.FromUtc.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture) + " — " + w.Top.ToUtc.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture);
                        d.WhyEvidence = w.Top.Family + " · " + UiText.Resource(w.Top.Resource) + " · " + w.Top.Share.ToString("P0", CultureInfo.CurrentCulture) + "\r\n" + w.Top.Evidence;
                    }
                }
                catch (Exception) { d.WhyError = true; d.WhyPending = false; }
                try
                {
                    HealthScore hs = insight.Health(snap, live, logDir, now);
                    if (hs != null && hs.Known)
                    {
                        // The "measured" suffix appears when some parts lack data or there are no
                        // parts: score 78 with 3 of 5 known gives "Score: 78/100 · measured 3 of
                        // 5".
                        int measured = hs.Parts.Count(p => p.Known);
                        d.HealthText = UiText.T("Оценка: ", "Score: ") + hs.Score + "/100" +
                            (measured < hs.Parts.Count || hs.Parts.Count == 0 ? UiText.T(" · измерено ", " · measured ") + measured + UiText.T(" из ", " of ") + hs.Parts.Count : "");
                    }
                }
                catch (Exception) { d.HealthText = UiText.T("Ошибка раздела", "Section error"); }
            }
            else
            {
                d.WhyPending = false;   /* no analyzer: the sentence is the reason, not "loading" */
            }
            if (timeline != null)
            {
                try
                {
                    // Reads the last 24 hours from the main log, at most TimelineMax events.
                    List<TimelineEvent> events = timeline.Load(logDir, now.AddHours(-24), now, DHostView.TimelineMax) ?? new List<TimelineEvent>();
                    // The guard log directory is added only when its full path, compared without
                    // case and without a trailing backslash, differs from the main one and exists,
                    // so the same events are not loaded twice. Any failure here is swallowed, and
                    // the main log's events still show.
                    try { string owned = Path.GetFullPath(guardLogDir).TrimEnd('\\'); if (!string.Equals(owned, Path.GetFullPath(logDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) && Directory.Exists(owned)) events = events.Concat(timeline.Load(guardLogDir, now.AddHours(-24), now, DHostView.TimelineMax) ?? new List<TimelineEvent>()).ToList(); } catch (Exception) { }
                    // Each line reads local "dd.MM HH:mm · title".
                    d.Timeline = MergeTimeline(events).Select(e => e.AtUtc.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.CurrentCulture) + " · " + e.Title).ToList();
                }
                catch (Exception) { d.TimelineError = true; }
            }
            else
            {
                // An empty list rather than null, which keeps "no timeline module" apart from a
                // read error.
                d.Timeline = new List<string>();   /* known clear: nothing was opened */
            }
            if (receipts != null)
            {
                try
                {
                    /* Real compressions only: a deferred or refused candidate was never
                     * driven at all, so no measurement exists for it. */
                    ReceiptView last = (receipts.Recent(20) ?? new List<ReceiptView>()).FirstOrDefault(ShellHomeView.IsReceipt);
                    // When none of the recent entries counts as a receipt, ReceiptLine stays
                    // unset.
                    if (last != null) d.ReceiptLine = ReceiptLine(last);
                }
                catch (Exception) { d.ReceiptLine = UiText.T("Историю пока не удалось прочитать", "Could not read the history yet"); }
            }
            d.Version = "0.26.0";
            if (updater != null)
            {
                try
                {
                    UpdateState u = updater.State;
                    // A null state gives an empty line.
                    d.UpdateLine = u == null ? "" : UpdateLine(u);
                }
                catch (Exception) { d.UpdateLine = ""; }
            }
            // Up to 120 temperature samples; on failure the card shows as unavailable at now.
            try { d.TemperatureHistory = new MetricTemperatureHistory(TempHistoryStore.Load(logDir, 0, now, 120)); }
            catch (Exception) { d.TemperatureHistory = MetricTemperatureHistory.Unavailable(now); }
            /* The latest cooling interval: no sample means none to show; a failed
             * read becomes a labeled unreadable card. */
            try
            {
                CoolingSample cooling = Cooling.Load(guardLogDir, now);
                d.Cooling = cooling == null ? CoolingView.None : new CoolingView { Sample = cooling, AtUtc = now };
            }
            catch (Exception) { d.Cooling = new CoolingView { ReadFailed = true, AtUtc = now }; }
            // This read has no try of its own: an exception here leaves Fill, the caller sets
            // WhyError, and the usage fields below stay unset.
            d.Purge = PurgeStatus.Read(purge, now);
            if (usage != null)
            {
                d.UsageHealth = usage.State;
                d.UsageKnown = usage.CountKnown;
                // -1 stands for an unknown day count.
                d.UsageDays = usage.CountKnown ? usage.Count : -1;
            }
        }

        /// <summary>
        /// Notice codes win over Stage. Any unrecognised non-empty notice, or "U-applied" with a
        /// version that cannot be normalised, gives the on-hold sentence. An empty string means
        /// there is nothing to show.
        /// </summary>
        internal static string UpdateLine(UpdateState s)
        {
            if (s.Notice == "U-wait") return UiText.T("Новая версия готова. Она автоматически установится при следующем запуске программы MemGuard.", "A new version is ready. It will be installed automatically the next time you start MemGuard.");
            if (s.Notice == "U-applied") { string cur; return ReleaseVersion.TryNormalize(s.Current, out cur) ? UiText.T("Обновлено до ", "Updated to ") + ReleaseVersion.Display(cur) + "." : UiText.T("Обновление отложено. Нужна проверка команды.", "The update is on hold. The team needs to check it."); }
            if (s.Notice == "U-net") return UiText.T("Нет связи для обновления. Работает прежняя версия.", "No connection for updates. The current version is still running.");
            if (s.Notice == "U-refused") return UiText.T("Обновление не принято. Работаю на прежней версии.", "The update was not accepted. Continuing with the current version.");
            if (s.Notice == "U-space") return UiText.T("Не удалось подготовить обновление. Прежняя версия работает.", "The update could not be prepared. The current version is still running.");
            if (s.Notice == "U-rollback") return UiText.T("Новая версия не запустилась. Вернулась прежняя.", "The new version could not start. The previous version has been restored.");
            if (!string.IsNullOrEmpty(s.Notice)) return UiText.T("Обновление отложено. Нужна проверка команды.", "The update is on hold. The team needs to check it.");
            if (s.Stage == "error") return UiText.T("Состояние обновления: ", "Update status: ") + UiText.Pick(s.Reason);
            if (s.Stage == "rolled_back") return UiText.Pick(s.Reason);
            if (s.Stage == "ready" && !string.IsNullOrEmpty(s.Available)) return UiText.T("Подготовлена версия ", "Prepared version ") + s.Available;
            return "";
        }

        /// <summary>
        /// Null or NaN reads as "no measurement yet"; otherwise the sign is "+" (zero included) or
        /// "−", followed by the magnitude scaled by Units.Gb and formatted with its unit.
        /// </summary>
        private static string Freed(double? v)
        { return !v.HasValue || double.IsNaN(v.Value) ? UiText.T("измерения пока нет", "no measurement yet") : (v.Value >= 0 ? "+" : "−") + Units.WithUnit(Math.Abs(v.Value) * Units.Gb); }

        /// <summary>
        /// Names the target, or the action id when the target is blank, then the result and the
        /// three measured changes: immediately, after 30 seconds and after 5 minutes.
        /// </summary>
        internal static string ReceiptLine(ReceiptView r)
        {
            return (string.IsNullOrWhiteSpace(r.Target) ? r.ActionId : r.Target) + " — " +
                   UiText.ReceiptResult(r.Result) + ". " + UiText.T("Изменение выделенной программам памяти: ", "Change in memory committed by apps: ") + UiText.T("сразу ", "immediately ") + Freed(r.FreedNowGiB) + UiText.T(", через 30 секунд ", ", after 30 seconds ") + Freed(r.Freed30sGiB) + UiText.T(", через 5 минут ", ", after 5 minutes ") + Freed(r.Freed5mGiB);
        }
    }
}
