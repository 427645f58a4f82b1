/*
 * Shows a live process list inside the dashboard, where the user can search, sort and select a
 * row, and runs close or kill actions on the selected row after a confirmation dialog. Activate
 * starts a 2-second timer whose ticks call Scan, which replaces the row list from TaskScanner and
 * resolves any pending selection. Render filters and sorts that list, draws it, and records hit
 * rectangles whose string keys come back through Click and RightClick. Selection is kept as PID
 * plus creation time. Actions pass through BlockOf and a ConfirmForm, then run on a thread-pool
 * worker that reports back through Done on the UI thread. The static rules (Sort, ProtectionOf,
 * KillBlockOf, InfoText, RenderConfirm) read no instance state and also serve the command-line
 * render.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    /// <summary>
    /// Its own task manager. The list is read every 2 s while the section is open; programs that do
    /// not respond come first. Every action asks first and is written to the log; what may not be
    /// ended shows why instead of a button.
    /// </summary>
    internal sealed class TasksView : SectionView
    {
        /// <summary>The confirm render's height limit in DIP (0: none), from --max-height.</summary>
        public static int MaxHeightDip;
        /// <summary>1: the confirm render shows its last lines, from --scroll-end.</summary>
        public static int ScrollEnd;

        /// <summary>
        /// Keeps its figures between calls (Denied and LastMs are read by Status) and is reset
        /// whenever the section is deactivated.
        /// </summary>
        readonly TaskScanner scanner = new TaskScanner();
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so Scan replaces rows on the same thread that
        /// Render and the input handlers read them from.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 2000 };
        /// <summary>
        /// Own PID, passed to the protection checks and left out of every kill-tree target list.
        /// </summary>
        readonly uint self = (uint)Process.GetCurrentProcess().Id;
        /// <summary>
        /// Replaced as a whole on each successful scan and never edited in place; Act copies it
        /// before planning so a timer tick cannot change the plan under it.
        /// </summary>
        List<TaskRow> rows = new List<TaskRow>();
        /// <summary>
        /// MinValue means no scan has succeeded yet; Status, Render and Stale test for it.
        /// </summary>
        DateTime scannedUtc = DateTime.MinValue;
        string error, search = "";
        /// <summary>
        /// working is true from the confirmed action until Done runs on the UI thread; while set,
        /// Act returns at once and the action buttons are disabled.
        /// </summary>
        bool active, searchFocus, ensureVisible, working;
        /// <summary>
        /// Column 2 is memory, so the first view lists the largest processes first.
        /// </summary>
        int sortColumn = 2;
        bool descending = true;
        /// <summary>
        /// pendingSelect holds a PID asked for by the host that has not appeared in a scan yet;
        /// Scan resolves it once a row with that PID shows up.
        /// </summary>
        uint selectedPid, pendingSelect;
        long selectedCreated;
        /// <summary>
        /// Set by each Render; Wheel and Key use the values of the last render. rowHeight starts at
        /// 1 so nothing divides by zero before the first paint.
        /// </summary>
        int scrollY, contentHeight, listHeight, rowHeight = 1;
        /// <summary>
        /// One-entry cache for BlockOf, keyed by row object; Scan clears it so the reason is worked
        /// out again against the new list.
        /// </summary>
        TaskRow blockFor;
        string block;

        /// <summary>
        /// The index of each header is also its sort column number and the number in its
        /// "task:sort:" hit key.
        /// </summary>
        static readonly string[] Columns = { "Имя", "PID", "Память", "ЦП", "Запущен" };

        public TasksView(Dashboard host) : base(host)
        {
            // Each tick reads the list again and repaints.
            timer.Tick += delegate { Scan(); Invalidate(); };
        }

        public override bool Polling { get { return active; } }

        public override void Activate()
        {
            // Repeated calls do nothing, so the timer is never started twice.
            if (active) return;
            active = true;
            // Scans at once instead of waiting 2 s for the first tick.
            Scan();
            timer.Start();
        }

        public override void Deactivate()
        {
            if (!active) return;
            active = false;
            timer.Stop();
            scanner.Reset();
        }

        public override void Dispose() { Deactivate(); timer.Dispose(); scanner.Dispose(); }

        public override void Refresh() { Scan(); Invalidate(); }

        void Scan()
        {
            // On failure the previous rows and scan time stay, so the old list remains on screen
            // and becomes Stale after 10 s while the error shows in Status and in the empty-list
            // text.
            try { rows = scanner.Scan(); scannedUtc = DateTime.UtcNow; error = null; }
            catch (Exception ex) { error = ex.Message; }
            blockFor = null;
            // A pending selection is matched by PID alone and then takes that row's creation time.
            // If the current search would hide the row, the search is cleared so the selected row
            // can be seen.
            if (pendingSelect != 0)
            {
                TaskRow r = rows.FirstOrDefault(x => x.Pid == pendingSelect);
                if (r != null)
                {
                    selectedPid = r.Pid; selectedCreated = r.Created; pendingSelect = 0; ensureVisible = true;
                    if (!Matches(r)) search = "";
                }
            }
        }

        /// <summary>
        /// Null when the process has exited, or when its PID now belongs to a process with a
        /// different creation time.
        /// </summary>
        TaskRow Selected { get { return rows.FirstOrDefault(r => r.Pid == selectedPid && r.Created == selectedCreated); } }

        bool Matches(TaskRow r)
        {
            // The trimmed search matches a name or family anywhere, ignoring case, or the start of
            // the PID. For example, "12" matches PID 1234 but not PID 4123 unless a name contains
            // "12".
            string s = search.Trim();
            return s.Length == 0 || r.Name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0
                || r.Family.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0
                || r.Pid.ToString(CultureInfo.InvariantCulture).StartsWith(s, StringComparison.Ordinal);
        }

        /// <summary>
        /// Built fresh on each call; Render and Key both use it, so arrow keys move through the
        /// same order that is drawn.
        /// </summary>
        List<TaskRow> Shown() { return Sort(rows.Where(Matches).ToList(), sortColumn, descending); }

        string BlockOf(TaskRow r)
        {
            // Compares by reference: the same row object reuses the cached reason, while a
            // different row or a new scan recomputes it.
            if (!ReferenceEquals(blockFor, r)) { blockFor = r; block = KillBlockOf(r, self, rows, ProcQuery.CommandLine); }
            return block;
        }

        /// <summary>
        /// True only after a successful scan that is more than 10 s old; false before any scan.
        /// </summary>
        bool Stale { get { return scannedUtc != DateTime.MinValue && (DateTime.UtcNow - scannedUtc).TotalSeconds > 10; } }

        // ---- what the host asks ---------------------------------------------------

        public void FocusSearch() { searchFocus = true; Invalidate(); }

        /// <summary>
        /// Records the PID as pending, then tries the current list. If the row is already there,
        /// the selection resolves now; otherwise the next Scan resolves it.
        /// </summary>
        public void SelectPid(uint pid)
        {
            pendingSelect = pid;
            TaskRow r = rows.FirstOrDefault(x => x.Pid == pid);
            if (r != null) { selectedPid = r.Pid; selectedCreated = r.Created; pendingSelect = 0; ensureVisible = true; if (!Matches(r)) search = ""; }
            Invalidate();
        }

        /// <summary>The next render scrolls the selected row into view.</summary>
        public void EnsureSelectedVisible() { ensureVisible = true; }

        /// <summary>An off-screen picture: two reads a second apart (for CPU), a search and a selection.</summary>
        public void PrepareRender(uint select, string search, bool staleDemo)
        {
            // The first scan gives the CPU reading a base sample; the second scan, taken a second
            // later, yields the percentages that are drawn.
            Scan();
            Thread.Sleep(1000);
            this.search = search ?? "";
            // Set between the two scans so the second Scan resolves it, which clears the search if
            // that row would be filtered out.
            if (select != 0) pendingSelect = select;
            Scan();
            // Back-dating the scan time by 40 s makes Stale true, so the stale chip, header note
            // and status suffix appear in the picture.
            if (staleDemo) scannedUtc = DateTime.UtcNow.AddSeconds(-40);
        }

        public override string Status()
        {
            // Priority: a read error, then "still reading" before the first scan, then the counts
            // line.
            if (error != null) return "Список процессов не прочитан: " + error + " · v0.26.0";
            if (scannedUtc == DateTime.MinValue) return "Читаю список процессов… · v0.26.0";
            return string.Format(Ru, "Процессов {0} · не отвечают {1} · без доступа {2} · обновлено {3:HH:mm:ss} · замер {4} мс{5} · v0.26.0",
                rows.Count, rows.Count(r => r.Hung), scanner.Denied, scannedUtc.ToLocalTime(), scanner.LastMs,
                Stale ? " · список устарел" : "");
        }

        public override string Summary()
        {
            if (rows.Count == 0) return "";
            // Sort puts hung rows first, so they are filtered out here and the five largest
            // responsive processes remain; hung ones are listed separately after them.
            var top = Sort(rows.ToList(), 2, true).Where(r => !r.Hung).Take(5);
            var text = new StringBuilder();
            text.AppendFormat(Ru, "Задачи {0:HH:mm}: процессов {1}, не отвечают {2}. Больше всех памяти: ", scannedUtc.ToLocalTime(), rows.Count, rows.Count(r => r.Hung));
            text.Append(string.Join("; ", top.Select(r => r.Name + " " + TaskActions.Mb(r.Private))));
            var hung = rows.Where(r => r.Hung).Select(r => r.Name + " (PID " + r.Pid + ")").ToList();
            if (hung.Count > 0) text.Append(". Не отвечают: " + string.Join(", ", hung));
            return text.Append('.').ToString();
        }

        // ---- drawing ----------------------------------------------------------------

        public override void Render(Graphics g, Rectangle area)
        {
            int pad = D(16), x = area.Left + pad, w = area.Width - 2 * pad;
            int y = area.Top + pad;
            int hung = rows.Count(r => r.Hung);
            // Chip priority: read error, then the hung count, then staleness; null draws no chip.
            // The red text colour is used for an error or hung processes, otherwise the muted
            // colour.
            string chip = error != null ? "сбой чтения" : hung > 0 ? "не отвечают: " + hung : Stale ? "устарело" : null;
            y = Header(g, x, y, w, "Задачи", chip, error != null || hung > 0 ? th.BadText : th.Muted,
                Stale ? "список обновлён " + (int)(DateTime.UtcNow - scannedUtc).TotalSeconds + " с назад" : "");

            // The search box: typing anywhere in the section goes here.
            var box = new Rectangle(x, y, w, D(34));
            using (GraphicsPath p = Round(box, D(6)))
            {
                g.FillPath(BrushOf(th.Card), p);
                using (Pen pen = new Pen(searchFocus ? th.Accent : th.Line, Math.Max(1f, searchFocus ? 2 * k : k))) g.DrawPath(pen, p);
            }
            // The text cursor mark is appended only while the box has focus; an empty search shows
            // the hint in the muted colour.
            string shownSearch = search.Length > 0 ? search + (searchFocus ? "▏" : "") : "Поиск: имя программы или PID — просто печатайте";
            Text2(g, Fit(g, shownSearch, fText, w - D(48), false), fText, search.Length > 0 ? th.Text : th.Muted, x + D(10), y + (D(34) - fText.Height) / 2);
            // Click receives these keys with the "task:" part removed and compares only the rest,
            // such as "search" or "sort:2".
            hits.Add(new KeyValuePair<Rectangle, string>(box, "task:search"));
            if (search.Length > 0)
            {
                // The clear button is shown and given a hit area only while there is search text.
                var clear = new Rectangle(box.Right - D(32), box.Y + D(4), D(26), D(26));
                if (hover == "task:clear") using (GraphicsPath p = Round(clear, D(6))) g.FillPath(BrushOf(th.Hover), p);
                Text2(g, "×", fText, th.Muted, clear.X + D(8), clear.Y + D(3));
                hits.Add(new KeyValuePair<Rectangle, string>(clear, "task:clear"));
            }
            y += D(34) + D(10);

            // Column headers, each a sort switch.
            int[] right = ColumnRights(x, w);
            for (int i = 0; i < Columns.Length; i++)
            {
                string label = Columns[i] + (i == sortColumn ? (descending ? " ▾" : " ▴") : "");
                float lw = Width2(g, label, SmallBold);
                // The name header starts at x; every other header ends at its column's right edge,
                // matching the right-aligned cells below.
                float lx = i == 0 ? x : right[i] - lw;
                var r = new Rectangle((int)lx - D(4), y, (int)lw + D(8), D(22));
                if (hover == "task:sort:" + i) using (GraphicsPath p = Round(r, D(5))) g.FillPath(BrushOf(th.Hover), p);
                Text2(g, label, SmallBold, i == sortColumn ? th.Text : th.Muted, lx, y + D(3));
                hits.Add(new KeyValuePair<Rectangle, string>(r, "task:sort:" + i));
            }
            y += D(26);
            using (Pen line = new Pen(th.Line, Math.Max(1f, k))) g.DrawLine(line, x, y, x + w, y);

            TaskRow sel = Selected;
            // The action bar takes 100 DIP only while a row is selected; ToastBottom reserves the
            // same height.
            int barH = sel == null ? 0 : D(100);
            var list = new Rectangle(area.Left, y + 1, area.Width, Math.Max(0, area.Bottom - y - 1 - barH));
            List<TaskRow> shown = Shown();
            rowHeight = D(28); listHeight = list.Height; contentHeight = shown.Count * rowHeight;
            // -1 when nothing is selected or the current search hides the selected row; then no
            // row is highlighted and no scrolling is forced.
            int at = sel == null ? -1 : shown.IndexOf(sel);
            // Scrolls just enough to show the selected row. With rows 28 px high and a 280 px
            // list, selecting index 15 (rows 420 to 448) from scrollY 0 sets scrollY to 448 - 280
            // = 168.
            if (ensureVisible && at >= 0)
            {
                if (at * rowHeight < scrollY) scrollY = at * rowHeight;
                else if ((at + 1) * rowHeight > scrollY + listHeight) scrollY = (at + 1) * rowHeight - listHeight;
            }
            // Used up on every render, even when the selected row is not in the shown list.
            ensureVisible = false;
            // Clamps to the range from 0 to content minus list height: 20 rows of 28 px in a 280
            // px list allow 0 to 280, and a short list allows only 0.
            scrollY = Math.Max(0, Math.Min(Math.Max(0, contentHeight - listHeight), scrollY));

            g.SetClip(list);
            // Drawing starts at the first row the scroll offset reaches and stops at the first row
            // that begins below the list.
            int first = scrollY / Math.Max(1, rowHeight);
            for (int i = first; i < shown.Count; i++)
            {
                int ry = list.Top + i * rowHeight - scrollY;
                if (ry >= list.Bottom) break;
                DrawRow(g, shown[i], x, ry, w, right, i == at);
                // The hit area is clipped to the list so a partly visible row cannot take clicks
                // over the headers or the action bar.
                var rowRect = Rectangle.Intersect(new Rectangle(x - D(6), ry, w + D(12), rowHeight), list);
                // The key carries both PID and creation time so SelectRow restores the exact
                // process.
                hits.Add(new KeyValuePair<Rectangle, string>(rowRect, "task:row:" + shown[i].Pid + ":" + shown[i].Created));
            }
            // The empty-list text explains why: a read error, the first read still running, or no
            // match for the search.
            if (shown.Count == 0)
                Text2(g, error != null ? "Список процессов не прочитан: " + error
                    : scannedUtc == DateTime.MinValue ? "Читаю список процессов…" : "Нет процессов по запросу «" + search + "»",
                    fText, th.Muted, x, list.Top + D(12));
            g.ResetClip();
            ScrollThumb(g, list, contentHeight, scrollY);

            if (sel != null) DrawActions(g, sel, new Rectangle(area.Left, list.Bottom, area.Width, barH), x, w);
        }

        int[] ColumnRights(int x, int w)
        {
            // Works leftwards from the right edge: start time ends at the edge, CPU 120 DIP before
            // it, memory 70 DIP before that, PID another 100 DIP before.
            int started = x + w, cpu = started - D(120), mem = cpu - D(70), pid = mem - D(100);
            return new[] { 0, pid, mem, cpu, started };
        }

        void DrawRow(Graphics g, TaskRow r, int x, int y, int w, int[] right, bool selected)
        {
            var rect = new Rectangle(x - D(6), y + D(1), w + D(12), rowHeight - D(2));
            bool hot = hover == "task:row:" + r.Pid + ":" + r.Created;
            if (selected || hot) using (GraphicsPath p = Round(rect, D(5))) g.FillPath(BrushOf(selected ? th.Select : th.Hover), p);
            int ty = y + (rowHeight - fText.Height) / 2;
            // The name may use the width up to 70 DIP before the PID column's right edge, less a
            // 12 DIP gap.
            float nameRoom = right[1] - D(70) - x - D(12);
            string suffix = r.Hung ? " — не отвечает" : "";
            // Width for the hung suffix is reserved first, so the suffix is never cut; the name
            // still gets at least 40 DIP.
            string name = Fit(g, r.Name, fText, Math.Max(D(40), nameRoom - Width2(g, suffix, fBold)), false);
            Text2(g, name, fText, r.Access ? th.Text : th.Muted, x, ty);
            float nx = x + Width2(g, name, fText);
            if (r.Hung) { Text2(g, suffix, fBold, th.BadText, nx, ty); nx += Width2(g, suffix, fBold); }
            // The family is added only when it is known, differs from the name, and more than 12
            // DIP of the name room remain.
            if (r.Family.Length > 0 && !string.Equals(r.Family, r.Name, StringComparison.OrdinalIgnoreCase) && nx + D(12) < x + nameRoom)
                Text2(g, Fit(g, " · " + r.Family, fSmall, x + nameRoom - nx, false), fSmall, th.Muted, nx, ty + D(2));
            // Memory shows a dash when it reads 0 on a row without access, since that value was
            // not readable. CPU shows a dash for NaN and one decimal below 10 % (for example 3.4 %
            // but 27 %). The start time is a FILETIME value.
            string[] cells = {
                r.Pid.ToString(CultureInfo.InvariantCulture),
                r.Private == 0 && !r.Access ? "—" : TaskActions.Mb(r.Private),
                double.IsNaN(r.CpuPct) ? "—" : r.CpuPct.ToString(r.CpuPct < 10 ? "0.0" : "0", Ru) + " %",
                r.Created <= 0 ? "—" : DateTime.FromFileTimeUtc(r.Created).ToLocalTime().ToString("dd.MM HH:mm", Ru) };
            // Cell i belongs to column i + 1, because the name is drawn separately; the PID and
            // start-time cells are muted.
            for (int i = 0; i < cells.Length; i++)
                TextRight(g, cells[i], fText, i == 0 || i == 3 ? th.Muted : th.Text, new RectangleF(right[i + 1] - D(110), ty, D(110), fText.Height + 2));
        }

        /// <summary>
        /// Each tuple is id, label, a style code passed to ButtonWidth and Button, and whether it
        /// is enabled. The info action stays enabled while an action is running or ending is
        /// blocked. The close actions need at least one window, and the tree action needs more than
        /// one process in the tree.
        /// </summary>
        IEnumerable<Tuple<string, string, int, bool>> Actions(TaskRow r, string why)
        {
            bool ok = why == null && !working;
            yield return Tuple.Create("close", "Закрыть", 0, ok && r.Windows > 0);
            yield return Tuple.Create("closekill", "Закрыть, через 10 с снять", r.Hung ? 2 : 0, ok && r.Windows > 0);
            yield return Tuple.Create("kill", "Снять задачу", 2, ok);
            yield return Tuple.Create("tree", "Снять с дочерними", 0, ok && TaskGuard.TreeOrder(r.Pid, rows).Count > 1);
            yield return Tuple.Create("info", "Что это за процесс", 0, true);
        }

        /// <summary>
        /// The bar shows the head line, the reason ending is blocked if there is one, and a row of
        /// action buttons.
        /// </summary>
        void DrawActions(Graphics g, TaskRow r, Rectangle bar, int x, int w)
        {
            using (Pen line = new Pen(th.Line, Math.Max(1f, k))) g.DrawLine(line, bar.Left, bar.Top, bar.Right, bar.Top);
            string why = BlockOf(r);
            int y = bar.Top + D(10);
            string head = string.Format(Ru, "«{0}» · PID {1} · {2} · окон {3}{4}", r.Name, r.Pid, TaskActions.Mb(r.Private), r.Windows, r.Hung ? " · не отвечает" : "");
            Text2(g, Fit(g, head, fBold, w, false), fBold, r.Hung ? th.BadText : th.Text, x, y);
            if (why != null) TextRight(g, "Снять нельзя: " + why, fSmall, th.WarnText, new RectangleF(x + w / 2, y + D(2), w / 2, fSmall.Height + 2));
            y += D(28);
            int bx = x;
            foreach (var a in Actions(r, why))
            {
                string id = "task:act:" + a.Item1;
                int bw = ButtonWidth(g, a.Item2, a.Item3);
                // The first button is always drawn; each later one is dropped, together with every
                // button after it, once it would pass the right edge.
                if (bx > x && bx + bw > x + w) break;
                Rectangle b = Button(g, a.Item2, bx, y, a.Item3, hover == id, a.Item4, false);
                // Disabled buttons are drawn without a hit area, so clicking them does nothing.
                if (a.Item4) hits.Add(new KeyValuePair<Rectangle, string>(b, id));
                bx = b.Right + D(8);
            }
        }

        /// <summary>
        /// Raises toasts above the action bar when one is shown.
        /// </summary>
        public override int ToastBottom(int viewport) { return Selected == null ? viewport : viewport - D(100); }

        // ---- input ------------------------------------------------------------------

        public override bool Click(string hit)
        {
            if (hit == "search") { FocusSearch(); return true; }
            if (hit == "clear") { search = ""; scrollY = 0; Invalidate(); return true; }
            if (hit.StartsWith("sort:", StringComparison.Ordinal))
            {
                int c = int.Parse(hit.Substring(5), CultureInfo.InvariantCulture);
                // Clicking the current column flips its direction. Clicking a new column starts
                // ascending for the name and descending for the others; for example, switching
                // from PID to memory sorts largest memory first.
                descending = c == sortColumn ? !descending : c != 0;
                sortColumn = c; Invalidate(); return true;
            }
            if (hit.StartsWith("row:", StringComparison.Ordinal)) { SelectRow(hit.Substring(4)); return true; }
            if (hit.StartsWith("act:", StringComparison.Ordinal)) { Act(hit.Substring(4)); return true; }
            return false;
        }

        void SelectRow(string key)
        {
            // The key is "pid:created"; if that process is gone by the next render, Selected is
            // null and no bar is drawn.
            string[] parts = key.Split(':');
            selectedPid = uint.Parse(parts[0], CultureInfo.InvariantCulture);
            selectedCreated = long.Parse(parts[1], CultureInfo.InvariantCulture);
            searchFocus = false;
            Invalidate();
        }

        /// <summary>
        /// A click elsewhere in the section takes focus away from the search box.
        /// </summary>
        public override void ClickArea(Point p) { if (searchFocus) { searchFocus = false; Invalidate(); } }

        public override void RightClick(Point p)
        {
            // The row under the pointer is selected first, because Act and the menu items read the
            // current selection.
            string hit = host.HitAt(p);
            if (hit == null || !hit.StartsWith("task:row:", StringComparison.Ordinal)) return;
            SelectRow(hit.Substring(9));
            TaskRow r = Selected;
            if (r == null) return;
            string why = BlockOf(r);
            var menu = new ContextMenuStrip();
            foreach (var a in Actions(r, why))
                menu.Items.Add(a.Item2, null, delegate { Act(a.Item1); }).Enabled = a.Item4;
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Открыть расположение файла", null, delegate { OpenLocation(r); }).Enabled = r.Path != null;
            // Priority needs an allowed row with a known start time, because SetPriority is given
            // both PID and creation time.
            var priority = new ToolStripMenuItem("Приоритет") { Enabled = why == null && r.Created > 0 };
            foreach (var p2 in TaskActions.Priorities)
            {
                var cls = p2;
                priority.DropDownItems.Add(cls.Item2, null, delegate {
                    string message;
                    int code = TaskActions.SetPriority(r.Pid, r.Created, cls.Item1, out message);
                    Toast(code == 0 ? "«" + r.Name + "»: приоритет «" + cls.Item2 + "»" : "Приоритет не изменён: " + message, 5);
                });
            }
            menu.Items.Add(priority);
            if (why != null) menu.Items.Add("Снять нельзя: " + why).Enabled = false;
            // The menu is disposed later through BeginInvoke, so it is not disposed inside its own
            // Closed event.
            menu.Closed += delegate { host.BeginInvoke(new Action(menu.Dispose)); };
            menu.Show(host, p);
        }

        public override void Wheel(int delta)
        {
            // Each notch moves 48 DIP; only the sign of delta counts. The offset is clamped with
            // the heights from the last render.
            scrollY = Math.Max(0, Math.Min(Math.Max(0, contentHeight - listHeight), scrollY - Math.Sign(delta) * D(48)));
            Invalidate();
        }

        public override bool Key(KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.C)
            {
                TaskRow r = Selected;
                if (r == null) return false;
                // If the clipboard cannot be set, a toast asks the user to try again instead of
                // throwing.
                try { Clipboard.SetText(InfoText(r, rows, self, ProcQuery.Rights)); Toast("Сведения о процессе скопированы", 3); }
                catch (Exception) { Toast("Буфер обмена занят — повторите", 3); }
                return true;
            }
            if (e.Control && e.KeyCode == Keys.F) { FocusSearch(); return true; }
            // Any other modifier combination is left to the host.
            if (e.Modifiers != Keys.None) return false;
            // Escape is handled only when there is a search to clear or focus to drop; otherwise
            // it falls through and returns false.
            if (e.KeyCode == Keys.Escape && (search.Length > 0 || searchFocus)) { search = ""; searchFocus = false; scrollY = 0; Invalidate(); return true; }
            // Delete still goes through the confirmation dialog in Act.
            if (e.KeyCode == Keys.Delete && Selected != null) { Act("kill"); return true; }
            if (e.KeyCode == Keys.Enter && Selected != null) { Act("info"); return true; }
            // Page keys move by the number of whole rows that fit in the list. End and Home use
            // ±int.MaxValue / 2, which clamps to the last or first row without overflowing when
            // added to an index.
            int step = e.KeyCode == Keys.Down ? 1 : e.KeyCode == Keys.Up ? -1
                : e.KeyCode == Keys.Next ? Math.Max(1, listHeight / Math.Max(1, rowHeight)) : e.KeyCode == Keys.Prior ? -Math.Max(1, listHeight / Math.Max(1, rowHeight))
                : e.KeyCode == Keys.End ? int.MaxValue / 2 : e.KeyCode == Keys.Home ? -int.MaxValue / 2 : 0;
            if (step == 0) return false;
            List<TaskRow> shown = Shown();
            if (shown.Count == 0) return true;
            // With no visible selection the start is -1, so Down goes to the first row and Up is
            // clamped to the first row as well.
            int at = Math.Max(0, Math.Min(shown.Count - 1, (Selected == null ? -1 : shown.IndexOf(Selected)) + step));
            selectedPid = shown[at].Pid; selectedCreated = shown[at].Created; ensureVisible = true; Invalidate();
            return true;
        }

        public override bool Char(char c)
        {
            // Backspace on an empty search returns false so the host can use the key; control
            // characters other than backspace are not taken either.
            if (c == '\b') { if (search.Length == 0) return false; search = search.Substring(0, search.Length - 1); }
            else if (!char.IsControl(c)) search += c;
            else return false;
            searchFocus = true; scrollY = 0;
            // If the new search hides the selected row, the selection is dropped; clearing the PID
            // is enough for Selected to return null.
            if (Selected != null && !Matches(Selected)) selectedPid = 0;
            Invalidate();
            return true;
        }

        // ---- actions ----------------------------------------------------------------

        void Act(string action)
        {
            TaskRow r = Selected;
            // Only one action runs at a time.
            if (r == null || working) return;
            // Info needs no protection check and no confirmation.
            if (action == "info") { ShowInfo(r); return; }
            string why = BlockOf(r);
            if (why != null) { Toast("«" + r.Name + "»: снять нельзя — " + why, 5); return; }
            List<TaskRow> snapshot = rows.ToList();
            int count = 1;
            List<string> skipped = null;
            List<KeyValuePair<uint, string>> plan = null;
            // Only the tree action builds a plan; count and skipped feed the dialog text.
            if (action == "tree") plan = TreeOf(r, snapshot, self, out count, out skipped);
            using (ConfirmForm f = ConfirmForm.For(action, r, count, skipped))
            {
                f.SetTheme(th);
                // Anything but Yes, including closing the dialog, cancels before any log entry or
                // work.
                if (f.ShowDialog(host) != DialogResult.Yes) return;
            }
            working = true; Invalidate();
            // The log is read once here, on the UI thread, for use by the worker.
            JsonlLog log = host.Log;
            if (action == "close")
            {
                ThreadPool.QueueUserWorkItem(delegate {
                    int sent; string detail, message;
                    // Starts at 3 so that if CloseWindows throws, the logged result is
                    // TaskActions.Result(3).
                    int code = 3;
                    try
                    {
                        code = TaskActions.CloseWindows(r.Pid, r.Created, out sent, out detail);
                        message = code == 0 ? "«" + r.Name + "»: команда «закрыть» отправлена окнам — " + sent : TaskActions.Message(code, r, detail);
                    }
                    catch (Exception ex) { message = "«" + r.Name + "»: ошибка — " + ex.Message; }
                    // A failed log write is ignored so that Done still runs and clears working.
                    try { if (log != null) log.Write("{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"manual_close\",\"pid\":" + r.Pid + ",\"name\":" + Json.S(r.Name) + ",\"result\":" + Json.S(TaskActions.Result(code)) + "}"); }
                    catch (Exception) { }
                    Done(message);
                });
                return;
            }
            string kind = action == "tree" ? "manual_kill_tree" : action == "closekill" ? "manual_closekill" : "manual_kill";
            // For the tree, the targets are the plan entries with no refusal reason, other than
            // this process, each looked up in the snapshot for its creation time and name.
            var targets = action == "tree"
                ? plan.Where(p => p.Value == null && p.Key != self).Select(p => { TaskRow t = snapshot.First(x => x.Pid == p.Key); return Tuple.Create(t.Pid, t.Created, t.Name); }).ToList()
                : new List<Tuple<uint, long, string>> { Tuple.Create(r.Pid, r.Created, r.Name) };
            // The operation id returned here links the later entries that KillWork writes to this
            // start entry.
            string op = ActionJournal.Begin(log, kind, targets);
            // "End task" first asks the windows to close and waits 3 s, as the confirmation says.
            uint wait = action == "closekill" ? 10000u : action == "kill" && r.Windows > 0 ? 3000u : 0u;
            ThreadPool.QueueUserWorkItem(delegate {
                // Only the tree action passes the snapshot, so the worker ends the same set the
                // dialog counted.
                TaskActions.KillWork(ProcApi.Real, log, op, kind, r, action == "tree" ? snapshot : null, wait,
                    (code, message, closed, sent) => Done(message));
            });
        }

        /// <summary>
        /// Called on a pool thread. The result is sent to the UI thread through BeginInvoke, which
        /// clears working, shows the toast and scans again.
        /// </summary>
        void Done(string message)
        {
            try
            {
                // If the window is gone there is nothing to invoke on, so working is cleared here
                // directly.
                if (host.IsDisposed || !host.IsHandleCreated) { working = false; return; }
                host.BeginInvoke(new Action(delegate { working = false; Toast(message, 6); Scan(); Invalidate(); }));
            }
            catch (InvalidOperationException) { working = false; }
        }

        void ShowInfo(TaskRow r)
        {
            using (var f = new ConfirmForm { InfoOnly = true, Head = "Что это за процесс: «" + r.Name + "»", Body = InfoText(r, rows, self, ProcQuery.Rights) })
            {
                f.SetTheme(th);
                f.ShowDialog(host);
            }
        }

        void OpenLocation(TaskRow r)
        {
            // Explorer's /select switch opens the folder with the file highlighted; the menu item
            // is enabled only when the path is known.
            try { Process.Start("explorer.exe", "/select,\"" + r.Path + "\""); }
            catch (Exception ex) { Toast("Папку открыть не удалось: " + ex.Message, 5); }
        }

        static List<KeyValuePair<uint, string>> TreeOf(TaskRow r, List<TaskRow> rows, uint self, out int count, out List<string> skipped)
        {
            // TreePlan returns pairs of PID and refusal reason, where null means the process may
            // be ended.
            List<KeyValuePair<uint, string>> plan = TaskGuard.TreePlan(r.Pid, rows, x => ProtectionOf(x, self, rows, ProcQuery.CommandLine));
            // The count excludes both refused processes and this process, so it matches the
            // targets Act builds.
            count = plan.Count(p => p.Value == null && p.Key != self);
            skipped = plan.Where(p => p.Value != null).Select(p => rows.First(x => x.Pid == p.Key).Name + " (PID " + p.Key + ") — " + p.Value).ToList();
            return plan;
        }

        // ---- the rules ------------------------------------------------------------------

        /// <summary>Hung rows first whatever the column; then by the column (0 name, 1 PID, 2 memory, 3 CPU, 4 start).</summary>
        public static List<TaskRow> Sort(List<TaskRow> rows, int column, bool descending)
        {
            // In descending order true comes before false, so hung rows lead for every column and
            // direction.
            var q = rows.OrderByDescending(r => r.Hung);
            // Column 4, and any number not listed, sorts by creation time. An unknown CPU value
            // counts as -1, so it sorts last when descending and first when ascending.
            Func<TaskRow, double> num = r => column == 1 ? r.Pid : column == 2 ? r.Private : column == 3 ? (double.IsNaN(r.CpuPct) ? -1 : r.CpuPct) : r.Created;
            q = column == 0
                ? (descending ? q.ThenByDescending(r => r.Name, StringComparer.OrdinalIgnoreCase) : q.ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
                : (descending ? q.ThenByDescending(num) : q.ThenBy(num));
            // A PID tie-break keeps equal rows in the same order from one scan to the next.
            return q.ThenBy(r => r.Pid).ToList();
        }

        /// <summary>
        /// Why this process may not be ended as part of anything: Windows or MemGuard itself, a
        /// "Do not touch" mark, or a WebView2 serving a protected (or unknown) program. Null: allowed.
        /// </summary>
        public static string ProtectionOf(TaskRow row, uint selfPid, IList<TaskRow> rows, Func<uint, long, string> commandLine)
        {
            // The first non-null reason wins: the planner's refusal by name, PID or own process,
            // then a mark on the family.
            string why = KillPlanner.RefusalShort(row.Name, row.Pid, selfPid) ?? FamilyMarks.Why(row.Family);
            // Only a WebView2 process with no reason so far goes on to the owner check.
            if (why != null || !KillPlanner.IsWebView(row.Name)) return why;
            var report = new FamilyReport();
            var byPid = new Dictionary<uint, ProcInfo>();
            // Rebuilds the row list as ProcInfo records, the form KillPlanner works on.
            foreach (TaskRow r in rows)
            {
                var p = new ProcInfo { Pid = r.Pid, Parent = r.Parent, Name = r.Name, Family = r.Family, Created = r.Created, Private = r.Private };
                report.All.Add(p); byPid[r.Pid] = p;
            }
            ProcInfo self;
            // A row that is missing from the list is still checked, using a record made from its
            // own fields.
            if (!byPid.TryGetValue(row.Pid, out self)) self = new ProcInfo { Pid = row.Pid, Parent = row.Parent, Name = row.Name, Family = row.Family, Created = row.Created };
            // Without a command-line source, every lookup returns null.
            string owner = KillPlanner.WebViewOwner(self, byPid, new ProcFacts { CommandLine = commandLine ?? ((pid, created) => null) });
            // An owner that cannot be found blocks the kill rather than allowing it.
            if (owner == null) return "владелец WebView2 не определён";
            // The owner's family is checked first; if it has no mark, the owner name in lower case
            // is checked.
            string keep = FamilyMarks.Why(KillPlanner.OwnerFamily(owner, report)) ?? FamilyMarks.Why(owner.ToLowerInvariant());
            return keep == null ? null : "обслуживает «" + owner + "» — " + keep;
        }

        /// <summary>Why the buttons of this row are off: its protection, an unknown start time or no access. Null: allowed.</summary>
        public static string KillBlockOf(TaskRow row, uint selfPid, IList<TaskRow> rows, Func<uint, long, string> commandLine)
        {
            // The first non-null reason is returned: protection, then an unknown start time, then
            // no access.
            return ProtectionOf(row, selfPid, rows, commandLine)
                ?? (row.Created <= 0 ? "время запуска неизвестно" : null)
                ?? (!row.Access ? "нет доступа: без прав администратора Windows не даёт управлять этим процессом" : null);
        }

        /// <summary>
        /// "What is this process": name, family, path, who started it and whose it is (rights:
        /// 0 yours, 1 another user's or raised, other unknown), and what may not be done with it.
        /// </summary>
        public static string InfoText(TaskRow row, IList<TaskRow> rows, uint selfPid, Func<uint, long, int> rights)
        {
            var text = new StringBuilder();
            text.Append("«" + row.Name + "» (PID " + row.Pid + ")");
            if (row.Family.Length > 0) text.Append(", программа «" + row.Family + "»");
            text.Append("\nПуть: " + (row.Path ?? "не виден"));
            text.Append("\nЗапущен: " + (row.Created <= 0 ? "время неизвестно" : DateTime.FromFileTimeUtc(row.Created).ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("ru-RU"))));
            // The parent is shown by name only if it exists with a known start time no later than
            // the child's. Otherwise that PID is taken to belong to a process that has already
            // exited.
            TaskRow parent = rows.FirstOrDefault(r => r.Pid == row.Parent && r.Pid != row.Pid);
            bool real = parent != null && parent.Created > 0 && row.Created > 0 && parent.Created <= row.Created;
            text.Append(real ? "\nЗапустил: " + parent.Name + " (PID " + parent.Pid + ")"
                : "\nЗапустил: процесс PID " + row.Parent + " — он уже завершился");
            // With no rights source the owner is reported as unknown.
            int whose = rights == null ? -1 : rights(row.Pid, row.Created);
            text.Append(whose == 0 ? "\nЧей: ваш процесс" : whose == 1 ? "\nЧей: другого пользователя или запущен с правами администратора" : "\nЧей: не удалось определить");
            text.Append(string.Format(CultureInfo.GetCultureInfo("ru-RU"), "\nПамять: {0} · потоков {1} · окон {2}", TaskActions.Mb(row.Private), row.Threads, row.Windows));
            // No command-line source is passed, so for a WebView2 process the owner cannot be
            // found from its command line here.
            string block = KillBlockOf(row, selfPid, rows, null);
            text.Append(block == null ? "\nСнять можно — после вашего подтверждения." : "\nСнять нельзя: " + block + ".");
            string warning = TaskGuard.Warning(row.Name, row.Family);
            if (warning != null) text.Append("\n" + warning);
            text.Append("\nПриоритет «Реального времени» MemGuard не ставит.");
            return text.ToString();
        }

        /// <summary>/render --window confirm: the confirmation of one process or of a family, to PNG.</summary>
        internal static int RenderConfirm(Config cfg, bool dark, float scale, string outPath, uint selectPid, string action, string family)
        {
            // A family name renders the plan for that family; otherwise a single process is
            // rendered.
            uint self = (uint)Process.GetCurrentProcess().Id;
            ConfirmForm form;
            if (family != null)
                form = ConfirmForm.ForPlan(KillPlanner.Build(Probe.Families(Probe.Take()), family, 0, 0, self, ProcFacts.Real()));
            else
            {
                List<TaskRow> rows;
                using (var scanner = new TaskScanner()) rows = scanner.Scan();
                // Uses the requested PID if it exists; otherwise the process using the most
                // memory, other than this one.
                TaskRow row = rows.FirstOrDefault(r => r.Pid == selectPid) ?? Sort(rows.Where(r => r.Pid != self).ToList(), 2, true).FirstOrDefault();
                // Exit code 2 means there was no process to show.
                if (row == null) { Console.Error.WriteLine("confirm: процесс не найден"); return 2; }
                int count = 1;
                List<string> skipped = null;
                if (action == "tree") TreeOf(row, rows, self, out count, out skipped);
                // With no action given, the kill confirmation is rendered.
                form = ConfirmForm.For(action ?? "kill", row, count, skipped);
            }
            using (form)
            {
                form.PrepareRender(Theme.Make(dark), scale);
                // The width is the form's DIP width times the scale, rounded.
                int width = (int)Math.Round(form.WidthDip * scale), height;
                // A 1×1 bitmap at the target DPI is used only to measure. MaxHeightDip 600 at
                // scale 1.5 caps the height at 900 px; 0 leaves it effectively unbounded.
                using (var probe = new Bitmap(1, 1))
                {
                    probe.SetResolution(96 * scale, 96 * scale);
                    using (Graphics g = Graphics.FromImage(probe))
                        height = form.FitHeight(g, width, MaxHeightDip > 0 ? (int)Math.Round(MaxHeightDip * scale) : int.MaxValue / 2);
                }
                using (var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                {
                    bmp.SetResolution(96 * scale, 96 * scale);
                    using (Graphics g = Graphics.FromImage(bmp)) form.Render(g, width, height);
                    // With ScrollEnd the form is scrolled to its end and painted again over the
                    // same bitmap, so the saved image shows the last lines.
                    if (ScrollEnd == 1) { form.ScrollToEnd(); using (Graphics g = Graphics.FromImage(bmp)) form.Render(g, width, height); }
                    bmp.Save(outPath, ImageFormat.Png);
                }
                // The head line goes to standard output after the PNG is saved; the method returns
                // 0.
                Console.Out.WriteLine(form.Head);
            }
            return 0;
        }
    }
}
