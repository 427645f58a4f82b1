/*
 * Builds the owner-drawn confirmation dialog shown before a process is closed or killed, with its
 * text filled in by two factory methods. `For` covers a single process action and `ForPlan` covers
 * a kill plan. All layout is computed, not held in controls. `Content` and `Footer` each run in a
 * measure mode that returns a height and a draw mode that paints. `OnHandleCreated` sizes the
 * window from a measure pass. `Render` lays out a scrolled, clipped content area above a fixed
 * footer and records the button rectangles. The keyboard and mouse handlers turn keys and those
 * rectangles into a `DialogResult`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace CynoRen.MemGuard {
    internal sealed class ConfirmForm : ToolForm {
        /// <summary>
        /// Chooses the confirm button's style code: 2 when set, 1 otherwise, in both the layout
        /// measure and the draw.
        /// </summary>
        public bool Danger;
        /// <summary>
        /// Replaces the Cancel/confirm pair with a single acknowledge button; Enter, Space or a
        /// click on it then yield `DialogResult.OK` instead of Yes.
        /// </summary>
        public bool InfoOnly;
        /// <summary>
        /// Vertical scroll offset of the content area in pixels, clamped to 0..contentH-viewH by
        /// `ScrollBy` and again on each `Render`.
        /// </summary>
        private int scrollY;
        private int contentH;
        private int viewH;
        private int lastLineBottom;
        /// <summary>
        /// Which footer button has keyboard focus: 0 is Cancel, 1 is confirm. It starts at 0, so
        /// Enter alone cancels until the user presses Tab or an arrow key.
        /// </summary>
        private int focus;
        private Rectangle cancelRect;
        private Rectangle okRect;

        /// <summary>
        /// These read-only accessors expose the values left by the most recent layout and paint
        /// pass.
        /// </summary>
        internal int ScrollY { get { return scrollY; } }
        internal int ViewHeight { get { return viewH; } }
        internal int ContentHeight { get { return contentH; } }
        internal int LastLineBottom { get { return lastLineBottom; } }
        internal Rectangle OkRect { get { return okRect; } }
        internal Rectangle CancelRect { get { return cancelRect; } }
        public string Head = "", Info = "", PathText = "", Body = "", Warning = "";
        public string Summary = "", ConfirmLabel = "";
        public int WidthDip = 500;
        /// <summary>
        /// Extra detail lines shown after the warning, each a text plus a style code compared
        /// against `KillPlanner.LineStyle` values to pick the font and colour.
        /// </summary>
        public readonly List<Tuple<string, int>> Lines = new List<Tuple<string, int>>();

        public ConfirmForm() {
            Text = "MemGuard — подтверждение";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
        }

        /// <summary>
        /// Convenience overload that passes no list of skipped processes.
        /// </summary>
        public static ConfirmForm For(string action, TaskRow r, int treeCount) {
            return For(action, r, treeCount, null);
        }

        /// <summary>
        /// Action "closekill", "close" and "tree" get their own wording; any other action string
        /// falls through to the plain kill text. `treeCount` is only used by "tree".
        /// </summary>
        public static ConfirmForm For(string action, TaskRow r, int treeCount,
                                      IList<string> skipped) {
            var f = new ConfirmForm();
            var ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
            // A `Created` of 0 is shown as unknown; otherwise it is treated as a UTC FILETIME and
            // shown in local time.
            string started = r.Created == 0 ? "неизвестно"
                : DateTime.FromFileTimeUtc(r.Created).ToLocalTime().ToString("dd.MM HH:mm", ru);
            f.Info = string.Format(ru, "PID {0} · память {1} · запущен {2} · окон {3}{4}",
                r.Pid, TaskActions.Mb(r.Private), started, r.Windows, r.Hung ? " · не отвечает" : "");
            f.PathText = r.Path ?? "путь не виден";
            f.Warning = TaskGuard.Warning(r.Name, r.Family) ?? "";
            if (action == "closekill") {
                f.Head = "Закрыть «" + r.Name + "», а если не закроется — снять?";
                f.Body = "Окнам процесса сразу уйдёт команда «закрыть» — как крестик в каждом окне. " +
                    "Если через 10 с процесс ещё работает, он будет снят без сохранения. " +
                    "Снимается только этот экземпляр (номер и время запуска сверяются).";
                f.ConfirmLabel = "Закрыть, через 10 с снять";
                f.Danger = true;
            } else if (action == "close") {
                f.Head = "Закрыть «" + r.Name + "»?";
                f.Body = "Окнам процесса уйдёт команда «закрыть» — как крестик в каждом окне. " +
                    "Программа сможет сохранить данные или спросить вас. " +
                    "Если она зависла, команда может не дойти: тогда «Снять задачу».";
                f.ConfirmLabel = "Закрыть";
                f.Danger = false;
            } else if (action == "tree") {
                f.Head = "Снять «" + r.Name + "» вместе с дочерними?";
                f.Body = string.Format(ru,
                    "Будут завершены сразу {0} проц.: сам процесс и все, что он запустил " +
                    "(дочерние снимаются раньше родителя). Ничего не сохраняется: несохранённые данные в них пропадут.",
                    treeCount);
                f.ConfirmLabel = string.Format(ru, "Снять {0} проц.", treeCount);
                f.Danger = true;
                // Protected children are listed as detail lines with style code 1, capped at 8
                // names. For example, 11 skipped gives a header, 8 bullets and a line for the
                // remaining 3.
                if (skipped != null && skipped.Count > 0) {
                    f.Summary = string.Format(ru, "Будет снято: {0} проц.", treeCount);
                    f.Lines.Add(Tuple.Create(string.Format(ru,
                        "Пропущено {0} — защищены, снимать их MemGuard не будет:",
                        skipped.Count), 1));
                    foreach (var n in System.Linq.Enumerable.Take(skipped, 8))
                        f.Lines.Add(Tuple.Create("• " + n, 1));
                    if (skipped.Count > 8)
                        f.Lines.Add(Tuple.Create(string.Format(ru, "и ещё {0}", skipped.Count - 8), 1));
                }
            } else {
                f.Head = "Снять задачу «" + r.Name + "»?";
                // The wording depends on whether the process has windows, since only then is a
                // close command sent before the forced kill.
                f.Body = r.Windows > 0
                    ? "Сначала окнам уйдёт команда «закрыть»; если через 3 с процесс ещё работает, он будет завершён без сохранения — несохранённые данные пропадут."
                    : "Процесс будет завершён сразу, без сохранения: несохранённые данные в нём пропадут. Это для программы, которая зависла и не закрывается обычным способом.";
                f.ConfirmLabel = "Снять задачу";
                f.Danger = true;
            }
            return f;
        }

        /// <summary>
        /// Builds the dialog from a kill plan, using a wider default width. Counts on the confirm
        /// button come from the plan's doable items, while the header figures come from all items.
        /// </summary>
        public static ConfirmForm ForPlan(KillPlan plan) {
            var f = new ConfirmForm { WidthDip = 560 };
            var ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
            var doable = plan.Doable.ToList();
            // With a single process, the header names that item and its PID. Otherwise it shows
            // the plan title with totals summed over every item.
            if (plan.SingleProcess) {
                var item = plan.Items[0];
                f.Head = "Снять «" + item.Name + "» (PID " + item.Pid + ")?";
                f.Info = string.Format(ru, "семья «{0}» · память {1} · окон {2}",
                    item.Family, TaskActions.Mb(item.Private), item.Windows)
                    + (item.Owner.Length > 0 ? " · обслуживает «" + item.Owner + "»" : "");
            } else {
                f.Head = "Снять «" + plan.Title + "»?";
                f.Info = string.Format(ru, "{0} проц. · {1} · окон {2}",
                    plan.Items.Count, TaskActions.Mb((ulong)plan.Items.Sum(i => (double)i.Private)),
                    plan.Items.Sum(i => i.Windows));
            }
            f.Body = plan.Consequence;
            // The first Summary-style line moves into the footer `Summary`. Any later Summary
            // lines stay in `Lines`, where `Content` draws them bold.
            foreach (var line in KillPlanner.Lines(plan)) {
                if (line.Item2 == (int)KillPlanner.LineStyle.Summary && f.Summary.Length == 0)
                    f.Summary = line.Item1;
                else
                    f.Lines.Add(line);
            }
            // Shows only the first non-null warning among the doable items, or none.
            f.Warning = doable.Select(i => TaskGuard.Warning(i.Name, i.Family)).Where(w => w != null)
                .FirstOrDefault() ?? "";
            f.ConfirmLabel = doable.Count == 1 ? "Снять" : string.Format(ru, "Снять {0} проц.", doable.Count);
            f.Danger = true;
            return f;
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Sizes the client area once the handle exists, limited to the working area of the
            // owner's screen or, without an owner, this form's screen.
            var work = (Owner != null ? Screen.FromControl(Owner) : Screen.FromControl(this)).WorkingArea;
            using (var g = CreateGraphics()) {
                // `frame` and `outer` are the non-client height and width, subtracted so the whole
                // window, borders included, fits inside the working area.
                int frame = Height - ClientSize.Height, outer = Width - ClientSize.Width;
                var width = Math.Min(D(WidthDip), work.Width - outer - D(32F));
                ClientSize = new Size(width, FitHeight(g, width, work.Height - frame - D(48F)));
            }
        }

        /// <summary>
        /// Returns the natural content-plus-footer height capped at `maxClient`, but never less
        /// than the footer plus a fixed minimum for the content area.
        /// </summary>
        internal int FitHeight(Graphics g, int width, int maxClient) {
            var footer = FooterHeight(g, width);
            return Math.Max(Math.Min(Arrange(g, width, false), maxClient), footer + D(120F));
        }

        /// <summary>
        /// Each wheel notch direction scrolls by a fixed step; only the sign of `Delta` is used,
        /// not its magnitude.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) {
            ScrollBy(-Math.Sign(e.Delta) * D(48F));
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// Positive `dy` scrolls down. The result is clamped so the view never scrolls past either
        /// end, and a repaint is requested.
        /// </summary>
        private void ScrollBy(int dy) {
            scrollY = Math.Max(0, Math.Min(Math.Max(0, contentH - viewH), scrollY + dy));
            Invalidate();
        }

        /// <summary>
        /// Sets an oversized offset that the next `Render` clamps to the bottom-most position.
        /// </summary>
        internal void ScrollToEnd() { scrollY = 1073741823; }

        protected override void OnKeyDown(KeyEventArgs e) {
            bool handled;
            var result = KeyResult(e.KeyCode, out handled);
            if (result != DialogResult.None) DialogResult = result;
            if (handled) e.Handled = true;
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Maps a key to a dialog result without touching `DialogResult` itself. `handled` is false
        /// only for keys it ignores.
        /// </summary>
        internal DialogResult KeyResult(Keys key, out bool handled) {
            handled = true;
            if (key == Keys.Escape) return DialogResult.No;
            // In InfoOnly mode, Enter and Space close with OK before any focus logic runs.
            if (InfoOnly && (key == Keys.Return || key == Keys.Space)) return DialogResult.OK;
            // With two buttons, Tab, Left and Right all just toggle focus.
            if (key == Keys.Tab || key == Keys.Left || key == Keys.Right) {
                focus = 1 - focus;
                Invalidate();
                return DialogResult.None;
            }
            if (key == Keys.Return || key == Keys.Space) return focus == 1 ? DialogResult.Yes : DialogResult.No;
            // Up/Down scroll by a fixed step. PageDown/PageUp (`Next`/`Prior`) scroll by the view
            // height less one step, but at least one step. Home/End scroll by an oversized amount
            // that `ScrollBy` clamps to the ends.
            if (key == Keys.Down || key == Keys.Up)
                ScrollBy((key == Keys.Down ? 1 : -1) * D(40F));
            else if (key == Keys.Next || key == Keys.Prior)
                ScrollBy((key == Keys.Next ? 1 : -1) * Math.Max(D(40F), viewH - D(40F)));
            else if (key == Keys.Home || key == Keys.End)
                ScrollBy(key == Keys.End ? 1073741823 : -1073741823);
            else { handled = false; return DialogResult.None; }
            return DialogResult.None;
        }

        /// <summary>
        /// Routes navigation and Enter keys to `OnKeyDown` so the form's own logic handles them,
        /// rather than default dialog handling. Masking with `Keys.KeyCode` drops Shift, so
        /// Shift+Tab toggles focus just like Tab.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData) {
            switch (keyData) {
            case Keys.Tab: case Keys.Shift | Keys.Tab:
            case Keys.Left: case Keys.Right:
            case Keys.Return:
            case Keys.Up: case Keys.Down:
            case Keys.PageUp: case Keys.PageDown: case Keys.Home: case Keys.End:
                OnKeyDown(new KeyEventArgs(keyData & Keys.KeyCode));
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        /// <summary>
        /// The hit key comes from the rectangles that `Footer` registered during the last paint.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e) {
            DialogResult result = ClickResult(e.Button, HitAt(e.Location));
            if (result != DialogResult.None) DialogResult = result;
            base.OnMouseClick(e);
        }

        /// <summary>
        /// Only left clicks count. "ok" yields OK in InfoOnly mode and Yes otherwise, and "cancel"
        /// yields No.
        /// </summary>
        internal DialogResult ClickResult(MouseButtons button, string hit) {
            if (button != MouseButtons.Left) return DialogResult.None;
            if (hit == "ok") return InfoOnly ? DialogResult.OK : DialogResult.Yes;
            if (hit == "cancel") return DialogResult.No;
            return DialogResult.None;
        }

        protected override void OnPaint(PaintEventArgs e) {
            Render(e.Graphics, ClientSize.Width, ClientSize.Height);
        }

        /// <summary>
        /// The content is measured first at offset 0, so the scroll offset can be re-clamped for
        /// the current size before the scrolled draw. This also settles any oversized value from
        /// `ScrollToEnd` or Home/End.
        /// </summary>
        public void Render(Graphics g, int width, int height) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (var bg0 = new SolidBrush(th.Bg)) g.FillRectangle(bg0, 0, 0, width, height);
            // The hit list is rebuilt on each paint, so clicks always match the latest button
            // positions.
            hits.Clear();
            var footer = FooterHeight(g, width);
            viewH = Math.Max(0, height - footer);
            // measure pass only
            contentH = Content(g, width, 0, false);
            scrollY = Math.Max(0, Math.Min(Math.Max(0, contentH - viewH), scrollY));
            var gs = g.Save();
            // Clipping to the view keeps scrolled content from drawing over the footer.
            g.SetClip(new Rectangle(0, 0, width, viewH));
            Content(g, width, -scrollY, true);
            g.Restore(gs);
            // The thumb height is proportional to the visible fraction. For example, with barH
            // 284, viewH 300 and contentH 600, thumbH is 142 unless that is below the minimum. At
            // scrollY 150 of a maximum 300, the thumb sits (284-142)/2 = 71 below the track start.
            if (contentH > viewH && viewH > D(24F)) {
                var barH = viewH - D(16F);
                var thumbH = Math.Max(D(28F), barH * viewH / contentH);
                var thumbY = D(8F) + (barH - thumbH) * scrollY / Math.Max(1, contentH - viewH);
                using (var bar = PaintedForm.Round(new Rectangle(width - D(9F), thumbY, D(5F), thumbH), D(2F)))
                    g.FillPath(BrushOf(Color.FromArgb(140, th.Muted)), bar);
            }
            // Repaints the footer background over anything drawn below `viewH`, then draws a
            // separator line at the boundary.
            g.FillRectangle(BrushOf(th.Bg), 0, viewH, width, height - viewH);
            using (var pen = new Pen(th.Line, Math.Max(1F, k)))
                g.DrawLine(pen, 0, viewH, width, viewH);
            Footer(g, width, viewH, true);
        }

        /// <summary>
        /// Total natural height: unscrolled content plus footer, both in measure mode.
        /// </summary>
        private int Arrange(Graphics g, int width, bool draw) {
            return Content(g, width, 0, false) + FooterHeight(g, width);
        }

        public int MeasureHeight(Graphics g, int width) {
            return Arrange(g, width, false);
        }

        private int FooterHeight(Graphics g, int width) {
            return Footer(g, width, 0, false);
        }

        /// <summary>
        /// Lays out the footer starting at `top` and returns its height relative to `top`. The
        /// optional summary comes first, then the button row. The confirm button is aligned to the
        /// right edge and Cancel sits a gap to its left.
        /// </summary>
        private int Footer(Graphics g, int width, int top, bool draw) {
            var pad = D(20F);
            var left = pad;
            var w = width - 2 * pad;
            var gap = D(12F);
            var y = top + D(12F);
            var textFlags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            if (Summary.Length > 0) {
                if (draw) PaintedForm.DrawWrapped(g, Summary, fBold, th.OkText, left, y, w);
                y += TextRenderer.MeasureText(g, Summary, fBold, new Size(w, Int32.MaxValue), textFlags).Height + D(10F);
            }
            var confirmW = ButtonWidth(g, ConfirmLabel, Danger ? 2 : 1);
            var cancelW = ButtonWidth(g, "Отмена", 0);
            int by = y;
            if (draw && InfoOnly) {
                okRect = Button(g, "Понятно", left + w - ButtonWidth(g, "Понятно", 1), by, 1, hover == "ok", true, true);
                hits.Add(new KeyValuePair<Rectangle, string>(okRect, "ok"));
                PaintedForm.DrawText(g, "Esc или Enter — закрыть", fSmall, th.Muted, left, by + D(8F));
            } else if (draw) {
                okRect = Button(g, ConfirmLabel, left + w - confirmW, by, Danger ? 2 : 1,
                    hover == "ok", true, focus == 1);
                cancelRect = Button(g, "Отмена", okRect.X - cancelW - D(12F), by, 0, hover == "cancel", true, focus == 0);
                hits.Add(new KeyValuePair<Rectangle, string>(okRect, "ok"));
                hits.Add(new KeyValuePair<Rectangle, string>(cancelRect, "cancel"));
                // The scroll hint is shown only when the content overflows the view.
                PaintedForm.DrawText(g, contentH > viewH
                    ? "Esc — отмена · Tab — выбор · колесо и ↑↓ — подробности"
                    : "Esc — отмена · Tab — выбор", fSmall, th.Muted, left, by + D(8F));
            }
            return by + PaintedForm.Measure(g, "Ag", fBold).Height + gap + pad - top;
        }

        /// <summary>
        /// Lays out head, info, optional path, body, warning box and detail lines top to bottom.
        /// `dy` shifts drawing for scrolling; the returned height subtracts `dy`, so it is the same
        /// for any scroll offset.
        /// </summary>
        private int Content(Graphics g, int width, int dy, bool draw) {
            int pad = D(20F), x = pad, w = width - 2 * pad - D(8F), y = pad + dy;
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            Func<string, Font, int> h = (t, f) => TextRenderer.MeasureText(g, t, f, new Size(w, Int32.MaxValue), flags).Height;
            if (draw) PaintedForm.DrawWrapped(g, Head, fHead, th.Text, x, y, w);
            y += h(Head, fHead) + D(10F);
            if (draw) PaintedForm.DrawWrapped(g, Info, fSmall, th.Muted, x, y, w);
            y += h(Info, fSmall) + D(4F);
            if (PathText.Length > 0) {
                if (draw) PaintedForm.DrawWrapped(g, PathText, fSmall, th.Muted, x, y, w);
                y += h(PathText, fSmall);
            }
            y += D(14F);
            if (Body.Length > 0) {
                if (draw) PaintedForm.DrawWrapped(g, Body, fText, th.Text, x, y, w);
                y += h(Body, fText) + D(14F);
            }
            if (Warning.Length > 0) {
                // The warning is measured narrower than the column, matching its left accent bar
                // and inner padding, plus vertical padding inside the box.
                int wh = TextRenderer.MeasureText(g, Warning, fBold, new Size(w - D(28F), Int32.MaxValue), flags).Height + D(20F);
                if (draw) {
                    var wrc = new Rectangle(x, y, w, wh);
                    using (var back = PaintedForm.Round(wrc, D(8F))) g.FillPath(BrushOf(th.ChipFill(th.BadText)), back);
                    using (var edge = PaintedForm.Round(new Rectangle(x, y, D(4F), wh), D(2F))) g.FillPath(BrushOf(Theme.Bad), edge);
                    PaintedForm.DrawWrapped(g, Warning, fBold, th.BadText, x + D(16F), y + D(10F), w - D(28F));
                }
                y += wh + D(14F);
            }
            if (Lines.Count > 0) {
                foreach (var ln in Lines) {
                    var f = ln.Item2 == (int)KillPlanner.LineStyle.Summary ? fBold : fSmall;
                    Color col = ln.Item2 == (int)KillPlanner.LineStyle.Summary ? th.OkText
                        : ln.Item2 == (int)KillPlanner.LineStyle.Blocking ? th.BadText
                        : ln.Item2 == (int)KillPlanner.LineStyle.Muted ? th.Muted : th.Text;
                    if (draw) PaintedForm.DrawWrapped(g, ln.Item1, f, col, x, y, w);
                    y += h(ln.Item1, f) + D(6F);
                }
                // Records where the last detail line ends, in unscrolled content coordinates,
                // excluding the trailing spacing; it is updated only during the draw pass.
                if (draw) lastLineBottom = y - D(6F) - dy;
                y += D(2F);
            }
            return y - dy + D(8F);
        }
    }
}
