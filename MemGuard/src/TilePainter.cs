/*
 * Lays out and paints six dashboard tiles, each with a caption, a main value, a status sign with
 * state text, and optional sub, reason and quality lines. Compose both measures and draws a tile.
 * RequiredHeight and RowHeights run it with drawing off against the sample tiles from Cases, so
 * row heights depend on width, fonts and scale rather than on live data; Paint runs it with
 * drawing on. CanThree and RowHeights inform the column choice and row sizes, which LayoutRows
 * turns into rectangles. Text the brand font can't cover is split into runs by BrandFonts and laid
 * out piece by piece by LayoutRuns, with per-face fallback fonts, wrapping and ellipsis.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
namespace CynoRen.MemGuard
{
    internal static class TilePainter
    {
        /// <summary>
        /// Every layout and sizing method assumes exactly this many tiles; with more columns than a
        /// row needs, the last row has empty slots.
        /// </summary>
        const int TileCount = 6;
        /// <summary>
        /// Equal-height grid. Rows are ceil(TileCount / columns), and integer division spreads
        /// leftover pixels across columns. Example: width 300, 3 columns, gap 10 gives columns
        /// [0,93), [103,196) and [206,300), so the last column ends exactly at the area's right
        /// edge.
        /// </summary>
        public static Rectangle[] Layout(Rectangle area, int columns, int gap)
        {
            var result = new Rectangle[TileCount];
            int rows = (TileCount + columns - 1) / columns;
            int height = (area.Height - gap * (rows - 1)) / rows;
            for (int index = 0; index < TileCount; index++)
            {
                int column = index % columns;
                int row = index / columns;
                int left = area.X + (area.Width + gap) * column / columns;
                int right = area.X + (area.Width + gap) * (column + 1) / columns - gap;
                result[index] = new Rectangle(left, area.Y + row * (height + gap), right - left, height);
            }
            return result;
        }
        /// <summary>
        /// Severity 2 and above maps to the bad colour, 1 to warning and 0 to ok. Any negative
        /// value means unknown and maps to muted. High contrast mode overrides all of these with
        /// the system text colour.
        /// </summary>
        internal static Color TileText(Theme th, int sev)
        {
            if (SystemInformation.HighContrast) return SystemColors.ControlText;
            return sev >= 2 ? th.BadText : (sev == 1 ? th.WarnText : (sev == 0 ? th.OkText : th.Muted));
        }
        /// <summary>
        /// The background index is sev + 1, clamped to 0..3. So -1 or less selects the first entry,
        /// 0 the second, 1 the third and 2 or more the last. Light and dark themes use parallel
        /// four-entry tables.
        /// </summary>
        internal static Color TileFill(Theme th, int sev)
        {
            if (SystemInformation.HighContrast) return SystemColors.Control;
            string[] light = { "#F3F3F4", "#EEF3F1", "#F5F2EC", "#F8EFEE" };
            string[] dark = { "#2C323A", "#263237", "#303231", "#322F35" };
            return ColorTranslator.FromHtml((th.Dark ? dark : light)[Math.Max(0, Math.Min(3, sev + 1))]);
        }
        /// <summary>
        /// Same mapping as TileText, except severity 0 uses the theme's ordinary text colour rather
        /// than the ok colour, and high contrast is not honoured.
        /// </summary>
        public static Color SevText(Theme th, int sev) { return sev >= 2 ? th.BadText : (sev == 1 ? th.WarnText : (sev == 0 ? th.Text : th.Muted)); }
        static Color SevFill(Theme th, int sev) { return sev >= 2 ? Theme.Bad : (sev == 1 ? Theme.Warn : (sev == 0 ? th.Accent : th.Muted)); }
        /// <summary>
        /// Wrapped height rounded up, or 0 for null or empty text. This lets an absent caption take
        /// no space. The width is clamped to 1 so a collapsed tile still measures.
        /// </summary>
        static int H(Graphics g, string s, Font font, int width)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            return (int)Math.Ceiling(g.MeasureString(s, font, Math.Max(1, width), FullWrap).Height);
        }
        /// <summary>
        /// Measures by composing into a tall virtual rectangle with a light theme and drawing
        /// switched off. Because it runs the same code as painting, the measured height matches
        /// what Paint lays out.
        /// </summary>
        public static int RequiredHeight(Graphics g, int width, DTile t, FontKit fk, float k) { return Compose(g, new Rectangle(0, 0, width, 10000), t, Theme.Make(false), fk, k, false); }
        /// <summary>
        /// The number wins when present. Otherwise Text is used only for a known severity (0 or
        /// more). If both are missing, an em dash is shown.
        /// </summary>
        static string MainValue(DTile t) { return t.Number ?? (t.Sev >= 0 ? t.Text : null) ?? "—"; }
        /// <summary>
        /// Drawing and measuring share every step and advance y identically, so the returned height
        /// is exact in both modes. The result is the content height plus the top and bottom
        /// padding, including the gap left after the last block.
        /// </summary>
        static int Compose(Graphics g, Rectangle r, DTile t, Theme th, FontKit fk, float k, bool draw)
        {
            int pad = (int)Math.Round(6 * k);
            int gap = Math.Max(1, (int)Math.Round(2 * k));
            int width = Math.Max(1, r.Width - 2 * pad);
            int x = r.X + pad, y = r.Y + pad;
            Color fill = TileFill(th, t.Sev);
            Color muted = SystemInformation.HighContrast ? SystemColors.ControlText : th.Muted;
            if (draw)
                using (GraphicsPath path = PaintedForm.Round(r, (int)Math.Round(8 * k)))
                using (var brush = new SolidBrush(fill))
                    g.FillPath(brush, path);
            int captionHeight = H(g, t.Caption, fk.Caption, width);
            if (draw) Text(g, t.Caption, fk.Caption, muted, new RectangleF(x, y, width, captionHeight), FullWrap, false, "tile:" + t.Id + ":caption", muted);
            y += captionHeight + gap;
            string value = MainValue(t);
            // An explicit state text takes precedence over the text derived from severity.
            string state = t.StateText.Length > 0 ? t.StateText : DTiles.Status(t.Sev, t.Text);
            // Natural single-line width of the value, plus 2 px of slack, decides whether it can
            // sit at the right of the state line.
            int valueWidth = (int)Math.Ceiling(g.MeasureString(value, fk.Number, PointF.Empty, StringFormat.GenericTypographic).Width) + 2;
            int valueHeight = H(g, value, fk.Number, width);
            int sign = (int)Math.Round(20 * k);
            int stateWidth = width - valueWidth - sign - 3 * gap;
            // Value and state share one line only if the space left for the state is wider than
            // 32·k and the wrapped state fits within one value or sign height. Example at k = 1:
            // width 200, value 50, sign 20, gap 2 leaves 200 − 50 − 20 − 6 = 124 for the state.
            bool sameLine = stateWidth > (int)Math.Round(32 * k) && H(g, state, fk.Body, stateWidth) <= Math.Max(valueHeight, sign) + gap;
            // Stacked layout gives the state the full width minus the sign, so it may wrap onto
            // several lines.
            int stateHeight = sameLine ? Math.Max(valueHeight, sign) : H(g, state, fk.Body, Math.Max(1, width - sign - gap));
            // A NumberSev of -2 is a sentinel meaning "use the tile's severity"; any other value
            // colours the value independently.
            int valueSev = t.NumberSev == -2 ? t.Sev : t.NumberSev;
            RectangleF valueRect = sameLine ? new RectangleF(x + width - valueWidth, y, valueWidth, valueHeight) : new RectangleF(x, y, width, valueHeight);
            if (draw)
            {
                Color valueColor = TileText(th, valueSev);
                // Contrast ratios below 4.5 get a card-coloured backing behind the value, so the
                // coloured number stays readable on the tinted fill.
                if (!SystemInformation.HighContrast && Theme.Contrast(valueColor, fill) < 4.5)
                    using (var card = new SolidBrush(th.Card)) g.FillRectangle(card, valueRect);
                using (var brush = new SolidBrush(valueColor)) g.DrawString(value, fk.Number, brush, valueRect, sameLine ? Right : FullWrap);
            }
            // On a shared line the state is drawn at the same y as the value. Only the stacked
            // layout moves down.
            if (!sameLine) y += valueHeight + gap;
            // Centres the sign vertically against the state block, never placing it above the
            // block's top.
            var signRect = new RectangleF(x, y + Math.Max(0f, (stateHeight - sign) / 2f), sign, sign);
            if (draw)
            {
                DrawSign(g, signRect, t.Sev, TileText(th, t.Sev), fk, k);
                Text(g, state, fk.Body, TileText(th, t.Sev), new RectangleF(x + sign + gap, y, sameLine ? stateWidth : Math.Max(1, width - sign - gap), stateHeight), FullWrap, false, "tile:" + t.Id + ":state", muted);
            }
            y += stateHeight + gap;
            if (t.Sub.Length > 0)
            {
                // Foreign sub text, such as a device name, gets a fixed two-caption-line box and
                // word ellipsis. Its height then doesn't depend on font fallback, and overflow is
                // trimmed. Other sub text is measured with full wrapping.
                int subHeight = t.ForeignSub ? (int)Math.Ceiling(fk.Caption.GetHeight(g) * 2f) : H(g, t.Sub, fk.Caption, width);
                if (draw) Text(g, t.Sub, fk.Caption, muted, new RectangleF(x, y, width, subHeight), t.ForeignSub ? Wrap : FullWrap, t.ForeignSub, "tile:" + t.Id + ":sub", muted);
                y += subHeight + gap;
            }
            if (t.Reason.Length > 0)
            {
                int reasonHeight = H(g, t.Reason, fk.Body, width);
                // Same -2 sentinel as NumberSev: the reason inherits the tile's severity unless it
                // sets its own.
                int reasonSev = t.ReasonSev == -2 ? t.Sev : t.ReasonSev;
                if (draw) Text(g, t.Reason, fk.Body, TileText(th, reasonSev), new RectangleF(x, y, width, reasonHeight), FullWrap, false, "tile:" + t.Id + ":reason", muted);
                y += reasonHeight + gap;
            }
            // Quality text equal to the state text is skipped, so the same sentence is not shown
            // twice.
            if (t.QualityText.Length > 0 && t.QualityText != state)
            {
                int qualityHeight = H(g, t.QualityText, fk.Body, width);
                if (draw) Text(g, t.QualityText, fk.Body, muted, new RectangleF(x, y, width, qualityHeight), FullWrap, false, "tile:" + t.Id + ":quality", muted);
                y += qualityHeight + gap;
            }
            return y - r.Y + pad;
        }
        /// <summary>
        /// Each row's height is the tallest required height over its tiles and all their sample
        /// cases. The tile width mirrors the column split in LayoutRows, though it rounds once
        /// instead of per column.
        /// </summary>
        public static int[] RowHeights(Graphics g, int width, int columns, int gap, FontKit fk, float k)
        {
            int tileWidth = Math.Max(1, (width - (columns - 1) * gap) / columns);
            var result = new int[(TileCount + columns - 1) / columns];
            for (int i = 0; i < TileCount; i++) result[i / columns] = Math.Max(result[i / columns], Cases(i).Max(t => RequiredHeight(g, tileWidth, t, fk, k)));
            return result;
        }
        // The three-wide arrangement is only a choice when every main value in every sample state fits.
        public static bool CanThree(Graphics g, int width, int gap, FontKit fk, float k)
        {
            // Per-column width minus a 16·k margin. Example: width 330, gap 15, k 1 gives (330 −
            // 30) / 3 − 16 = 84.
            int inner = (width - 2 * gap) / 3 - (int)Math.Round(16 * k);
            return inner > 0 && Enumerable.Range(0, TileCount).All(i => Cases(i).All(t => g.MeasureString(MainValue(t), fk.Number, PointF.Empty, StringFormat.GenericTypographic).Width <= inner));
        }
        /// <summary>
        /// Column edges follow the same formula as Layout, but each row takes its own height from
        /// heights. Slots past TileCount are skipped. If heights has fewer entries than rows, the
        /// remaining tiles keep an empty rectangle, which Paint ignores.
        /// </summary>
        public static Rectangle[] LayoutRows(Rectangle area, int columns, int gap, int[] heights)
        {
            var result = new Rectangle[TileCount]; int y = area.Y;
            for (int row = 0; row < heights.Length; row++)
            {
                for (int column = 0; column < columns; column++) { int index = row * columns + column; if (index >= TileCount) break; int left = area.X + (area.Width + gap) * column / columns, right = area.X + (area.Width + gap) * (column + 1) / columns - gap; result[index] = new Rectangle(left, y, right - left, heights[row]); }
                y += heights[row] + gap;
            }
            return result;
        }
        // Sample tiles in both languages with the widest values and every state, used to size the layout.
        static IEnumerable<DTile> Cases(int index)
        {
            foreach (bool en in new[] { false, true })
            {
                string cap = index == 0 ? (en ? "Processor" : "Процессор") : index == 1 ? (en ? "Memory" : "Память") : index == 4 ? (en ? "Temperature" : "Температура") : index >= 5 ? (en ? "Drive" : "Диск") : (en ? "Graphics card 2" : "Видеокарта 2");
                string[] states = { en ? "Normal" : "Норма", en ? "Attention" : "Внимание", en ? "Critical" : "Критично", en ? "Data is out of date" : "Данные устарели", en ? "Checking" : "Проверяем", en ? "No data" : "Нет данных" };
                foreach (string state in states) yield return new DTile { Caption = cap, Number = index == 5 ? "9999999999 GB" : "100%", StateText = state, Sub = (index == 1 || index == 5) ? (en ? "999999 of 999999 GB" : "999999 из 999999 ГБ") : "Full device name", ForeignSub = index != 1 && index != 5, Sev = 0 };
                if (index == 1)
                {
                    string[] reasons = { en ? "Committed-memory warning still active" : "Предупреждение по выделенной памяти ещё действует", en ? "Committed to programs 100%" : "Выделено программам 100 %", en ? "Physical memory in use 100%" : "Занята физическая память 100%" };
                    foreach (string reason in reasons)
                    {
                        yield return new DTile { Caption = cap, Number = "100%", StateText = en ? "Critical" : "Критично", Sub = en ? "999999 of 999999 GB" : "999999 из 999999 ГБ", Reason = reason, Sev = 2 };
                        yield return new DTile { Caption = cap, Number = "—", StateText = en ? "Critical" : "Критично", Reason = reason, QualityText = en ? "Physical memory: no data" : "Физическая память: нет данных", Sev = 2 };
                    }
                    yield return new DTile { Caption = cap, Number = "25%", StateText = en ? "Some data is unavailable" : "Часть данных недоступна", QualityText = en ? "Some data is unavailable" : "Часть данных недоступна", Sub = en ? "999999 of 999999 GB" : "999999 из 999999 ГБ" };
                }
                if (index == 2 || index == 3)
                {
                    yield return new DTile { Caption = cap, Number = en ? "Less than 1%" : "Меньше 1%", StateText = en ? "Normal" : "Норма", Sub = "Full device name", ForeignSub = true, Sev = 0 };
                    yield return new DTile { Caption = cap, Number = "0%", StateText = en ? "Normal" : "Норма", Reason = en ? "Resting" : "Отдыхает", Sub = "Full device name", ForeignSub = true, Sev = 0 };
                    string[] details = { en ? "No second graphics card detected" : "Вторая видеокарта не обнаружена", en ? "Could not read the graphics card list" : "Не удалось получить список видеокарт" };
                    foreach (string detail in details)
                        yield return new DTile { Caption = cap, Number = "—", StateText = detail };
                }
            }
        }
        public static void Paint(Graphics g, Rectangle r, DTile t, Theme th, FontKit fk, float k, int alpha)
        {
            // A zero or negative size means the tile has no slot in the current layout.
            if (r.Width <= 0 || r.Height <= 0) return;
            Compose(g, r, t, th, fk, k, true);
        }
        /// <summary>
        /// Inset by 2·k so the stroke stays inside the square. Severity 1 draws a triangle and
        /// everything else a circle. Inside it, 0 gets a check mark, 1 and above an exclamation bar
        /// and dot, and negative values a centred question mark. Strokes are at least 1.5 px wide.
        /// </summary>
        static void DrawSign(Graphics g, RectangleF r, int sev, Color color, FontKit fk, float k)
        {
            r.Inflate(-2 * k, -2 * k);
            using (var pen = new Pen(color, Math.Max(1.5f, 1.5f * k)))
            {
                if (sev == 1) g.DrawPolygon(pen, new[] { new PointF(r.Left + r.Width / 2f, r.Top), new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom) });
                else g.DrawEllipse(pen, r);
                float cx = r.Left + r.Width / 2f, cy = r.Top + r.Height / 2f;
                if (sev == 0) g.DrawLines(pen, new[] { new PointF(cx - 4 * k, cy), new PointF(cx - 1 * k, cy + 3 * k), new PointF(cx + 5 * k, cy - 4 * k) });
                else if (sev >= 1) { g.DrawLine(pen, cx, cy - 4 * k, cx, cy + 1 * k); g.DrawLine(pen, cx, cy + 4 * k, cx, cy + 5 * k); }
                else using (var b = new SolidBrush(color))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString("?", fk.Caption, b, r, sf);
            }
        }
        static readonly StringFormat Line = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
        /// <summary>
        /// Right-aligned single line with an ellipsis, used for the value when it shares the
        /// state's line.
        /// </summary>
        static readonly StringFormat Right = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Far, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
        /// <summary>
        /// Wrapped text trimmed at a word with an ellipsis, used for the fixed-height foreign sub
        /// line.
        /// </summary>
        static readonly StringFormat Wrap = new StringFormat(StringFormat.GenericTypographic) { Trimming = StringTrimming.EllipsisWord };
        /// <summary>
        /// No trimming, so measurements report the full wrapped height that the rest of the layout
        /// reserves.
        /// </summary>
        static readonly StringFormat FullWrap = new StringFormat(StringFormat.GenericTypographic) { Trimming = StringTrimming.None };
        // Fallback fonts are cached by family, size and unit, so every paint reuses one
        // instance per family instead of allocating one per styled run, and a dpi or size
        // change never hands back a stale font.
        static readonly Dictionary<string, Font> fallbackFonts = new Dictionary<string, Font>(StringComparer.Ordinal);

        /// <summary>
        /// Draws directly when the text is not foreign, the brand fonts aren't loaded, or they
        /// cover every character. Otherwise the text is split into runs tagged by element.
        /// Characters with no usable face use the escape colour, which defaults to c at alpha 150.
        /// </summary>
        public static void Text(Graphics g, string s, Font brand, Color c, RectangleF r, StringFormat f, bool foreign, string element, Color? escape = null)
        {
            using (var b = new SolidBrush(c))
            {
                if (!foreign || !BrandFonts.Ready || BrandFonts.Covers(s)) { g.DrawString(s, brand, b, r, f); return; }
                using (var escapeBrush = new SolidBrush(escape ?? Color.FromArgb(150, c)))
                    DrawRuns(g, BrandFonts.Runs(s, element), brand, b, escapeBrush, r, f);
            }
        }
        /// <summary>
        /// One wrapped word or unwrapped run, with the font chosen for it. Escape marks characters
        /// that no loaded face supports.
        /// </summary>
        sealed class Piece { public string Text; public Font Font; public bool Escape; }
        static Font FontOf(BrandFonts.Run run, Font brand)
        {
            // A run with no face, or flagged unsupported, falls back to the brand font itself.
            if (run.Face == null || run.Unsupported) return brand;
            return Fallback(run.Face, brand);
        }
        static void DrawRuns(Graphics g, List<BrandFonts.Run> runs, Font brand, Brush b, Brush escape, RectangleF r, StringFormat f)
        {
            using (var typo = new StringFormat(StringFormat.GenericTypographic))
            {
                // Trailing spaces must be measured so each word's advance includes its separator.
                typo.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                LayoutRuns(g, runs, brand, b, escape, r, f, typo, true);
            }
        }
        /// <summary>
        /// Counterpart of Text for measuring. Run layout uses a near-unbounded height so it never
        /// reaches a last-line ellipsis, and passes null brushes because nothing is drawn.
        /// </summary>
        internal static float TextHeight(Graphics g, string text, Font brand, int width, StringFormat format, bool foreign, string element)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            if (!foreign || !BrandFonts.Ready || BrandFonts.Covers(text)) return g.MeasureString(text, brand, Math.Max(1, width), format).Height;
            using (var typo = new StringFormat(StringFormat.GenericTypographic))
            {
                typo.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                return LayoutRuns(g, BrandFonts.Runs(text, element), brand, null, null, new RectangleF(0, 0, Math.Max(1, width), 1000000), format, typo, false);
            }
        }
        static float LayoutRuns(Graphics g, List<BrandFonts.Run> runs, Font brand, Brush b, Brush escape, RectangleF r, StringFormat f, StringFormat typo, bool draw)
        {
            // The line height grows to the tallest font used by any non-empty piece, so mixed
            // faces don't overlap between lines.
            bool wrap = (f.FormatFlags & StringFormatFlags.NoWrap) == 0; float bh = brand.GetHeight(g);
            var pieces = new List<Piece>();
            // Wrapped runs are split by whitespace first. Measuring with trailing spaces counts
            // the separator space a second time and makes words such as "is not" wrap apart.
            foreach (var run in runs)
            {
                string shown = run.Shown; Font font = FontOf(run, brand);
                if (!wrap) { pieces.Add(new Piece { Text = shown, Font = font, Escape = run.Unsupported }); continue; }
                int start = 0;
                // Cuts after each space, so a piece keeps its trailing space. For example, "is
                // not" becomes "is " and "not".
                for (int i = 1; i <= shown.Length; i++) if (i == shown.Length || shown[i - 1] == ' ') { pieces.Add(new Piece { Text = shown.Substring(start, i - start), Font = font, Escape = run.Unsupported }); start = i; }
                foreach (Piece p in pieces.Where(p => p.Text.Length > 0)) bh = Math.Max(bh, p.Font.GetHeight(g));
            }
            float whole = pieces.Sum(p => g.MeasureString(p.Text, p.Font, PointF.Empty, typo).Width);
            float x = r.X, y = r.Y;
            if (!wrap)
            {
                // Only unwrapped text is aligned as a whole, and it never starts left of the
                // rectangle.
                if (f.Alignment == StringAlignment.Far) x = Math.Max(r.X, r.Right - whole); else if (f.Alignment == StringAlignment.Center) x = Math.Max(r.X, r.X + (r.Width - whole) / 2);
                if (f.LineAlignment == StringAlignment.Center) y = r.Y + (r.Height - bh) / 2;
            }
            float lineX = x, penX = x; float ellipsis = g.MeasureString("…", brand, PointF.Empty, typo).Width;
            // widths includes each piece's trailing space and sets the advance. gapWidths omits it
            // and is used for fit tests, so a space may hang past the right edge.
            var widths = pieces.Select(p => p.Text.Length == 0 ? 0f : g.MeasureString(p.Text, p.Font, PointF.Empty, typo).Width).ToList();
            var gapWidths = pieces.Select((p, i) => p.Text.Length > 0 && p.Text[p.Text.Length - 1] == ' ' ? g.MeasureString(p.Text.TrimEnd(' '), p.Font, PointF.Empty, typo).Width : widths[i]).ToList();
            var tail = new float[pieces.Count + 1];
            // tail[i] is the width from piece i to the end of the text, counting the last piece
            // without its space. Example: "is " (15, or 11 trimmed) followed by "not" (18) gives
            // tail[1] = 18 and tail[0] = 33.
            for (int i = pieces.Count - 1; i >= 0; i--) tail[i] = tail[i + 1] == 0 ? gapWidths[i] : widths[i] + tail[i + 1];
            for (int index = 0; index < pieces.Count; index++)
            {
                var p = pieces[index]; if (p.Text.Length == 0) continue;
                // Breaks to a new line only when wrapping is on, the piece overflows, the line
                // already holds something, and another full line still fits below. An overlong
                // first word is therefore cut, not pushed endlessly.
                if (lineX + gapWidths[index] > r.Right + 0.5f && wrap && lineX > r.X && y + 2 * bh <= r.Bottom + 0.5f) { lineX = penX = r.X; y += bh; }
                bool lastLine = !wrap || !(y + 2 * bh <= r.Bottom + 0.5f);
                // On the last line, a piece is drawn only if the rest of the text fits or an
                // ellipsis still fits after it. Otherwise the piece is cut to a prefix, an
                // ellipsis is added after the last glyph (tracked by penX), and layout stops.
                if (lineX + gapWidths[index] <= r.Right + 0.5f && (!lastLine || lineX + tail[index] <= r.Right + 0.5f || lineX + gapWidths[index] + ellipsis <= r.Right + 0.5f))
                { if (draw) g.DrawString(p.Text, p.Font, p.Escape ? escape : b, lineX, y, typo); penX = lineX + gapWidths[index]; lineX += widths[index]; continue; }
                string cut = Prefix(g, p.Text, p.Font, typo, r.Right - ellipsis - lineX); if (cut.Length > 0) { if (draw) g.DrawString(cut, p.Font, p.Escape ? escape : b, lineX, y, typo); penX = lineX + g.MeasureString(cut, p.Font, PointF.Empty, typo).Width; }
                if (draw && penX + ellipsis <= r.Right + 0.5f) g.DrawString("…", brand, b, penX, y, typo);
                // The height used runs from the top to the bottom of the current line.
                return y - r.Y + bh;
            }
            return y - r.Y + bh;
        }
        /// <summary>
        /// Grows by text elements, so surrogate pairs and combining marks stay whole. It returns
        /// the longest prefix whose trimmed width fits in room, or an empty string when room is 0
        /// or less.
        /// </summary>
        static string Prefix(Graphics g, string s, Font f, StringFormat typo, float room)
        {
            string result = "";
            if (room <= 0) return result;
            var en = StringInfo.GetTextElementEnumerator(s); string cluster = "";
            while (en.MoveNext()) { cluster += en.GetTextElement(); if (g.MeasureString(cluster.TrimEnd(' '), f, PointF.Empty, typo).Width > room) break; result = cluster; }
            return result.TrimEnd(' ');
        }
        static Font Fallback(string face, Font brand)
        {
            // The key combines the face, the brand size in invariant culture and the unit.
            string key = face + "|" + brand.Size.ToString(CultureInfo.InvariantCulture) + "|" + brand.Unit;
            // The lock serialises access to the shared cache. Fallback fonts are always Regular
            // style, whatever the brand font's style.
            lock (fallbackFonts)
            {
                Font cached;
                if (fallbackFonts.TryGetValue(key, out cached)) return cached;
                return fallbackFonts[key] = new Font(face, brand.Size, FontStyle.Regular, brand.Unit);
            }
        }
    }
}
