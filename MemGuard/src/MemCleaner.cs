/*
 * Two dashboard body panels that build their text and layout from host snapshots. MemoryBody has
 * two modes, switched by the picking flag. The overview mode shows memory use, the three largest
 * app families and a cleanup install control. The pick mode shows a list of up to twelve families
 * and hands the chosen family name to the host's ManualFlow, which runs trim, soft-close or
 * force-close actions. ApplyFlow rebuilds the pick-mode labels and button states from the flow; it
 * runs from Flow.Changed, Update and Arrange. WhyBody turns the host's diagnosis details and the
 * commit figures into a reason line and a list of detail lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CynoRen.MemGuard {
    /// <summary>
    /// The list items, the shown list and the selection are kept in step by Update. Button
    /// visibility is decided twice: first by the mode split in Arrange, then by flow state in
    /// ApplyFlow.
    /// </summary>
    internal sealed class MemoryBody : BodyPanel {
        private readonly DLabel intro;
        private readonly DLabel used;
        private readonly DLabel detail;
        private readonly DLabel plan;
        private readonly DLabel warning;
        private readonly DLabel result;
        private readonly TextBox top = new TextBox();
        private readonly NativeScrollbarTheme topScrollTheme;
        private readonly PurgeInstallControl cleanup = new PurgeInstallControl();
        private readonly DButton offer;
        private readonly DButton keep;
        private readonly DButton trim;
        private readonly DButton close;
        private readonly DButton force;
        private readonly DButton back;
        private readonly ListBox list = new ListBox();
        /// <summary>
        /// Kept in the same order as the list items, so list index i maps to shown[i]. Selected and
        /// DrawItem both depend on this.
        /// </summary>
        private List<DFamily> shown = new List<DFamily>();
        /// <summary>
        /// When true, Arrange lays out the list and action column instead of the overview.
        /// ApplyFlow and PlaceButtons also read this flag.
        /// </summary>
        private bool picking;
        /// <summary>
        /// Set while Update refills the list, so the SelectedIndexChanged handler does not forward
        /// the cleared selection to the flow.
        /// </summary>
        private bool updating;

        internal void ApplyScrollbarTheme() { topScrollTheme.Apply(); }

        public MemoryBody(DHost host) : base(host, "body-memory") {
            intro = Label("memory-intro", f => f.Body, t => t.Text);
            used = Label("memory-used", f => f.Body, t => t.Text);
            top.Name = "memory-top";
            top.ReadOnly = true;
            top.Multiline = true;
            top.WordWrap = true;
            top.ScrollBars = ScrollBars.Vertical;
            top.BorderStyle = BorderStyle.None;
            top.TabStop = true;
            // The dark-mode flag is read through a lambda, so each Apply call uses the host's
            // current theme.
            topScrollTheme = new NativeScrollbarTheme(top, () => host.Th.Dark);
            Controls.Add(top);
            InitCleanup();
            // Enters pick mode, relays out the panel and moves keyboard focus into the list.
            offer = Button("memory-offer", DButton.Kind.Standard, () => { picking = true; host.Relayout("user:memory-offer"); list.Focus(); });
            keep = Button("memory-keep", DButton.Kind.Quiet, () => {
                // In pick mode this button only returns to the overview. Otherwise it closes the
                // section.
                if (picking) { picking = false; host.Relayout("user:memory-keep"); } else host.OpenSection(SectionId.None, "user:keep");
            });
            detail = Label("memory-pick", f => f.Body, t => t.Text);
            detail.Foreign = true;
            plan = Label("memory-plan", f => f.Caption, t => t.Muted);
            plan.Foreign = true;
            warning = Label("memory-unsaved", f => f.Caption, t => t.WarnText, false);
            result = Label("memory-result", f => f.Caption, t => t.Text);
            trim = Button("memory-trim", DButton.Kind.Primary, () => Flow.Run(ManualKind.Trim));
            close = Button("memory-close", DButton.Kind.Standard, () => Flow.Run(ManualKind.Soft));
            force = Button("memory-force", DButton.Kind.Primary, () => Flow.Run(ManualKind.Force));
            back = Button("memory-back", DButton.Kind.Quiet, () => { picking = false; host.Relayout("user:memory-back"); });
            list.Name = "memory-list";
            list.DrawMode = DrawMode.OwnerDrawFixed;
            list.BorderStyle = BorderStyle.None;
            list.IntegralHeight = false;
            list.DrawItem += DrawItem;
            // Each user selection change reaches the flow as a family name. When nothing is
            // selected, an empty string is sent.
            list.SelectedIndexChanged += (_, e2) => {
                if (updating) return;
                DFamily f = Selected;
                Flow.Select(f == null ? "" : f.Name);
            };
            Controls.Add(list);
            // ApplyFlow also runs when the flow changes on its own, for example when a run
            // finishes.
            Flow.Changed += ApplyFlow;
        }

        private ManualFlow Flow { get { return host.Actions.Manual; } }
        private DFamily Selected {
            // Returns null when nothing is selected (index -1) or when the index falls outside
            // shown.
            get { return list.SelectedIndex < 0 || list.SelectedIndex >= shown.Count ? null : shown[list.SelectedIndex]; }
        }

        private void DrawItem(object sender, DrawItemEventArgs e) {
            // Indexes outside shown are skipped, so a list that is out of step with shown is never
            // drawn from.
            if (e.Index < 0 || e.Index >= shown.Count) return;
            DFamily f = shown[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush brush = new SolidBrush(selected ? host.Th.Select : host.Th.Card)) e.Graphics.FillRectangle(brush, e.Bounds);
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // The text area is inset by D(8) on each side, giving D(16) less width than the item.
            RectangleF text = new RectangleF(e.Bounds.X + D(8), e.Bounds.Y, e.Bounds.Width - D(16), e.Bounds.Height);
            StringFormat right = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
            StringFormat left = new StringFormat(StringFormat.GenericTypographic) { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
            string size = Units.WithUnit(f.Bytes);
            // The name rectangle is narrowed by the size width plus a D(8) gap, so an ellipsised
            // name never runs into the right-aligned size. If the size measures 50 and D(8) is 8,
            // the name loses 58 of the width.
            float sizeWidth = e.Graphics.MeasureString(size, host.Fk.Body, PointF.Empty, StringFormat.GenericTypographic).Width + D(8);
            // Protected families are drawn in the muted colour so they stand apart in the list.
            TilePainter.Text(e.Graphics, f.Name, host.Fk.Body, f.Protected ? host.Th.Muted : host.Th.Text,
                new RectangleF(text.X, text.Y, text.Width - sizeWidth, text.Height), left, true,
                "memory-list:" + e.Index, host.Th.Muted);
            using (SolidBrush brush = new SolidBrush(host.Th.Muted)) e.Graphics.DrawString(size, host.Fk.Body, brush, text, right);
            // The focus frame is drawn one pixel in from the right and bottom edges so it stays
            // inside the item bounds. Its pen is at least 1 wide.
            if ((e.State & DrawItemState.Focus) != 0) using (Pen pen = new Pen(host.Th.AccentText, Math.Max(1f, host.K))) e.Graphics.DrawRectangle(pen, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
        }

        internal void ApplyFlow() {
            ManualFlow flow = Flow;
            DFamily family = Selected;
            ManualTarget target = flow.Target;
            // When a target exists but no family is selected, detail keeps whatever text it had
            // before.
            if (family == null && target == null) detail.Text = UiText.T("Выберите программу в списке", "Choose an app in the list");
            else if (family != null) detail.Text = family.Name + " · " + Units.WithUnit(family.Bytes) + UiText.T(" · процессов: ", " · processes: ") + family.Count.ToString(CultureInfo.CurrentCulture);
            // The plan text is chosen in order: planning in progress, no target, a protected
            // target (with a skip summary only if the plan has items), and otherwise the count and
            // bytes of the doable processes.
            if (flow.Stage == ManualStage.Planning) plan.Text = UiText.T("Проверяем", "Checking");
            else if (target == null) plan.Text = "";
            else if (target.Protected) plan.Text = UiText.T("Защищена от закрытия", "Protected from closing") + (target.Plan.Items.Count == 0 ? "" : ": " + UiText.SkipSummary(target.Plan));
            else plan.Text = UiText.T("Будет затронуто процессов: ", "Processes affected: ") + target.Plan.DoableCount.ToString(CultureInfo.CurrentCulture) + " · " + Units.WithUnit(target.Plan.DoableBytes);
            trim.Visible = target != null && !target.Protected;
            close.Visible = target != null && !target.Protected && target.CanSoft;
            // Once visible, force stays visible for as long as the flow is busy, even if CanForce
            // drops during the run.
            force.Visible = flow.CanForce || (flow.Busy && force.Visible);
            warning.Visible = close.Visible || force.Visible;
            // Outside pick mode, every action control and the warning are hidden, whatever the
            // flow state.
            if (!picking) trim.Visible = close.Visible = force.Visible = warning.Visible = false;
            warning.Text = UiText.Unsaved;
            // All three actions are disabled while a run is busy, so a second run cannot start on
            // top of it.
            trim.Enabled = close.Enabled = force.Enabled = !flow.Busy;
            result.Text = flow.Busy ? UiText.T("Выполняем…", "Working…") : flow.Last == null ? "" : flow.Last.Text();
            // Result colour: OkText for "completed", plain Text for "partial" or no result, and
            // WarnText for any other code. The lambda reads flow.Last again each time it is
            // called.
            result.ColorOf = th2 => flow.Last != null && flow.Last.Code == "completed" ? th2.OkText : flow.Last != null && flow.Last.Code != "partial" ? th2.WarnText : th2.Text;
            result.Invalidate();
        }

        /// <summary>
        /// Returns true only when Escape was used up by leaving pick mode.
        /// </summary>
        public override bool Escape() {
            if (!picking) return false;
            picking = false;
            host.Relayout("user:escape");
            return true;
        }

        private static string IntroText { get { return UiText.T("Покажем, какие программы используют память и что можно сделать", "See which apps use memory and what you can do"); } }
        /// <summary>
        /// Height of the wrapped text plus D(3) of padding. The width is clamped to at least 1.
        /// </summary>
        private int TextHeight(Graphics g, string value, Font font, int width) { return (int)Math.Ceiling(g.MeasureString(value, font, Math.Max(1, width)).Height) + D(3); }
        private int IntroHeight(Graphics g, int inner) { return TextHeight(g, IntroText, host.Fk.Body, inner); }
        private int UsedHeight(Graphics g, int inner) {
            // Measures a worst-case sample string, so the row height does not change as the live
            // numbers grow or shrink.
            string sample = UiText.T("Занято 999999 из 999999 ГБ · выделено программам 999999 из 999999 ГБ", "999999 of 999999 GB in use · committed by apps 999999 of 999999 GB");
            return TextHeight(g, sample, host.Fk.Body, inner);
        }
        internal int CleanupPreferredHeight(Graphics g, int width) { UpdateCleanup(); return CleanupHeight(width); }
        /// <summary>
        /// D(68) is added on top of the control's own height. Arrange subtracts it again when
        /// bounding the control, so it reserves room for the controls placed below it.
        /// </summary>
        private int CleanupHeight(int width) { return cleanup.PreferredHeight(Math.Max(1, width - 2 * D(16))) + D(68); }
        /// <summary>
        /// Returns true when the cleanup height changed, which tells the caller that a relayout is
        /// needed.
        /// </summary>
        internal bool RefreshCleanup() { int before = CleanupHeight(Width); UpdateCleanup(); return before != CleanupHeight(Width); }
        private void InitCleanup() {
            cleanup.InstallRequested += () => host.Actions.InstallCleanup();
            cleanup.CheckRequested += () => host.Actions.CheckCleanup();
            cleanup.LayoutRequested += () => host.Relayout("user:cleanup-later");
            Controls.Add(cleanup);
        }
        private void ArrangeCleanup(Rectangle bounds) { cleanup.Bounds = bounds; }
        private void UpdateCleanup() {
            cleanup.Apply(host.Actions.CleanupView, host.Th, host.Fk.Body, host.Fk.Section, host.Fk.Button, host.K, UiText.English);
        }
        /// <summary>
        /// The checks skip the cleanup refresh while the host or its fonts are not yet available.
        /// </summary>
        protected override void OnBackColorChanged(EventArgs e) { base.OnBackColorChanged(e); if (cleanup != null && host != null && host.Fk != null) UpdateCleanup(); }
        internal override int PreferredHeight(Graphics g, int width) {
            int inner = Math.Max(1, width - 2 * D(16));
            int intro = IntroHeight(g, inner);
            // The overview column total is compared with a D(260) floor plus the intro height. For
            // example, an overview sum of 400 against a floor of 260 plus an intro of 40 gives
            // 400.
            return Math.Max(D(116) + intro + UsedHeight(g, inner) + CleanupPreferredHeight(g, width), D(260) + intro);
        }

        public override void Arrange(Graphics g) {
            int w = Width, h = Height, m = D(16), inner = Math.Max(1, w - 2 * m), gap = D(8);
            intro.Bounds = new Rectangle(m, D(12), inner, IntroHeight(g, inner));
            bool pick = picking;
            // Visibility is split by mode here; the pick-mode action buttons are settled later by
            // ApplyFlow.
            used.Visible = top.Visible = cleanup.Visible = offer.Visible = !pick;
            list.Visible = detail.Visible = back.Visible = plan.Visible = result.Visible = pick;
            if (!pick) { trim.Visible = close.Visible = force.Visible = warning.Visible = false; used.Bounds = new Rectangle(m, intro.Bottom + gap, inner, UsedHeight(g, inner));
            top.Bounds = new Rectangle(m, used.Bottom + gap, inner, D(80));
            // In high-contrast mode the text box uses system window colours instead of the theme
            // colours.
            top.Font = host.Fk.Caption; top.BackColor = SystemInformation.HighContrast ? SystemColors.Window : host.Th.Card;
            top.ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : host.Th.Text;
            int cleanupHeight = CleanupPreferredHeight(g, w);
            // The control's height is its preferred height minus the reserved D(68), with D(20) as
            // the smallest value.
            ArrangeCleanup(new Rectangle(m, top.Bottom + gap, inner, Math.Max(D(20), cleanupHeight - D(68))));
            Row(g, m, cleanup.Bottom + gap, offer, keep); }
            else { int listTop = intro.Bottom + gap, width = Math.Max(1, (w - 3 * m) / 2), right = m * 2 + width;
                // ListBox.ItemHeight accepts only values up to 255, so the scaled height is
                // clamped to the range 1 to 255.
                list.Bounds = new Rectangle(m, listTop, width, Math.Max(D(44), h - listTop - m)); list.ItemHeight = Math.Max(1, Math.Min(255, D(28))); list.Font = host.Fk.Body;
                int rightWidth = Math.Max(1, w - right - m);
                detail.Bounds = new Rectangle(right, listTop, rightWidth, D(44)); plan.Bounds = new Rectangle(right, detail.Bottom + D(2), rightWidth, D(36)); warning.Bounds = new Rectangle(right, plan.Bottom + D(2), rightWidth, D(36));
                // ApplyFlow runs after the mode split so the flow can narrow down which action
                // controls are shown.
                host.ArrangeButtons(this); ApplyFlow(); }
        }

        internal void PlaceButtons(Graphics g) {
            if (!picking) return;
            // y is the top of the bottom button row. The trim and close row sits D(52) above it.
            int m = D(16), width = (Width - 3 * m) / 2, right = m * 2 + width, y = Height - m - D(44);
            RowFixed(g, right, y - D(52), trim, close);
            int end = RowFixed(g, right, y, force, back);
            // The offset lines up the caption baseline of the result text with the body-text
            // baseline of the button row.
            int offset = (int)Math.Round(RowBaseline(g, host.Fk.Body, back.Height) - Ascent(host.Fk.Caption));
            // The result label starts where the force and back row ends and fills the rest of the
            // width, with D(40) as the smallest width.
            result.Bounds = new Rectangle(end, y + offset, Math.Max(D(40), Width - m - end), Math.Max(D(20), Height - D(4) - y - offset));
        }
        internal static float RowBaseline(Graphics g, Font f, int rowHeight) {
            // The baseline is the space left after vertically centring the line height in the row,
            // plus the font ascent.
            return (rowHeight - f.GetHeight(g)) / 2 + Ascent(f);
        }
        /// <summary>
        /// The ascent is in the font's size units. Size 10 with a cell ascent of 1800 and an em
        /// height of 2000 gives 9.
        /// </summary>
        internal static float Ascent(Font f) { return f.Size * f.FontFamily.GetCellAscent(f.Style) / f.FontFamily.GetEmHeight(f.Style); }

        public override void Update(DashboardSnapshot s, DHostDetails d) {
            intro.Text = IntroText; offer.Text = UiText.T("Что можно освободить", "What can I free up?"); keep.Text = UiText.Keep; trim.Text = UiText.T("Освободить память фона", "Free background memory"); close.Text = UiText.T("Закрыть программу", "Close app"); force.Text = UiText.T("Принудительно закрыть", "Force close"); back.Text = UiText.T("Назад", "Back");
            MemoryMetric memory = s == null ? null : s.Memory;
            // The used amount is total minus available. The commit part is left out in simple mode
            // or when CommitPct is NaN. "No data" is shown only for the Unavailable state; any
            // other case without a number shows "Checking".
            used.Text = memory != null && memory.UsedPct.HasNumber ? UiText.T("Занято ", "") + Units.Number(memory.TotalBytes - memory.AvailBytes) + UiText.T(" из ", " of ") + Units.WithUnit(memory.TotalBytes) + UiText.T("", " in use") + (host.Simple || double.IsNaN(memory.CommitPct) ? "" : UiText.T(" · выделено программам ", " · committed by apps ") + Units.Number(memory.CommitBytes) + UiText.T(" из ", " of ") + Units.WithUnit(memory.LimitBytes))
                : memory != null && memory.UsedPct.State == MetricState.Unavailable ? UiText.T("Нет данных", "No data") : UiText.T("Проверяем", "Checking");
            List<DFamily> families = d == null ? new List<DFamily>() : d.Families;
            top.AccessibleName = UiText.T("Программы, которые используют больше всего памяти", "Apps using the most memory");
            // Only the first three families appear in the summary box.
            DFamily[] topFamilies = families.Take(3).ToArray();
            // The accessible description uses plain names, while the visible text uses the shown
            // form of the brand-font runs when the brand fonts are loaded (as TilePainter does).
            top.AccessibleDescription = string.Join("\r\n", topFamilies.Select(f => f.Name + " · " + Units.WithUnit(f.Bytes)));
            string desired = topFamilies.Length == 0 ? UiText.T("Нет данных о программах", "No app data") :
                string.Join("\r\n", topFamilies.Select(f => (BrandFonts.Ready ? string.Concat(BrandFonts.Runs(f.Name, "memory-top").Select(run => run.Shown)) : f.Name) + " · " + Units.WithUnit(f.Bytes)));
            // The text is replaced only when it changed, and the caret and selection are restored
            // and clamped to the new length, so the selection is not reset on every update.
            if (top.Text != desired) { int selectionStart = top.SelectionStart, selectionLength = top.SelectionLength; top.Text = desired; top.Select(Math.Min(selectionStart, top.TextLength), Math.Min(selectionLength, Math.Max(0, top.TextLength - selectionStart))); }
            UpdateCleanup();
            // The list is rebuilt only while nothing is selected, so a choice the user has made is
            // not wiped out by new data.
            if (Selected == null) {
                List<DFamily> offered = families.Take(12).ToList();
                updating = true;
                try {
                    // The list is rebuilt only when the sequence of names differs. With the same
                    // names, shown still takes the new objects, so drawn sizes stay current even
                    // though the item strings are old.
                    if (!offered.Select(f => f.Name).SequenceEqual(shown.Select(f => f.Name))) {
                        shown = offered;
                        list.BeginUpdate();
                        list.Items.Clear();
                        foreach (DFamily f in shown) list.Items.Add(f.Name + " " + Units.WithUnit(f.Bytes));
                        list.EndUpdate();
                        // This ClearSelected call runs while updating is true, so no empty
                        // selection reaches the flow.
                        list.ClearSelected();
                    } else shown = offered;
                } finally { updating = false; }
            }
            ApplyFlow();
            list.BackColor = host.Th.Card;
            list.ForeColor = host.Th.Text;
            list.AccessibleName = UiText.T("Программы. Стрелки — выбор", "Apps. Use arrow keys to choose");
        }

        internal bool Picking { get { return picking; } }
        internal void BeginPick() { picking = true; }
        internal void SelectForTest(int index) { list.SelectedIndex = index; }
    }

    /// <summary>
    /// Builds its reason line and detail lines from the host details and the snapshot's commit
    /// figures.
    /// </summary>
    internal sealed class WhyBody : BodyPanel {
        private readonly DLabel reason;
        private readonly DLabel time;
        private readonly DLabel detail;
        private readonly DButton again;
        private readonly DButton keep;
        private readonly DButton legacyMonitor;
        private readonly DButton legacyTasks;

        public WhyBody(DHost host) : base(host, "body-why") {
            reason = Label("why-reason", f => f.Body, t => t.Text);
            reason.Foreign = true;
            time = Label("why-time", f => f.Caption, t => t.Muted, false);
            detail = Label("why-detail", f => f.Caption, t => t.Muted);
            detail.Foreign = true;
            // Refreshes the data and also asks the host for new details.
            again = Button("why-again", DButton.Kind.Primary, () => { host.Actions.RefreshData(); host.RequestDetails(); });
            keep = Button("why-keep", DButton.Kind.Quiet, () => host.OpenSection(SectionId.None, "user:keep"));
            legacyMonitor = Button("why-legacy-monitor", DButton.Kind.Quiet, () => host.Actions.ShowLegacy(1));
            legacyTasks = Button("why-legacy-tasks", DButton.Kind.Quiet, () => host.Actions.ShowLegacy(2));
        }

        public override void Arrange(Graphics g) {
            int w = Width, h = Height, m = D(16);
            reason.Bounds = new Rectangle(m, D(12), w - 2 * m, D(46));
            time.Bounds = new Rectangle(m, D(60), w - 2 * m, D(20));
            detail.Visible = !host.Simple;
            // The detail area fills the space from D(82) down to D(68) above the bottom, with
            // D(20) as the smallest height.
            detail.Bounds = new Rectangle(m, D(82), w - 2 * m, Math.Max(D(20), h - D(82) - D(68)));
            // The two extra buttons appear only in the full view and only when the host reports
            // them as available.
            legacyMonitor.Visible = legacyTasks.Visible = !host.Simple && host.Actions.LegacyAvailable;
            Row(g, m, h - m - D(44), again, keep, legacyMonitor, legacyTasks);
        }

        public override void Update(DashboardSnapshot s, DHostDetails d) {
            again.Text = UiText.T("Проверить снова", "Check again"); keep.Text = UiText.Keep;
            legacyMonitor.Text = UiText.T("Все показатели", "All metrics"); legacyTasks.Text = UiText.T("Все процессы", "All processes");
            // A pending, failed or unknown diagnosis all show the same collecting message. The
            // summary is shown only when the diagnosis is known, not calm and non-empty; a known
            // calm result shows the no-problems text.
            if (d == null || d.WhyPending) reason.Text = UiText.T("Пока собираем данные. Можно продолжать работать", "Still collecting data. You can keep working");
            else if (d.WhyError) reason.Text = UiText.T("Пока собираем данные. Можно продолжать работать", "Still collecting data. You can keep working");
            else if (d.WhyKnown && !d.WhyCalm && d.WhySummary.Length > 0) reason.Text = d.WhySummary;
            else if (d.WhyKnown) reason.Text = UiText.T("Сейчас заметных проблем не обнаружено", "No noticeable problems found right now");
            else reason.Text = UiText.T("Пока собираем данные. Можно продолжать работать", "Still collecting data. You can keep working");
            time.Text = d == null ? "" : d.WhyTime;
            List<string> lines = new List<string>();
            // The raw reason is listed only while the diagnosis is unknown. Once it is known, the
            // summary in the reason line stands in for it.
            if (d != null && !d.WhyKnown && d.WhyReason.Length > 0) lines.Add(d.WhyReason);
            if (d != null && d.WhyEvidence.Length > 0) lines.Add(d.WhyEvidence);
            if (d != null && d.HealthText.Length > 0) lines.Add(d.HealthText);
            // The commit line is added whenever CommitPct is a number, even in simple mode. The
            // percentage is rounded to a whole number.
            if (s != null && !double.IsNaN(s.Memory.CommitPct)) lines.Add(UiText.T("Выделено программам: ", "Committed by apps: ") + Units.Number(s.Memory.CommitBytes) + UiText.T(" из ", " of ") + Units.WithUnit(s.Memory.LimitBytes) + " (" + Math.Round(s.Memory.CommitPct).ToString("0", CultureInfo.CurrentCulture) + "%)" + UiText.T(" — это не оперативная память, а то, что программы забронировали у Windows", " — not physical RAM, but what apps reserved from Windows"));
            detail.Text = string.Join("\r\n", lines);
        }
    }
}
