using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    /// <summary>A text run of our own. Each one states its role for assistive technology.</summary>
    internal sealed class DLabel : DPart
    {
        /// <summary>
        /// Shared by every label and never changed after creation. GenericTypographic drops the
        /// default padding, so a measured width matches the drawn one. NoWrap with
        /// EllipsisCharacter keeps one line and cuts it at any character.
        /// </summary>
        private static readonly StringFormat One = new StringFormat(StringFormat.GenericTypographic)
            { FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };

        /// <summary>
        /// This format wraps and, when out of room, trims at a whole word.
        /// </summary>
        private static readonly StringFormat Many = new StringFormat(StringFormat.GenericTypographic)
            { Trimming = StringTrimming.EllipsisWord };

        /// <summary>True for the few runs that may wrap.</summary>
        public bool Wrap;
        public bool Foreign;

        /// <summary>Which type style to draw with; chosen from the style kit at paint time.</summary>
        public Func<FontKit, Font> FontOf = f => f.Body;
        public Func<Theme, Color> ColorOf = t => t.Text;

        public DLabel(DHost host, string name) : base(host, name)
        {
            TabStop = false;
            AccessibleRole = AccessibleRole.StaticText;
        }

        /// <summary>How tall the wrapped text really is, for any panel that grows to hold it.</summary>
        internal float TextHeight(Graphics g, int width)
        {
            // Uses the same format choice as OnPaint, so the measured height is the height
            // actually drawn.
            return TilePainter.TextHeight(g, Text, FontOf(fk), width, Wrap ? Many : One, Foreign, Name);
        }

        /// <summary>
        /// When a label is narrower than its text the text is ellipsed, and because the label
        /// paints the card colour there is no visual clue that anything is missing.
        /// </summary>
        internal bool TextFits()
        {
            if (string.IsNullOrEmpty(Text)) return true;
            bool fits;
            using (Graphics g = CreateGraphics())
            {
                // Prepared just as for painting, so the fonts measured here match the fonts drawn.
                Prepare(g);
                // The +1 absorbs sub-pixel rounding, so text measuring 120.4 px in a 120 px label
                // still counts as fitting.
                fits = Wrap
                    ? TextHeight(g, Width) <= Height + 1
                    : g.MeasureString(Text, FontOf(fk), PointF.Empty, One).Width <= Width + 1;
            }
            return fits;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Prepare(g);
            // Cleared even when the text is empty, so old text does not remain after the text is
            // removed.
            g.Clear(Parent != null ? Parent.BackColor : th.Card);
            if (string.IsNullOrEmpty(Text)) return;
            TilePainter.Text(g, Text, FontOf(fk), ColorOf(th), new RectangleF(0, 0, Width, Height),
                Wrap ? Many : One, Foreign, Name, th.Muted);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The visible text doubles as the name screen readers announce.
            AccessibleName = Text;
            host.SetTextTip(this, Text);
        }

        /// <summary>
        /// A tip we registered ourselves outlives the control otherwise, and turns up over whatever
        /// later claims the point.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only on explicit disposal; the finaliser path must not touch other managed objects
            // such as host.
            if (disposing) host.SetTextTip(this, "");
            base.Dispose(disposing);
        }
    }

    /// <summary>A button we draw ourselves.</summary>
    internal sealed class DButton : DPart
    {
        private static readonly StringFormat Center = new StringFormat(StringFormat.GenericTypographic)
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            // A button is a single line by design.
            FormatFlags = StringFormatFlags.NoWrap,
            Trimming = StringTrimming.EllipsisCharacter
        };

        public enum Kind { Primary, Secondary, Link, Choice, Standard, Quiet, Tertiary, Ghost }

        public Kind Style;
        public bool Selected;
        public bool Hot;

        /// <summary>Draws the label in the plain text colour instead of the style's own.</summary>
        public bool NeutralText;

        /// <summary>Draws no box of its own; only the hover fill remains.</summary>
        public bool Borderless;

        /// <summary>What the button stands on, when it differs from the parent's background.</summary>
        public Func<Theme, Color> Surface;

        public DButton(DHost host, string name, Kind style) : base(host, name)
        {
            Style = style;
            TabStop = true;
            AccessibleRole = AccessibleRole.PushButton;
            // Without Selectable, neither Tab nor Focus() can land on a user-drawn control.
            SetStyle(ControlStyles.Selectable, true);
            Cursor = Cursors.Hand;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            AccessibleName = Text;
        }

        /// <summary>Disabled is an available state with its own colours, never a missing feature.</summary>
        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            LayoutTrace.Focus = Name;
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            Hot = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            Hot = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        // A form activates without focusing anything, so a click gives the button focus.
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // A disabled or hidden button cannot take focus, so it is not asked to.
            if (CanFocus) Focus();
            base.OnMouseDown(e);
        }

        /// <summary>WinForms does not call OnClick for the keyboard, so the button overrides the key
        /// path too. Without this, Tab stopped, turned orange, and then refused the one action on it.</summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Enter:
                case Keys.Space:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter and Space click only while enabled. On a disabled button they fall through to
            // the base handler.
            if ((e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) && Enabled)
            {
                e.Handled = true;
                // Also suppresses the KeyPress that would follow, so the key is not handled a
                // second time.
                e.SuppressKeyPress = true;
                // Calls OnClick directly, so Click subscribers run exactly as for a mouse click.
                OnClick(EventArgs.Empty);
                return;
            }
            base.OnKeyDown(e);
        }

        public int Preferred(Graphics g)
        {
            Font f = Style == Kind.Link || Style == Kind.Choice ? fk.Body : fk.Button;
            // Width is the text plus padding: 16 scaled units for Link and 32 otherwise. At k =
            // 1.5, text measuring 60.2 px gives 61 + 48 = 109. Choice always measures the "✓ "
            // prefix, so the width does not change when it is selected.
            return (int)Math.Ceiling(g.MeasureString((Style == Kind.Choice ? "✓ " : "") + Text, f, PointF.Empty, StringFormat.GenericTypographic).Width)
                   + (int)Math.Round((Style == Kind.Link ? 16 : 32) * k);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Prepare(g);
            g.Clear(Surface != null ? Surface(th) : (Parent != null ? Parent.BackColor : th.Bg));
            // One pixel short of the size, so the outline's right and bottom edges fall inside the
            // control.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            int rad = (int)Math.Round(8 * k);
            Color ink = th.AccentText;

            if (Style == Kind.Primary && !Borderless)
            {
                using (GraphicsPath p = PaintedForm.Round(r, rad))
                using (SolidBrush b = new SolidBrush(!Enabled ? th.Track : (Hot ? ControlPaint.Dark(th.PrimaryFill, 0.1f) : th.PrimaryFill)))
                    g.FillPath(b, p);
                ink = Enabled ? th.OnPrimary : th.Muted;
            }
            else if ((Style == Kind.Secondary || Style == Kind.Standard || Style == Kind.Choice || (Style == Kind.Ghost && Selected)) && !Borderless)
            {
                bool on = (Style == Kind.Choice || Style == Kind.Ghost) && Selected;
                using (GraphicsPath p = PaintedForm.Round(r, rad))
                using (SolidBrush b = new SolidBrush(on ? th.Select : (Hot ? th.Hover : th.Card)))
                    g.FillPath(b, p);
                using (GraphicsPath p = PaintedForm.Round(r, rad))
                using (Pen pen = new Pen(on ? th.Accent : th.Line, Math.Max(1, k)))
                    g.DrawPath(pen, p);
                ink = !Enabled ? th.Muted : (on ? th.AccentText : (Style == Kind.Choice ? th.Text : th.AccentText));
            }
            else if (Hot)
            {
                // Links and borderless controls show only a hover fill.
                using (GraphicsPath p = PaintedForm.Round(r, rad))
                using (SolidBrush b = new SolidBrush(th.Hover)) g.FillPath(b, p);
            }

            // Overrides whatever colour the style branch chose, but a disabled button still goes
            // muted.
            if (NeutralText) ink = Enabled ? th.Text : th.Muted;

            Font face = Style == Kind.Link || Style == Kind.Choice ? fk.Body : fk.Button;
            using (SolidBrush t = new SolidBrush(ink))
                g.DrawString((Style == Kind.Choice && Selected ? "✓ " : "") + Text, face, t,
                    new RectangleF(0, 0, Width, Height), Center);
            Focus(g, r);
        }
    }

    /// <summary>
    /// A section header, and a real button with a name, role, expanded state and focus.
    /// </summary>
    internal sealed class SectionRow : DPart
    {
        private static readonly StringFormat LeftFmt = new StringFormat(StringFormat.GenericTypographic)
            { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
        private static readonly StringFormat Far = new StringFormat(StringFormat.GenericTypographic)
            { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };

        public readonly SectionId Id;
        public bool Open;
        public bool Attention;
        public string Summary = "";

        public SectionRow(DHost host, SectionId id) : base(host, "row-" + id.ToString().ToLowerInvariant())
        {
            Id = id;
            TabStop = true;
            AccessibleRole = AccessibleRole.PushButton;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.Selectable, true);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            LayoutTrace.Focus = Name;
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        // A form activates without focusing anything, so a click gives the row focus.
        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // Click subscribers run before the section toggles.
            host.ToggleSection(Id);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Enter:
                case Keys.Space:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        /// <summary>WinForms does not synthesise a click from the keyboard, so without this Tab
        /// stopped, went orange and did nothing.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                // Toggles directly rather than through OnClick, so the keyboard path raises no
                // Click.
                host.ToggleSection(Id);
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Reads Open and Summary when called, so it must be called again after either changes.
        /// </summary>
        public void Describe()
        {
            AccessibleName = UiText.SectionTitle(Id);
            AccessibleDescription = (Open ? UiText.T("Раздел открыт", "Section expanded") : UiText.T("Раздел свёрнут", "Section collapsed"))
                + (Summary.Length > 0 ? ". " + Summary : "");
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Prepare(g);
            g.Clear(Parent != null ? Parent.BackColor : th.Bg);
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath p = PaintedForm.Round(r, (int)Math.Round(8 * k)))
            using (SolidBrush b = new SolidBrush(Open ? th.Select : th.Card)) g.FillPath(b, p);

            int px = (int)Math.Round(16 * k), front = (int)Math.Round(28 * k);
            // The title takes at most 45% of the row, with 2 px of slack. A 400 px row allows at
            // most 180 px.
            float wt = Math.Min(Width * 0.45f, g.MeasureString(UiText.SectionTitle(Id), fk.Section, PointF.Empty, StringFormat.GenericTypographic).Width + 2f);
            using (SolidBrush t = new SolidBrush(Open ? th.AccentText : th.Text))
                g.DrawString(UiText.SectionTitle(Id), fk.Section, t, new RectangleF(px, 0, wt, Height), LeftFmt);
            // The summary gets the space between the title and the chevron column. At k = 1, Width
            // 400 and wt 100, it starts at 132 and is 400 - 16 - 100 - 16 - 28 - 16 = 224 wide.
            RectangleF rest = new RectangleF(px + wt + 16 * k, 0, Width - px - wt - 16 * k - front - px, Height);
            if (Summary.Length > 0)
                TilePainter.Text(g, Summary, fk.Caption, Attention ? th.WarnText : th.Muted, rest, Far, true,
                    Name + ":summary", th.Muted);

            // The chevron is centred in the front column; s is half its size, 5 px at k = 1.
            float cx = Width - px - front / 2f, cy = Height / 2f, s = 5 * k;
            using (Pen pen = new Pen(Open ? th.AccentText : th.Muted, Math.Max(1.5f, 1.6f * k)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
            {
                // When open the chevron points down; when closed it points right.
                if (Open) g.DrawLines(pen, new[] { new PointF(cx - s, cy - s / 2), new PointF(cx, cy + s / 2), new PointF(cx + s, cy - s / 2) });
                else g.DrawLines(pen, new[] { new PointF(cx - s / 2, cy - s), new PointF(cx + s / 2, cy), new PointF(cx - s / 2, cy + s) });
            }
            // Drawn one pixel inside the edge, so the 2 px ring is not clipped by the control's
            // bounds.
            if (Focused || PreviewFocus) using (Pen pen = new Pen(th.AccentText, Math.Max(2, 2 * k)))
                using (GraphicsPath p = PaintedForm.Round(Rectangle.Inflate(r, -1, -1), (int)Math.Round(8 * k))) g.DrawPath(pen, p);
        }
    }
}
