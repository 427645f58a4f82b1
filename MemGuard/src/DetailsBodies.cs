/*
 * Four detail panels fill their labels and buttons from a DashboardSnapshot and DHostDetails in
 * Update, then position them in Arrange. Temperature shows sensor rows and cooling lines, timeline
 * lists event strings in an owner-drawn ListBox with waiting, error and empty states, updates
 * stacks release text, and settings offers choice buttons that write through host.Actions. Update
 * sets text, selection and visibility; Arrange and PreferredHeight do the geometry. Updates and
 * settings run one LayoutContent routine for both, so measured height and placement come from the
 * same arithmetic. The host supplies colors (Th), fonts (Fk) and the callbacks that buttons
 * trigger.
 */
namespace CynoRen.MemGuard;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

internal sealed class TemperatureBody : BodyPanel {
  private readonly DLabel[] lines = new DLabel[5];
  private readonly DLabel[] cooling = new DLabel[4];
  private readonly DButton keep;
  /// <summary>
  /// Read by the cooling labels' color lambda at paint time, so the muted color follows the last
  /// Update even when the text stays the same.
  /// </summary>
  private bool coolingStale;
  public TemperatureBody(DHost host) : base(host, "body-temperature") {
    for (int i = 0; i < lines.Length; i++) {
      lines[i] = Label("temperature-" + i, f => f.Body, t => t.Text, false);
      lines[i].Foreign = true; // температуры текут под открытым листом
    }
    for (int i = 0; i < cooling.Length; i++) {
      cooling[i] = Label("temperature-cooling-" + i, f => f.Body,
        t => coolingStale ? t.Muted : t.Text, false);
      cooling[i].Foreign = true; // вентиляторы текут под открытым листом
    }
    keep = Button("temperature-keep", DButton.Kind.Tertiary,
      () => host.OpenSection(SectionId.None, "user:keep"));
  }
  /// <summary>
  /// Numbers use Math.Round, which rounds halves to even: 42.5 shows as 42 and 43.5 as 44. The
  /// observation time is converted from UTC to the local clock. A Stale suffix is added only when a
  /// number exists; without one, Collecting reads as checking and any other state as unavailable.
  /// </summary>
  private static string Line(string sensor, MetricValue v) {
    if (v.HasNumber)
      return sensor + " — " + Math.Round(v.Value).ToString("0") + "\u00A0°C · " +
        v.ObservedUtc.ToLocalTime().ToString("HH:mm:ss") +
        (v.State == MetricState.Stale
          ? " · " + UiText.T("Данные устарели", "Data is out of date") : "");
    return v.State == MetricState.Collecting
      ? sensor + " — " + UiText.T("Проверяем", "Checking")
      : sensor + " — " + UiText.T("Датчик температуры недоступен", "Temperature sensor unavailable");
  }
  public override void Update(DashboardSnapshot s, DHostDetails d) {
    keep.Text = UiText.Keep;
    var rows = new List<string>();
    // With no snapshot, the processor row still appears, built from a default MetricValue, so its
    // wording follows that value's HasNumber and State.
    if (s == null) rows.Add(Line(UiText.T("Процессор", "Processor"), new MetricValue()));
    if (s != null) {
      rows.Add(Line(UiText.T("Процессор", "Processor"), s.CpuTemperature));
      // At most three cards, so with the processor there are never more rows than the five labels.
      foreach (var gpu in s.Gpus.Take(3)) {
        rows.Add(Line(gpu.DisplayName.Length > 0 ? gpu.DisplayName :
          UiText.T("Видеокарта", "Graphics card"), gpu.Temperature));
      }
    }
    // Unused labels are blanked so rows from an earlier snapshot with more cards do not linger.
    for (int i = 0; i < lines.Length; i++) lines[i].Text = i < rows.Count ? rows[i] : "";
    // Вентиляторы — своя честность: фраза в центре модуля, не число и не градусы.
    CoolingView cv = d == null ? CoolingView.None : d.Cooling;
    // Staleness is judged against the time the details were taken; with no details, or At left at
    // MinValue, the current UTC time is used instead.
    DateTime now = d != null && d.At != DateTime.MinValue ? d.At : DateTime.UtcNow;
    List<string> cLines = CoolingText.Lines(cv, now);
    // A null view never counts as stale, so the lines keep the normal text color.
    coolingStale = cv != null && CoolingText.Stale(cv.Sample, now);
    for (int i = 0; i < cooling.Length; i++)
      cooling[i].Text = i < cLines.Count ? cLines[i] : "";
    // Invalidated explicitly because a change in staleness alone alters only the color, not the
    // text.
    foreach (var c in cooling) c.Invalidate();
  }
  /// <summary>
  /// Every row steps by D(26) at height D(24). The cooling block starts after all five temperature
  /// slots plus a D(8) gap, even when some slots are blank, so cooling row 0 sits at D(12) +
  /// 5·D(26) + D(8).
  /// </summary>
  public override void Arrange(Graphics g) {
    int pad = D(16);
    for (int i = 0; i < lines.Length; i++)
      lines[i].Bounds = new Rectangle(pad, D(12) + i * D(26), Width - pad * 2, D(24));
    for (int i = 0; i < cooling.Length; i++)
      cooling[i].Bounds = new Rectangle(pad, D(12) + lines.Length * D(26) + D(8) + i * D(26),
        Width - pad * 2, D(24));
    Row(g, pad, Height - pad - D(44), new[] { keep });
  }
  /// <summary>
  /// Must match Arrange: top margin, nine rows, the gap, then D(12) of spacing and the D(44) +
  /// D(16) that Arrange reserves for the button at Height - pad - D(44).
  /// </summary>
  internal override int PreferredHeight(Graphics g, int width) {
    return D(12) + (lines.Length + cooling.Length) * D(26) + D(8) +
      D(12) + D(44) + D(16);
  }
}

