/*
 * Provides two WinForms pieces: a self-painted line chart of a 0–1 share over time, and a modal
 * command list that filters commands as the user types and runs the chosen one. InsightTrend sorts
 * its samples in SetData, then OnPaint maps time to x and share to y, breaking the line wherever a
 * sample is unknown or out of range. CommandPalette builds its commands from a Dashboard host
 * once, in its constructor. Filter rebuilds the visible list on each keystroke so that list
 * indices always match `shown`. Open reads the chosen action while the dialog exists and invokes
 * it only after disposal, while SelfChecks and RenderTo build a palette without showing it, to
 * drive its keys in code or to draw it into a PNG.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoRen.MemGuard
{
    /// <summary>A simple native-painted main-share trend. No external images or chart libraries.</summary>
    internal sealed class InsightTrend : System.Windows.Forms.Control
    {
        /// <summary>
        /// Starts empty so HasPoints and OnPaint work before any data arrives; after SetData it is
        /// ordered by Utc.
        /// </summary>
        private List<InsightPoint> points = new List<InsightPoint>();
        internal System.Drawing.Color LineColor;
        /// <summary>
        /// Two points is also the minimum OnPaint needs before it draws anything at all.
        /// </summary>
        internal bool HasPoints { get { return points.Count > 1; } }

        public InsightTrend()
        {
            // OnPaint redraws the whole chart each time, and double buffering keeps that from
            // flickering.
            SetStyle(System.Windows.Forms.ControlStyles.UserPaint |
                     System.Windows.Forms.ControlStyles.AllPaintingInWmPaint |
                     System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
            AccessibleRole = System.Windows.Forms.AccessibleRole.Graphic;
        }

        internal void SetData(List<InsightPoint> value)
        {
            // A null input becomes an empty list; otherwise a new sorted list is built, so time
            // neighbours are also drawing neighbours.
            points = value == null
                ? new List<InsightPoint>()
                : value.OrderBy(p => p.Utc).ToList();
            AccessibleName = UiText.T(
                "Доля главного виновника во времени",
                "Main contributor share over time");
            // The count includes unknown samples, which the chart itself shows only as gaps.
            AccessibleDescription = UiText.T("Точек: ", "Samples: ") + points.Count +
                UiText.T(". Пропуски показаны разрывами; доля и уверенность также указаны текстом.",
                    ". Missing data is shown as gaps; share and confidence are also given as text.");
            Invalidate();
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);
            // With fewer than two samples not even the axis or labels are drawn.
            if (points.Count < 2) return;
            long start = points.Min(p => p.Utc.Ticks), end = points.Max(p => p.Utc.Ticks);
            // Equal first and last instants would make the x mapping below divide by zero.
            if (end <= start) return;
            var labelSize = e.Graphics.MeasureString("100%", Font);
            // The left margin fits the widest label "100%" plus 4 px, the top leaves one text
            // line, and the bottom leaves one and a half lines for the time labels under the axis.
            float left = labelSize.Width + 4f, top = Font.Height,
                bottom = Height - Font.Height * 1.5f;
            // Skips painting when the control is too small for a plot area between the margins.
            if (bottom <= top || Width <= left * 2) return;
            using (var text = new System.Drawing.SolidBrush(ForeColor))
            using (var axis = new System.Drawing.Pen(ForeColor, 1f))
            using (var line = new System.Drawing.Pen(LineColor, 2f))
            {
                e.Graphics.DrawLine(axis, left, bottom, Width - 3, bottom);
                e.Graphics.DrawString("100%", Font, text, 0f, 0f);
                e.Graphics.DrawString("0%", Font, text, 0f, bottom - Font.Height);
                System.Drawing.PointF? previous = null;
                foreach (var point in points)
                {
                    // Any unknown, non-finite or out-of-range share clears `previous`, so the next
                    // valid sample starts a new segment; shares 0.2, unknown, 0.4 give two dots
                    // with no line between them.
                    if (!point.Known || double.IsNaN(point.Share) || double.IsInfinity(point.Share) ||
                        point.Share < 0 || point.Share > 1) { previous = null; continue; }
                    // x is the sample's fraction of the time span times the plot width, and y puts
                    // share 1 at top and 0 at bottom. With left 30, Width 230, top 15 and bottom
                    // 100, a midpoint sample with share 0.25 lands at x = 30 + 0.5·196 = 128 and y
                    // = 100 − 0.25·85 = 78.75.
                    var current = new System.Drawing.PointF(left + (float)((double)(point.Utc.Ticks - start) /
                        (end - start) * (Width - left - 4)), bottom - (float)point.Share * (bottom - top));
                    if (previous.HasValue)
                        e.Graphics.DrawLine(line, previous.Value, current);
                    // Each valid sample gets a 4 px circle centred on it, so a lone sample between
                    // gaps stays visible.
                    e.Graphics.DrawEllipse(line, current.X - 2, current.Y - 2, 4f, 4f);
                    previous = current;
                }
                // Time labels are shown in local time under the axis, the start one at the plot's
                // left edge.
                e.Graphics.DrawString(new DateTime(start, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm"), Font, text, left, bottom);
                string endText = new DateTime(end, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm");
                // The end label is right-aligned by measuring its rendered width.
                e.Graphics.DrawString(endText, Font, text, Width - e.Graphics.MeasureString(endText, Font).Width, bottom);
            }
        }
    }

    /// <summary>A small native command list for long-time users.</summary>
    internal sealed class CommandPalette : System.Windows.Forms.Form
    {
        private readonly System.Windows.Forms.TextBox search = new System.Windows.Forms.TextBox();
        private readonly System.Windows.Forms.ListBox list = new System.Windows.Forms.ListBox();
        private readonly System.Windows.Forms.Panel content = new System.Windows.Forms.Panel();
        /// <summary>
        /// Each entry pairs the display text, which is also the search target, with the action run
        /// on the host.
        /// </summary>
        private readonly List<KeyValuePair<string, Action>> commands = new List<KeyValuePair<string, Action>>();
        /// <summary>
        /// Item i of the list box always corresponds to shown[i]; Open and SelfChecks index it that
        /// way.
        /// </summary>
        private List<KeyValuePair<string, Action>> shown;
        /// <summary>
        /// Owned by the form and released in Dispose.
        /// </summary>
        private readonly System.Drawing.Font paletteFont = new System.Drawing.Font("Segoe UI", 10.0f);

        private CommandPalette(Dashboard host)
        {
            Text = UiText.T("Команды MemGuard", "MemGuard commands");
            AccessibleName = Text;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false; ShowInTaskbar = false; KeyPreview = true;
            // Automatic scaling is off; the sizes below are set explicitly through the host.
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            ClientSize = new System.Drawing.Size(host.D(480), host.D(350));
            Font = paletteFont;
            BackColor = host.th.Bg; ForeColor = host.th.Text;
            content.Dock = System.Windows.Forms.DockStyle.Fill; content.Padding = new System.Windows.Forms.Padding(host.D(12));
            content.BackColor = BackColor; content.ForeColor = ForeColor; content.Font = Font; Controls.Add(content);
            search.Dock = System.Windows.Forms.DockStyle.Top;
            search.AccessibleName = UiText.T("Найти команду", "Find a command");
            search.BackColor = host.th.Card; search.ForeColor = host.th.Text;
            list.Dock = System.Windows.Forms.DockStyle.Fill;
            list.AccessibleName = UiText.T(
                "Команды. Стрелки — выбор, Enter — выполнить, Escape — отменить",
                "Commands. Arrow keys select, Enter opens, Escape cancels");
            list.IntegralHeight = false; list.BorderStyle = System.Windows.Forms.BorderStyle.None;
            list.BackColor = host.th.Card; list.ForeColor = host.th.Text;
            var hint = new System.Windows.Forms.Label { Text = UiText.T("Введите название · ↑↓ выбрать · Enter открыть · Esc отменить",
                "Type a name · ↑↓ select · Enter open · Esc cancel"), Dock = System.Windows.Forms.DockStyle.Bottom, Height = host.D(32), AutoSize = false };
            // Docked controls added later take their edge first, so the heading ends up above the
            // search box and the list, added first, fills the remaining space.
            content.Controls.Add(list); content.Controls.Add(search); content.Controls.Add(hint);
            var heading = new System.Windows.Forms.Label { Text = UiText.T("Найти команду", "Find a command"),
                Dock = System.Windows.Forms.DockStyle.Top, Height = host.D(24), AutoSize = false };
            content.Controls.Add(heading);

            // Six section commands labelled Ctrl+1 to Ctrl+6; `id` is declared inside the loop, so
            // each lambda captures its own section.
            for (int i = 0; i < 6; i++)
            {
                SectionId id = (SectionId)i;
                // Invariant formatting keeps the shortcut digit the same in every culture.
                commands.Add(new KeyValuePair<string, Action>(UiText.SectionTitle(id) + " · Ctrl+" +
                    (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    () => { host.ShowSection(3); host.DView.Page.OpenSection(id, "user:palette"); }));
            }
            commands.Add(new KeyValuePair<string, Action>(UiText.T("Все процессы (подробно)", "All processes (detailed)"), () =>
            { host.ShowSection(2); host.Tasks.FocusSearch(); }));
            commands.Add(new KeyValuePair<string, Action>(UiText.T("Все показатели (подробно)", "All metrics (detailed)"), () => host.ShowSection(1)));
            commands.Add(new KeyValuePair<string, Action>(UiText.T("Вид: Простой", "View: Simple"), () => host.SetSimple(true)));
            commands.Add(new KeyValuePair<string, Action>(UiText.T("Вид: Подробный", "View: Detailed"), () => host.SetSimple(false)));
            commands.Add(new KeyValuePair<string, Action>(UiText.T("Сменить тему · Ctrl+T", "Change theme · Ctrl+T"), () => host.CycleTheme()));
            commands.Add(new KeyValuePair<string, Action>(UiText.T("Обновить сводку · F5", "Refresh overview · F5"), host.Reload));
            commands.Add(new KeyValuePair<string, Action>(UiText.T("Объяснить программу · F1", "Help · F1"), host.ShowHelp));
            commands.Add(new KeyValuePair<string, Action>(UiText.T("Открыть журнал", "Open log folder"), host.ShellOpenLogs));
            commands.Add(new KeyValuePair<string, Action>(UiText.T("Открыть настройки", "Open settings"), host.ShellOpenSettings));
            commands.Add(new KeyValuePair<string, Action>(UiText.T("Скопировать сводку · Ctrl+C", "Copy overview · Ctrl+C"), host.ShellCopySummary));
            // Every text change reruns the filter and resets the selection.
            search.TextChanged += (_, __) => Filter();
            // Down arrow moves focus from the search box into the list.
            search.KeyDown += delegate(object sender, System.Windows.Forms.KeyEventArgs e) { if (e.KeyCode == System.Windows.Forms.Keys.Down) { list.Focus(); e.Handled = true; } };
            list.DoubleClick += delegate { if (list.SelectedIndex >= 0) DialogResult = System.Windows.Forms.DialogResult.OK; };
            // An empty search matches every command, because IndexOf of an empty string returns 0,
            // so the palette opens with all commands and the first selected.
            Filter();
            Shown += delegate { search.Focus(); };
        }

        private void Filter()
        {
            // Case-insensitive substring match on the trimmed text; "view" matches both "View:
            // Simple" and "View: Detailed".
            shown = commands.Where(c => c.Key.IndexOf(search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
            list.Items.Clear(); foreach (var c in shown) list.Items.Add(c.Key);
            // Selecting the first match lets Enter work right after typing; with no match the
            // cleared list keeps no selection.
            if (list.Items.Count > 0) list.SelectedIndex = 0;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The font is released only on an explicit dispose, not from the finalizer path.
            if (disposing) paletteFont.Dispose();
        }

        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keys)
        {
            // Handled ahead of child controls, so Escape and Enter work from the search box or the
            // list; Enter with no selection is consumed without closing.
            if (keys == System.Windows.Forms.Keys.Escape) { DialogResult = System.Windows.Forms.DialogResult.Cancel; return true; }
            if (keys == System.Windows.Forms.Keys.Return) { if (list.SelectedIndex >= 0) DialogResult = System.Windows.Forms.DialogResult.OK; return true; }
            return base.ProcessCmdKey(ref msg, keys);
        }

        public static void Open(Dashboard host)
        {
            // The action is read before the palette is disposed and invoked only afterwards, so
            // the command runs with the dialog already gone.
            Action action = null;
            using (var palette = new CommandPalette(host))
                if (palette.ShowDialog(host) == System.Windows.Forms.DialogResult.OK && palette.list.SelectedIndex >= 0)
                    action = palette.shown[palette.list.SelectedIndex].Value;
            if (action != null) action();
        }

        /// <summary>
        /// Drives a hidden palette through filtering and keys, reporting each result to `check` as
        /// a label and a pass flag.
        /// </summary>
        internal static void SelfChecks(Dashboard host, Action<string, bool> check)
        {
            using (var palette = new CommandPalette(host))
            {
                // Setting Text fires TextChanged, so `shown` and the selection are already updated
                // for the check below.
                palette.search.Text = UiText.T("Вид: Подробный", "View: Detailed");
                check("Палитра: фильтр находит одну команду",
                    palette.shown.Count == 1 && palette.list.SelectedIndex == 0);
                System.Windows.Forms.Message message = new System.Windows.Forms.Message();
                palette.ProcessCmdKey(ref message, System.Windows.Forms.Keys.Return);
                if (palette.DialogResult == System.Windows.Forms.DialogResult.OK &&
                    palette.list.SelectedIndex >= 0)
                    palette.shown[palette.list.SelectedIndex].Value();
                // The command run here calls SetSimple(false), so passing means the host left
                // simple mode.
                check("Палитра: Enter открывает существующий режим, без действия над процессами", !host.SimpleMode);

                // Adversarial: an empty result or a repeated Enter may not execute a stale command.
                palette.DialogResult = System.Windows.Forms.DialogResult.None;
                // A text that matches nothing leaves `shown` empty and the selection at -1, so the
                // following Enter must not close the dialog.
                palette.search.Text = "no-command-7d2b";
                palette.ProcessCmdKey(ref message, System.Windows.Forms.Keys.Return);
                check("Палитра: пустой поиск не исполняет команду",
                    palette.shown.Count == 0 && palette.DialogResult == System.Windows.Forms.DialogResult.None);
                // Escape sets Cancel whatever the list holds.
                palette.ProcessCmdKey(ref message, System.Windows.Forms.Keys.Escape);
                check("Палитра: Escape — отмена",
                    palette.DialogResult == System.Windows.Forms.DialogResult.Cancel);
                check("Палитра: поиск и список доступны по имени",
                    palette.search.AccessibleName.Length > 0 && palette.list.AccessibleName.Length > 0 &&
                    palette.search.TabStop && palette.list.TabStop);
            }
        }

        /// <summary>
        /// Draws a palette that is never shown into a PNG at `path`, sized to its client area.
        /// </summary>
        internal static void RenderTo(Dashboard host, string path)
        {
            using (var palette = new CommandPalette(host))
            {
                using (var bitmap = new System.Drawing.Bitmap(palette.ClientSize.Width, palette.ClientSize.Height))
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    // The panel is given the full client rectangle before it is drawn into the
                    // bitmap.
                    palette.content.Bounds = palette.ClientRectangle;
                    ShellRender.NativePanel(palette.content, host, graphics, System.Drawing.Point.Empty, null);
                    bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }
    }
}
