/*
 * Shows one metric in detail and supplies the immutable values that dashboard snapshots carry.
 * MetricPage lays out a back button, caption, big number, state sign, scrollable readings text and
 * a history graph. Its Update rebuilds all of these from the tile that DTiles.From produces for
 * the current snapshot, indexed by the page Id. MetricTileButton paints one tile and, on click,
 * Enter, Space or the accessibility default action, asks the host to open the matching page. The
 * remaining types hold process identities, frozen lists, per-family process sets, readings and
 * graph points; the graph points live in a segmented list that trims by time and shares untouched
 * segments between versions.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CynoRen.MemGuard {

/// <summary>
/// Until Open accepts an id, Id stays None and Update does nothing, so the page shows blank
/// controls.
/// </summary>
internal sealed class MetricPage : BodyPanel {
    private readonly Button back;
    private readonly MetricStateSign sign;
    private readonly DLabel title, number, state;
    private readonly TextBox text;
    private readonly MetricHistory history;
    private readonly Action goBack;
    public MetricPageId Id { get; private set; }
    public MetricTemperatureHistory TemperatureHistory { get; private set; }
    public MetricPage(DHost host, Action goBack) : base(host, "metric-page") {
        // Back later calls goBack only when it is not null, so this check is what makes the back
        // button, Escape and Alt+Left always navigate.
        if (goBack == null) throw new ArgumentNullException("goBack");
        this.goBack = goBack;
        Id = MetricPageId.None;
        back = new Button { Name = "metric-back", FlatStyle = FlatStyle.System,
            TabIndex = 0, UseVisualStyleBackColor = true };
        back.Click += delegate { Back(); };
        Controls.Add(back);
        sign = new MetricStateSign(host); Controls.Add(sign);
        title = Label("metric-title", f => f.Section, t => t.Text, true);
        number = Label("metric-number", f => f.Number, t => t.Text, false);
        state = Label("metric-state", f => f.Body, t => t.Text, true);
        text = new TextBox { Name = "metric-readings", ReadOnly = true, Multiline = true,
            WordWrap = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
            TabStop = true, TabIndex = 1 };
        Controls.Add(text);
        history = new MetricHistory(host); Controls.Add(history);
    }
    public void Open(MetricPageId id) {
        // Ids outside Cpu to Disk are ignored, and the previous page stays open.
        if (id < MetricPageId.Cpu || id > MetricPageId.Disk) return;
        // The page fills at once from the host's current snapshot and details instead of waiting
        // for the next refresh.
        Id = id; Update(host.Snap, host.Details);
    }
    public void FocusBack() {
        if (back.CanFocus) back.Focus();
    }
    public void Back() { if (goBack != null) goBack(); }
    public override bool Escape() { Back(); return true; }
    /// <summary>
    /// Escape and Alt+Left are caught here, before the focused child sees them, so they go back
    /// even while the readings box has focus.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keys) {
        if (keys == Keys.Escape || keys == (Keys.Alt | Keys.Left)) { Back(); return true; }
        return base.ProcessCmdKey(ref msg, keys);
    }
    public override void Arrange(Graphics g) {
        // Every width stays at least 1, so a page shrunk below its padding still gets valid
        // bounds.
        int pad = D(16);
        int cw = Math.Max(1, Width - 2 * pad);
        back.Text = UiText.T("Назад", "Back");
        back.Font = host.Fk.Button;
        // The back button's width follows its measured caption plus 32, so both language variants
        // fit, and the title starts 12 past its right edge.
        int backW = (int)Math.Ceiling(g.MeasureString(back.Text, back.Font).Width) + D(32);
        back.Bounds = new Rectangle(pad, pad, backW, D(44));
        title.Bounds = new Rectangle(pad + backW + D(12), pad,
            Math.Max(1, cw - backW - D(12)), D(44));
        number.Bounds = new Rectangle(pad, pad + D(52), cw, D(40));
        sign.Bounds = new Rectangle(pad, pad + D(96), D(28), D(28));
        state.Bounds = new Rectangle(pad + D(36), pad + D(96), Math.Max(1, cw - D(36)), D(64));
        BackColor = SystemInformation.HighContrast ? SystemColors.Window : host.Th.Card;
        text.Font = host.Fk.Body; text.BackColor = BackColor;
        text.ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : host.Th.Text;
        // Taking each D(...) value as its argument, with Height 400: readingsTop is 184,
        // readingsBottom is max(244, 400-16-80-8 = 296) = 296, the readings box is 112 high and
        // the graph sits at 304 with height 80. On short pages the readings box keeps at least 60
        // and the graph is pushed down instead.
        int readingsTop = pad + D(168);
        int graphH = D(80);
        int readingsBottom = Math.Max(readingsTop + D(60),
            Height - pad - graphH - D(8));
        text.Bounds = new Rectangle(pad, readingsTop, cw,
            readingsBottom - readingsTop);
        history.Bounds = new Rectangle(pad, readingsBottom + D(8), cw, graphH);
    }
    public override void Update(DashboardSnapshot s, DHostDetails details) {
        if (Id == MetricPageId.None) return;
        TemperatureHistory = details == null ? null : details.TemperatureHistory;
        // The tile list is indexed by the numeric value of Id, so the MetricPageId values Open
        // accepts must line up with tile positions.
        DTile t = DTiles.From(s)[(int)Id];
        title.Text = t.Caption;
        // The number falls back to the tile's text only when Sev is 0 or more; otherwise a dash is
        // shown.
        number.Text = t.Number ?? (t.Sev >= 0 ? t.Text : "—");
        // A NumberSev of -2 means the number has no severity of its own and takes the tile's. For
        // example, NumberSev -2 with Sev 1 gives the warning colour, while NumberSev 0 gives the
        // OK colour whatever Sev is.
        int sev = t.NumberSev == -2 ? t.Sev : t.NumberSev;
        // High contrast always wins, and any severity below 0 is drawn muted.
        number.ColorOf = th => SystemInformation.HighContrast ? SystemColors.WindowText
            : sev >= 2 ? th.BadText : sev == 1 ? th.WarnText : sev == 0 ? th.OkText : th.Muted;
        title.ColorOf = th => SystemInformation.HighContrast ? SystemColors.WindowText : th.Text;
        state.ColorOf = th => SystemInformation.HighContrast ? SystemColors.WindowText : th.Text;
        sign.Severity = t.Sev; sign.AccessibleName = t.StateText;
        sign.Invalidate();
        state.Text = t.StateText; state.AccessibleDescription = t.Reason + ". " + t.QualityText;
        // When the user state could not be read, the readings text is prefixed with the host's
        // read-error text and a blank line.
        SetReadings((UserState.ReadQuality == UserStateReadQuality.ReadError ?
            DHost.ReadErrorText + "\r\n\r\n" : "") + MetricReadings.Build(s, Id, TemperatureHistory));
        double[] data;
        // The graph is cleared when there is no snapshot or no series under this metric's route
        // key.
        history.Series = s != null && s.Series.TryGetValue(MetricRoutes.Key(Id), out data)
            ? data : null;
        history.Second = null;
        history.Caption = Id == MetricPageId.Disk
            ? UiText.T("История активности диска", "Drive activity history")
            : UiText.T("История показателя", "Reading history");
        // For temperature, a present temperature history replaces the route series with CPU and
        // GPU lines and a matching caption; without it the route series stays.
        if (Id == MetricPageId.Temp && TemperatureHistory != null) {
            history.Series = TemperatureHistory.Cpu.ToArray();
            history.Second = TemperatureHistory.Gpu.ToArray();
            history.Caption = UiText.T("История температур: CPU / GPU",
                "Temperature history: CPU / GPU");
        }
        text.AccessibleName = t.Caption + UiText.T(" — все показатели",
            " — all readings");
        history.AccessibleName = history.Caption;
        history.Invalidate(); Invalidate();
    }
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr h, int message, IntPtr w, IntPtr l);
    /// <summary>
    /// Replaces the readings text while trying to keep the user's selection and view. Unchanged
    /// text returns at once, so a refresh does not disturb scrolling or selection.
    /// </summary>
    private void SetReadings(string value) {
        if (text.Text == value) return;
        // Before the handle exists no window messages can be sent, so the text is set directly.
        if (!text.IsHandleCreated) {
            text.Text = value;
            return;
        }
        int start = text.SelectionStart;
        int length = text.SelectionLength;
        // firstLine is read before the change and newFirstLine after it, and the difference
        // firstLine - newFirstLine is sent back to the box.
        int firstLine = (int)SendMessage(text.Handle, 0xCE, IntPtr.Zero, IntPtr.Zero);
        // This send with a zero argument is paired with the one carrying 1 in the finally block,
        // so that second send and the repaint still run if setting the text or selection throws.
        SendMessage(text.Handle, 0x0B, IntPtr.Zero, IntPtr.Zero);
        try {
            text.Text = value;
            // The old selection is clamped to the new text. Start 50 and length 20 with new length
            // 60 select (50, 10); with new length 30 they select (30, 0).
            text.Select(Math.Min(start, text.TextLength),
                Math.Min(length, Math.Max(0, text.TextLength - start)));
            int newFirstLine = (int)SendMessage(text.Handle, 0xCE, IntPtr.Zero, IntPtr.Zero);
            SendMessage(text.Handle, 0xB6, IntPtr.Zero,
                new IntPtr(firstLine - newFirstLine));
        } finally {
            SendMessage(text.Handle, 0x0B, new IntPtr(1), IntPtr.Zero);
            text.Invalidate();
        }
    }
}

/// <summary>
/// index doubles as the tab order, the position in host.Tiles and the MetricPageId value passed
/// when opening.
/// </summary>
internal sealed class MetricTileButton : DPart {
    private readonly int index;
    public MetricTileButton(DHost host, int index) : base(host, "metric-tile-" + index) {
        this.index = index; TabStop = true; TabIndex = index;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.Selectable, true);
        AccessibleRole = AccessibleRole.PushButton;
    }
    /// <summary>
    /// The accessible name also becomes the tooltip text, so it is shown when focus arrives.
    /// </summary>
    public void Describe() { AccessibleName = host.Tiles[index].Accessible; host.SetTextTip(this, AccessibleName); }
    protected override void OnClick(EventArgs e) {
        base.OnClick(e);
        host.OpenMetric((MetricPageId)index, "user:tile");
    }
    protected override AccessibleObject CreateAccessibilityInstance() {
        return new MetricButtonAccessible(this);
    }
    /// <summary>
    /// Enter and Space are claimed as input keys so that OnKeyDown receives them.
    /// </summary>
    protected override bool IsInputKey(Keys keys) {
        if (keys == Keys.Enter || keys == Keys.Space) return true;
        return base.IsInputKey(keys);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        if (e.KeyData == Keys.Enter || e.KeyData == Keys.Space) {
            // SuppressKeyPress stops a second handling of the same key after the click opens the
            // page.
            e.Handled = true; e.SuppressKeyPress = true; OnClick(EventArgs.Empty);
            return;
        }
        base.OnKeyDown(e);
    }
    protected override void OnMouseDown(MouseEventArgs e) {
        // A left press takes focus first, so the focus ring and tooltip appear before the click
        // opens the page.
        if (e.Button == MouseButtons.Left) Focus();
        base.OnMouseDown(e);
    }
    protected override void OnGotFocus(EventArgs e) {
        base.OnGotFocus(e);
        LayoutTrace.Focus = Name;
        host.ShowTextTip(this, AccessibleName);
        Invalidate();
    }
    protected override void OnLostFocus(EventArgs e) {
        base.OnLostFocus(e);
        host.HideTextTip(this);
        Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e) {
        Prepare(e.Graphics);
        e.Graphics.Clear(host.Th.Bg);
        TilePainter.Paint(e.Graphics, new Rectangle(0,0,Width,Height), host.Tiles[index],
            host.Th, host.Fk, host.K, 255);
        // The ring is drawn when the tile is focused or PreviewFocus is set, with a pen at least 2
        // wide.
        if (Focused || PreviewFocus) {
            using (Pen ring=new Pen(SystemInformation.HighContrast ? SystemColors.Highlight : host.Th.AccentText,Math.Max(2f,2f*k)))
            using (System.Drawing.Drawing2D.GraphicsPath p=PaintedForm.Round(new Rectangle(1,1,Math.Max(1,Width-3),Math.Max(1,Height-3)),(int)Math.Round(8*k)))
                e.Graphics.DrawPath(ring,p);
        }
    }
    private sealed class MetricButtonAccessible : ControlAccessibleObject {
        private readonly MetricTileButton button;
        public MetricButtonAccessible(MetricTileButton button) : base(button) {
            this.button = button;
        }
        public override string DefaultAction {
            get { return UiText.T("Открыть", "Open"); }
        }
        public override void DoDefaultAction() {
            // A disabled or hidden tile ignores the accessibility default action.
            if (button.Enabled && button.Visible) button.OnClick(EventArgs.Empty);
        }
    }
}

/// <summary>
/// Identifies a process by id plus creation time, so a reused id with a different creation time
/// compares unequal.
/// </summary>
internal struct ProcessKey : IEquatable<ProcessKey> {
    public uint Pid { get; private set; }
    public long? CreationFileTimeUtc { get; private set; }
    public bool IsVerified {
        get { return Pid > 0 && CreationFileTimeUtc != null && CreationFileTimeUtc.Value > 0; }
    }
    public ProcessKey(uint pid, long? creation) : this() {
        Pid = pid;
        // Zero, negative and missing creation times are all stored as null, so they compare equal
        // and IsVerified is false for them.
        CreationFileTimeUtc = creation != null && creation > 0 ? creation : null;
    }
    public bool Equals(ProcessKey other) {
        return Pid == other.Pid && CreationFileTimeUtc == other.CreationFileTimeUtc;
    }
    public override bool Equals(object other) { return other is ProcessKey && Equals((ProcessKey)other); }
    /// <summary>
    /// A null creation time hashes as 0, so the hash then depends only on Pid.
    /// </summary>
    public override int GetHashCode() { return (int)(Pid*397)^CreationFileTimeUtc.GetHashCode(); }
}

internal sealed class ImmutableValues<T> : IReadOnlyList<T> {
    private readonly T[] values;
    internal ImmutableValues(IEnumerable<T> source) {
        // The source is copied into a private array; a null source gives an empty list.
        values = source == null ? new T[0] : source.ToArray();
    }
    public T this[int index] { get { return values[index]; } }
    public int Count { get { return values.Length; } }
    public System.Collections.Generic.IEnumerator<T> GetEnumerator() {
        return ((IEnumerable<T>)values).GetEnumerator();
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
        return GetEnumerator();
    }
}

internal static class SnapshotValues {
    internal static readonly string[] ResourceIds = {"memory","cpu","graphics","disk","network","temperature"};
    /// <summary>
    /// An existing ImmutableValues is returned as is, so repeated freezing copies nothing.
    /// </summary>
    internal static IReadOnlyList<T> Freeze<T>(IEnumerable<T> values) {
        ImmutableValues<T> immutable = values as ImmutableValues<T>;
        return immutable ?? new ImmutableValues<T>(values);
    }
    /// <summary>
    /// Only Known, Partial and Stale qualities may carry a number; readings and graph points drop
    /// the value for any other quality.
    /// </summary>
    internal static bool Numeric(DataQuality quality) {
        return quality == DataQuality.Known || quality == DataQuality.Partial || quality == DataQuality.Stale;
    }
    internal static bool Finite(double value) {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}

internal sealed class ImmutableWhoMembers : IReadOnlyDictionary<string, IReadOnlyList<ProcessKey>> {
    internal static readonly ImmutableWhoMembers Empty = new ImmutableWhoMembers(
        Enumerable.Empty<KeyValuePair<string, IEnumerable<ProcessKey>>>());
    private readonly Dictionary<string, IReadOnlyList<ProcessKey>> rows;
    internal ImmutableWhoMembers(
        IEnumerable<KeyValuePair<string, IEnumerable<ProcessKey>>> source) {
        // Keys compare ordinally; if the source repeats a key, the last row wins.
        rows = new Dictionary<string, IReadOnlyList<ProcessKey>>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, IEnumerable<ProcessKey>> row in source) {
            // Each row drops duplicate process keys by ProcessKey equality, keeping first
            // occurrences in order.
            rows[row.Key] = new List<ProcessKey>(row.Value.Distinct()).AsReadOnly();
        }
    }
    internal static ImmutableWhoMembers FromReport(FamilyReport report) {
        if (report == null) return Empty;
        // One row is made per family, keyed "family:" plus the family name.
        return new ImmutableWhoMembers(report.All.GroupBy(x => x.Family).Select(g =>
            new KeyValuePair<string, IEnumerable<ProcessKey>>("family:" + g.Key,
                g.Select(x => new ProcessKey(x.Pid, x.Created)))));
    }
    /// <summary>
    /// A missing key throws, as the wrapped Dictionary does; use TryGetValue for keys that may be
    /// absent.
    /// </summary>
    public IReadOnlyList<ProcessKey> this[string key] { get { return rows[key]; } }
    public int Count { get { return rows.Count; } }
    public IEnumerable<string> Keys { get { return rows.Keys; } }
    public IEnumerable<IReadOnlyList<ProcessKey>> Values { get { return rows.Values; } }
    public bool ContainsKey(string key) { return rows.ContainsKey(key); }
    public bool TryGetValue(string key, out IReadOnlyList<ProcessKey> value) {
        return rows.TryGetValue(key, out value);
    }
    public IEnumerator<KeyValuePair<string, IReadOnlyList<ProcessKey>>> GetEnumerator() {
        return rows.GetEnumerator();
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
        return GetEnumerator();
    }
}

internal sealed class MetricReading {
    public string MetricKey { get; private set; }
    public double? Value { get; private set; }
    public DataQuality Quality { get; private set; }
    public DateTime? ObservedUtc { get; private set; }
    public long SourceGeneration { get; private set; }
    public string SourceKey { get; private set; }
    public string ScopeKey { get; private set; }
    public string ErrorCode { get; private set; }
    public MetricReading(string metricKey, double? value, DataQuality quality,
            DateTime? observedUtc, long generation, string sourceKey, string scopeKey,
            string errorCode) {
        if (string.IsNullOrEmpty(metricKey)) throw new ArgumentException("metricKey");
        // A NaN or infinite value becomes null, and a numeric quality is lowered to Unavailable so
        // quality and value stay consistent.
        if (value != null && !SnapshotValues.Finite(value.Value)) {
            value = null;
            if (SnapshotValues.Numeric(quality)) quality = DataQuality.Unavailable;
        }
        MetricKey = metricKey; Quality = quality;
        // A finite value given with a non-numeric quality is dropped as well.
        Value = SnapshotValues.Numeric(quality) ? value : null;
        ObservedUtc = observedUtc;
        SourceGeneration = generation;
        // Null source, scope and error strings become empty strings.
        SourceKey = sourceKey ?? ""; ScopeKey = scopeKey ?? ""; ErrorCode = errorCode ?? "";
    }
}

internal sealed class GraphPoint {
    public DateTime ObservedUtc { get; private set; }
    public long SourceGeneration { get; private set; }
    public double? Value { get; private set; }
    public DataQuality Quality { get; private set; }
    public bool BreakBefore { get; private set; }
    public GraphPoint(DateTime observedUtc, long generation, double? value,
            DataQuality quality, bool breakBefore) {
        // The same rules as MetricReading apply: a non-finite value becomes null with Unavailable,
        // and non-numeric quality keeps no value.
        if (value != null && !SnapshotValues.Finite(value.Value)) {
            value = null;
            if (SnapshotValues.Numeric(quality)) quality = DataQuality.Unavailable;
        }
        ObservedUtc = observedUtc; SourceGeneration = generation; Quality = quality;
        Value = SnapshotValues.Numeric(quality) ? value : null;
        BreakBefore = breakBefore;
    }
}

internal sealed class ImmutableGraphPoints : IReadOnlyList<GraphPoint> {
    internal static readonly ImmutableGraphPoints Empty =
        new ImmutableGraphPoints(new GraphPoint[0][], 0);
    /// <summary>
    /// Points are stored in arrays of at most 64, so Append copies at most one 64-entry tail
    /// instead of the whole history.
    /// </summary>
    private const int SegmentSize = 64;
    private readonly GraphPoint[][] segments;
    private readonly int count;
    private ImmutableGraphPoints(GraphPoint[][] segments, int count) {
        this.segments = segments; this.count = count;
    }
    // Appends one point and trims to the time window, building the successor
    // from segment references: surviving untrimmed segments are shared with
    // this instance, and the last survivor gains one point or a new segment
    // starts. The receiver and its segments are never mutated, so readers
    // already holding it are unaffected.
    internal ImmutableGraphPoints Append(GraphPoint point, DateTime oldestUtc) {
        if (point == null) throw new ArgumentNullException("point");
        var survivors = new List<GraphPoint[]>(segments.Length + 1);
        int total = 0;
        foreach (GraphPoint[] segment in segments) {
            int keep = 0;
            while (keep < segment.Length && segment[keep].ObservedUtc < oldestUtc) keep++;
            if (keep == segment.Length) continue;
            GraphPoint[] survivor = segment;
            if (keep != 0) {
                survivor = new GraphPoint[segment.Length - keep];
                Array.Copy(segment, keep, survivor, 0, survivor.Length);
            }
            survivors.Add(survivor);
            total += survivor.Length;
        }
        // For example, segments of 64 and 10 widen the second into a new array of 11; if the tail
        // already holds 64, the point starts a new one-point segment.
        if (survivors.Count > 0 && survivors[survivors.Count - 1].Length < SegmentSize) {
            GraphPoint[] tail = survivors[survivors.Count - 1];
            var widened = new GraphPoint[tail.Length + 1];
            Array.Copy(tail, widened, tail.Length);
            widened[tail.Length] = point;
            survivors[survivors.Count - 1] = widened;
        } else {
            survivors.Add(new[] { point });
        }
        // total counts only the surviving points, so the new point adds 1.
        return new ImmutableGraphPoints(survivors.ToArray(), total + 1);
    }
    // Returns the receiver when nothing is trimmed so a caller can detect
    // "nothing changed" by reference.
    internal ImmutableGraphPoints TrimBefore(DateTime oldest) {
        // Only the first point is checked before returning early, so points are taken to be
        // ordered by time.
        if (count == 0 || this[0].ObservedUtc >= oldest) return this;
        var survivors = new List<GraphPoint[]>();
        int total = 0;
        foreach (GraphPoint[] segment in segments) {
            int keep = 0;
            while (keep < segment.Length && segment[keep].ObservedUtc < oldest) keep++;
            if (keep == segment.Length) continue;
            if (keep == 0) {
                survivors.Add(segment);
            } else {
                var survivor = new GraphPoint[segment.Length - keep];
                Array.Copy(segment, keep, survivor, 0, survivor.Length);
                survivors.Add(survivor);
            }
            // Segments with nothing trimmed are reused by reference, as in Append.
            total += segment.Length - keep;
        }
        return new ImmutableGraphPoints(survivors.ToArray(), total);
    }
    internal static ImmutableGraphPoints Copy(IEnumerable<GraphPoint> values) {
        ImmutableGraphPoints existing = values as ImmutableGraphPoints;
        if (existing != null) return existing;
        ImmutableGraphPoints result = Empty;
        if (values != null) foreach (GraphPoint value in values) {
            // Trimming at DateTime.MinValue never removes anything, so every input point is kept,
            // in order.
            result = result.Append(value, DateTime.MinValue);
        }
        return result;
    }
    public int Count { get { return count; } }
    public GraphPoint this[int index] {
        get {
            if (index < 0 || index >= count) {
                throw new ArgumentOutOfRangeException("index");
            }
            // The index is found by walking segments and subtracting their lengths: index 70 over
            // segments of 64 and 10 becomes 6 in the second.
            foreach (GraphPoint[] s in segments) {
                if (index < s.Length) return s[index];
                index -= s.Length;
            }
            throw new ArgumentOutOfRangeException("index");
        }
    }
    public IEnumerator<GraphPoint> GetEnumerator() {
        foreach (GraphPoint[] s in segments)
            foreach (GraphPoint value in s) yield return value;
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
        return GetEnumerator();
    }
    /// <summary>
    /// Counts this instance's segments that are the same array objects as any segment of other,
    /// which shows how much two versions share.
    /// </summary>
    internal int SharedSegments(ImmutableGraphPoints other) {
        return other == null ? 0 : segments.Count(s => other.segments.Any(
            t => object.ReferenceEquals(s, t)));
    }
}

}