internal sealed class TimelineBody : BodyPanel {
  private readonly ListBox events = new ListBox();
  private readonly DLabel receipt;
  private readonly DLabel empty;
  private readonly DLabel usage;
  private readonly DButton retry;
  private readonly DButton keep;
  /// <summary>
  /// Copy of the shown strings. DrawItem reads from this, not from events.Items, and Update
  /// compares against it to decide whether to rebuild.
  /// </summary>
  private List<string> items = new List<string>();
  public TimelineBody(DHost host) : base(host, "body-timeline") {
    usage = Label("timeline-usage", f => f.Body, t => t.Text);
    receipt = Label("timeline-receipt", f => f.Caption, t => t.Muted);
    receipt.Foreign = true; // квитанция течет под открытым листом
    empty = Label("timeline-empty", f => f.Body, t => t.Muted);
    events.Name = "timeline-list";
    events.BorderStyle = BorderStyle.None;
    events.IntegralHeight = false;
    events.DrawMode = DrawMode.OwnerDrawFixed;
    events.DrawItem += (o, e) => {
      // Index is -1 when the list draws with no items, and an index can briefly outrun items while
      // the list is rebuilt.
      if (e.Index < 0 || e.Index >= items.Count) return;
      bool selected = (e.State & DrawItemState.Selected) != 0;
      using (SolidBrush b = new SolidBrush(selected ? host.Th.Select : host.Th.Card))
        e.Graphics.FillRectangle(b, e.Bounds);
      e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
      TilePainter.Text(e.Graphics, items[e.Index], host.Fk.Caption, host.Th.Text,
        new RectangleF(e.Bounds.X + D(6), e.Bounds.Y + D(3), e.Bounds.Width - D(12),
          e.Bounds.Height - D(3)),
        new StringFormat(StringFormat.GenericTypographic) {
          FormatFlags = StringFormatFlags.NoWrap,
          Trimming = StringTrimming.EllipsisCharacter
        }, true, "timeline:" + e.Index, host.Th.Muted);
    };
    Controls.Add(events);
    retry = Button("timeline-retry", DButton.Kind.Secondary,
      () => host.RequestDetails());
    keep = Button("timeline-keep", DButton.Kind.Tertiary,
      () => host.OpenSection(SectionId.None, "user:keep"));
  }
  public override void Update(DashboardSnapshot s, DHostDetails d) {
    retry.Text = UiText.T("Попробовать снова", "Try again");
    keep.Text = UiText.Keep;
    usage.Text = DHost.LocalUsageText(d);
    receipt.Text = d == null ? "" : d.ReceiptLine;
    bool broken = d != null && d.TimelineError;
    // An error takes precedence over waiting: broken suppresses checking, and the empty label
    // shows the error text.
    List<string> source = d == null || d.Timeline == null
      ? new List<string>() : d.Timeline;
    bool checking = !broken && (d == null || d.Timeline == null);
    // With no error and an empty list, the placeholder is shown. With entries the text is "",
    // which hides the label and reveals the list below.
    empty.Text = broken
      ? UiText.T("Историю пока не удалось прочитать",
          "Could not read the history yet")
      : checking
        ? UiText.T("Проверяем", "Checking")
        : source.Count == 0
          ? UiText.T("Здесь появятся действия и изменения состояния",
              "Actions and changes will appear here")
          : "";
    empty.Visible = empty.Text.Length > 0;
    events.Visible = !empty.Visible;
    retry.Visible = broken;
    // Items.Clear resets selection and scrolling, so the list is rebuilt only when the ordered
    // contents actually differ.
    if (!source.SequenceEqual(items)) {
      // Stored as a copy so the next comparison runs against what is on screen, not against a list
      // the details may still change.
      items = new List<string>(source);
      events.BeginUpdate();
      events.Items.Clear();
      foreach (string item in items) events.Items.Add(item);
      events.EndUpdate();
    }
    events.BackColor = host.Th.Card;
    events.ForeColor = host.Th.Text;
    events.AccessibleName = UiText.T("События", "Events");
  }
  public override void Arrange(Graphics g) {
    int pad = D(16);
    int textWidth = Width - pad * 2;
    // The usage text wraps to its measured height; Math.Max keeps the width positive on very
    // narrow panels.
    int usageHeight = (int)Math.Ceiling(usage.TextHeight(g, Math.Max(1, textWidth)));
    usage.Bounds = new Rectangle(pad, D(10), textWidth, usageHeight);
    receipt.Bounds = new Rectangle(pad, usage.Bottom + D(8), textWidth, D(38));
    int listTop = receipt.Bottom + D(8);
    int rows = ButtonRows(g, pad);
    // The list takes the remaining height after D(52) per button row, never less than D(28).
    events.Bounds = new Rectangle(pad, listTop, textWidth,
      Math.Max(D(28), Height - listTop - pad - D(52) * rows));
    // ListBox rejects an ItemHeight above 255, so the scaled value is clamped to 1..255.
    events.ItemHeight = Math.Max(1, Math.Min(255, D(22)));
    events.Font = host.Fk.Caption;
    empty.Bounds = new Rectangle(pad, listTop + D(4), textWidth, D(44));
    PlaceButtons(g);
  }
  /// <summary>
  /// The retry width is counted whether or not retry is visible. Example with pad = 16, D(8) = 8,
  /// keep = 150, retry = 200 and Width = 400: 16 + 358 = 374 ≤ 384, so one row.
  /// </summary>
  private int ButtonRows(Graphics g, int pad) {
    // Две строки только когда «Попробовать снова» и «Оставить» не влезают рядом.
    int one = keep.Preferred(g) + D(8) + retry.Preferred(g);
    return pad + one <= Width - pad ? 1 : 2;
  }
  /// <summary>
  /// Two rows put retry D(52) above keep, matching the per-row height Arrange reserved under the
  /// list.
  /// </summary>
  internal void PlaceButtons(Graphics g) {
    int pad = D(16);
    int y = Height - pad - D(44);
    if (ButtonRows(g, pad) == 1) {
      RowFixed(g, pad, y, new[] { keep, retry });
      return;
    }
    RowFixed(g, pad, y - D(52), new[] { retry });
    RowFixed(g, pad, y, new[] { keep });
  }
}

