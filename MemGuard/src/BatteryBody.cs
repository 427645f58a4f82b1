/*
 * Fills a battery panel from a dashboard snapshot and host details, then lays it out. Update
 * writes every label, chart and button state and remembers its two inputs, so the saver and
 * notification handlers can run it again without new data. LayoutLines does a single walk that
 * either only measures (for PreferredHeight) or also places (for Arrange), so the reported height
 * and the real placement always agree. Labels with no text take no height and have their bounds
 * cleared. The notification threshold is written through NotifySave or UserState.TrySet and read
 * back from UserState on the next Update.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    /// <summary>
    /// Battery body: current charge lines, durable battery history with day and week charts,
    /// the drain audit, the battery saver shortcut and the notification threshold. Long wording
    /// wraps and grows the body.
    /// </summary>
    internal sealed class BatteryBody : BodyPanel
    {
        /// <summary>
        /// Update fills at most this many slots from BatteryText.Lines; extra returned lines are
        /// dropped and unused slots get empty text.
        /// </summary>
        private const int Lines = 10;
        private const int HistoryLines = 3;
        private const int DrainLines = 4;
        private readonly DLabel[] lines = new DLabel[Lines];
        private readonly DLabel[] history = new DLabel[HistoryLines];
        private readonly DLabel dayTitle;
        private readonly DLabel weekTitle;
        private readonly BatteryChart day;
        private readonly BatteryChart week;
        private readonly DButton keep;
        private readonly DButton saver;
        private readonly DButton notifyOff;
        private readonly DButton notify10;
        private readonly DButton notify20;
        private readonly DLabel[] drain = new DLabel[DrainLines];
        private readonly DButton why;
        private readonly DLabel saverLine;
        private readonly DLabel notifyLabel;
        private readonly DLabel notifyError;
        private readonly DLabel lifeLine;
        /// <summary>
        /// Set by a saver click when BatterySaver.OpenSettings returns false and kept until the
        /// next click; Update adds the failure note only when a power line exists.
        /// </summary>
        private bool saverFailed;
        internal Func<string, string, bool> SaverStart;
        /// <summary>
        /// Null until the first Update; Update accepts null for both, so a click before the first
        /// Update still works.
        /// </summary>
        private DashboardSnapshot lastSnapshot; private DHostDetails lastDetails;
        /// <summary>
        /// True only when the audit has rows and BatteryDrain gave more than one line; the why
        /// button also needs at least one non-empty drain line.
        /// </summary>
        private bool DrainNamed;

        public BatteryBody(DHost host) : base(host, "body-battery")
        {
            for (int i = 0; i < lines.Length; i++)
            {
                lines[i] = Label("battery-" + i, f => f.Body, t => t.Text, true);
                lines[i].Foreign = true;
            }
            for (int i = 0; i < HistoryLines; i++)
            {
                history[i] = Label("battery-history-" + i, f => f.Body, t => t.Text, true);
                history[i].Foreign = true;
            }
            dayTitle = Label("battery-day-title", f => f.Caption, t => t.Muted, false);
            weekTitle = Label("battery-week-title", f => f.Caption, t => t.Muted, false);
            day = new BatteryChart(host, "battery-day") { Window = TimeSpan.FromDays(1), Gap = TimeSpan.FromMinutes(25) };
            Controls.Add(day); week = new BatteryChart(host, "battery-week") { Window = TimeSpan.FromDays(7), Gap = TimeSpan.FromHours(2.5) };
            Controls.Add(week);
            keep = Button("battery-keep", DButton.Kind.Primary, () => host.OpenSection(SectionId.None, "user:keep"));
            saverLine = Label("battery-saver-line", f => f.Body, t => t.Muted, true);
            notifyLabel = Label("battery-notify-label", f => f.Body, t => t.Muted, true);
            lifeLine = Label("battery-life-line", f => f.Body, t => t.Text, true);
            for (int i = 0; i < DrainLines; i++) { int r = i; drain[i] = Label("battery-drain-" + i, f => f.Body, t => r == 0 ? t.Muted : t.Text, true); drain[i].Foreign = true; }
            why = Button("battery-why", DButton.Kind.Primary, () => host.OpenSection(SectionId.Why, "user:battery-drain"));
            notifyError = Label("battery-notify-error", f => f.Caption, t => t.WarnText, true);
            notifyOff = Button("battery-notify-off", DButton.Kind.Ghost, () => SetNotify("off"));
            notify10 = Button("battery-notify-10", DButton.Kind.Ghost, () => SetNotify("10"));
            notify20 = Button("battery-notify-20", DButton.Kind.Ghost, () => SetNotify("20"));
            saver = Button("battery-saver", DButton.Kind.Primary, () =>
            {
                // Runs Update again with the remembered inputs so the failure note appears or
                // clears, then relayouts because the saver line may change height.
                saverFailed = !BatterySaver.OpenSettings(SaverStart);
                Update(lastSnapshot, lastDetails); host.Relayout("user:battery-saver");
            });
        }

        internal Func<string, string, bool> NotifySave;
        internal void SetNotify(string value)
        {
            // A non-null NotifySave replaces UserState.TrySet as the writer. A failed write leaves
            // a warning, and a success clears it.
            bool written = (NotifySave ?? UserState.TrySet)("BatteryNotify", value);
            notifyError.Text = written ? "" : UiText.T("Не удалось сохранить настройку", "Could not save the setting");
            // Update reads the selection back from UserState, not from value, so the buttons show
            // whatever UserState holds after the write.
            Update(lastSnapshot, lastDetails);
            host.Relayout("user:battery-notify");
        }
        /// <summary>
        /// Checks off, then 10, then 20; if the stored threshold matches none of 0, 10 or 20,
        /// nothing is selected and the result is empty.
        /// </summary>
        internal string NotifySelected => notifyOff.Selected ? "off" : notify10.Selected ? "10" : notify20.Selected ? "20" : "";
        internal string NotifyErrorText { get { return notifyError.Text ?? ""; } }
        internal bool SaverShown { get { return saver.Visible; } }
        internal string SaverText { get { return saverLine.Text ?? ""; } }
        /// <summary>
        /// Same as the saver button's handler, but without the relayout.
        /// </summary>
        internal void ClickSaver()
        {
            saverFailed = !BatterySaver.OpenSettings(SaverStart);
            Update(lastSnapshot, lastDetails);
        }

        /// <summary>
        /// Order is current lines, history lines, day title, week title, saver line, life line;
        /// null texts become empty. Drain and notification labels are left out.
        /// </summary>
        internal string[] Texts()
        {
            IEnumerable<DLabel> all = lines; all = all.Concat(history); all = all.Concat(new[] { dayTitle, weekTitle, saverLine, lifeLine });
            return all.Select(l => l.Text ?? "").ToArray();
        }
        internal string LifeText { get { return lifeLine.Text ?? ""; } }
        internal string[] DrainTexts() { return drain.Select(l => l.Text ?? "").Where(t => t.Length > 0).ToArray(); }
        internal bool WhyShown { get { return why.Visible; } }
        internal bool ChartsShown { get { return day.Visible && week.Visible; } }

        // The same walk places and measures.
        private int LayoutLines(Graphics g, int width, bool place)
        {
            // With place false only y advances; with place true bounds and visibility are also
            // set. The return value is the full body height.
            int y = D(12);
            foreach (DLabel line in lines)
            {
                // An empty line takes no height; when placing, its bounds are cleared so it keeps
                // no old position.
                if (String.IsNullOrEmpty(line.Text)) { if (place) line.Bounds = Rectangle.Empty; continue; }
                y = PlaceText(g, line, width, y, place);
            }
            // A chart and its title show only with at least two points; one point or none hides
            // both.
            bool dayShown = day.Points.Count >= 2, weekShown = week.Points.Count >= 2;
            if (place) { day.Visible = dayTitle.Visible = dayShown; week.Visible = weekTitle.Visible = weekShown; }
            int inset = D(16), chartWidth = Math.Max(1, width - inset * 2), chartHeight = D(64);
            foreach (Tuple<DLabel, DPart, bool> chart in new[]
                     { Tuple.Create(dayTitle, (DPart)day, dayShown), Tuple.Create(weekTitle, (DPart)week, weekShown) })
            {
                if (!chart.Item3) continue;
                // The chart is pulled up D(4) to sit close under its title, then takes D(64) plus
                // a D(10) gap below it.
                y = PlaceText(g, chart.Item1, width, y, place) - D(4);
                if (place) chart.Item2.Bounds = new Rectangle(inset, y, chartWidth, chartHeight);
                y += chartHeight + D(10);
            }
            foreach (DLabel line in history)
            {
                if (String.IsNullOrEmpty(line.Text)) { if (place) line.Bounds = Rectangle.Empty; continue; }
                y = PlaceText(g, line, width, y, place);
            }
            bool any = false;
            foreach (DLabel line in drain)
            {
                if (String.IsNullOrEmpty(line.Text)) { if (place) line.Bounds = Rectangle.Empty; continue; }
                y = PlaceText(g, line, width, y, place); any = true;
            }
            // Example: three drain lines but DrainNamed false gives no why row; when the row is
            // shown it adds D(44) + D(4) to y.
            bool whyRow = any && DrainNamed;
            if (place) why.Visible = whyRow;
            if (whyRow) { if (place) Row(g, D(16), y + D(2), why); y += D(44) + D(4); }
            if (!String.IsNullOrEmpty(lifeLine.Text)) y = PlaceText(g, lifeLine, width, y, place);
            else if (place) lifeLine.Bounds = Rectangle.Empty;
            // The saver button shares this flag, so it appears only when Update produced a power
            // line, which needs a snapshot reporting a battery.
            bool saverVisible = !String.IsNullOrEmpty(saverLine.Text);
            if (saverVisible) y = PlaceText(g, saverLine, width, y, place);
            else if (place) saverLine.Bounds = Rectangle.Empty;
            y = PlaceText(g, notifyLabel, width, y, place);
            y = FlowButtons(g, width, D(16), y, place, notifyOff, notify10, notify20) + D(4);
            if (!String.IsNullOrEmpty(notifyError.Text)) y = PlaceText(g, notifyError, width, y, place);
            else if (place) notifyError.Bounds = Rectangle.Empty;
            // The keep button is always placed; when the saver button is shown it comes first in
            // the same row.
            if (place)
            {
                saver.Visible = saverVisible;
                if (saverVisible) Row(g, D(16), y + D(4), saver, keep);
                else Row(g, D(16), y + D(4), keep);
            }
            // Matches the button row placed at y + D(4): D(44) for the row plus a D(16) bottom
            // margin.
            return y + D(4) + D(44) + D(16);
        }

        internal override int PreferredHeight(Graphics g, int width)
        {
            // Keeps at least D(120) even when every optional part is empty.
            return Math.Max(D(120), LayoutLines(g, width, false));
        }

        public override void Arrange(Graphics g)
        {
            LayoutLines(g, Width, true);
        }
        private static Func<Theme, Color> ColorFor(BatteryTone tone)
        {
            // Normal and any other tone fall back to the regular text colour.
            switch (tone) { case BatteryTone.Warn: return t => t.WarnText; case BatteryTone.Muted: return t => t.Muted; default: return t => t.Text; }
        }
        public override void Update(DashboardSnapshot s, DHostDetails d)
        {
            lastSnapshot = s; lastDetails = d;
            keep.Text = UiText.Keep;
            saver.Text = UiText.T("Экономия заряда Windows", "Windows battery saver");
            BatterySnapshot battery = s == null ? null : s.Battery;
            // Without a snapshot or a system battery the power line is null, so the saver line is
            // empty and the saver button is hidden at layout.
            string power = battery == null || !battery.SystemHasBattery ? null :
                BatterySaver.Line(BatterySaver.Known, BatterySaver.HasBattery, BatterySaver.OnAc,
                    BatterySaver.SampleSeconds, BatterySaver.Factor);
            if (power != null && saverFailed) power += " · " + UiText.T(
                "не удалось открыть настройки питания Windows",
                "could not open Windows power settings");
            saverLine.Text = power ?? "";
            // Advice may return null; it is stored as empty so layout skips the line.
            lifeLine.Text = (battery == null ? null : BatteryLife.Advice(battery.SystemHasBattery, BatteryLife.Manufacturer)) ?? "";
            DrainReport audit = d == null ? null : d.Drain;
            // No battery gives an empty list, which blanks every drain slot and so hides the why
            // row.
            List<string> drainText = battery == null || !battery.SystemHasBattery ? new List<string>() :
                BatteryDrain.Lines(BatterySaver.Known, BatterySaver.HasBattery, BatterySaver.OnAc, audit);
            for (int i = 0; i < drain.Length; i++) drain[i].Text = i < drainText.Count ? drainText[i] : "";
            DrainNamed = audit != null && audit.Rows.Count > 0 && drainText.Count > 1;
            why.Text = UiText.T("Почему тормозит — закрыть лишнее", "Why is it slow — close what you don't need");
            notifyLabel.Text = UiText.T(
                "Уведомления о батарее: когда заряд опустится до порога и когда износ перейдёт 20 % и 40 %",
                "Battery notifications: when the charge drops to the threshold and when wear passes 20% and 40%");
            notifyOff.Text = UiText.T("Выключены", "Off");
            notify10.Text = UiText.T("10 %", "10%");
            notify20.Text = UiText.T("20 %", "20%");
            // Threshold turns the stored string into a level; only 0, 10 and 20 select a button.
            int level = BatteryAlerts.Threshold(UserState.Get("BatteryNotify", ""));
            notifyOff.Selected = level == 0;
            notify10.Selected = level == 10;
            notify20.Selected = level == 20;
            // A null snapshot passes a null battery through to BatteryText.Lines.
            List<BatteryLine> currentLines = BatteryText.Lines(s == null ? null : s.Battery, DateTime.Now);
            for (int i = 0; i < lines.Length; i++)
            {
                var line = i < currentLines.Count ? currentLines[i] : null;
                lines[i].Text = line == null ? "" : line.Text;
                lines[i].ColorOf = ColorFor(line == null ? BatteryTone.Normal : line.Tone);
            }
            BatteryHistorySummary chart = d == null ? null : d.BatteryHistory;
            List<BatteryLine> durable = BatteryHistoryText.Lines(chart);
            for (int i = 0; i < history.Length; i++) { var line = i < durable.Count ? durable[i] : null; history[i].Text = line == null ? "" : line.Text; history[i].ColorOf = ColorFor(line == null ? BatteryTone.Normal : line.Tone); }
            // The charts take the details time in UTC, falling back to the current UTC time when
            // details are missing or At was never set (MinValue).
            DateTime now = d == null || d.At == DateTime.MinValue ? DateTime.UtcNow : d.At.ToUniversalTime();
            // A missing summary gives empty point lists, which hides both charts at the next
            // layout.
            day.Points = chart == null ? new List<BatteryPoint>() : chart.Day;
            week.Points = chart == null ? new List<BatteryPoint>() : chart.Week;
            day.NowUtc = week.NowUtc = now;
            dayTitle.Text = UiText.T("Заряд за сутки, %", "Charge over the last day, %");
            weekTitle.Text = UiText.T("Заряд за неделю, %", "Charge over the last week, %");
            day.AccessibleName = dayTitle.Text; week.AccessibleName = weekTitle.Text;
            // Update only repaints the charts and does no relayout itself; the click handlers call
            // host.Relayout after it because texts can change height.
            day.Invalidate(); week.Invalidate();
        }
    }
}
