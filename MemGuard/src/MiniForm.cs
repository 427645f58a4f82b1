using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    // The 48 dp floating summary bar; on hover the same window grows into a panel
    // that hosts a compact dashboard.
    internal sealed class MiniForm : Form
    {
        /// <summary>
        /// Win32 extended style bits OR-ed into CreateParams: the tool-window bit keeps the bar out
        /// of the taskbar and Alt+Tab, the no-activate bit stops a click from taking focus from the
        /// user's window, and the topmost bit sets stacking from creation on.
        /// </summary>
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WS_EX_NOACTIVATE = 0x8000000;
        private const int WS_EX_TOPMOST = 0x8;
        /// <summary>
        /// WndProc reads the new DPI from the low word of wParam and divides by 96, so 144 DPI
        /// becomes scale 1.5.
        /// </summary>
        private const int WM_DPICHANGED = 0x02E0;
        /// <summary>
        /// Added to the 449 dp summary width whenever BatteryText.TileShown is true, both for
        /// window sizing and for the chevron shift in DrawBar.
        /// </summary>
        internal const int BatteryExtra = 96;  // dp: the uniform battery tile block

        private readonly Config cfg;
        private readonly MonitorFeed feed;
        private readonly Func<Snapshot> memory;
        private readonly DHost primary;   // shares the full window's monitor, charts, sensor
        /// <summary>
        /// Fonts for the current scale; InitScale disposes the old set before building a new one,
        /// so any cached reference to a previous kit's fonts goes stale.
        /// </summary>
        private FontKit kit;
        /// <summary>
        /// Resolved once at construction; Present re-resolves it at most every 10 s so a system
        /// theme switch reaches the bar and the flyout.
        /// </summary>
        private Theme th = Theme.Resolve();
        /// <summary>
        /// Starts at MinValue so the first Present call always re-resolves the theme.
        /// </summary>
        private DateTime themeAt = DateTime.MinValue;
        /// <summary>
        /// Created lazily by EnsureFlyout on the first expand or expanded sizing; null before that,
        /// which every user checks.
        /// </summary>
        private DHost flyout;
        /// <summary>
        /// Works as a one-shot poll: HoverTick stops it first and restarts it only while hovering,
        /// blocked or expanded state needs another look.
        /// </summary>
        private readonly Timer hoverTimer = new Timer();
        private readonly ToolTip barTip = new ToolTip { UseAnimation = false, UseFading = false };
        private float k = 1f;
        /// <summary>
        /// Empty normally; set to UiText.Unsaved when saving the dragged position fails, and then
        /// shown as the tooltip instead of the description.
        /// </summary>
        private string notice = "";
        /// <summary>
        /// The summary width last applied by ApplyBounds; OnData compares it with the current width
        /// to resize when the battery tile appears or disappears.
        /// </summary>
        private int barWidth;

        /// <summary>
        /// When set by the render seams it replaces the feed's snapshot in CurrentSnapshot, so
        /// offscreen renders use fixed data.
        /// </summary>
        private DashboardSnapshot renderSnapshot;
        private bool expanded;
        /// <summary>
        /// Written by ExpansionBounds through TargetBounds; true when the panel grows above the
        /// bar, which moves the bar to the panel's bottom.
        /// </summary>
        private bool upwards;
        private bool pinned;
        /// <summary>
        /// True between a left press on the bar and its release; dragging turns true only once the
        /// pointer moves past half the system drag size.
        /// </summary>
        private bool down;
        private bool dragging;
        /// <summary>
        /// Set after a collapse while the pointer is still over the window, so hovering doesn't
        /// reopen the panel until the pointer leaves.
        /// </summary>
        private bool hoverBlocked;
        /// <summary>
        /// collapsedAt is the bar's screen top-left in both states; downAt and formAt record the
        /// press point and bar position for drag deltas; barOffset is where the bar sits inside the
        /// expanded window.
        /// </summary>
        private Point collapsedAt, downAt, formAt, barOffset;

        /// <summary>
        /// Host callbacks; each is copied to a local before the null check and call.
        /// </summary>
        public Action OpenFull;
        public Action TurnOff;
        public Action<ResourceKey?> OpenResource;

        /// <summary>
        /// Without a primary host the flyout is built on FixtureActions and is only drawn offscreen
        /// through Render.
        /// </summary>
        public MiniForm(Config cfg, MonitorFeed feed, Func<Snapshot> memory)
            : this(cfg, feed, memory, null) { }

        public MiniForm(Config cfg, MonitorFeed feed, Func<Snapshot> memory, DHost primary)
        {
            // cfg must be assigned before Opacity below, since BarOpacity reads cfg.MiniOpacity.
            this.cfg = cfg;
            this.feed = feed;
            this.memory = memory;
            this.primary = primary;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false; TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None; DoubleBuffered = true;
            BackColor = th.Bg; Opacity = BarOpacity;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Text = "MemGuard " + Program.Version;
            AccessibleName = UiText.T("Открыть MemGuard ", "Open MemGuard ") + Program.Version;
            // Starts at scale 1; the real scale comes from WM_DPICHANGED or from callers of
            // InitScale.
            InitScale(1f);
            // WinForms Timer rejects an interval below 1, so the system hover time is floored at 1
            // ms.
            hoverTimer.Interval = Math.Max(1, SystemInformation.MouseHoverTime);
            hoverTimer.Tick += HoverTick;
            // Paired with the unsubscribe in Dispose; OnData then repaints and resizes on each
            // feed update.
            if (feed != null) feed.Updated += OnData;
        }

        // The configured opacity, clamped to 0.5..1 so the bar always stays visible.
        private double BarOpacity { get { return Math.Max(0.5, Math.Min(1.0, cfg.MiniOpacity)); } }

        protected override CreateParams CreateParams
        {
            // Adds the three extended styles to whatever the base form sets, before the handle is
            // created.
            get { var c = base.CreateParams; c.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST; return c; }
        }
        /// <summary>
        /// Makes Show display the window without taking activation, matching the no-activate style.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        internal bool Expanded { get { return expanded; } }
        internal DHost Flyout { get { return flyout; } }

        // All sizes in device pixels; `k` is the scale the window actually received.
        internal static Size SummarySize(float scale) { return SummarySize(scale, false); }
        /// <summary>
        /// Rounds after scaling, e.g. scale 1.5 with battery: (449 + 96) × 1.5 = 817.5, which
        /// Math.Round takes to 818, and height 48 × 1.5 = 72.
        /// </summary>
        internal static Size SummarySize(float scale, bool battery)
        {
            return new Size((int)Math.Round((449 + (battery ? BatteryExtra : 0)) * scale),
                            (int)Math.Round(48 * scale));
        }
        /// <summary>
        /// Depends on the current snapshot's battery state, so the bar's width can change between
        /// data updates.
        /// </summary>
        private Size Summary { get { return SummarySize(k, BatteryText.TileShown(CurrentSnapshot)); } }
        /// <summary>
        /// Collapsed size is just the summary; the expanded size also fixes the flyout's width as a
        /// side effect before its compact height is read.
        /// </summary>
        private Size SizeFor(bool exp)
        {
            if (!exp) return Summary;
            EnsureFlyout();
            int width = IndicatorView.RowClientWidth(BatteryText.TileShown(CurrentSnapshot), k);
            if (flyout.Width != width) flyout.Width = width;
            // Example at k = 1: a compact height of 500 gives 616, which is below the 669 dp floor
            // on the next line, so the panel is 669 px tall.
            int preferred = flyout.Indicator.PreferredCompactHeight + D(116);   // 32+12 bars,146 chart,32 toolbar,14+38 notice
            // The extra 16 dp is the 8 dp margin on each side that BodyRectangle subtracts again.
            return new Size(width + D(16), Math.Max(D(669), preferred));
        }

        /// <summary>
        /// Rounds to whole device pixels, e.g. k = 1.25 turns 8 dp into 10 px and 56 dp into 70 px.
        /// </summary>
        private int D(float value) { return (int)Math.Round(value * k); }

        // Re-measure the cached fonts to the new scale.
        public void InitScale(float scale)
        {
            if (kit != null) kit.Dispose();
            kit = new FontKit(scale); k = scale;
            // Keeps the flyout's scale in step with the bar's fonts when the monitor DPI changes.
            if (flyout != null) flyout.SetScale(scale);
        }

        // ---- position, per monitor ------------------------------------------

        // Token = the first 4 bytes of the SHA-1 of the UTF-8 device name, as lower-case hex.
        internal static string PositionKey(string deviceName)
        {
            // The hash only produces a short, stable key per monitor device name, so each monitor
            // keeps its own bar position.
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                // A null device name hashes like an empty string.
                var bytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(deviceName ?? ""));
                // The key is the fixed prefix plus 8 lower-case hex characters from the first 4
                // hash bytes.
                return "WindowViewV2.BarPos." + string.Concat(bytes.Take(4).Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Any stored value other than "1", including a missing key, reads as disabled.
        /// </summary>
        internal static bool BarEnabled { get { return UserState.Get("WindowViewV2.BarEnabled", "0") == "1"; } }
        internal static bool SetEnabled(bool enabled)
        {
            // Returns whether the state store accepted the write.
            return UserState.TrySetMany(new Dictionary<string, string> { { "WindowViewV2.BarEnabled", enabled ? "1" : "0" } });
        }

        /// <summary>
        /// Strips the prefix, leaving only the 8 hex characters that SaveBarPosition stores as the
        /// last screen.
        /// </summary>
        internal static string ScreenToken(string deviceName) { return PositionKey(deviceName).Substring("WindowViewV2.BarPos.".Length); }
        internal static string PositionScreen(string token, IEnumerable<string> devices, string fallback)
        {
            // Maps a stored token back to a current device name; returns fallback when no device
            // matches, including an empty device list.
            return devices.FirstOrDefault(device => ScreenToken(device) == token) ?? fallback;
        }

        internal static bool SaveBarPosition(string deviceName, Point at)
        {
            // Writes the position as "X,Y" in invariant culture, e.g. "-1200,40" on a monitor left
            // of the primary, together with the last-screen token, in one TrySetMany call.
            return UserState.TrySetMany(new Dictionary<string, string> { { PositionKey(deviceName), at.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + at.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) }, { "WindowViewV2.BarLastScreen", ScreenToken(deviceName) } });
        }

        // The monitor's own working area, not the primary's.
        internal static Point ClampTo(Point at, Size size, Rectangle work)
        {
            // Min is applied before Max, so when the size exceeds the work area the left or top
            // edge wins; e.g. work 0..1920, width 449, X = 1700 gives min(1471, 1700) = 1471.
            return new Point(Math.Max(work.Left, Math.Min(work.Right - size.Width, at.X)),
                             Math.Max(work.Top, Math.Min(work.Bottom - size.Height, at.Y)));
        }

        internal static Point Clamp(Point at, Size size)
        {
            // The monitor is picked by the point itself, so a bar dragged onto another display is
            // clamped to that display.
            return ClampTo(at, size, Screen.FromPoint(at).WorkingArea);
        }

        protected override void WndProc(ref Message m)
        {
            // A zero DPI is ignored; otherwise fonts and the flyout are rescaled and the bounds
            // recomputed before the base handler runs.
            if (m.Msg == WM_DPICHANGED) { int d = m.WParam.ToInt32() & 0xFFFF; if (d > 0) { InitScale(d / 96f); ApplyBounds(); } }
            base.WndProc(ref m);
        }

        public void ShowMini()
        {
            // Forces handle creation, because ApplyBounds does nothing without a handle.
            if (!IsHandleCreated) { var h = Handle; }
            expanded = false; pinned = false;
            // Tells the feed this window wants only the summary data, not the expanded detail.
            if (feed != null) feed.Want(this, false);
            ApplyBounds();
            if (!Visible) Show();
            Present();
        }

        /// <summary>
        /// Stops polling and releases the feed registration, so a hidden bar causes no hover checks
        /// or data requests.
        /// </summary>
        public void HideMini()
        {
            hoverTimer.Stop();
            expanded = pinned = false;
            if (feed != null) feed.Drop(this);
            if (flyout != null) flyout.Visible = false;
            Hide();
        }

        private void EnsureFlyout()
        {
            if (flyout != null) return;
            // Runs before the flyout shares the primary's actions, so the indicator is in a
            // recoverable state first.
            if (primary != null) primary.EnsureIndicatorRecovery();
            flyout = primary == null ? new DHost(th, k, new FixtureActions())
                : new DHost(th, k, primary.Actions, primary);
            flyout.Simple = true;
            flyout.Indicator.SetCompact(true);
        // A placeholder size; ApplyBounds or Render replaces it with the body rectangle.
        flyout.Size = new Size(D(560), D(600));
            flyout.FoldOverride = () => Collapse();
            // Closing the flyout turns the bar off when the host supplied TurnOff, otherwise it
            // only folds back to the bar.
            flyout.CloseOverride = () => { var kill = TurnOff; if (kill != null) kill(); else Collapse(); };
            flyout.NameIndicatorClose(UiText.T("Скрыть плашку", "Hide bar"));
            flyout.BindIndicatorFull(() => OpenMain());
            // Only a flyout tied to a primary host becomes a live child control; a standalone one
            // is only drawn by Render.
            if (primary != null) Controls.Add(flyout);
        }

        private void OpenMain()
        {
            // Collapses first so the bar is back to its summary size before the full window opens.
            Collapse();
            var open = OpenFull;
            if (open != null) open();
        }

        // ---- open / close -----------------------------------------------------

        internal void Expand()
        {
            // A second expand is a no-op, so the feed, visibility and layout steps below run once
            // per opening.
            if (expanded) return;
            EnsureFlyout();
            expanded = true;
            if (feed != null) feed.Want(this, true);
            // Data is applied before the flyout becomes visible, so its first paint shows the
            // current snapshot.
            flyout.Apply(CurrentSnapshot);
            flyout.Visible = true;
            flyout.RequestDetails();
            // Recomputes the window rectangle for the expanded size, which also sets upwards and
            // barOffset.
            ApplyBounds();
            hoverTimer.Start();          // keep watching whether the cursor left the bar
            Invalidate();
        }

        internal void Collapse()
        {
            expanded = pinned = false;
            if (flyout != null) flyout.Visible = false;
            // Only withdraws the expanded-data request if one is registered.
            if (feed != null && feed.Wanted(this)) feed.Want(this, false);
            hoverTimer.Stop();
            ApplyBounds();
            Invalidate();
            // After a click inside the panel the pointer is still over the bar; without this block
            // the next hover tick would reopen the panel at once.
            hoverBlocked = PointerInside();
            if (hoverBlocked) hoverTimer.Start();
        }

        /// <summary>
        /// Render-time data takes precedence; with no feed and no render data the result is null,
        /// which every painting path treats as no readings.
        /// </summary>
        private DashboardSnapshot CurrentSnapshot { get { return renderSnapshot ?? (feed == null ? null : feed.Snapshot); } }

        private void OnData()
        {
            if (flyout != null) flyout.Apply(CurrentSnapshot);
            // Resizes only when the width changed, e.g. when the battery tile appears and the bar
            // grows by 96 dp.
            if (Visible && Summary.Width != barWidth) ApplyBounds();
            if (Visible) Present();
        }

        // ---- layout -----------------------------------------------------------

        // Re-resolves the theme at most every 10 s, refreshes the accessible text and
        // the tooltip, then repaints the bar.
        private void Present()
        {
            // Throttles theme lookups to once per 10 s of UTC time.
            if ((DateTime.UtcNow - themeAt).TotalSeconds >= 10)
            { themeAt = DateTime.UtcNow; th = Theme.Resolve(); BackColor = th.Bg; if (flyout != null) flyout.ApplyTheme(th); }
            AccessibleDescription = BarDescription(CurrentSnapshot);
            // A pending save notice takes the tooltip; otherwise the tooltip matches the
            // accessible description.
            barTip.SetToolTip(this, notice.Length > 0 ? notice : AccessibleDescription);
            // Only the bar area is repainted; the expanded body is drawn by the flyout itself.
            Invalidate(BarRectangle());
        }

        // The panel opens at the bar's top left and hangs down; when it doesn't fit below
        // and there is more room above, it grows up, ending just below the bar. `up` says which way.
        internal static Rectangle ExpansionBounds(Point anchor, Size bar, Size popup, Rectangle work, out bool up)
        {
            // The gap is one sixth of the bar height, at least 1 px, e.g. 48 / 6 = 8 px.
            int gap = Math.Max(1, (int)Math.Round(bar.Height / 6.0));
            int downTop = anchor.Y - gap;                      // panel top edge when opening down
            // Worked case: work area top 0, bottom 1040, anchor.Y 900, bar 48, popup 669: downTop
            // 892, 892 + 669 > 1040, and room above 948 exceeds room below 140, so up is true.
            if (downTop + popup.Height > work.Bottom)          // device-px monitor metric
                up = anchor.Y + bar.Height - work.Top > work.Bottom - anchor.Y;
            else up = false;
            int available = up ? anchor.Y + bar.Height + gap - work.Top : work.Bottom - downTop;
            // Continuing the example: available = 900 + 48 + 8 − 0 = 956, so the height stays 669;
            // the floor of bar height plus three gaps keeps a tiny panel from shrinking below the
            // bar.
            popup.Height = Math.Min(popup.Height, Math.Max(bar.Height + 3 * gap, available));
            // Opening up, the panel's bottom ends a gap below the bar: 956 − 669 = 287 for the
            // example.
            int y = up ? anchor.Y + bar.Height + gap - popup.Height : downTop;
            // Left-aligns the panel a gap left of the bar when it fits, otherwise right-aligns it
            // to a gap past the bar's right edge.
            int x = anchor.X - gap + popup.Width <= work.Right ? anchor.X - gap
                                                                : anchor.X + bar.Width + gap - popup.Width;
            // The final clamp keeps the panel inside the monitor's work area even after those
            // choices.
            return new Rectangle(ClampTo(new Point(x, y), popup, work), popup);
        }

        private Rectangle TargetBounds()
        {
            // Uses the monitor under the bar's own position, so the panel never spills onto a
            // neighbouring display.
            var work = Screen.FromPoint(collapsedAt).WorkingArea;   // device-pixel monitor metric
            Size summary = Summary;
            // The clamped position is stored back, so a bar left off-screen after a monitor change
            // is pulled into view.
            collapsedAt = ClampTo(collapsedAt, summary, work);
            if (!expanded) return new Rectangle(collapsedAt, summary);

            Size popup = SizeFor(true);
            // Caps the panel to the work area before ExpansionBounds, so a panel taller than the
            // monitor is cut down rather than pushed off it.
            popup.Width = Math.Min(popup.Width, work.Width);
            popup.Height = Math.Min(popup.Height, work.Height);
            return ExpansionBounds(collapsedAt, summary, popup, work, out upwards);
        }

        private void ApplyBounds()
        {
            if (!IsHandleCreated) return;
            // The expanded panel is fully opaque; only the collapsed bar uses the configured
            // opacity.
            double target = expanded ? 1.0 : BarOpacity;    // expanded always opaque
            // The tolerance avoids resetting Opacity, and redrawing the layered window, on every
            // layout pass.
            if (Math.Abs(Opacity - target) > 0.001) Opacity = target;
            Rectangle destination = TargetBounds();
            Bounds = destination;
            barWidth = Summary.Width;
            // E.g. a downward panel placed at collapsedAt minus the 8 px gap in both axes gives
            // barOffset (8, 8), so the bar paints exactly where it sat on screen.
            barOffset = new Point(collapsedAt.X - destination.X, collapsedAt.Y - destination.Y);
            // The expanded panel is squarer, the bar stays a pill.
            using (var path = PaintedForm.Round(ClientRectangle, expanded ? D(8) : D(24)))
            { var old = Region; Region = new Region(path); old?.Dispose(); }
            // The flyout fills the body rectangle and is visible only while expanded.
            if (flyout != null) { flyout.Bounds = BodyRectangle(ClientSize.Width, ClientSize.Height); flyout.Visible = expanded; flyout.Relayout("mini:layout"); }
        }

        private Rectangle BarRectangle()
        {
            // While expanded the bar is drawn at barOffset inside the larger window; collapsed it
            // starts at the window origin.
            return expanded ? new Rectangle(barOffset, Summary) : new Rectangle(Point.Empty, Summary);
        }

        private Rectangle BodyRectangle(int width, int height)
        {
            // Before a handle exists barOffset is unset, so the bar row is derived from the
            // direction: 8 dp from the top, or 56 dp above the bottom.
            int barY = IsHandleCreated ? barOffset.Y : (upwards ? height - D(56) : D(8));
            // Opening down, the body starts 56 dp below the bar's top (48 dp bar plus 8 dp gap);
            // opening up, it ends 8 dp above the bar.
            int top = upwards ? D(8) : barY + D(56);
            int bottom = upwards ? barY - D(8) : height - D(8);
            // Width and height are floored at 1 so a tiny window still gives a valid rectangle.
            return new Rectangle(D(8), top, Math.Max(1, width - D(16)), Math.Max(1, bottom - top));
        }

        private bool PointerInside()
        {
            // Compares in screen coordinates against the whole client area, which is the panel
            // while expanded.
            return IsHandleCreated && RectangleToScreen(ClientRectangle).Contains(Cursor.Position);
        }

        // ---- interaction ------------------------------------------------------

        private void HoverTick(object sender, EventArgs e)
        {
            // Stops first so each branch decides on its own whether polling continues.
            hoverTimer.Stop();
            // No hover action while dragging or hidden; a drag's end path decides the state
            // instead.
            if (dragging || !Visible) return;
            if (hoverBlocked)
            {
                // Keeps polling while the pointer stays inside after a collapse; the block lifts
                // once it is outside.
                if (PointerInside()) hoverTimer.Start(); else hoverBlocked = false;
                return;
            }
            if (!expanded)
            {
                if (PointerInside()) Expand();   // hover opens; leave closes
                return;
            }
            // Leaving the expanded panel collapses it unless it is pinned; staying keeps the poll
            // going.
            if (!pinned && !PointerInside()) { Collapse(); return; }
            if (!pinned) hoverTimer.Start();
        }

        /// <summary>
        /// Entering starts the hover delay; HoverTick then expands only if the pointer is still
        /// inside.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); if (!expanded && !dragging) hoverTimer.Start(); }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Leaving clears the post-collapse block so the next entry can open the panel again.
            base.OnMouseLeave(e); hoverBlocked = false;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only left presses inside the bar start a click or drag; presses on the expanded body
            // are left to the flyout.
            if (e.Button != MouseButtons.Left || !BarRectangle().Contains(e.Location)) return;
            down = true; dragging = false;
            // formAt snapshots the bar's position, so the drag offset is always measured from the
            // press.
            downAt = PointToScreen(e.Location); formAt = collapsedAt;
            // Capture keeps mouse moves arriving when the pointer leaves the small bar during a
            // drag.
            Capture = true;
            hoverTimer.Stop();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!down) return;
            var now = PointToScreen(e.Location);
            var delta = new Size(now.X - downAt.X, now.Y - downAt.Y);
            // A move counts as a drag only past half the system drag rectangle, e.g. a 4 × 4 px
            // drag size needs more than 2 px.
            if (!dragging && (Math.Abs(delta.Width) > SystemInformation.DragSize.Width / 2 || Math.Abs(delta.Height) > SystemInformation.DragSize.Height / 2)) dragging = true;
            if (!dragging) return;
            // Dragging folds the panel in place without Collapse, so the bar moves alone at
            // summary size.
            expanded = false;
            if (flyout != null) flyout.Visible = false;
            if (feed != null) feed.Want(this, false);
            // The new position is unclamped here; ApplyBounds clamps it to the monitor under it.
            collapsedAt = new Point(formAt.X + delta.Width, formAt.Y + delta.Height);
            ApplyBounds();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // The right button shows the menu whether or not a left press is pending.
            if (e.Button == MouseButtons.Right) { BuildContextMenu().Show(this, e.Location); return; }
            if (!down) return;
            down = false; Capture = false;
            if (dragging) { FinishDrag(); return; }
            // The zone is read before Collapse, because BarRectangle changes when the panel folds
            // and barOffset no longer applies.
            var zone = ZoneAt(e.Location);
            if (expanded) Collapse();
            OpenAt(zone);
        }

        private void FinishDrag()
        {
            dragging = false;
            // The position is saved under the monitor the bar was dropped on.
            var source = Screen.FromPoint(collapsedAt);
            // Success clears any earlier notice; failure leaves it in the tooltip until a later
            // save succeeds.
            notice = SaveBarPosition(source.DeviceName, collapsedAt) ? "" : UiText.Unsaved;
            // A pinned flyout must survive a drag end.
            if (pinned) Expand();
            Present();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e) { base.OnMouseDoubleClick(e); }

        /// <summary>
        /// Press positions are in dp from the bar's left edge, e.g. 200 dp is CPU and 30 dp, over
        /// the badge, has no zone.
        /// </summary>
        internal static ResourceKey? ZoneFor(float xDip)
        {
            // One left press -> that card of the expanded window.
            if (xDip >= 48 && xDip < 181) return ResourceKey.Memory;
            if (xDip >= 181 && xDip < 343) return ResourceKey.Cpu;
            if (xDip >= 343 && xDip < 412) return ResourceKey.Temperature;
            return null;                 // network, battery, logo, indicator: no zone yet
        }

        private ResourceKey? ZoneAt(Point client)
        {
            // The press position relative to the bar, in dp; no platform zone without a reading.
            var bar = BarRectangle();
            // The divisor is floored at 0.01 to avoid dividing by zero; e.g. k = 1.5 and a press
            // 300 px into the bar is 200 dp, the CPU zone.
            var zone = ZoneFor((client.X - bar.X) / Math.Max(0.01f, k));
            // The temperature zone is dropped when there is no usable platform reading, since that
            // column isn't drawn then.
            if (zone == ResourceKey.Temperature && !Value(PlatformValue(CurrentSnapshot))) return null;
            return zone;
        }

        // Hover/left click: the matching tab.
        private void OpenAt(ResourceKey? resource)
        {
            var action = OpenResource;
            // Without a resource handler any zone falls back to the full window.
            if (action != null) action(resource); else OpenMain();
        }

        // Right press: built in code, no designer file.
        private ContextMenuStrip BuildContextMenu()
        {
            // Uses the bar's body font so the menu follows the current scale.
            var menu = new ContextMenuStrip { Font = kit.Body };
            menu.Items.Add(UiText.T("Полное окно", "Full window"), null, (a, b) => OpenMain());
            // Opens the memory view, then with a primary host finds the indicator's accessible
            // child whose Name equals the localized label and invokes it; the match depends on
            // identical label text.
            menu.Items.Add(UiText.T("Освободить память", "Free up memory"), null, (a, b) =>
            {
                OpenAt(ResourceKey.Memory);
                if (primary == null) return;
                // Press the indicator's own free-memory action through its accessible child.
                var host = primary.Indicator.AccessibilityObject;
                for (int index = 0; index < host.GetChildCount(); index++)
                {
                    var child = host.GetChild(index);
                    if (child.Name == UiText.T("Освободить память", "Free up memory"))
                    { child.DoDefaultAction(); break; }
                }
            });
            menu.Items.Add(UiText.T("Скрыть плашку", "Hide bar"), null, (a, b) => { var kill = TurnOff; if (kill != null) kill(); });
            // The menu is created per right click and disposed once it closes.
            menu.Closed += (a, b) => BeginInvoke((Action)menu.Dispose);   // after the item click handler
            return menu;
        }

        // ---- painting ---------------------------------------------------------

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(th.Bg);   // flat: the summary bar must not flash a corner bevel while a frame repaints
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The outline is drawn only in the expanded state; the collapsed bar is a filled pill
            // from DrawBar.
            if (expanded)
            {
                using (var line = new Pen(th.Line, Math.Max(1f, k)))
                using (var path = PaintedForm.Round(new Rectangle(0, 0, Width - 1, Height - 1), D(8)))
                    e.Graphics.DrawPath(line, path);
            }
            // The chevron points up only when expanded upwards.
            DrawBar(e.Graphics, BarRectangle(), CurrentSnapshot, th, kit, k, expanded && upwards);
            base.OnPaint(e);
        }

        private static bool Value(MetricReading reading)
        {
            // A reading is usable when it holds a finite value and its quality is Known, Partial
            // or Stale; any other quality counts as missing.
            return reading != null && reading.Value.HasValue && !double.IsNaN(reading.Value.Value) && !double.IsInfinity(reading.Value.Value)
                && (reading.Quality == DataQuality.Known || reading.Quality == DataQuality.Partial || reading.Quality == DataQuality.Stale);
        }

        private static MetricReading PlatformValue(DashboardSnapshot ds)
        {
            // Returns null when the snapshot is null or has no "platform_temp_c" counter in the
            // temperature resource.
            return ds != null && ds.Get(ResourceKey.Temperature).Counters.FirstOrDefault(v => v.MetricKey == "platform_temp_c") is MetricReading reading ? reading : null;
        }

        private static string Numeric(MetricReading reading)
        {
            // Rounds to an integer in the UI language's culture, e.g. 57.6 becomes "58"; an
            // unusable reading shows a dash.
            return Value(reading) ? reading.Value.Value.ToString("0", System.Globalization.CultureInfo.GetCultureInfo(UiText.English ? "en-US" : "ru-RU")) : "—";
        }

        private static Color ResourceColor(ResourceState resource, Theme theme)
        {
            // High contrast overrides every state colour, then the checks run from missing data to
            // critical, attention and finally a fresh usable value.
            if (SystemInformation.HighContrast) return SystemColors.WindowText;
            if (resource == null) return theme.Muted;
            if (resource.Level == DisplayLevel.Critical) return theme.BadText;
            if (resource.Level == DisplayLevel.Attention) return theme.WarnText;
            // A healthy but stale or unusable value is muted rather than shown in the OK colour.
            return Value(resource.Primary) && resource.Primary.Quality != DataQuality.Stale ? theme.OkText : theme.Muted;
        }

        // One canonical string for both the AT name and the rendered channel.
        internal static string BarDescription(DashboardSnapshot ds)
        {
            // A null snapshot produces dashes for memory and CPU and the no-sensor phrase for
            // temperature.
            var memory = ds == null ? null : ds.Get(ResourceKey.Memory).Primary;
            var cpu = ds == null ? null : ds.Get(ResourceKey.Cpu).Primary;
            var platform = PlatformValue(ds);
            string text = UiText.T("Память: ", "Memory: ") + Numeric(memory) + "% · " + UiText.T("Процессор: ", "CPU: ") + Numeric(cpu) + "% · " + (Value(platform) ? UiText.T("Платформа: ", "Platform: ") + Numeric(platform) + " °C" : UiText.T("датчика температуры нет", "no temperature sensor"));
            // The battery part is added only when the tile is drawn, so the text matches what is
            // on screen.
            if (BatteryText.TileShown(ds)) text += " · " + UiText.T("Батарея: ", "Battery: ") + BatteryNumber(ds.Battery) + "% — " + BatteryText.TileHint(ds.Battery, BatteryText.LowThreshold());
            return text;
        }

        /// <summary>
        /// All coordinates are dp values scaled and offset by rect's origin, so the same drawing
        /// serves the window, the flyout's bar row and PNG renders.
        /// </summary>
        internal static void DrawBar(Graphics g, Rectangle rect, DashboardSnapshot ds, Theme theme, FontKit fonts, float scale, bool up)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (var path = PaintedForm.Round(rect, (int)Math.Round(24 * scale)))
            using (var fill = new SolidBrush(theme.Nav)) g.FillPath(fill, path);
            float x = rect.X, y = rect.Y;
            var badge = new RectangleF(x + 8 * scale, y + 8 * scale, 32 * scale, 32 * scale);
            using (var brush = new SolidBrush(theme.Accent)) g.FillEllipse(brush, badge);
            using (var format = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (var over = new SolidBrush(theme.OnPrimary)) g.DrawString("M", fonts.Body, over, badge, format);
            using (var text = new SolidBrush(theme.Text))
            using (var center = new StringFormat(StringFormat.GenericTypographic) { LineAlignment = StringAlignment.Center })
            { g.DrawString(UiText.T("Память", "Memory"), fonts.Body, text, new RectangleF(x + 52 * scale, y, 64 * scale, 48 * scale), center); g.DrawString(UiText.T("Процессор", "CPU"), fonts.Body, text, new RectangleF(x + 187 * scale, y, 88 * scale, 48 * scale), center); }
            ResourceState memory = ds == null ? null : ds.Get(ResourceKey.Memory);
            ResourceState cpu = ds == null ? null : ds.Get(ResourceKey.Cpu);
            ResourceState platformResource = ds == null ? null : ds.Get(ResourceKey.Temperature);
            var platform = PlatformValue(ds);
            // A fresh platform reading uses the normal text colour, a stale or missing one is
            // muted.
            Color platformColor = Value(platform) && platform.Quality != DataQuality.Stale ? theme.Text : theme.Muted;
            // Only a "platform_hot" cause switches the platform value to its resource level
            // colour.
            if (platformResource != null && platformResource.Cause != null && platformResource.Cause.CauseKey == "platform_hot") platformColor = ResourceColor(platformResource, theme);
            DrawValue(g, Numeric(memory == null ? null : memory.Primary), "%", new RectangleF(x + 116 * scale, y, 59 * scale, 48 * scale), ResourceColor(memory, theme), fonts);
            DrawValue(g, Numeric(cpu == null ? null : cpu.Primary), "%", new RectangleF(x + 278 * scale, y, 59 * scale, 48 * scale), ResourceColor(cpu, theme), fonts);
            bool platformOk = Value(platform);
            // Without a usable platform reading neither the value nor its divider at 341 dp is
            // drawn.
            if (platformOk) DrawValue(g, Numeric(platform), "°C", new RectangleF(x + 348 * scale, y, 60 * scale, 48 * scale), platformColor, fonts);
            using (var line = new Pen(theme.Line, Math.Max(1f, scale))) { g.DrawLine(line, x + 179 * scale, y + 11 * scale, x + 179 * scale, y + 37 * scale); if (platformOk) g.DrawLine(line, x + 341 * scale, y + 11 * scale, x + 341 * scale, y + 37 * scale); }
            float shift = 0f;
            if (BatteryText.TileShown(ds))
            {
                DrawBattery(g, x, y, ds.Battery, theme, fonts, scale);
                // With the battery tile the chevron shifts right by 96 dp to stay at the bar's
                // widened end.
                shift = BatteryExtra * scale;
            }
            using (var arrow = new Pen(theme.Muted, Math.Max(1.5f, scale)))
            { float chevron = y + 24 * scale, dir = up ? -1 : 1; float cx = x + shift; g.DrawLines(arrow, new[] { new PointF(cx + 420 * scale, chevron - 2 * dir * scale), new PointF(cx + 426 * scale, chevron + 2 * dir * scale), new PointF(cx + 432 * scale, chevron - 2 * dir * scale) }); }
        }

        private static string BatteryNumber(BatterySnapshot b)
        {
            // A missing battery, missing charge or unknown charge shows a dash; otherwise the
            // rounded percentage in the UI culture.
            return b == null || b.ChargePct == null || !b.ChargePct.Known ? "—" : b.ChargePct.Value.ToString("0", System.Globalization.CultureInfo.GetCultureInfo(UiText.English ? "en-US" : "ru-RU"));
        }

        // The battery tile sits right of the platform column with the other tiles'
        // typography; the chevron moves right by the 96 dp block.
        private static void DrawBattery(Graphics g, float x, float y, BatterySnapshot b, Theme theme, FontKit fonts, float scale)
        {
            // TileLevel maps to 2 bad, 1 warning, 0 OK, and any other value is drawn muted with no
            // charge fill.
            int level = BatteryText.TileLevel(b, BatteryText.LowThreshold());
            Color color = SystemInformation.HighContrast ? SystemColors.WindowText
                : level == 2 ? theme.BadText : level == 1 ? theme.WarnText : level == 0 ? theme.OkText : theme.Muted;
            // The battery block starts at 414 dp, just past the platform column, with its own
            // divider.
            float d = x + 414 * scale;
            using (var line = new Pen(theme.Line, Math.Max(1f, scale)))
                g.DrawLine(line, d, y + 11 * scale, d, y + 37 * scale);
            var body = new RectangleF(d + 8 * scale, y + 18 * scale, 20 * scale, 12 * scale);
            using (var outline = new Pen(color, Math.Max(1f, 1.4f * scale)))
                g.DrawRectangle(outline, body.X, body.Y, body.Width, body.Height);
            using (var fill = new SolidBrush(color))
            {
                g.FillRectangle(fill, body.Right, body.Y + 3.5f * scale, 2 * scale, 5 * scale);   // the tip
                // The fill scales with the charge clamped to 0..100; e.g. 50 % at scale 1 gives
                // (20 − 4) × 50 / 100 = 8 px of a 16 px inner width.
                if (level >= 0)
                    g.FillRectangle(fill, body.X + 2 * scale, body.Y + 2 * scale,
                        (body.Width - 4 * scale) * Math.Max(0, Math.Min(100, b.ChargePct.Value)) / 100f,
                        body.Height - 4 * scale);
            }
            DrawValue(g, BatteryNumber(b), "%", new RectangleF(d + 34 * scale, y, 56 * scale, 48 * scale), color, fonts);
        }

        /// <summary>
        /// Draws the number, then the unit in the caption font 2 dp after the measured number
        /// width, with the unit's top set at baseline minus its ascent so both share one baseline.
        /// </summary>
        private static void DrawValue(Graphics g, string text, string unit, RectangleF rect, Color color, FontKit fonts)
        {
            using (var brush = new SolidBrush(color))
            using (var format = new StringFormat(StringFormat.GenericTypographic) { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
            {
                float width = g.MeasureString(text, fonts.Number, PointF.Empty, StringFormat.GenericTypographic).Width;
                g.DrawString(text, fonts.Number, brush, rect, format);
                float baseline = rect.Top + MemoryBody.RowBaseline(g, fonts.Number, (int)rect.Height);
                g.DrawString(unit, fonts.Caption, brush, new PointF(rect.Left + width + 2 * fonts.Scale, baseline - MemoryBody.Ascent(fonts.Caption)), StringFormat.GenericTypographic);
            }
        }

        // ---- flyout painting ---------------------------------------------
        // Panel first, then the body host, then the bar on top of it.
        public void Render(Graphics g, int width, int height, DateTime now)
        {
            // Clears to transparent so the rounded corners stay see-through in the PNG.
            g.Clear(Color.Transparent);
            // Collapsed, the whole surface is just the bar.
            if (!expanded) { DrawBar(g, new Rectangle(0, 0, width, height), CurrentSnapshot, th, kit, k, false); return; }
            using (var path = PaintedForm.Round(new Rectangle(0, 0, width - 1, height - 1), D(8)))
            {
                using (var fill = new SolidBrush(th.Bg)) g.FillPath(fill, path);
                using (var line = new Pen(th.Line, Math.Max(1f, k))) g.DrawPath(line, path);
            }
            // The flyout may not exist yet when Render is called offscreen.
            EnsureFlyout();
            var body = BodyRectangle(width, height);
            // Resizes to the body, applies the current data and lays out before rendering it to
            // the bitmap.
            flyout.Size = body.Size; flyout.Apply(CurrentSnapshot); flyout.Relayout("mini:render");
            using (var bitmap = new Bitmap(body.Width, body.Height, PixelFormat.Format32bppArgb))
            { flyout.RenderTo(bitmap); g.DrawImageUnscaled(bitmap, body.Location); }
            // Placed where BodyRectangle expects the bar: 8 dp from the top, or 56 dp above the
            // bottom when opening up.
            var barRectangle = new Rectangle(D(8), upwards ? height - D(56) : D(8), Summary.Width, D(48));
            DrawBar(g, barRectangle, CurrentSnapshot, th, kit, k, upwards);        // the bar on top of the body host
        }

        // The bar alone, rendered to a PNG.
        internal static void RenderSnapshot(string path, DashboardSnapshot snapshot, bool dark, float scale)
        {
            // The bitmap is exactly the summary size, including the battery width when the tile
            // shows.
            var size = SummarySize(scale, BatteryText.TileShown(snapshot));
            using (var kit = new FontKit(scale))
            using (var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb))
            {
                // The bitmap DPI matches the scale so fonts measure as they would on that monitor.
                bitmap.SetResolution(96f * scale, 96f * scale);
                using (var g = Graphics.FromImage(bitmap))
                { g.Clear(Color.Transparent); DrawBar(g, new Rectangle(Point.Empty, bitmap.Size), snapshot, Theme.Make(dark), kit, scale, false); }
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>
        /// Builds a throwaway form with a fresh Config and no feed, sets its fields directly
        /// without a handle, and renders the expanded panel; the flyout is standalone because no
        /// primary is given.
        /// </summary>
        internal static void RenderFlyout(string path, DashboardSnapshot snapshot, bool dark, float scale, bool up)
        {
            using (var mini = new MiniForm(new Config(), null, () => (Snapshot)null))
            {
                mini.th = Theme.Make(dark); mini.InitScale(scale); mini.expanded = true; mini.upwards = up;
                mini.renderSnapshot = snapshot;
                // Measuring the expanded size creates the flyout and fixes its width before
                // rendering.
                var size = mini.SizeFor(true);
                using (var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb))
                { using (var g = Graphics.FromImage(bitmap)) mini.Render(g, size.Width, size.Height, DateTime.UtcNow); bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png); }
            }
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            // Exposes the bar to assistive tools through MiniAccessible.
            return new MiniAccessible(this);
        }

        private sealed class MiniAccessible : ControlAccessibleObject
        {
            private readonly MiniForm mini;
            internal MiniAccessible(MiniForm mini) : base(mini) { this.mini = mini; }
            /// <summary>
            /// The name is read from the form; assigned names are ignored.
            /// </summary>
            public override string Name { get { return mini.AccessibleName; } set { } }
            public override string Description { get { return BarDescription(mini.CurrentSnapshot); } }
            /// <summary>
            /// Presented as a push button whose default action opens the full window.
            /// </summary>
            public override AccessibleRole Role { get { return AccessibleRole.PushButton; } }
            public override void DoDefaultAction() { mini.OpenMain(); }
            /// <summary>
            /// Reports the flyout as the single child only while it exists and the panel is
            /// expanded.
            /// </summary>
            public override int GetChildCount() { return mini.expanded && mini.flyout != null ? 1 : 0; }          // the overlaid body host shares the form's provider
            public override AccessibleObject GetChild(int index) { return index == 0 && mini.expanded && mini.flyout != null ? mini.flyout.AccessibilityObject : null; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                hoverTimer.Stop(); hoverTimer.Dispose();
                barTip.Dispose();
                // Unsubscribing stops the feed from calling into a disposed form.
                if (feed != null) { feed.Updated -= OnData; feed.Drop(this); }
                // The flyout is disposed here even when it was never added to Controls.
                if (flyout != null) { flyout.Dispose(); flyout = null; }
                if (kit != null) { kit.Dispose(); kit = null; }
            }
            base.Dispose(disposing);
        }

        // ---- summary tiles and status -------------------------------------

        internal sealed class Tile
        {
            /// <summary>
            /// Label, value and sub line text of one summary tile; Sub may get staleness text added
            /// by SummaryTiles.
            /// </summary>
            public string Label = "";
            public string Value = "";
            public string Sub = "";
            /// <summary>
            /// The value as a 0..1 fraction; NaN when the value is unknown.
            /// </summary>
            public double Fraction = double.NaN;
            public int Sev;
            /// <summary>
            /// −1 means the sub line has no severity of its own.
            /// </summary>
            public int SubSev = -1;
            public bool Text;
            public double[] Spark;
            public double SparkMax = 100;
            /// <summary>
            /// NaN means fresh; any number is the age in seconds that SummaryTiles turns into a
            /// stale label.
            /// </summary>
            public double Age = double.NaN;
            public double SubAge = double.NaN;
        }

        internal static bool MiniKey(string key)
        {
            // The monitor keys that count toward the bar's status, each GPU included through the
            // "gpu:" prefix, matched ordinally.
            return key == "cpu" || key == "cputemp" || key == "mem" || key == "diskact" || key == "net" || key.StartsWith("gpu:", StringComparison.Ordinal);
        }

        /// <summary>
        /// Ages under 120 s show as seconds, longer ones as whole minutes: 119 gives "119 с", 150
        /// gives "2 мин".
        /// </summary>
        private static string AgeShort(double age) { return age < 120 ? ((int)age).ToString(System.Globalization.CultureInfo.InvariantCulture) + " с" : ((int)(age / 60)).ToString(System.Globalization.CultureInfo.InvariantCulture) + " мин"; }

        private Color SevFill(int sev) { return sev >= 2 ? Theme.Bad : sev >= 1 ? Theme.Warn : Theme.Ok; }
        private Color SevText(int sev) { return sev >= 2 ? th.BadText : sev >= 1 ? th.WarnText : th.Text; }
        /// <summary>
        /// Unknown values show a dash; others are rounded in invariant culture, e.g. 42.5 becomes
        /// "42%".
        /// </summary>
        private static string Pct(double v) { return double.IsNaN(v) ? "—" : v.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%"; }
        private static string Deg(double v) { return double.IsNaN(v) ? "—" : v.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "°"; }

        private static GpuReading MainGpu(MonitorReading m)
        {
            // No reading means no GPU tile data.
            if (m == null) return null;
            // An NVIDIA card with values first, then any card with values, then the first card.
            return m.Gpus.Where(g => g.Nvidia && g.HasValues).FirstOrDefault()
                ?? m.Gpus.Where(g => g.HasValues).FirstOrDefault() ?? m.Gpus.FirstOrDefault();
        }

        internal List<Tile> Tiles(MonitorReading m, Snapshot snap, bool withSpark, DateTime now)
        {
            // Instance wrapper passing this bar's config and feed.
            return SummaryTiles(cfg, feed, m, snap, withSpark, now);
        }

        // A stale value gets its age in front of the sub line; a stale sub value gets it appended.
        internal static List<Tile> SummaryTiles(Config cfg, MonitorFeed feed, MonitorReading m, Snapshot snap, bool withSpark, DateTime now)
        {
            // Example: a tile aged 30 s with sub "x" becomes the stale label, then " · x"; if only
            // the sub value is stale, the label goes after it instead.
            var list = BuildTiles(cfg, feed, m, snap, withSpark, now);
            foreach (var tile in list)
                if (!double.IsNaN(tile.Age)) tile.Sub = Tiers.StaleLabel(tile.Age) + (tile.Sub.Length > 0 ? " · " + tile.Sub : "");
                else if (!double.IsNaN(tile.SubAge)) tile.Sub = tile.Sub + " · " + Tiers.StaleLabel(tile.SubAge);
            return list;
        }

        private static List<Tile> BuildTiles(Config cfg, MonitorFeed feed, MonitorReading m, Snapshot snap, bool withSpark, DateTime now)
        {
            // Reads the feed's sparklines unconditionally, so a feed is required here.
            var sp = feed.Sparks;
            var tiles = new List<Tile>();
            // Per-key staleness from the reading; NaN when there is no reading.
            Func<string, double> idle = key => m == null ? double.NaN : m.Fresh.Stale(key, now);
            double cpu = m == null ? double.NaN : m.CpuPct, ct = m == null ? double.NaN : m.CpuTempC;
            // CPU temperature severity uses thresholds 85 and 95 °C.
            int sub = SystemMonitor.Severity(ct, 85, 95);    // one vocabulary for CPU temperature
            tiles.Add(new Tile
            {
                Label = "ПРОЦЕССОР", Value = Pct(cpu), Fraction = cpu / 100.0, Sev = cpu >= 95 ? 1 : 0,
                Sub = double.IsNaN(ct) ? "температура — нет данных" : "температура " + ct.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " °C",
                SubSev = sub,
                Spark = withSpark ? sp.Cpu.Minute(now) : null,
                Age = idle("cpu"), SubAge = idle("cputemp")
            });
            // Memory prefers the Snapshot's sample and falls back to the monitor reading, else
            // NaN.
            double mem = snap != null ? snap.S.Pct : (m != null && m.MemOk ? m.Mem.Pct : double.NaN);
            Sample sa = snap != null ? snap.S : (m != null && m.MemOk ? m.Mem : new Sample());
            // With a Snapshot, severity follows its level; without one, the config's warning and
            // critical percentages decide.
            int memSev = snap != null ? (snap.Lv == Level.Critical ? 2 : snap.Lv == Level.Warn ? 1 : 0)
                       : (mem >= cfg.CritPct ? 2 : (mem >= cfg.WarnPct ? 1 : 0));
            double memAge = snap != null ? SnapAge(snap, cfg, now) : idle("mem");
            tiles.Add(new Tile { Label = "ВЫДЕЛЕНО", Value = Pct(mem), Fraction = mem / 100.0,
                Sev = memSev,
                Sub = sa.LimitGiB > 0 ? string.Format(System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), "{0:0.0} из {1:0.0} ГиБ (commit)", sa.CommitGiB, sa.LimitGiB) : "",
                Spark = withSpark ? sp.Commit.Minute(now) : null, Age = memAge });
            // Used RAM is (total − available) / total, e.g. 16 GiB total and 4 GiB available gives
            // 75 %.
            double usedRam = sa.TotalGiB > 0 ? 100 * (sa.TotalGiB - sa.AvailGiB) / sa.TotalGiB : double.NaN;
            // RAM warns when less than 2 GiB is free.
            tiles.Add(new Tile { Label = "RAM", Value = Pct(usedRam), Fraction = usedRam / 100.0, Sev = sa.TotalGiB > 0 && sa.AvailGiB < 2 ? 1 : 0, Sub = sa.TotalGiB > 0 ? string.Format(System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), "свободно {0:0.0} ГиБ", sa.AvailGiB) : "", Spark = withSpark ? sp.Ram.Minute(now) : null, Age = memAge });
            var gp = MainGpu(m);
            // A missing GPU leaves load and temperature NaN, which shows dashes.
            double gl = gp == null ? double.NaN : gp.LoadPct, gt = gp == null ? double.NaN : gp.TempC;
            tiles.Add(new Tile { Label = "ВИДЕОКАРТА", Value = Pct(gl), Fraction = gl / 100.0, Sev = 0,
                // A shared-memory GPU without a temperature is reported as having no sensor.
                Sub = !double.IsNaN(gt) ? "температура " + gt.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " °C" : (gp != null && gp.SharedMemory ? "встроенная, датчика нет" : "температура — нет данных"),
                SubSev = SystemMonitor.Severity(gt, 80, 90),   // shared vendor/driver vocabulary
                Spark = withSpark && gp != null ? sp.GpuOf(gp.Key).Minute(now) : null,
                Age = gp == null ? double.NaN : idle("gpu:" + gp.Key) });
            // The busiest disk drives the tile's value and fraction.
            double busy = m == null ? double.NaN : m.DiskBusyMax;
            // The sub line lists at most three disks, sorted by key.
            tiles.Add(new Tile { Label = "ДИСК", Value = Pct(busy), Fraction = busy / 100.0, Sev = busy >= 95 ? 1 : 0,
                Sub = m == null || m.DiskBusy.Count == 0 ? "активность — нет данных" : string.Join(" · ", m.DiskBusy.OrderBy(kv => kv.Key).Take(3).Select(kv => kv.Key + " " + kv.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%")),
                Spark = withSpark ? sp.Disk.Minute(now) : null, Age = idle("diskact") });
            // The network tile shows rates rather than a percentage, so it is marked as text with
            // download and upload lines.
            double rx = m == null ? double.NaN : m.NetRxBps, tx = m == null ? double.NaN : m.NetTxBps;
            var net = withSpark ? sp.NetRx.Minute(now) : null;
            tiles.Add(new Tile { Label = "СЕТЬ", Value = "↓ " + MonitorView.Rate(rx), Text = true, Sub = "↑ " + MonitorView.Rate(tx),
                Spark = net, SparkMax = net == null ? 1 : Math.Max(65536, Spark.Max(net)), Age = idle("net") });
            return tiles;
        }

        // The chip, the reason text and the dot severity (-1 hollow .. 2 bad).
        internal static int StatusOf(MonitorReading m, Snapshot snap, Config cfg, DateTime now, out string chip, out string reason)
        {
            // −1 means no memory sample yet.
            int memSev = snap == null ? -1 : (snap.Lv == Level.Critical ? 2 : snap.Lv == Level.Warn ? 1 : 0);
            string reasonMem = snap == null ? "" : MemoryText.Reason(snap.Lv, snap.Smooth, cfg);
            double memAge = SnapAge(snap, cfg, now);
            // Staleness exists only when SnapAge returned a number.
            bool memStale = !double.IsNaN(memAge);
            if (memStale)
            {
                reasonMem = reasonMem + (reasonMem.Length > 0 ? " · " : "") + "память " + Tiers.StaleLabel(memAge);
                // A stale sample that was healthy stops counting as OK and becomes neutral.
                if (memSev == 0) memSev = -1;
            }
            int staleCount = 0; int failedCount = 0; string worstReason = "";
            // Worst severity over the MiniKey sources, plus how many are stale or failed and the
            // worst reason; −1 without a reading.
            int worstIdle = m == null ? -1 : MonitorView.WorstOf(m, now, MiniKey, out staleCount, out failedCount, out worstReason);
            // Stale memory adds to the stale count and, unless it is already a warning, to the
            // combined reason.
            if (memStale) { staleCount++; if (memSev < 1) worstReason = worstReason.Length > 0 ? worstReason + " · " + reasonMem : reasonMem; }
            int sev = Math.Max(memSev, worstIdle);
            if (sev >= 1)
            {
                chip = sev >= 2 ? "Опасно" : "Внимание";
                // Ties go to the monitor reason, which also gets the stale count appended.
                reason = worstIdle >= memSev ? worstReason : reasonMem;
                if (staleCount > 0 && worstIdle >= memSev) reason += string.Format(System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), " · застыло: {0}", staleCount);
                return sev;
            }
            // With no warning, stale sources take priority over failed reads in the chip.
            if (staleCount > 0)
            {
                chip = string.Format(System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), "застыло: {0}", staleCount);
                reason = worstReason;
                return -1;
            }
            if (failedCount > 0)
            {
                chip = string.Format(System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), "сбой чтения: {0}", failedCount);
                reason = worstReason;
                return -1;
            }
            // Reached only with sev 0 or −1: 0 is normal; −1, e.g. no reading and no sample, shows
            // as still measuring.
            chip = sev == 0 ? "Норма" : "замер…";
            reason = "";
            return sev == 0 ? 0 : -1;
        }

        // Staleness of the memory sample in seconds; NaN when there
        // is no sample or it is fresh.
        internal static double SnapAge(Snapshot snap, Config cfg, DateTime now)
        {
            // NaN without a sample; otherwise staleness judged against the sample period, floored
            // at 1 s.
            return snap == null ? double.NaN : Tiers.StaleSeconds(snap.At, System.DateTime.MinValue, Math.Max(1, cfg.SampleSeconds), now);
        }

        /// <summary>
        /// Static render options read by RenderTo; −1 means no card is picked.
        /// </summary>
        internal static int RenderCard = -1;   // runtime-mode seam
        internal static ResourceKey? RenderTab;
        internal static bool RenderInfo;
        internal static bool RenderRows;
        internal static bool RenderCardOpen;

        // The screenshot seam: an independent host rendered to the pixels the OS would show.
        public static void RenderTo(string outPath, Config cfg, MonitorFeed feed, Snapshot snap, bool dark, bool exp, float scale)
        {
            // The snapshot callback returns the given sample; this form exists only for the
            // render.
            using (var mini = new MiniForm(cfg, feed, () => snap))
            {
                mini.th = Theme.Make(dark); mini.InitScale(scale); mini.expanded = exp;
                // Falls back to building a dashboard snapshot from the feed's data when the feed
                // has none, so feed must be non-null.
                mini.renderSnapshot = feed.Snapshot ?? new DSnapshotBuilder().Build(cfg, feed.Data, snap, DateTime.UtcNow, 0L);
                var size = mini.SizeFor(exp);
                // The tab branch uses the flyout, which SizeFor(exp) has just created because exp
                // is true.
                if (exp && RenderTab != null)  // --tab picks the indicator card
                {
                    mini.flyout.Apply(mini.renderSnapshot);
                    mini.flyout.Indicator.RestoreResource(RenderTab.Value);
                    // Render seam: one card's frame file, the other lists.
                    if (RenderCard >= 0) mini.flyout.Indicator.PickCardForRender(RenderCard);
                    // The list fixture replaces the data, so the tab is restored again after
                    // applying it.
                    if (RenderRows) { mini.renderSnapshot = DashboardFixtures.RenderListFixture(); mini.flyout.Apply(mini.renderSnapshot); mini.flyout.Indicator.RestoreResource(RenderTab.Value); }
                    if (RenderCardOpen) mini.flyout.Indicator.OpenFirstCardForRender();
                    if (RenderInfo) mini.flyout.OpenInfoForRender();
                    // Card and list choices change the compact height, so the size is measured
                    // again.
                    size = mini.SizeFor(exp);
                }
                using (var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb))
                {
                    bitmap.SetResolution(96f * scale, 96f * scale);   // Graphics.FromImage copies the DPI
                    using (var g = Graphics.FromImage(bitmap))
                        mini.Render(g, size.Width, size.Height, DateTime.UtcNow);
                    bitmap.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }

    }
}