internal sealed class UpdatesBody : BodyPanel {
  private readonly DLabel version; private readonly DLabel state; private readonly DLabel note;
  private readonly DLabel date;
  public UpdatesBody(DHost host) : base(host, "body-updates") {
    version = Label("updates-version", f => f.Body, t => t.Text);
    date = Label("updates-date", f => f.Body, t => t.Text);
    state = Label("updates-state", f => f.Caption, t => t.Muted);
    state.Foreign = true; // каденс обновлений течет под открытым листом
    note = Label("updates-note", f => f.Body, t => t.Text);
  }
  public override void Update(DashboardSnapshot s, DHostDetails d) {
    string v = "0.26.0";
    // The English suffix completes the sentence; the Russian suffix is empty.
    version.Text = UiText.T("Установлена версия ", "Version ") + v + UiText.T("", " is installed");
    date.Text = UiText.T("Дата выпуска: ", "Release date: ") +
      ReleaseInfo.DateText(UiText.English ? "en" : "ru");
    note.Text = UiText.T("Что нового", "What’s new") + "\n" +
      ReleaseInfo.NotesText(UiText.English);
    // Left blank until details arrive.
    state.Text = d == null ? "" : d.UpdateLine;
  }
  public override void Arrange(Graphics g) { LayoutContent(g, Width, true); }
  internal override int PreferredHeight(Graphics g, int width) {
    return LayoutContent(g, width, false);
  }
  /// <summary>
  /// With place false, nothing moves and only the resulting height is returned; PlaceText gives the
  /// next free y.
  /// </summary>
  private int LayoutContent(Graphics g, int width, bool place) {
    int y = D(12);
    y = PlaceText(g, version, width, y, place);
    y = PlaceText(g, date, width, y, place);
    y = PlaceText(g, note, width, y, place);
    y = PlaceText(g, state, width, y, place);
    return y + D(8);
  }
}

