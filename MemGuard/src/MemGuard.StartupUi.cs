/*
 * Shows the startup entries the app reads and lets the user turn each one off or back on from a
 * panel. Reads and toggles run on a worker through Work, and their results come back to the UI
 * thread through Post. A generation counter throws away any result that a newer read or fixture
 * has replaced. Rebuild fills reused row controls from the snapshot and from per-key notes and
 * busy state, and LayoutAll measures or places those controls. StartupFixture builds a snapshot
 * from a parsed dictionary and pushes it through ShowFixture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    /// <summary>Раздел «Автозагрузка»: пользовательское снимается сразу, а то, что требует прав администратора,
    /// — через «скопировать команду».</summary>
    internal sealed class StartupBody : BodyPanel
    {
        /// <summary>
        /// One reusable group of controls per row index; Item is the entry the row shows now, or
        /// null when the row is blanked.
        /// </summary>
        private sealed class RowUi
        {
            public DLabel Title, Meta, Note, Command;
            public DButton Act;
            public StartupItem Item;
        }

        private readonly DLabel intro, status, empty, failed;
        private readonly DButton refresh, keep;
        private readonly List<RowUi> rows = new List<RowUi>();
        /// <summary>
        /// Per-key result text after a toggle or copy; noteWarn says whether Rebuild paints it in
        /// the warning colour.
        /// </summary>
        private readonly Dictionary<string, string> notes = new Dictionary<string, string>();
        private readonly Dictionary<string, bool> noteWarn = new Dictionary<string, bool>();
        /// <summary>
        /// Keys with a toggle in flight; busyOn records for each one whether it is being turned on,
        /// which drives the "turning on…" or "turning off…" label.
        /// </summary>
        private readonly HashSet<string> busy = new HashSet<string>();
        private readonly Dictionary<string, bool> busyOn = new Dictionary<string, bool>();
        private readonly ProgressBar bar = new ProgressBar();

        private StartupSnapshot snap;
        private bool reading;
        private int started;
        private int generation;
        /// <summary>
        /// Outcome text of a toggle whose entry vanished, shown as status after the rescan; Refresh
        /// and every new toggle clear it.
        /// </summary>
        private string gone = "";
        private readonly ToolTip tip = new ToolTip();

        /// <summary>
        /// Optional hooks; when one is null, the code falls back to the real registry, thread, UI
        /// marshalling, clipboard or update check.
        /// </summary>
        internal Func<StartupSnapshot> Reader;
        internal IStartupStore Store;
        internal Action<Action> Post;
        internal Action<Action> Work;
        internal Func<string, bool> ClipboardSet;
        internal Func<bool> MayWrite;

        public StartupBody(DHost host) : base(host, "body-startup")
        {
            intro = Label("startup-intro", f => f.Body, t => t.Muted, true);
            status = Label("startup-status", f => f.Caption, t => t.Muted, true);
            failed = Label("startup-failed", f => f.Caption, t => t.WarnText, true);
            empty = Label("startup-empty", f => f.Body, t => t.Text, true);
            refresh = Button("startup-refresh", DButton.Kind.Secondary, () => { gone = ""; Start(); });
            keep = Button("startup-keep", DButton.Kind.Quiet, () => host.OpenSection(SectionId.None, "user:keep"));
            bar.Name = "startup-bar";
            bar.Style = ProgressBarStyle.Marquee;
            bar.MarqueeAnimationSpeed = 30;
            bar.Visible = false;
            bar.TabStop = false;
            Controls.Add(bar);
        }

        internal bool Busy { get { return reading; } }
        internal int Started { get { return started; } }
        internal StartupSnapshot Snapshot { get { return snap; } }

        private Action<Action> PostOf()
        {
            // Default poster marshals onto the host's UI thread with BeginInvoke, and does nothing
            // if the handle is missing or disposed. Swallowing InvalidOperationException means a
            // window that is closing just drops the update.
            return Post ?? (a => { try { if (host.IsHandleCreated && !host.IsDisposed) host.BeginInvoke((Delegate)a); } catch (InvalidOperationException) { } });
        }

        private Action<Action> WorkOf()
        {
            return Work ?? (w =>
            {
                // Background thread so a slow scan cannot keep the process alive; it copies the UI
                // culture so any culture-dependent text built on the worker matches the UI thread.
                new Thread(delegate() { w(); }) { IsBackground = true, Name = "memguard-startup", CurrentUICulture = Thread.CurrentThread.CurrentUICulture }.Start();
            });
        }

        /// <summary>Первое чтение — только когда вкладка открыта.</summary>
        internal void EnsureStarted()
        {
            // Only the very first open triggers a read; later visits keep the existing snapshot
            // until Refresh is pressed.
            if (started == 0 && !reading) Start();
        }

        internal bool Start()
        {
            // Refuses while a read or any toggle is pending and returns false, so a scan never
            // races a registry write.
            if (reading || busy.Count > 0) return false;
            reading = true;
            started++;
            int gen = ++generation;
            // The default reader takes the user's keep list from the "StartupKeep" user setting on
            // every read.
            Func<StartupSnapshot> read = Reader ?? (() => StartupScan.Read(new StartupRegistry(), StartupProtect.ParseKeep(UserState.Get("StartupKeep", ""))));
            Action<Action> post = PostOf();
            WorkOf()(delegate()
            {
                StartupSnapshot s;
                try { s = read(); }
                catch (Exception) { s = new StartupSnapshot(); s.Failed.Add(UiText.T("автозагрузка", "startup")); }
                post(delegate()
                {
                    if (gen != generation) return;          // устаревшее чтение не применяем
                    snap = s;
                    reading = false;
                    Rebuild();
                    host.Relayout("startup:data");
                });
            });
            // Rebuilds at once so the marquee and "Reading…" status appear and Refresh hides
            // before any data arrives.
            Rebuild();
            host.Relayout("startup:reading");
            return true;
        }

        /// <summary>Тестовый ход: ждёт окончания чтения, прокачивая очередь сообщений, чтобы `Post` успел отработать.</summary>
        internal void WaitForRender(int ms)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            // Pumps messages in 20 ms steps until the read finishes or the ms budget runs out; on
            // timeout reading may still be true.
            while (reading && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(20); }
            Application.DoEvents();                         // дать отработать последнему Post раньше, чем отпустить
        }

        internal void ShowFixture(StartupSnapshot s, bool loading, IDictionary<string, string> rowNotes, IEnumerable<string> busyKeys)
        {
            // Forces started to at least 1 so Update keeps rebuilding and EnsureStarted never
            // launches a real read over the fixture.
            started = Math.Max(started, 1);
            // Bumping generation makes any read already in flight discard its result instead of
            // overwriting the fixture.
            generation++;
            reading = loading;
            snap = loading ? null : s;
            notes.Clear(); noteWarn.Clear();
            busy.Clear(); busyOn.Clear();
            if (rowNotes != null)
                foreach (KeyValuePair<string, string> p in rowNotes)
                {
                    notes[p.Key] = p.Value;
                    // A leading "!" marks a warning note; NoteOf and Rebuild strip it before
                    // showing the text.
                    noteWarn[p.Key] = p.Value.StartsWith("!");
                }
            if (busyKeys != null) foreach (string k in busyKeys) busy.Add(k);
            Rebuild();
            host.Relayout("fixture:startup");
        }

        /// <summary>Снять или вернуть одного. Системное сами не трогаем — только копируем команду, а остальное
        /// уходит в фон.</summary>
        internal bool Act(StartupItem it)
        {
            // No action on a null item, on an entry whose toggle is still running, or during a
            // read.
            if (it == null || busy.Contains(it.Key) || reading) return false;
            // Entries that need admin rights always go the clipboard route, whatever UserCanChange
            // says.
            if (StartupText.NeedsAdmin(it)) { CopyCommand(it); return true; }
            if (!it.UserCanChange) return false;

            // Пока идёт обновление, в реестр и папку автозагрузки не пишем.
            if (!(MayWrite ?? (() => UpdateEffects.MayWrite))())
            {
                SetNote(it.Key, UiText.T("MemGuard обновляется — попробуйте через минуту",
                                         "MemGuard is updating — try again in a minute"), true);
                Rebuild();
                host.Relayout("user:startup-trial");
                return false;
            }

            // Direction comes from the current state: Off means turn on, while On or Unknown means
            // turn off (on = false).
            bool on = it.State == StartupState.Off;
            // Marking the key busy before starting the worker disables the row button and blocks
            // Refresh until the result is posted.
            busy.Add(it.Key);
            busyOn[it.Key] = on;
            notes.Remove(it.Key);
            gone = "";
            // Default store works on the registry and the current user's Startup folder.
            IStartupStore store = Store ?? new StartupWindowsStore(new StartupRegistry(),
                Environment.GetFolderPath(Environment.SpecialFolder.Startup));
            Action<Action> post = PostOf();
            // Captured so a vanished entry triggers a rescan only if no newer read or fixture
            // started meanwhile.
            int gen = generation;
            WorkOf()(delegate()
            {
                StartupResult r;
                try { r = StartupAction.Toggle(store, it, on, StartupJournal.Write); }
                catch (Exception e) { r = new StartupResult { Outcome = StartupOutcome.Failed, Why = e.GetType().Name }; }
                post(delegate()
                {
                    // Busy state is cleared before Start below, because Start refuses while any
                    // key is busy.
                    busy.Remove(it.Key);
                    busyOn.Remove(it.Key);
                    bool warn = r.Outcome == StartupOutcome.Failed || r.Outcome == StartupOutcome.Denied;
                    SetNote(it.Key, StartupText.Outcome(r, on), warn);
                    // Gone means the entry no longer exists; its message becomes the status and a
                    // fresh scan replaces the stale list.
                    if (r.Outcome == StartupOutcome.Gone && gen == generation)
                    {
                        gone = StartupText.Outcome(r, on);
                        Start();
                    }
                    else
                    {
                        Rebuild();
                        host.Relayout("startup:action");
                    }
                });
            });
            // Immediate rebuild shows "turning on…" or "turning off…" while the worker runs.
            Rebuild();
            host.Relayout("user:startup-act");
            return true;
        }

        private void SetNote(string key, string text, bool warn)
        {
            notes[key] = text;
            noteWarn[key] = warn;
        }

        /// <summary>Команда в буфер — для того, что требует прав администратора: сами в такие места не пишем.</summary>
        internal bool CopyCommand(StartupItem it)
        {
            // Asks for the command that flips the current state; a null command means nothing can
            // be offered, so no note is set.
            string cmd = StartupCommand.For(it, it.State == StartupState.Off);
            if (cmd == null) return false;
            bool ok;
            // Both a false return and an exception from the clipboard hook count as a failed copy,
            // which gets a warning note.
            try { ok = (ClipboardSet ?? SetClipboard)(cmd); }
            catch (Exception) { ok = false; }
            SetNote(it.Key, ok ? UiText.T("команда скопирована — вставьте её в PowerShell от администратора",
                                          "command copied — paste it into PowerShell run as administrator")
                               : UiText.T("не удалось скопировать — буфер обмена занят другой программой",
                                          "could not copy — another app is using the clipboard"), !ok);
            Rebuild();
            host.Relayout("user:startup-copy");
            return ok;
        }

        private static bool SetClipboard(string text)
        {
            // Copies with data kept after exit, retrying 3 times at 100 ms; a busy clipboard
            // (ExternalException) or a non-STA thread (ThreadStateException) yields false.
            try { Clipboard.SetDataObject(text, true, 3, 100); return true; }
            catch (ExternalException) { return false; }
            catch (ThreadStateException) { return false; }
        }

        /// <summary>
        /// Creates rows lazily up to index i and never removes them; controls are named by creation
        /// index.
        /// </summary>
        private RowUi Row(int i)
        {
            while (rows.Count <= i)
            {
                int n = rows.Count;
                RowUi r = new RowUi();
                r.Title = Label("startup-row-title-" + n, f => f.Body, t => t.Text, true);
                r.Title.Foreign = true;                      // текст чужой программы
                r.Meta = Label("startup-row-meta-" + n, f => f.Caption, t => t.Muted, true);
                r.Meta.Foreign = true;
                r.Note = Label("startup-row-note-" + n, f => f.Caption, t => t.Muted, true);
                r.Command = Label("startup-row-cmd-" + n, f => f.Caption, t => t.Muted, true);
                r.Command.Foreign = true;                    // часть команды — путь пользователя
                // The button reads rr.Item at click time, so a reused row always acts on the entry
                // it currently shows.
                RowUi rr = r;
                r.Act = Button("startup-row-act-" + n, DButton.Kind.Secondary, () => Act(rr.Item));
                rows.Add(r);
            }
            return rows[i];
        }

        internal IList<StartupItem> Items { get { return snap == null ? new List<StartupItem>() : snap.Items; } }
        internal string StatusText { get { return status.Text ?? ""; } }
        /// <summary>
        /// Returns the note without its warning marker, or "" for an unknown key.
        /// </summary>
        internal string NoteOf(string key) { string n; return notes.TryGetValue(key, out n) ? n.TrimStart('!') : ""; }

        /// <summary>Текст активной кнопки строки — с префиксом «~», если она выключена.</summary>
        internal string ButtonOf(string key)
        {
            // Reports "" when no row shows the key or its button is hidden, and "~" before the
            // text when the button is disabled.
            RowUi r = rows.FirstOrDefault(x => x.Item != null && x.Item.Key == key);
            return r != null && r.Act.Visible ? (r.Act.Enabled ? "" : "~") + r.Act.Text : "";
        }

        /// <summary>Видимые строки для FixtureTest: подписи и видимые кнопки.</summary>
        internal string[] VisibleTexts()
        {
            // Labels come first, then buttons, each in control order; empty labels are skipped.
            return this.Controls.OfType<DLabel>().Where(l => l.Visible && !string.IsNullOrEmpty(l.Text))
                       .Select(l => l.Text)
                       .Concat(this.Controls.OfType<DButton>().Where(b => b.Visible).Select(b => b.Text))
                       .ToArray();
        }

        private void Rebuild()
        {
            intro.Text = StartupText.Intro();
            refresh.Text = UiText.T("Обновить", "Refresh");
            // Refresh hides during a read and is disabled while toggles are pending, matching the
            // cases where Start would refuse.
            refresh.Visible = !reading;
            refresh.Enabled = busy.Count == 0;
            keep.Text = UiText.Keep;
            status.Text = reading ? UiText.T("Читаю автозагрузку…", "Reading startup programs…") : gone;

            // Rows are emptied during a read so stale entries are not clickable.
            List<StartupItem> items = reading || snap == null ? new List<StartupItem>() : snap.Items;
            failed.Text = !reading && snap != null && snap.Failed.Count > 0
                ? UiText.T("Не удалось прочитать: ", "Could not read: ") + string.Join(", ", snap.Failed)
                : "";
            // Shown when no entry is unprotected, e.g. a list of two protected entries shows this
            // message plus both rows.
            empty.Text = !reading && snap != null && !items.Any(x => !x.Protected)
                ? UiText.T("Лишнего в автозагрузке нет", "Nothing extra in startup")
                : "";

            // Runs to the larger count so leftover rows get blanked: with 5 old rows and 3 items,
            // rows 3 and 4 are cleared and hidden.
            for (int i = 0; i < Math.Max(rows.Count, items.Count); i++)
            {
                RowUi r = Row(i);
                if (i >= items.Count)
                {
                    r.Item = null;
                    r.Title.Text = r.Meta.Text = r.Note.Text = r.Command.Text = "";
                    r.Act.Visible = false;
                    continue;
                }
                StartupItem it = items[i];
                r.Item = it;
                // Falls back to the raw name when no display name exists; the tooltip likewise
                // falls back from path to name.
                r.Title.Text = it.Display.Length > 0 ? it.Display : it.Name;
                r.Meta.Text = StartupText.Meta(it);
                tip.SetToolTip(r.Title, it.Path.Length > 0 ? it.Path : it.Name);
                tip.SetToolTip(r.Meta, it.Path.Length > 0 ? it.Path : it.Name);

                bool isBusy = busy.Contains(it.Key);
                string note;
                bool warn;
                // Note priority is: in-flight label, then stored result note, then admin hint,
                // then nothing.
                if (isBusy)
                {
                    // Falls back to the item state if the direction was not recorded, as with
                    // fixture busy keys.
                    bool turning = busyOn.ContainsKey(it.Key) ? busyOn[it.Key] : it.State == StartupState.Off;
                    note = turning ? UiText.T("включаю…", "turning on…") : UiText.T("выключаю…", "turning off…");
                    warn = false;
                }
                else if (notes.TryGetValue(it.Key, out note))
                {
                    warn = noteWarn.ContainsKey(it.Key) && noteWarn[it.Key];
                    note = note.TrimStart('!');
                }
                else if (StartupText.NeedsAdmin(it))
                {
                    note = StartupText.AdminNote(it);
                    warn = false;
                }
                else
                {
                    note = "";
                    warn = false;
                }
                r.Note.Text = note;
                // A per-iteration copy so each row's colour lambda keeps its own warn value.
                bool w = warn;
                r.Note.ColorOf = t => w ? t.WarnText : t.Muted;

                // «Вернуть» для службы — команда, не автомат: её видно, чтобы пользователь мог вернуть всё сам.
                // Только у отключённого и не помеченного.
                string back = it.Source == StartupSource.Service && it.State == StartupState.Off && !it.Protected
                    ? StartupCommand.For(it, true) : null;
                r.Command.Text = back == null ? "" : UiText.T("Вернуть: ", "Turn back on: ") + back;

                string act = "";
                // Protected or Unknown entries get no button; admin entries get "Copy command"
                // only when a command exists, and user entries toggle by state.
                if (!it.Protected && it.State != StartupState.Unknown)
                {
                    if (StartupText.NeedsAdmin(it))
                        act = StartupCommand.For(it, it.State == StartupState.Off) == null
                            ? "" : UiText.T("Скопировать команду", "Copy command");
                    else if (it.UserCanChange)
                        act = it.State == StartupState.Off ? UiText.T("Вернуть", "Turn back on") : UiText.T("Выключить", "Turn off");
                }
                r.Act.Text = act;
                r.Act.Visible = act.Length > 0;
                // A busy row keeps its button visible but disabled, so the layout does not jump
                // during a toggle.
                r.Act.Enabled = !isBusy && !reading;
                // Screen readers hear the action together with the entry title.
                r.Act.AccessibleName = act + ": " + r.Title.Text;
            }
        }

        /// <summary>
        /// With place false, only measures; with place true, it also sets bounds, using the same y
        /// steps so PreferredHeight and Arrange agree.
        /// </summary>
        private int LayoutAll(Graphics g, int width, bool place)
        {
            int padX = D(16), y = D(12), gap = D(8);
            y = PlaceText(g, intro, width, y, place);
            if (refresh.Visible) y = FlowButtons(g, width, padX, y, place, refresh) + gap;
            else if (place) refresh.Bounds = Rectangle.Empty;

            if (place)
            {
                bar.Visible = reading;
                if (reading)
                    bar.Bounds = new Rectangle(padX, y, Math.Max(D(60), Math.Min(D(240), width - 2 * padX)), D(6));
            }
            // Reserves the bar's space in measuring passes too, keeping measured and placed
            // heights equal.
            if (reading) y += D(14);

            foreach (DLabel l in new[] { status, failed, empty })
            {
                if (!string.IsNullOrEmpty(l.Text)) y = PlaceText(g, l, width, y, place);
                else if (place) l.Bounds = Rectangle.Empty;
            }

            foreach (RowUi r in rows)
            {
                if (r.Item == null)
                {
                    // Blank rows get empty bounds, so no controls are left from a longer earlier
                    // list.
                    if (place) { r.Title.Bounds = r.Meta.Bounds = r.Note.Bounds = r.Command.Bounds = Rectangle.Empty; r.Act.Visible = false; }
                    continue;
                }
                y += D(4);
                // The negative offsets pull the title, meta, note and command lines of one entry
                // closer together.
                y = PlaceText(g, r.Title, width, y, place) - D(6);
                y = PlaceText(g, r.Meta, width, y, place) - D(4);
                if (!string.IsNullOrEmpty(r.Note.Text)) y = PlaceText(g, r.Note, width, y, place) - D(4);
                else if (place) r.Note.Bounds = Rectangle.Empty;
                if (!string.IsNullOrEmpty(r.Command.Text)) y = PlaceText(g, r.Command, width, y, place) - D(4);
                else if (place) r.Command.Bounds = Rectangle.Empty;
                if (r.Act.Visible) y = FlowButtons(g, width, padX, y, place, r.Act) + D(8);
            }

            if (place) Row(g, padX, y + D(4), keep);
            // Adds D(44) for the keep button row plus bottom padding, mirroring what was placed
            // above.
            return y + D(4) + D(44) + D(16);
        }

        /// <summary>
        /// Never reports less than D(160), so the panel keeps a minimum height even when nearly
        /// empty.
        /// </summary>
        internal override int PreferredHeight(Graphics g, int width) { return Math.Max(D(160), LayoutAll(g, width, false)); }
        public override void Arrange(Graphics g) { LayoutAll(g, Width, true); }

        public override void Update(DashboardSnapshot s, DHostDetails d)
        {
            // The dashboard snapshot and details are not used here; Update only refreshes texts.
            if (started > 0) Rebuild();          // перерисовываем только после первого чтения
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) tip.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Turns a parsed key/value description into a snapshot and notes, then shows them through
    /// ShowFixture without touching the registry.
    /// </summary>
    internal static class StartupFixture
    {
        /// <summary>
        /// Missing keys or values of the wrong type give "", false or an empty array instead of
        /// throwing.
        /// </summary>
        private static string S(Dictionary<string, object> d, string k) { object o; return d != null && d.TryGetValue(k, out o) && o is string ? (string)o : ""; }
        private static bool B(Dictionary<string, object> d, string k) { object o; return d != null && d.TryGetValue(k, out o) && o is bool && (bool)o; }
        private static object[] Arr(Dictionary<string, object> d, string k) { object o; return d != null && d.TryGetValue(k, out o) && o is object[] ? (object[])o : new object[0]; }

        /// <summary>Снимок из тестового описания; защита считается тем же StartupProtect.Reason, что и в рабочей
        /// сборке.</summary>
        public static StartupSnapshot Parse(Dictionary<string, object> root)
        {
            StartupSnapshot s = new StartupSnapshot();
            // Non-string entries in "failed" are skipped.
            foreach (object f in Arr(root, "failed")) if (f is string) s.Failed.Add(UiText.Pick((string)f));
            foreach (Dictionary<string, object> it in Arr(root, "items").OfType<Dictionary<string, object>>())
            {
                StartupSource src;
                // Entries with an unrecognised source are dropped; the match ignores case.
                if (!Enum.TryParse(S(it, "source"), true, out src)) continue;
                string state = S(it, "state");
                StartupItem i = new StartupItem
                {
                    Source = src,
                    Name = S(it, "name"), Display = S(it, "display"), Publisher = S(it, "publisher"), Path = S(it, "path"),
                    State = state == "off" ? StartupState.Off : state == "unknown" ? StartupState.Unknown : StartupState.On,
                    TaskDenied = B(it, "taskDenied"), Delayed = B(it, "delayed"),
                };
                if (i.Display.Length == 0) i.Display = i.Name;
                DateTime t;
                // Read as invariant-culture UTC and shown in local time; an unparsable value
                // leaves OffSince unset.
                if (DateTime.TryParse(S(it, "offSince"), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out t))
                    i.OffSince = t.ToLocalTime();
                // Protection is computed against a fixed Windows directory and the fixture's own
                // keep list.
                i.Protect = StartupProtect.Reason(i, @"C:\Windows", StartupProtect.ParseKeep(S(root, "keep")));
                s.Items.Add(i);
            }
            return s;
        }

        /// <summary>
        /// Maps a note code to the same text a real outcome would show; denied and failed get the
        /// "!" warning marker, and unknown codes give "".
        /// </summary>
        private static string Note(string code)
        {
            switch (code)
            {
                case "done-off":  return StartupText.Outcome(new StartupResult { Outcome = StartupOutcome.Done }, false);
                case "done-on":   return StartupText.Outcome(new StartupResult { Outcome = StartupOutcome.Done }, true);
                case "already-off": return StartupText.Outcome(new StartupResult { Outcome = StartupOutcome.Already }, false);
                case "gone":      return StartupText.Outcome(new StartupResult { Outcome = StartupOutcome.Gone }, true);
                case "denied":    return "!" + StartupText.Outcome(new StartupResult { Outcome = StartupOutcome.Denied }, false);
                case "failed":    return "!" + StartupText.Outcome(new StartupResult { Outcome = StartupOutcome.Failed }, false);
                case "copied":    return UiText.T("команда скопирована — вставьте её в PowerShell от администратора",
                                                  "command copied — paste it into PowerShell run as administrator");
                default:          return "";
            }
        }

        public static void Apply(StartupBody body, Dictionary<string, object> root)
        {
            StartupSnapshot s = Parse(root);
            Dictionary<string, string> notes = new Dictionary<string, string>();
            object no;
            if (root.TryGetValue("notes", out no) && no is Dictionary<string, object>)
                foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)no)
                {
                    // Non-string note values and unknown codes give "" and are left out.
                    string n = Note(kv.Value as string ?? "");
                    if (n.Length > 0) notes[kv.Key] = n;
                }
            body.ShowFixture(s, B(root, "loading"), notes, Arr(root, "busy").OfType<string>());
        }
    }
}
