/*
 * Shows one support page of PC specs: a search box, refresh, copy and save buttons, a battery line
 * and one collapsible section of row labels per group. A PcRunner is created on first use and
 * reads the groups. Each runner change, user action or Update call runs Rebuild, which only sets
 * texts, colors and a "hide" tag. The host's relayout then runs LayoutAll, which measures for
 * PreferredHeight or places controls for Arrange. The last copy or save outcome stays in
 * copyResult, copyFailed and savedFolder until the next search edit, refresh or action.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CynoRen.MemGuard {
  // «ПК»: одна страница с полными характеристиками ПК для поддержки.
  internal sealed class PcBody : BodyPanel {
    /// <summary>
    /// Rebuild looks up headers, statuses, hints and rows by each runner group's Id, so runner
    /// groups must use these ids.
    /// </summary>
    static readonly string[] Ids = PcGroups.Ids;

    readonly DLabel intro, searchLabel, status, empty, battery;
    readonly TextBox search = new TextBox();
    readonly Dictionary<string, DButton> headers = new Dictionary<string, DButton>();
    readonly Dictionary<string, DLabel> groupStatus = new Dictionary<string, DLabel>();
    readonly Dictionary<string, DLabel> groupHint = new Dictionary<string, DLabel>();
    /// <summary>
    /// Row labels per group are created on demand by Row and are only ever blanked, not removed.
    /// </summary>
    readonly Dictionary<string, List<DLabel>> rows = new Dictionary<string, List<DLabel>>();
    /// <summary>
    /// Ids the user folded; IsCollapsed ignores them while the search box has text.
    /// </summary>
    readonly HashSet<string> collapsed = new HashSet<string>();
    readonly DButton refresh, copy, save, openFolder, keep;
    readonly DButton batteryMore;

    // После «Сохранить в файл» появляется «Открыть папку» с папкой сохранённого файла.
    internal System.Func<string,string> PickPath;               // null — настоящий SaveFileDialog
    internal System.Func<string,string,string> WriteFile;       // null — настоящая запись
    internal Action<string> OpenFolderAction;                   // null — настоящий Проводник
    /// <summary>
    /// A non-empty copyResult takes priority over the busy text in the status line; savedFolder
    /// shows «Открыть папку» only while copyFailed is false.
    /// </summary>
    string copyResult = "", savedFolder = "";                   // «Скопировано/Сохранено: …»; папка свежего файла
    bool copyFailed;
    CoolingView cooling = CoolingView.None;

    internal Func<string, bool> ClipboardSet;                   // тест без буфера обмена
    internal Func<string, PcGroup> Reader;                      // тест без настоящего чтения
    internal Action<Action> Post;                               // тест со своим закрытым циклом

    public PcBody(DHost host) : base(host, "body-pc") {
      intro = Label("pc-intro", f => f.Body, t => t.Muted, true);
      searchLabel = Label("pc-search-label", f => f.Caption, t => t.Muted, false);
      search.Name = "pc-search"; search.BorderStyle = BorderStyle.FixedSingle; search.TabStop = true;
      // Any edit to the query drops the last copy or save outcome and the folder button before the
      // rows are filtered again.
      search.TextChanged += delegate { copyResult = ""; copyFailed = false; savedFolder = ""; Rebuild(); host.Relayout("user:pc-search"); };
      Controls.Add(search);
      refresh = Button("pc-refresh", DButton.Kind.Primary, delegate { Refresh2(); });
      copy = Button("pc-copy", DButton.Kind.Primary, delegate { CopyForSupport(); });
      save = Button("pc-save", DButton.Kind.Primary, delegate { SaveToFile(); });
      openFolder = Button("pc-open-folder", DButton.Kind.Ghost, delegate { OpenSavedFolder(); });
      keep = Button("pc-keep", DButton.Kind.Ghost, delegate { host.OpenSection(SectionId.None, "user:keep"); });
      status = Label("pc-status", f => f.Caption, t => copyFailed ? t.WarnText : t.Muted, true);
      empty = Label("pc-empty", f => f.Body, t => t.Muted, true);
      battery = Label("pc-battery", f => f.Body, t => t.Text, true);
      batteryMore = Button("pc-battery-more", DButton.Kind.Ghost, delegate { host.OpenSection(SectionId.Battery, "user:pc-battery"); });
      foreach (string id in Ids) {
        string gid = id;
        // gid is captured so each header toggles its own group.
        headers[id] = Button("pc-group-" + id, DButton.Kind.Link, delegate { Toggle(gid); });
        groupStatus[id] = Label("pc-group-status-" + id, f => f.Caption, t => t.Muted, true);
        groupHint[id] = Label("pc-group-hint-" + id, f => f.Caption, t => t.Muted, true);
        rows[id] = new List<DLabel>();
      }
    }

    PcRunner runner;

    /// <summary>
    /// The runner is built once. The default post uses BeginInvoke only while the host has a handle
    /// and is not disposed, and it swallows InvalidOperationException, so a change posted while the
    /// host is closing is dropped.
    /// </summary>
    PcRunner Runner() {
      if (runner != null) return runner;
      var post = Post ?? new Action<Action>(a => { try { if (host.IsHandleCreated && !host.IsDisposed) host.BeginInvoke(a); } catch (InvalidOperationException) { } });
      runner = new PcRunner(id => (Reader ?? PcReader.Read)(id), post, PcRunner.GroupTimeoutMs);
      runner.Changed += delegate { Rebuild(); host.Relayout("pc:data"); };
      return runner;
    }

    internal void EnsureStarted() {
      var r = Runner();
      // Reading starts only if the runner has never started, so showing the page again does not
      // restart it; Rebuild shows the busy state at once.
      if (r.Started == 0) { r.Start(); Rebuild(); }
    }

    internal bool Refresh2() {
      copyResult = ""; copyFailed = false; savedFolder = "";
      // Returns whatever Start reports; the old outcome is cleared first, so no stale «Сохранено»
      // remains next to new data.
      bool started = Runner().Start();
      Rebuild(); host.Relayout("user:pc-refresh");
      return started;
    }

    internal PcRunner RunnerForChecks { get { return Runner(); } }

    internal void WaitForRender(int ms) {
      var end = DateTime.UtcNow.AddMilliseconds(ms);
      // Pumps the message loop in 20 ms steps until the runner is idle or ms runs out; the final
      // DoEvents runs in either case.
      while (Runner().Busy && DateTime.UtcNow < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
      System.Windows.Forms.Application.DoEvents();
    }

    void Toggle(string id) {
      // Remove returns false when the id is absent, so one call flips the state.
      if (!collapsed.Remove(id)) collapsed.Add(id);
      Rebuild(); host.Relayout("user:pc-group");
    }

    /// <summary>
    /// While the query is not blank every group counts as open, so matches inside folded groups are
    /// shown.
    /// </summary>
    internal bool IsCollapsed(string id) { return collapsed.Contains(id) && string.IsNullOrWhiteSpace(search.Text); }

    internal string Query { get { return search.Text ?? ""; } set { search.Text = value ?? ""; } }

    internal void CopyForSupport() {
      // Ignored while reading; Rebuild also disables the button then.
      if (Runner().Busy) return;
      string text = SaveText();
      bool ok;
      // Any exception from the clipboard setter counts as a failed copy.
      try { ok = (ClipboardSet ?? SetClipboard)(text); } catch { ok = false; }
      copyFailed = !ok; savedFolder = "";
      copyResult = ok
        ? UiText.T("Скопировано. Серийных номеров и имени пользователя там нет", "Copied. There are no serial numbers or user name in it")
        : UiText.T("Не удалось скопировать — буфер обмена занят другой программой. Попробуйте ещё раз", "Could not copy — another app is using the clipboard. Try again");
      Rebuild(); host.Relayout("user:pc-copy");
    }

    // Копия и файл — байт в байт одно и то же.
    internal string SaveText() {
      // Copy and save both call this, so each builds the text at call time from the runner's
      // groups plus the cooling view last stored by Update.
      return PcText.SafeCopy(PcText.Copy(Runner().Groups, "0.26.0") + PcText.CoolingSection(cooling, DateTime.UtcNow), Environment.UserName);
    }

    /// <summary>
    /// True only when both buttons are enabled; Rebuild sets both from !Busy.
    /// </summary>
    internal bool ActionsEnabled { get { return copy.Enabled && save.Enabled; } }

    internal void SaveToFile() {
      if (Runner().Busy) return;
      string path;
      // The suggested name uses local time, and a dialog exception is treated like Cancel.
      try { path = (PickPath ?? PickWithDialog)(PcText.SaveName(DateTime.Now)); }
      catch { path = null; }
      if (string.IsNullOrEmpty(path)) return;       // Отмена в диалоге: файл не тронут
      string reason;
      // The writer returns null on success, otherwise a reason; thrown exceptions become a reason
      // through PcFile.Reason, so the outcome is always shown as text.
      try { reason = (WriteFile ?? PcFile.Write)(path, SaveText()); }
      catch (Exception e) { reason = PcFile.Reason(e); }
      copyFailed = reason != null;
      // For example, D:\Reports\pc.txt gives savedFolder D:\Reports and the status «Сохранено:
      // D:\Reports»; a root path yields null from GetDirectoryName, which becomes "".
      savedFolder = reason == null ? (Path.GetDirectoryName(path) ?? "") : "";
      copyResult = reason == null
        ? UiText.T("Сохранено: ", "Saved: ") + savedFolder
        : UiText.T("Не сохранено: ", "Not saved: ") + reason;
      Rebuild(); host.Relayout("user:pc-save");
    }

    string PickWithDialog(string suggested) {
      using (var d = new SaveFileDialog()) {
        d.Title = UiText.T("Сохранить характеристики ПК", "Save PC specs");
        d.Filter = UiText.T("Текстовый файл (*.txt)|*.txt", "Text file (*.txt)|*.txt");
        d.FileName = suggested;
        d.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        d.OverwritePrompt = true; d.AddExtension = true; d.DefaultExt = "txt"; d.RestoreDirectory = true;
        // Any result other than OK, including Cancel, returns null.
        return d.ShowDialog(FindForm()) == DialogResult.OK ? d.FileName : null;
      }
    }

    // Папка с пробелом уходит в кавычках; если открыть не удалось — сообщение вместо падения.
    void OpenSavedFolder() {
      // Without a successful save there is no folder to open.
      if (string.IsNullOrEmpty(savedFolder)) return;
      try {
        (OpenFolderAction ?? delegate(string f) { Process.Start("explorer.exe", "\"" + f + "\""); })(savedFolder);
      } catch {
        // The failure replaces the status, and clearing savedFolder hides the button on the next
        // layout.
        copyFailed = true; copyResult = UiText.T("Не удалось открыть папку", "Could not open the folder");
        savedFolder = "";
        Rebuild(); host.Relayout("user:pc-open-folder");
      }
    }

    internal bool OpenFolderShown { get { return openFolder.Visible; } }

    internal void ClickOpenFolder() { OpenSavedFolder(); }

    static bool SetClipboard(string text) {
      // The data stays on the clipboard after the app exits, with 3 retries 100 ms apart; a busy
      // clipboard or a non-STA thread gives false instead of an exception.
      try { Clipboard.SetDataObject(text, true, 3, 100); return true; }
      catch (ExternalException) { return false; }
      catch (System.Threading.ThreadStateException) { return false; }
    }

    internal string StatusText { get { return status.Text ?? ""; } }

    internal string[] VisibleTexts() {
      var list = new List<string>();
      // Blank row labels have empty text, so only real content is returned.
      foreach (var l in this.Controls.OfType<DLabel>().Where(l => l.Visible && !string.IsNullOrEmpty(l.Text))) list.Add(l.Text);
      foreach (var b in headers.Values.Where(b => b.Visible)) list.Add(b.Text);
      return list.ToArray();
    }

    DLabel Row(string gid, int i) {
      var list = rows[gid];
      while (list.Count <= i) {
        // New labels are named by their index within the group, e.g. pc-row-<gid>-0,
        // pc-row-<gid>-1.
        var l = Label("pc-row-" + gid + "-" + list.Count, f => f.Body, t => t.Text, true);
        l.Foreign = true; list.Add(l);
      }
      return list[i];
    }

    /// <summary>
    /// Only texts, colors, enabled states and the header Tag change here; positions are left to
    /// LayoutAll.
    /// </summary>
    void Rebuild() {
      var r = Runner();
      string q = search.Text ?? "";
      bool filtering = !string.IsNullOrWhiteSpace(q);
      int visible = 0;
      foreach (var g in r.Groups) {
        // Поля показываются только у группы, которая дочиталась.
        var fields = g.State != PcGroupState.Done ? new List<PcField>() : g.Fields.Where(f => PcText.Matches(f, q)).ToList();
        // Написали название группы — она показывает все свои поля, иначе «Накопители» не найти.
        bool nameHit = filtering && g.Title.IndexOf(q.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0;
        if (nameHit) fields = g.Fields.ToList();
        visible += fields.Count;
        bool open = !IsCollapsed(g.Id);
        var h = headers[g.Id];
        h.Text = (open ? "▾ " : "▸ ") + g.Title;
        h.AccessibleName = g.Title + ". " + (open ? UiText.T("Раскрыто", "Expanded") : UiText.T("Свёрнуто", "Collapsed"));
        // LayoutAll reads this tag to hide the header and zero its labels' bounds.
        h.Tag = filtering && fields.Count == 0 ? "hide" : null;
        groupStatus[g.Id].Text = open && !filtering ? PcText.GroupStatus(g) : "";
        // The hint is built from a temporary Done group holding only the shown fields, so it
        // follows the filtered rows.
        groupHint[g.Id].Text = open && g.State == PcGroupState.Done ? PcText.AdminHint(new PcGroup { State = PcGroupState.Done }.AddAll(fields)) : "";
        var list = rows[g.Id];
        // Looping to the larger count blanks labels left from an earlier, longer list; a closed
        // group blanks all of them.
        for (int i = 0; i < Math.Max(list.Count, fields.Count); i++) {
          var l = Row(g.Id, i);
          if (i < fields.Count && open) {
            var f = fields[i];
            l.Text = PcText.Line(f);
            // Only fields with the PresentAndCaptured outcome use normal text color; others are
            // muted.
            l.ColorOf = f.Outcome == PcOutcome.PresentAndCaptured ? (Func<Theme, Color>)(t => t.Text) : (t => t.Muted);
          } else l.Text = "";
        }
      }
      intro.Text = UiText.T("Из чего состоит этот компьютер. Только чтение: MemGuard ничего не меняет и прав администратора не просит.", "What this computer is made of. Read-only: MemGuard changes nothing and does not ask for administrator rights.");
      searchLabel.Text = UiText.T("Найти на странице", "Find on this page");
      search.AccessibleName = searchLabel.Text;
      refresh.Text = r.Busy ? UiText.T("Читаем…", "Reading…") : UiText.T("Обновить", "Refresh"); refresh.Enabled = !r.Busy;
      copy.Enabled = save.Enabled = !r.Busy;
      copy.Text = UiText.T("Скопировать для поддержки", "Copy for support"); save.Text = UiText.T("Сохранить в файл", "Save to file");
      openFolder.Text = UiText.T("Открыть папку", "Open folder");
      keep.Text = UiText.Keep;
      status.Text = copyResult.Length > 0 ? copyResult : (r.Busy ? UiText.T("Собираем данные…", "Collecting data…") : "");
      // The «nothing found» text appears only for a non-blank query with no matching fields once
      // reading has finished.
      empty.Text = filtering && visible == 0 && !r.Busy ? UiText.T("Ничего не найдено — уберите часть слова или нажмите «Обновить»", "Nothing found — shorten the word or press «Refresh»") : "";
      // Before the host has a snapshot, BatteryLine receives null.
      var b = host.Snap == null ? null : host.Snap.Battery;
      battery.Text = BatteryLine(b);
      batteryMore.Text = UiText.T("Подробнее о батарее", "More about the battery");
    }

    // На ПК без батареи строки нет.
    internal static string BatteryLine(BatterySnapshot b) {
      if (!BatteryText.Present(b)) return "";
      var parts = new List<string>();
      if (b.ChargePct != null && b.ChargePct.Known) parts.Add(UiText.T("Заряд ", "Charge ") + b.ChargePct.Value.ToString(System.Globalization.CultureInfo.CurrentCulture) + " %");
      var unit = b.Units.FirstOrDefault();
      // Only the first unit's wear is shown, rounded with Math.Round's default midpoint rule: 12.6
      // gives 13, 12.5 gives 12.
      if (unit != null && unit.WearPct != null) parts.Add(UiText.T("износ ", "wear ") + Math.Round(unit.WearPct.Value).ToString(System.Globalization.CultureInfo.CurrentCulture) + " %");
      // Example: «Battery: Charge 80 % · wear 13 %»; with neither value known, it reports that the
      // manufacturer gives no data.
      return UiText.T("Батарея", "Battery") + ": " + (parts.Count == 0 ? UiText.T("нет данных у производителя", "no data from the manufacturer") : string.Join(" · ", parts));
    }

    /// <summary>
    /// The same pass measures (place false, controls untouched) and positions (place true), so
    /// PreferredHeight matches what Arrange lays out.
    /// </summary>
    int LayoutAll(Graphics g, int width, bool place) {
      int pad = D(16), y = D(12);
      y = PlaceText(g, intro, width, y, place);
      y = PlaceText(g, searchLabel, width, y, place) - D(4);
      // The search box width is limited to D(120)…D(360), and high contrast uses system window
      // colors instead of the theme.
      if (place) { search.Font = host.Fk.Body; search.BackColor = SystemInformation.HighContrast ? SystemColors.Window : host.Th.Card; search.ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : host.Th.Text; search.Bounds = new Rectangle(pad, y, Math.Max(D(120), Math.Min(D(360), width - 2 * pad)), D(32)); }
      y += D(32) + D(8);
      y = FlowButtons(g, width, pad, y, place, refresh, copy, save) + D(4);
      if (!string.IsNullOrEmpty(status.Text)) y = PlaceText(g, status, width, y, place); else if (place) status.Bounds = Rectangle.Empty;
      // «Открыть папку» нужна только у текста с известной папкой и не на страницах «не сохранено».
      bool folder = !string.IsNullOrEmpty(savedFolder) && !copyFailed;
      if (place) openFolder.Visible = folder;
      // The folder row adds D(48) of height whenever it is shown, in both modes.
      if (folder) { if (place) Row(g, pad, y - D(4), openFolder); y += D(44) + D(4); }
      if (!string.IsNullOrEmpty(empty.Text)) y = PlaceText(g, empty, width, y, place); else if (place) empty.Bounds = Rectangle.Empty;
      // The battery line is hidden while searching, as it is not part of the filtered results.
      bool showBattery = !string.IsNullOrEmpty(battery.Text) && string.IsNullOrWhiteSpace(search.Text);
      if (place) { battery.Visible = showBattery; batteryMore.Visible = showBattery; }
      if (showBattery) { y = PlaceText(g, battery, width, y, place) - D(4); if (place) Row(g, pad, y, batteryMore); y += D(44) + D(8); }
      foreach (var id in PcGroups.Ids) {
        var h = headers[id];
        bool showHeader = !"hide".Equals(h.Tag);
        if (place) h.Visible = showHeader;
        // A hidden group collapses to zero size, so its old labels cannot stay on screen.
        if (!showHeader) { if (place) { groupStatus[id].Bounds = groupHint[id].Bounds = Rectangle.Empty; foreach (var l in rows[id]) l.Bounds = Rectangle.Empty; } continue; }
        if (place) Row(g, D(8), y, h);
        y += D(44);
        if (!string.IsNullOrEmpty(groupStatus[id].Text)) y = PlaceText(g, groupStatus[id], width, y, place); else if (place) groupStatus[id].Bounds = Rectangle.Empty;
        foreach (var l in rows[id]) {
          if (string.IsNullOrEmpty(l.Text)) { if (place) l.Bounds = Rectangle.Empty; continue; }
          y = PlaceText(g, l, width, y, place) - D(4);
        }
        if (!string.IsNullOrEmpty(groupHint[id].Text)) y = PlaceText(g, groupHint[id], width, y, place); else if (place) groupHint[id].Bounds = Rectangle.Empty;
        y += D(4);
      }
      if (place) Row(g, pad, y + D(4), keep);
      // The height includes the «keep» row and the bottom padding.
      return y + D(4) + D(44) + D(16);
    }

    /// <summary>
    /// Never reports less than D(160).
    /// </summary>
    internal override int PreferredHeight(Graphics g, int width) { return Math.Max(D(160), LayoutAll(g, width, false)); }
    public override void Arrange(Graphics g) { LayoutAll(g, Width, true); }

    public override void Update(DashboardSnapshot s, DHostDetails d) {
      cooling = d == null || d.Cooling == null ? CoolingView.None : d.Cooling;
      // Rebuild runs only once the runner exists, so Update alone never creates the runner or
      // starts reading.
      if (runner != null) Rebuild();
    }

    public override bool Escape() {
      // Clearing the text fires TextChanged, which rebuilds; returning true marks Escape as
      // consumed, and false leaves it to the host.
      if (!string.IsNullOrEmpty(search.Text)) { search.Text = ""; return true; }
      return false;
    }
  }
}