internal sealed class SettingsBody : BodyPanel {
  private readonly DLabel langL, themeL, viewL, error;
  private readonly DButton langAuto, langRu, langEn;
  private readonly DButton themeAuto, themeLight, themeDark;
  private readonly DButton simple, detailed, mini;
  public SettingsBody(DHost host) : base(host, "body-settings") {
    langL = Label("settings-language", f => f.Body, t => t.Muted, false);
    themeL = Label("settings-theme", f => f.Body, t => t.Muted, false);
    viewL = Label("settings-view", f => f.Body, t => t.Muted, false);
    error = Label("settings-error", f => f.Caption, t => t.WarnText);
    // A successful save maps to "", which clears any earlier error message.
    Func<bool, string> fail = ok => ok ? "" :
      UiText.T("Не удалось сохранить настройку", "Could not save the setting");
    langAuto = Button("settings-lang-auto", DButton.Kind.Choice,
      () => { error.Text = fail(host.Actions.SetLanguage("auto")); host.LanguageChanged(); });
    langRu = Button("settings-lang-ru", DButton.Kind.Choice,
      () => { error.Text = fail(host.Actions.SetLanguage("ru")); host.LanguageChanged(); });
    langEn = Button("settings-lang-en", DButton.Kind.Choice,
      () => { error.Text = fail(host.Actions.SetLanguage("en")); host.LanguageChanged(); });
    themeAuto = Button("settings-theme-auto", DButton.Kind.Choice,
      () => { error.Text = fail(host.Actions.SetTheme("auto")); Refresh2(); });
    themeLight = Button("settings-theme-light", DButton.Kind.Choice,
      () => { error.Text = fail(host.Actions.SetTheme("light")); Refresh2(); });
    themeDark = Button("settings-theme-dark", DButton.Kind.Choice,
      () => { error.Text = fail(host.Actions.SetTheme("dark")); Refresh2(); });
    simple = Button("settings-simple", DButton.Kind.Choice,
      () => { error.Text = fail(host.Actions.SetSimple(true)); host.ModeChanged(); });
    detailed = Button("settings-detailed", DButton.Kind.Choice,
      () => { error.Text = fail(host.Actions.SetSimple(false)); host.ModeChanged(); });
    mini = Button("settings-mini", DButton.Kind.Choice,
      () => { error.Text = fail(host.Actions.ToggleMini()); Refresh2(); });
  }
  /// <summary>
  /// Reapplies selection from the stored settings, relayouts because the error label may have
  /// gained or lost text, and repaints the children.
  /// </summary>
  private void Refresh2() {
    Update(host.Snap, host.Details);
    host.Relayout("user:settings");
    foreach (Control c in Controls) c.Invalidate();
  }
  public override void Update(DashboardSnapshot s, DHostDetails d) {
    langL.Text = UiText.T("Язык", "Language");
    themeL.Text = UiText.T("Тема", "Theme");
    viewL.Text = UiText.T("Вид", "View");
    string lang = UserState.Get("Language", "auto");
    string theme = Theme.Mode;
    langAuto.Text = UiText.T("Как в Windows", "Use Windows setting");
    langRu.Text = "Русский"; langEn.Text = "English";
    // Any stored value other than ru or en selects the automatic button, so exactly one language
    // button stays highlighted.
    langAuto.Selected = lang != "ru" && lang != "en";
    langRu.Selected = lang == "ru"; langEn.Selected = lang == "en";
    themeAuto.Text = UiText.T("Как в Windows", "Use Windows setting");
    themeLight.Text = UiText.T("Светлая", "Light"); themeDark.Text = UiText.T("Тёмная", "Dark");
    themeAuto.Selected = theme == "auto";
    themeLight.Selected = theme == "light"; themeDark.Selected = theme == "dark";
    simple.Text = UiText.T("Простой", "Simple");
    detailed.Text = UiText.T("Подробный", "Detailed");
    simple.Selected = host.Simple; detailed.Selected = !host.Simple;
    mini.Text = UiText.T("Плавающее мини-окно", "Floating mini window");
    mini.Selected = host.Actions.MiniOn;
  }
  public override void Arrange(Graphics g) { LayoutContent(g, Width, true); }
  internal override int PreferredHeight(Graphics g, int width) {
    return LayoutContent(g, width, false);
  }
  /// <summary>
  /// Each row puts its label left of the buttons when everything fits on one line; otherwise the
  /// label takes its own line above. Example: width 500, pad 16, label 60 + D(16) = 76 and buttons
  /// 100 + 80 + 90 give 76 + 270 + 16 = 362 ≤ 468, so the row fits, taking D(16) = 16.
  /// </summary>
  private int LayoutContent(Graphics g, int width, bool place) {
    int pad = D(16);
    int y = D(12);
    var rows = new[] {
      new object[] { langL, new[] { langAuto, langRu, langEn } },
      new object[] { themeL, new[] { themeAuto, themeLight, themeDark } },
      new object[] { viewL, new[] { simple, detailed, mini } }
    };
    foreach (object[] row in rows) {
      DLabel label = (DLabel)row[0]; DButton[] buttons = (DButton[])row[1];
      int labelWidth = (int)Math.Ceiling(g.MeasureString(label.Text, host.Fk.Body,
        PointF.Empty, StringFormat.GenericTypographic).Width) + D(16);
      int buttonWidth = labelWidth + buttons.Sum(b => b.Preferred(g)) + D(16);
      bool fits = buttonWidth <= width - pad * 2;
      if (fits) {
        if (place) label.Bounds = new Rectangle(pad, y + D(10), labelWidth,
          TextHeight(g, label, labelWidth));
      } else y = PlaceText(g, label, width, y, place);
      // On one line the buttons start right after the label; otherwise they start at the left pad.
      y = FlowButtons(g, width, fits ? pad + labelWidth : pad, y, place, buttons) + D(12);
    }
    // The error label always comes last, below all three rows.
    return PlaceText(g, error, width, y, place) + D(8);
  }
}
