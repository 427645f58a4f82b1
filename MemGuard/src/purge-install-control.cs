/*
 * Renders one cleanup section as a scrollable WinForms control and builds sample views of that
 * section from named scenarios. Apply copies a view, theme, fonts and scale into the child labels
 * and buttons, notes whether any text, visibility or metric changed, and then lays out only when
 * something did. ArrangeAtWidth is the single layout routine: it measures when not placing and
 * sets bounds when placing, so the measured heights match the placed ones. A shared applying flag
 * stops size changes made during Apply or layout from starting another layout pass. The fixture
 * class builds a PurgeInstallRead and an optional intent JSON for each scenario name, passes them
 * through PurgeInstallFlow.Observe, and turns the flow into a view with
 * PurgeInstallPresentation.Create.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    // One cleanup section. This control only paints and raises deliberate user intents. Content is measured
    // from one width and then assigned top-down, and the control only owns the one vertical scroll path.
    internal sealed class PurgeInstallControl : UserControl
    {
        /// <summary>
        /// Draws its own face only while disabled and not in high contrast; every other state uses
        /// the stock Button painting.
        /// </summary>
        private sealed class InstallButton : Button
        {
            public Color DisabledTextColor { get; set; }
            public int TextInset { get; set; }
            protected override void OnPaint(PaintEventArgs e)
            {
                if (Enabled || SystemInformation.HighContrast) { base.OnPaint(e); return; }
                e.Graphics.Clear(BackColor);
                // The border is inset by one pixel because DrawRectangle covers x + Width, so a
                // full-size rectangle would lose its right and bottom edges; a button 2 px wide or
                // tall gets no border.
                Rectangle b = Rectangle.Inflate(ClientRectangle, -1, -1);
                if (b.Width > 0 && b.Height > 0) using (Pen p = new Pen(FlatAppearance.BorderColor)) e.Graphics.DrawRectangle(p, b);
                // Text is narrowed by TextInset on each side, so a 120 px button with an inset of
                // 10 wraps its text within 100 px.
                Rectangle text = Rectangle.Inflate(ClientRectangle, -TextInset, 0);
                if (text.Width > 0) TextRenderer.DrawText(e.Graphics, Text, Font, text, DisabledTextColor, TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }

        readonly Label title = new Label(), copy = new Label(), task = new Label(), outcome = new Label(), warning = new Label();
        readonly InstallButton install = new InstallButton();
        readonly Button check = new Button(), later = new Button();
        public event Action InstallRequested;
        public event Action CheckRequested;
        /// <summary>
        /// Raised with the button that has just received keyboard focus.
        /// </summary>
        public event Action<Control> FocusRequested;
        /// <summary>
        /// Raised after Later collapses the copy, because the section's height changes without any
        /// new view being applied.
        /// </summary>
        public event Action LayoutRequested;

        PurgeInstallView view;
        /// <summary>
        /// expanded selects the full copy over its summary; applying blocks re-entrant layout;
        /// installShown and laterShown remember the last visibility so Apply can tell whether
        /// layout must run.
        /// </summary>
        bool expanded = true, applying, installShown, laterShown, isEnglish;
        /// <summary>
        /// Summary text, or the full copy when the summary is empty; a new value here resets the
        /// collapsed state.
        /// </summary>
        string copyIdentity;
        float scale = 1f;
        Theme theme;

        public PurgeInstallControl()
        {
            // Automatic scaling is off because every size goes through D with the scale passed to
            // Apply.
            Name = "scheduled-cleanup"; AutoScaleMode = AutoScaleMode.None; AutoScroll = true; TabStop = false;
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            Label[] labels = { title, copy, task, outcome, warning };
            foreach (Label l in labels) { l.AutoSize = false; l.UseMnemonic = false; l.UseCompatibleTextRendering = false; l.TabStop = false; Controls.Add(l); }
            title.Name = "cleanup-title"; copy.Name = "cleanup-copy"; task.Name = "cleanup-task"; outcome.Name = "cleanup-outcome"; warning.Name = "cleanup-warning";
            Configure(install, "cleanup-install", 0); Configure(check, "cleanup-check", 1); Configure(later, "cleanup-later", 2);
            // The handlers re-check the current view and the enabled state, so a click that
            // arrives after the view changes raises nothing.
            install.Click += (_, __) => { if (view != null && view.CanStart && install.Enabled && InstallRequested != null) InstallRequested(); };
            check.Click += (_, __) => { if (view != null && view.CanCheck && check.Enabled && CheckRequested != null) CheckRequested(); };
            // Collapse the secondary explanation to its summary and re-lay out the section.
            later.Click += (_, __) => { expanded = false; UpdateCopy(); ArrangeContent(); if (LayoutRequested != null) LayoutRequested(); };
            // Bounds set during Apply or ArrangeContent also raise SizeChanged; the flag stops
            // that from starting a nested layout.
            SizeChanged += (_, __) => { if (!applying) ArrangeContent(); };
        }

        /// <summary>
        /// The index sets the tab order: install, then check, then later.
        /// </summary>
        void Configure(Button button, string name, int index)
        {
            button.Name = name; button.TabIndex = index; button.TabStop = true; button.UseMnemonic = false;
            button.FlatStyle = FlatStyle.Flat; button.AutoSize = false;
            Controls.Add(button);
            // Keyboard focus can move outside viewport coordinates even when the pointer never enters the page.
            button.Enter += (_, __) => { ScrollControlIntoView(button); if (FocusRequested != null) FocusRequested(button); };
        }

        /// <summary>
        /// Scales a design-pixel value and rounds it; at scale 1.5, D(8f) gives 12.
        /// </summary>
        int D(float value) { return (int)Math.Round(value * scale); }
        /// <summary>
        /// Returns true only when the text actually changes, with null treated as empty. The
        /// accessible name is kept equal to the visible text.
        /// </summary>
        static bool SetText(Control control, string text)
        {
            text = text ?? ""; if (control.Text == text) return false; control.Text = text; control.AccessibleName = text; return true;
        }

        public void Apply(PurgeInstallView value, Theme colors, Font bodyFont, Font titleFont, Font buttonFont, float factor, bool english)
        {
            // A null view is replaced by a default one, so the member reads that follow always
            // have an object.
            if (value == null) value = new PurgeInstallView();
            // Theme and body font are compared by reference, so an equal but distinct object still
            // counts as a change.
            bool layoutChanged = !ReferenceEquals(theme, colors) || Math.Abs(scale - factor) > 0.001f || !ReferenceEquals(Font, bodyFont);
            applying = true;
            try
            {
                // The scale is clamped to at least 0.5, so a factor of 0.3 lays out as 0.5.
                theme = colors; scale = Math.Max(0.5f, factor); isEnglish = english;
                Font = bodyFont;
                BackColor = SystemInformation.HighContrast ? SystemColors.Window : colors.Card; ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : colors.Text;
                Label[] copyText = { copy, task, outcome, warning }; foreach (Label l in copyText) l.Font = bodyFont;
                title.Font = titleFont; title.ForeColor = copy.ForeColor = task.ForeColor = ForeColor;
                outcome.ForeColor = warning.ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : colors.WarnText;
                Button[] buttons = { install, check, later };
                foreach (Button b in buttons) { b.Font = buttonFont; b.ForeColor = ForeColor; b.BackColor = BackColor; b.FlatAppearance.BorderColor = SystemInformation.HighContrast ? SystemColors.WindowText : colors.Line; b.FlatAppearance.MouseOverBackColor = SystemInformation.HighContrast ? SystemColors.Highlight : colors.Hover; b.FlatAppearance.MouseDownBackColor = SystemInformation.HighContrast ? SystemColors.Highlight : colors.Select; b.UseVisualStyleBackColor = SystemInformation.HighContrast; }
                // A disabled install button is repainted with its border and the theme's muted text colour.
                install.DisabledTextColor = colors.Muted;
                install.TextInset = D(10f);
                // The primary fill is used only when the install can start; in high contrast the
                // buttons keep system colours.
                if (!SystemInformation.HighContrast && value.CanStart) { install.BackColor = colors.PrimaryFill; install.ForeColor = colors.OnPrimary; }
                string identity = value.CopySummary.Length == 0 ? value.Copy : value.CopySummary;
                // Copy that differs from the last identity is shown expanded again, so a Later
                // collapse lasts only while the copy stays the same.
                if (copyIdentity != identity) { expanded = true; copyIdentity = identity; layoutChanged = true; }
                view = value;
                // Each SetText is ORed in, so any single text change forces layout. The check and
                // later captions are chosen by language here.
                layoutChanged |= SetText(title, value.Title); layoutChanged |= SetText(copy, CopyText()); layoutChanged |= SetText(task, value.Task); layoutChanged |= SetText(outcome, value.Outcome); layoutChanged |= SetText(warning, value.Warning); layoutChanged |= SetText(install, value.ActionText); layoutChanged |= SetText(check, english ? "Check status" : "Проверить состояние"); layoutChanged |= SetText(later, english ? "Later" : "Позже");
                // Later is shown only while the copy is expanded, so once collapsed it stays
                // hidden until the copy identity changes.
                layoutChanged |= installShown != value.ShowInstall || laterShown != (value.ShowLater && expanded); installShown = value.ShowInstall; laterShown = value.ShowLater && expanded;
                install.Visible = installShown; later.Visible = laterShown; install.Enabled = value.CanStart; check.Enabled = value.CanCheck; later.Enabled = value.CanCheck;
                AccessibleName = value.Title;
            }
            finally { applying = false; }
            // Runs after applying is cleared, since ArrangeContent returns at once while the flag
            // is set.
            if (layoutChanged) ArrangeContent();
            Invalidate();
        }

        protected override void OnSystemColorsChanged(EventArgs e)
        {
            // Re-applies the stored view with the current fonts and scale so that high-contrast
            // colours switch immediately.
            base.OnSystemColorsChanged(e); if (view != null && theme != null) Apply(view, theme, Font, title.Font, install.Font, scale, isEnglish);
        }

        /// <summary>
        /// Shows the full copy when expanded or when there is no summary to collapse to.
        /// </summary>
        string CopyText() { return view == null ? "" : (expanded || view.CopySummary.Length == 0 ? view.Copy : view.CopySummary); }
        /// <summary>
        /// Used by Later, which does not pass through Apply, so it updates the cached later
        /// visibility itself.
        /// </summary>
        void UpdateCopy() { SetText(copy, CopyText()); laterShown = view != null && view.ShowLater && expanded; later.Visible = laterShown; }

        int LabelHeight(Label label, int width)
        {
            const TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            // Width is kept at least 1 for the measure call; two scaled pixels are added as slack
            // below the wrapped text.
            return TextRenderer.MeasureText(label.Text, label.Font, new Size(Math.Max(1, width), int.MaxValue), flags).Height + D(2f);
        }
        /// <summary>
        /// Width is the text plus 28 scaled pixels, at least 96 and never wider than the usable
        /// width. At scale 1, text 50 px wide gives 96 and text 120 px wide gives 148.
        /// </summary>
        int ButtonWidth(Button button, int width) { return Math.Min(width, Math.Max(D(96f), TextRenderer.MeasureText(button.Text, button.Font).Width + D(28f))); }
        /// <summary>
        /// Returns the total content height at the given width; when place is true it also sets the
        /// visibility and bounds of the labels and buttons.
        /// </summary>
        int ArrangeAtWidth(int width, bool place)
        {
            int pad = D(8f), usable = Math.Max(1, width - pad * 2), y = pad;
            Label[] labels = { title, copy, task, outcome, warning };
            foreach (Label label in labels)
            {
                // Empty labels take no space, and when placing they are also hidden.
                bool present = !String.IsNullOrEmpty(label.Text);
                if (place) label.Visible = present;
                if (!present) continue;
                int h = LabelHeight(label, usable);
                if (place) label.Bounds = new Rectangle(pad, y, usable, h);
                y += h + D(6f);
            }
            int x = pad, rowHeight = 0;
            Button[] buttons = { install, check, later };
            foreach (Button button in buttons)
            {
                // Check always takes a slot; install and later follow the same visibility rules
                // that Apply uses, so measurement and display agree.
                bool actionVisible = button == check || view != null && (button == install ? view.ShowInstall : view.ShowLater && expanded);
                if (!actionVisible) continue;
                // Each button is at least 44 scaled pixels tall. Taller text is measured wrapped
                // within the width minus 20 and given 16 pixels of padding.
                int w = ButtonWidth(button, usable), h = Math.Max(D(44f), TextRenderer.MeasureText(button.Text, button.Font, new Size(Math.Max(1, w - D(20f)), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + D(16f));
                // A button wraps only if it is not first in its row. At width 300 with a 148 px
                // button already placed, x is 164 and 164 + 148 exceeds 292, so the next button
                // starts a new row 8 px below.
                if (x != pad && x + w > width - pad) { y += rowHeight + D(8f); x = pad; rowHeight = 0; }
                if (place) button.Bounds = new Rectangle(x, y, w, h);
                x += w + D(8f); rowHeight = Math.Max(rowHeight, h);
            }
            return y + rowHeight + pad;
        }
        void ArrangeContent()
        {
            // Returns early while applying or when there is no width, so nested or zero-width
            // calls do nothing.
            if (applying || ClientSize.Width <= 0) return; applying = true;
            try
            {
                Point oldScroll = AutoScrollPosition;
                // Adds back the scrollbar width when one is showing, so the first measurement is
                // taken at the width without a scrollbar.
                int fullWidth = ClientSize.Width + (VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0);
                int rawHeight = ArrangeAtWidth(fullWidth, false);
                // A scrollbar width is reserved only when the content measured at full width is
                // taller than the client area.
                int contentWidth = fullWidth - (rawHeight > ClientSize.Height ? SystemInformation.VerticalScrollBarWidth : 0);
                SuspendLayout();
                // Scrolling is reset first so the bounds are set in unscrolled coordinates. The
                // old offset is then restored, negated because the AutoScrollPosition getter
                // returns negative values while the setter expects positive ones.
                try { AutoScrollPosition = Point.Empty; int height = ArrangeAtWidth(Math.Max(1, contentWidth), true); AutoScrollMinSize = new Size(0, height); AutoScrollPosition = new Point(0, -oldScroll.Y); }
                finally { ResumeLayout(false); }
            }
            finally { applying = false; }
        }
        /// <summary>
        /// Measures only, with the width clamped to at least 80 scaled pixels.
        /// </summary>
        public int PreferredHeight(int width) { return ArrangeAtWidth(Math.Max(D(80f), width), false); }
    }

    /// <summary>
    /// Builds presentation views for named scenarios by driving the real flow and presentation with
    /// a synthetic read.
    /// </summary>
    internal static class PurgeInstallFixtureCases
    {
        /// <summary>
        /// Two distinct 64-character values, the length of a SHA-256 hex digest.
        /// </summary>
        static readonly string CurrentHash = new string('a', 64), OtherHash = new string('b', 64);
        /// <summary>
        /// An executable fact whose read quality is Match, with the given version and hash.
        /// </summary>
        static PurgeExeFact Exe(string version, string hash) { return new PurgeExeFact { ReadQuality = PurgeCopyQuality.Match, Version = version, Sha256 = hash }; }
        static void TaskMatch(PurgeInstallRead read) { read.Task = PurgeTaskQuality.Readable; read.TaskMatches = true; }
        static PurgeInstallView Unknown(bool english)
        {
            return new PurgeInstallView { Title = english ? "Scheduled cleanup" : "Плановая очистка", Task = english ? "Scheduled cleanup could not be checked." : "Не удалось проверить плановую очистку.", CanCheck = true, ShowInstall = false };
        }
        /// <summary>
        /// Serialises an intent record; the timestamp uses invariant culture with microseconds and
        /// a literal Z.
        /// </summary>
        static string Intent(string state, string target, string hash, DateTime issuedUtc)
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new System.Collections.Generic.Dictionary<string, object>
            {
                { "schema", 1 }, { "intent_id", "11111111-1111-4111-8111-111111111111" },
                { "issued_utc", issuedUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", System.Globalization.CultureInfo.InvariantCulture) },
                { "target_version", target }, { "target_exe_sha256", hash }, { "state", state }
            });
        }
        public static PurgeInstallView View(string name, string currentVersion, DateTime observedUtc, bool english)
        {
            // Non-UTC times return the unknown view, and so do times within 120 seconds of the
            // DateTime minimum. Scenarios subtract up to 120 seconds, which would otherwise fall
            // below DateTime.MinValue.
            if (observedUtc.Kind != DateTimeKind.Utc || observedUtc.Ticks < TimeSpan.FromSeconds(120).Ticks)
                return Unknown(english);
            // Baseline read: no guard, the current version as the source, the copy missing, the
            // task not found and the script readable. Each case then changes only what it tests.
            PurgeInstallRead read = new PurgeInstallRead
            {
                Guard = PurgeGuardQuality.Absent, ReadUtc = observedUtc,
                Source = Exe(PurgeInstallIntent.VersionOf(currentVersion), CurrentHash),
                Copy = new PurgeExeFact { ReadQuality = PurgeCopyQuality.Missing },
                Task = PurgeTaskQuality.NotFound, Script = PurgeScriptQuality.Readable, InstallerSourceMatches = true
            };
            // saved is returned by the delegate passed to the flow, and profileOk is passed to the
            // presentation, so the last cases can simulate a failed save or an unreadable profile.
            string intentText = null; bool profileOk = true, saved = true;
            switch (name)
            {
                case "not-installed": break;
                case "copy-missing-task-match": TaskMatch(read); break;
                case "copy-unknown-task-match": read.Copy = new PurgeExeFact(); TaskMatch(read); break;
                // The copy is set to the same fact object as the source, so their version and hash
                // are equal.
                case "copy-match-task-denied": read.Copy = read.Source; read.Task = PurgeTaskQuality.AccessDenied; break;
                case "copy-match-task-missing": read.Copy = read.Source; break;
                case "copy-match-task-changed": read.Copy = read.Source; read.Task = PurgeTaskQuality.Readable; break;
                case "task-error": read.Copy = read.Source; read.Task = PurgeTaskQuality.ErrorUnknown; break;
                case "same-version-other-hash": read.Copy = Exe(read.Source.Version, OtherHash); TaskMatch(read); break;
                case "old-copy-match": read.Copy = Exe("0.9.1", OtherHash); TaskMatch(read); break;
                case "old-copy-task-missing": read.Copy = Exe("0.9.1", OtherHash); break;
                case "old-copy-task-denied": read.Copy = Exe("0.9.1", OtherHash); read.Task = PurgeTaskQuality.AccessDenied; break;
                case "old-copy-task-error": read.Copy = Exe("0.9.1", OtherHash); read.Task = PurgeTaskQuality.ErrorUnknown; break;
                case "confirmed": read.Copy = read.Source; TaskMatch(read); break;
                case "script-missing": read.Script = PurgeScriptQuality.Missing; read.InstallerSourceMatches = false; break;
                case "guard-present": read.Guard = PurgeGuardQuality.Present; break;
                case "guard-unknown": read.Guard = PurgeGuardQuality.Unknown; break;
                case "profile-read-error": profileOk = false; break;
                case "pending": intentText = Intent("pending", currentVersion, CurrentHash, observedUtc.AddSeconds(-10)); break;
                case "unknown-intent": intentText = Intent("unknown", currentVersion, CurrentHash, observedUtc.AddSeconds(-120)); break;
                // A lone brace is input that cannot be parsed as an intent.
                case "malformed-intent": intentText = "{"; break;
                case "older-pending": intentText = Intent("pending", "0.9.1", OtherHash, observedUtc.AddSeconds(-10)); break;
                case "reboot-after-intent":
                    intentText = Intent("pending", currentVersion, CurrentHash, observedUtc.AddSeconds(-10));
                    // The boot is 2 seconds before observation and so falls after the intent
                    // issued 10 seconds before.
                    read.BootKnown = true; read.BootUtc = observedUtc.AddSeconds(-2);
                    break;
                case "final-save-failed":
                    intentText = Intent("pending", currentVersion, CurrentHash, observedUtc.AddSeconds(-10));
                    read.Copy = read.Source; TaskMatch(read); saved = false;
                    break;
                // Any name not listed gives the unknown view instead of a flow result.
                default: return Unknown(english);
            }
            // The flow takes the intent text, the current version and the save delegate; a single
            // Observe call at the observed time produces the state that Create presents.
            PurgeInstallFlow flow = new PurgeInstallFlow(intentText, currentVersion, delegate { return saved; }, null, null);
            flow.Observe(read, observedUtc, false);
            return PurgeInstallPresentation.Create(flow, english, profileOk, false);
        }
    }
}
