/*
 * Runs self-checks of the family and process-tree kill paths against fake processes, reporting
 * each through the check callback as a name and a pass flag. World stands in for the Windows
 * process API: a process or window handle encodes a pid, Terminate and PostClose only record calls
 * and flip flags, and Sleep ends processes that accepted a close request. Facts gives KillPlanner
 * canned command lines, rights, services and window counts, so plans come from the fake reports
 * alone. UserState must be loaded first, because the Keep marks toggled here are written to and
 * reloaded from the state directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    // Самопроверки снятия семьи и дерева процессов: пометки «Не трогать», план, журнал и окно
    // подтверждения. Процессы выдуманные — в проверках не снимается ни один настоящий процесс.
    internal static class FamilyKillSelfChecks
    {
        /// <summary>
        /// Fake process table shared by the ProcApi delegates and the pause callback; no call in it
        /// reaches a real process.
        /// </summary>
        private sealed class World
        {
            /// <summary>
            /// Maps pid to fake process. A pid missing here fails Open, which is how a vanished
            /// process looks to the killer.
            /// </summary>
            public readonly Dictionary<uint, P> Procs = new Dictionary<uint, P>();
            /// <summary>
            /// Pids in the order Terminate was called, so checks can assert both which processes
            /// ended and the sequence, such as children before the root.
            /// </summary>
            public readonly List<uint> Terminated = new List<uint>();
            /// <summary>
            /// One entry per close request, so a process with two windows appears twice.
            /// </summary>
            public readonly List<uint> Posted = new List<uint>();
            /// <summary>
            /// Returns a new ProcApi on each call, so a check can replace one delegate, as the
            /// denial check does with Terminate, without affecting other worlds.
            /// </summary>
            public ProcApi Api()
            {
                return new ProcApi
                {
                    Open = (uint access, uint pid, out int error) =>
                    {
                        // Unknown pids get error 87 and a zero handle; known pids open whether or
                        // not they are still alive.
                        error = Procs.ContainsKey(pid) ? 0 : 87;
                        // The handle is pid*16, and every other delegate divides by 16 to get the
                        // pid back: pid 40 gives handle 640.
                        return error == 0 ? new IntPtr(pid * 16L) : IntPtr.Zero;
                    },
                    Created = (IntPtr h, out long created) => { created = Procs[(uint)(h.ToInt64() / 16)].Created; return true; },
                    Terminate = (IntPtr h, out int error) => { uint pid = (uint)(h.ToInt64() / 16); Terminated.Add(pid); Procs[pid].Alive = false; error = 0; return true; },
                    Wait = (IntPtr h, uint ms, out int error) => { error = 0; return Procs[(uint)(h.ToInt64() / 16)].Alive ? (uint)0x102 : 0u; },
                    Close = (IntPtr h) => { },
                    Windows = (uint pid) =>
                    {
                        List<IntPtr> ws = new List<IntPtr>();
                        P p;
                        // Window handles are pid*16+1+i, so WindowPid's division by 16 maps them
                        // back only while Wins is at most 15; pid 40 with two windows yields 641
                        // and 642, both back to 40. A dead process lists no windows.
                        if (Procs.TryGetValue(pid, out p) && p.Alive) { for (int i = 0; i < p.Wins; i++) ws.Add(new IntPtr(pid * 16L + 1 + i)); }
                        return ws;
                    },
                    WindowPid = (IntPtr w) => (uint)(w.ToInt64() / 16),
                    PostClose = (IntPtr w, out int error) => { uint pid = (uint)(w.ToInt64() / 16); Posted.Add(pid); Procs[pid].CloseSent = true; error = 0; return true; }
                };
            }
            // В проверках пауза не ждёт: процесс, которому послан запрос закрытия и который на него выходит,
            // завершается сразу.
            public void Sleep(int ms)
            {
                // Instead of waiting, ends each process that was sent a close request and exits on
                // it; the rest stay alive and must then be terminated.
                foreach (P p in Procs.Values) { if (p.CloseSent && p.ExitOnClose) p.Alive = false; }
            }
            /// <summary>
            /// Created must equal the plan item's start time for the killer to act on the process;
            /// Alive starts true.
            /// </summary>
            public sealed class P { public long Created; public bool ExitOnClose; public bool CloseSent; public int Wins; public bool Alive = true; }
        }
        /// <summary>
        /// Builds ProcFacts from fixed tables: the start-time argument is ignored, rights are 1 for
        /// pids in admin and 0 otherwise, and this process never counts as elevated.
        /// </summary>
        private static ProcFacts Facts(Dictionary<uint, string> command, HashSet<uint> admin, Dictionary<uint, ServiceInfo> svc, Dictionary<uint, int> wins)
        {
            return new ProcFacts
            {
                CommandLine = (uint pid, long created) => { string s; return command.TryGetValue(pid, out s) ? s : null; },
                Rights = (uint pid, long created) => admin.Contains(pid) ? 1 : 0,
                Services = () => svc,
                Windows = () => wins,
                SelfElevated = false
            };
        }
        /// <summary>
        /// Builds a synthetic plan for the confirmation-window check: three fifths of the items are
        /// WebView2 helpers with long owner names, the rest admin-only service rows. For 200 lines
        /// that is 120 helpers, every fourth (i = 0, 4, 8, ...) skipped as kept, so 30 skipped and
        /// 90 doable, plus 80 rows all skipped for rights.
        /// </summary>
        internal static KillPlan LongPlan(int lines)
        {
            KillPlan p = new KillPlan { Family = "WebView2" };
            // Integer division: 7 lines give 4 helpers (21 / 5) and 3 service rows.
            int owners = lines * 3 / 5, rest = lines - owners;
            uint pid = 10000;
            for (int i = 0; i < owners; i++)
            {
                // Private memory cycles from 20 to 59 MiB; pids count up from 10000.
                p.Items.Add(new KillItem
                {
                    Pid = pid++, Parent = 1, Created = 1000 + i, Name = "msedgewebview2.exe", Family = "WebView2",
                    Owner = "Очень-длинное-имя-программы-владельца-WebView2-" + i.ToString("000", CultureInfo.InvariantCulture) + ".exe",
                    Private = (ulong)(20 + i % 40) << 20, Skip = i % 4 == 0 ? "обслуживает программу — помечено «Не трогать»" : null
                });
            }
            for (int i = 0; i < rest; i++)
            {
                // Every third row gets a service name and every sixth auto-start, so line texts
                // and hints vary.
                p.Items.Add(new KillItem
                {
                    Pid = pid++, Parent = 1, Created = 5000 + i, Name = "service-" + i.ToString(CultureInfo.InvariantCulture) + ".exe",
                    Family = "WebView2", Private = 10u << 20, Admin = true, Skip = "нужны права администратора",
                    Service = i % 3 == 0 ? "Служба номер " + i.ToString(CultureInfo.InvariantCulture) : "", AutoStart = i % 6 == 0
                });
            }
            p.Consequence = "Окна программ, которые показывают страницы через WebView2, станут пустыми или перезапустят содержимое; сами программы останутся.";
            return p;
        }
        /// <summary>
        /// check receives a check name and whether it passed; stateDir holds the user state and a
        /// temporary journal folder.
        /// </summary>
        public static void Run(Action<string, bool> check, string stateDir)
        {
            // Marks read below come from this state; loading it again later shows that changes
            // were written.
            UserState.Load(stateDir);
            // Steam и редакторы покинули встроенный список защит; поведение автоматики не меняется.
            bool steam = !FamilyMarks.Set("Defender", false) && FamilyMarks.Keep("Defender");
            // Each listed family must carry no Keep mark yet stay in Config.NeverTouch, so
            // automatic cleanup still leaves it alone while a manual kill is allowed.
            check("0.10.0.4: Steam и редакторы снимаются вручную, автоматика их по-прежнему не трогает",
                new[] { "Steam", "VS Code", "Docker", "Cursor", "Android Studio", "node", "Python", "Java" }
                    .All(x => !FamilyMarks.Keep(x) && Config.NeverTouch.Contains(x)));

            // Пометку Codex можно снять и вернуть.
            bool codex = FamilyMarks.Keep("Codex") && FamilyMarks.Set("Codex", false) && !FamilyMarks.Keep("Codex");
            // Restores the mark, because later checks expect that family to be kept by default.
            FamilyMarks.Set("Codex", true);
            // DefaultKept is asked about a family never toggled here, so it reports the built-in
            // default.
            steam = steam && codex && FamilyMarks.Keep("Codex") && FamilyMarks.DefaultKept("Claude");

            // Мостик — «Не трогать» по умолчанию, пометки в memguard-user.ini, NeverTouch пометкой не снять.
            bool guardKeep = FamilyMarks.Keep("Мостик") && FamilyMarks.Why("Мостик").Contains("по умолчанию");
            FamilyMarks.Set("Мостик", false);
            bool guardCleared = !FamilyMarks.Keep("Мостик");
            FamilyMarks.Set("Мостик", true);
            FamilyMarks.Set("adguard.exe", true);
            // Reloading before reading the marks again shows the restored mark and the newly added
            // mark were both persisted.
            UserState.Load(stateDir);
            // A user-set mark gives a different reason text from a default one, and a family with
            // no mark is not kept.
            bool guardNever = FamilyMarks.Keep("Мостик") && FamilyMarks.Why("adguard.exe") == "помечено «Не трогать»"
                && !FamilyMarks.Keep("chrome");
            // Clears the mark added above so that name ends unmarked.
            FamilyMarks.Set("adguard.exe", false);
            check("пункт 14: NeverTouch пометкой не снять; Мостик — «Не трогать» по умолчанию, пометки пишутся в memguard-user.ini и снимаются",
                steam && guardKeep && guardCleared && guardNever && !FamilyMarks.Keep("adguard.exe"));

            // WebView2: снимается только по своей программе-владельцу, защищённый виден причиной.
            FamilyReport r = new FamilyReport();
            // Adds a report row; mb is in MiB and is converted to bytes with 1048576.
            Action<uint, uint, string, string, long, double> add = (pid, parent, name, fam, created, mb) =>
                r.All.Add(new ProcInfo { Pid = pid, Parent = parent, Name = name, Family = fam, Created = created, Private = (ulong)(mb * 1048576.0) });
            // Three owners: pid 10, a family kept by default, over 11 and 12; searchhost 20 over
            // 21 and 22; pid 30, also kept by default, over 31.
            add(10, 1, "cynoren.mostik.exe", "Мостик", 100, 80);
            add(11, 10, "msedgewebview2.exe", "WebView2", 110, 120);
            add(12, 11, "msedgewebview2.exe", "WebView2", 120, 300);
            add(20, 1, "searchhost.exe", "searchhost.exe", 200, 60);
            add(21, 20, "msedgewebview2.exe", "WebView2", 210, 90);
            add(22, 21, "msedgewebview2.exe", "WebView2", 220, 150);
            add(30, 1, "chatgpt.exe", "ChatGPT", 300, 400);
            add(31, 30, "msedgewebview2.exe", "WebView2", 310, 70);
            Dictionary<uint, string> cmd = new Dictionary<uint, string>();
            // Only 11 and 21 carry --webview-exe-name; 12 and 22 must inherit the owner from their
            // WebView2 parent, and 31 from its non-WebView2 parent's name.
            cmd[11] = "\"msedgewebview2.exe\" --embedded-browser-webview=1 --webview-exe-name=CynoRen.Mostik.exe --user-data-dir=\"C:\\Users\\x\\Mostik\\EBWebView\"";
            cmd[21] = "msedgewebview2.exe --embedded-browser-webview=1 --webview-exe-name=SearchHost.exe";
            ProcFacts facts = Facts(cmd, new HashSet<uint>(), new Dictionary<uint, ServiceInfo>(), new Dictionary<uint, int>());
            // Whole-family plan with no single pid or start time (0, 0).
            KillPlan plan = KillPlanner.Build(r, "WebView2", 0, 0, 999, facts);
            // First throws if the pid is not in the plan, which ends the run with an exception
            // rather than a failed check.
            Func<uint, KillItem> source = (uint pid) => plan.Items.First(i => i.Pid == pid);
            List<Tuple<string, int>> lines = KillPlanner.Lines(plan);
            // Expected tally: 21 and 22 are doable, 11 and 12 are skipped under a kept owner, 31
            // under the default mark, so DoableCount is 2.
            check("пункт 14: WebView2 — по программе-владельцу (ключ --webview-exe-name, родитель-WebView2, родитель-программа); защищённых не снимаем",
                source(11).Owner == "CynoRen.Mostik.exe" && source(12).Owner == "CynoRen.Mostik.exe"
                && source(22).Owner == "SearchHost.exe" && source(31).Owner == "chatgpt.exe"
                && source(11).Skip != null && source(12).Skip != null && source(31).Skip.Contains("помечено «Не трогать» (по умолчанию)")
                && source(21).Skip == null && source(22).Skip == null && plan.DoableCount == 2
                && lines.Any(l => l.Item1.Contains("WebView2 для «SearchHost.exe»") && l.Item1.Contains("будет снято"))
                && lines.Any(l => l.Item1.Contains("CynoRen.Mostik.exe") && l.Item1.Contains("не снимается"))
                && plan.Consequence.Contains("SearchHost.exe"));
            // Plan for a family kept by default: every item must be skipped with the default
            // reason and nothing doable.
            KillPlan nothing = KillPlanner.Build(r, "ChatGPT", 0, 0, 999, facts);
            // Root 40 with helpers: 41 a service needing admin rights and starting automatically,
            // 42 svchost, 43 with Created 0, an unknown start time; only the root is doable.
            FamilyReport report2 = new FamilyReport();
            report2.All.Add(new ProcInfo { Pid = 40, Parent = 1, Name = "adguard.exe", Family = "adguard.exe", Created = 400, Private = 200u << 20 });
            report2.All.Add(new ProcInfo { Pid = 41, Parent = 40, Name = "adguardsvc.exe", Family = "adguard.exe", Created = 410, Private = 300u << 20 });
            report2.All.Add(new ProcInfo { Pid = 42, Parent = 40, Name = "svchost.exe", Family = "adguard.exe", Created = 420, Private = 10u << 20 });
            report2.All.Add(new ProcInfo { Pid = 43, Parent = 40, Name = "helper.exe", Family = "adguard.exe", Created = 0, Private = 5u << 20 });
            Dictionary<uint, ServiceInfo> svc2 = new Dictionary<uint, ServiceInfo> { { 41, new ServiceInfo { Name = "AdGuardSvc", Display = "AdGuard Service", AutoStart = true } } };
            HashSet<uint> admin2 = new HashSet<uint>();
            admin2.Add(41);
            KillPlan plan5 = KillPlanner.Build(report2, "adguard.exe", 0, 0, 999,
                Facts(new Dictionary<uint, string>(), admin2, svc2, new Dictionary<uint, int> { { 40, 2 } }));
            // Lines must include one whose second value is 2 and which gives the service display
            // name with an auto-start hint.
            List<Tuple<string, int>> lines5 = KillPlanner.Lines(plan5);
            check("пункт 14: защищённая семья — снимать нечего; служба от SYSTEM — «нужны права администратора» и подсказка про автозапуск; svchost и неизвестное время — пропуск",
                nothing.DoableCount == 0 && nothing.Items.All(i => i.Skip == "помечено «Не трогать» (по умолчанию)")
                && plan5.DoableCount == 1 && plan5.Items.First(i => i.Pid == 40).Skip == null
                && plan5.Items.First(i => i.Pid == 41).Admin && lines5.Any(l => l.Item2 == 2 && l.Item1.Contains("AdGuard Service") && l.Item1.Contains("автозапуск"))
                && plan5.Items.First(i => i.Pid == 42).Skip.Contains("svchost") && plan5.Items.First(i => i.Pid == 43).Skip.Contains("время запуска"));

            // Execute inputs: 40 has two windows and exits on close, 44's live start time differs
            // from the plan's 440, 45 must be terminated, and 41 is already skipped in the plan.
            World w = new World();
            w.Procs[40] = new World.P { Created = 400, Wins = 2, ExitOnClose = true };
            w.Procs[44] = new World.P { Created = 999 };   // чужое время запуска — не снимается
            w.Procs[45] = new World.P { Created = 450 };
            KillPlan w1 = new KillPlan { Family = "adguard.exe" };
            w1.Items.Add(new KillItem { Pid = 40, Parent = 1, Created = 400, Name = "adguard.exe", Family = "adguard.exe", Private = 200u << 20, Windows = 2 });
            w1.Items.Add(new KillItem { Pid = 44, Parent = 40, Created = 440, Name = "a.exe", Family = "adguard.exe", Private = 50u << 20 });
            w1.Items.Add(new KillItem { Pid = 45, Parent = 40, Created = 450, Name = "b.exe", Family = "adguard.exe", Private = 100u << 20 });
            w1.Items.Add(new KillItem { Pid = 41, Parent = 40, Created = 410, Name = "adguardsvc.exe", Family = "adguard.exe", Private = 300u << 20, Skip = "нужны права администратора", Admin = true });
            // Records the pause Execute asks for, then lets World end the processes that accepted
            // the close request.
            int slept = 0;
            KillOutcome o1 = FamilyKill.Execute(w.Api(), w1, 3000, ms => { slept = ms; w.Sleep(ms); });
            // 88 and 84 are the two memory figures passed to Message; the expected text quotes the
            // first as "было 88%".
            string msg1 = FamilyKill.Message(w1, o1, 88, 84);
            // Tally: 40 closed through its two windows, 45 killed, 44 counted gone because its
            // start time no longer matches, 41 skipped; closed + killed + gone = 3 of the 3 doable
            // items, and the skip makes the result partial.
            check("пункт 14: сначала команда окнам и пауза 3 с, потом снятие; чужой номер не снимается; частичный итог — «не готово», с причинами",
                slept == 3000 && w.Posted.Count(p => p == 40) == 2 && w.Terminated.SequenceEqual(new uint[] { 45 })
                && w.Procs[44].Alive && o1.Closed == 1 && o1.Killed == 1 && o1.Gone == 1 && o1.Skipped == 1 && o1.Result == "partial"
                && msg1.Contains("снято 3 из 3") && msg1.Contains("Пропущено 1") && msg1.Contains("нужны права администратора") && msg1.Contains("было 88%"));

            // Отказ Windows «доступ запрещён» — ничего не снято, причина видна.
            World w2 = new World();
            w2.Procs[50] = new World.P { Created = 500 };
            ProcApi w2Api = w2.Api();
            // Every terminate now fails with error 5, the Windows access-denied code, while Open
            // still succeeds, so the process stays alive.
            w2Api.Terminate = (IntPtr h, out int error) => { error = 5; return false; };
            KillPlan w2p = new KillPlan { Family = "x.exe" };
            w2p.Items.Add(new KillItem { Pid = 50, Parent = 1, Created = 500, Name = "x.exe", Family = "x.exe", Private = 10u << 20 });
            // The pause callback does nothing; pid 50 has no windows to close.
            KillOutcome o2 = FamilyKill.Execute(w2Api, w2p, 3000, ms => { });
            // Memory figures are NaN here; the check looks only at the counts and wording.
            string msg2 = FamilyKill.Message(w2p, o2, double.NaN, double.NaN);
            check("пункт 14: отказ Windows — «ничего не снято», «Не снято 1: нужны права администратора», результат denied",
                o2.Ended == 0 && o2.Denied == 1 && o2.Result == "denied" && msg2.Contains("ничего не снято") && msg2.Contains("Не снято 1")
                && w2.Procs[50].Alive);

            // The extra argument narrows a WebView2 plan to one owner; items resolved to other
            // owners are left out.
            KillPlan forSearch = KillPlanner.Build(r, "WebView2", 0, 0, 999, facts, "SearchHost.exe");
            KillPlan forMostik = KillPlanner.Build(r, "WebView2", 0, 0, 999, facts, "CynoRen.Mostik.exe");
            check("пункт 14: «WebView2 для SearchHost.exe» — только её 2 процесса; «для CynoRen.Mostik.exe» — снимать нечего (помечено «Не трогать»)",
                forSearch.Items.Count == 2 && forSearch.DoableCount == 2 && forSearch.Items.All(i => i.Owner == "SearchHost.exe")
                && forSearch.Title == "WebView2 для SearchHost.exe" && forMostik.Items.Count == 2 && forMostik.DoableCount == 0);

            // «Задачи»: блокировка снятия WebView2 по владельцу.
            uint self = (uint)Process.GetCurrentProcess().Id;
            // This looks up the same command lines as the plan test, so pid 11 names
            // CynoRen.Mostik.exe through --webview-exe-name.
            Func<uint, long, string> tcmd = (pid, created) => { string s; return cmd.TryGetValue(pid, out s) ? s : null; };
            // Rows: 11 names its owner on its command line, 12 is its WebView2 child, 13's parent
            // 77 is not in the list so no owner can be found, and 21 has no command line and
            // resolves through its parent 20.
            List<TaskRow> rows = new List<TaskRow>
            {
                new TaskRow { Pid = 10, Parent = 1, Name = "CynoRen.Mostik.exe", Family = "Мостик", Created = 100, Access = true },
                new TaskRow { Pid = 11, Parent = 10, Name = "msedgewebview2.exe", Family = "WebView2", Created = 110, Access = true, Windows = 1 },
                new TaskRow { Pid = 12, Parent = 11, Name = "msedgewebview2.exe", Family = "WebView2", Created = 120, Access = true },
                new TaskRow { Pid = 13, Parent = 77, Name = "msedgewebview2.exe", Family = "WebView2", Created = 130, Access = true },
                new TaskRow { Pid = 20, Parent = 1, Name = "SearchHost.exe", Family = "searchhost.exe", Created = 200, Access = true },
                new TaskRow { Pid = 21, Parent = 20, Name = "msedgewebview2.exe", Family = "WebView2", Created = 210, Access = true }
            };
            // With the owner row gone, the block for 11 must still come from its command line,
            // with the default reason.
            List<TaskRow> withoutMostik = rows.Where(x => x.Pid != 10).ToList();
            // Only pid 11 exists, so any close request or Terminate against it would be recorded.
            World taskWorld = new World();
            taskWorld.Procs[11] = new World.P { Created = 110, Wins = 1 };
            bool sent;
            int code;
            string detail;
            // Given a non-null block text, CloseThenKillChecked must return 5 without posting a
            // close request or terminating.
            int blocked = TaskActions.CloseThenKillChecked(taskWorld.Api(), rows[1], TasksView.KillBlockOf(rows[1], self, rows, tcmd), 3000u, out sent, out code, out detail);
            check("ревью 10839 R1–R2: WebView2 Мостика из «Задач» заблокирован (и без Мостика в снимке), владелец не определён — заблокирован; SearchHost — можно; действие с блокировкой не трогает процесс",
                (TasksView.KillBlockOf(rows[1], self, rows, tcmd) ?? "").Contains("обслуживает «CynoRen.Mostik.exe»")
                && (TasksView.KillBlockOf(rows[2], self, rows, tcmd) ?? "").Contains("обслуживает «CynoRen.Mostik.exe»")
                && (TasksView.KillBlockOf(withoutMostik[0], self, withoutMostik, tcmd) ?? "").Contains("по умолчанию")
                && TasksView.KillBlockOf(rows[3], self, rows, tcmd) == "владелец WebView2 не определён"
                && TasksView.KillBlockOf(rows[5], self, rows, tcmd) == null
                && blocked == 5 && taskWorld.Posted.Count == 0 && taskWorld.Terminated.Count == 0 && taskWorld.Procs[11].Alive);

            // «Снять с дочерними»: защищённые потомки и их поддерево пропускаются.
            FamilyMarks.Set("keepme.exe", true);
            // Tree under 50: 51 belongs to a family kept by default, 52 is its child, 53 is marked
            // above, 54 is ordinary; only 50 and 54 may be killed.
            List<TaskRow> tree = new List<TaskRow>
            {
                new TaskRow { Pid = 50, Parent = 1, Name = "cmd.exe", Family = "cmd.exe", Created = 500, Access = true },
                new TaskRow { Pid = 51, Parent = 50, Name = "codex.exe", Family = "Codex", Created = 510, Access = true, Windows = 1 },
                new TaskRow { Pid = 52, Parent = 51, Name = "helper.exe", Family = "helper.exe", Created = 520, Access = true },
                new TaskRow { Pid = 53, Parent = 50, Name = "keepme.exe", Family = "keepme.exe", Created = 530, Access = true },
                new TaskRow { Pid = 54, Parent = 50, Name = "worker.exe", Family = "cmd.exe", Created = 540, Access = true }
            };
            // The delegate calls ProtectionOf at each use, so the mark must still be set while
            // TreePlan and KillTree run.
            Func<TaskRow, string> protection = x => TasksView.ProtectionOf(x, self, tree, tcmd);
            // Expects three non-null reasons: 51 itself, 52 through its protected parent (the
            // reason names codex.exe), and 53 by its mark.
            List<KeyValuePair<uint, string>> treePlan = TaskGuard.TreePlan(50u, tree, protection);
            World treeWorld = new World();
            // World mirrors the rows with matching start times and window counts, so only
            // protection decides what survives.
            foreach (TaskRow row in tree) treeWorld.Procs[row.Pid] = new World.P { Created = row.Created, Wins = row.Windows };
            // Terminate order must be 54 then 50, the child before the root, with no close
            // requests posted.
            TreeTally tally = TaskActions.KillTree(treeWorld.Api(), tree, 50u, self, protection);
            // The protected child must also be refused through the single-process path.
            int codexBlocked = TaskActions.CloseThenKillChecked(treeWorld.Api(), tree[1], TasksView.KillBlockOf(tree[1], self, tree, tcmd), 3000u, out sent, out code, out detail);
            FamilyMarks.Set("keepme.exe", false);
            check("ревью 10839 R1: «Снять с дочерними» — потомок Codex, его поддерево и «Не трогать» пропущены заранее и после свежего снимка, к ним ни Terminate, ни CloseThenKill; итог «частично»",
                treePlan.Count(kv => kv.Value != null) == 3
                && treePlan.First(kv => kv.Key == 52).Value.Contains("codex.exe")
                && treePlan.First(kv => kv.Key == 53).Value.Contains("Не трогать")
                && treeWorld.Terminated.SequenceEqual(new uint[] { 54, 50 }) && treeWorld.Posted.Count == 0
                && treeWorld.Procs[51].Alive && treeWorld.Procs[52].Alive && treeWorld.Procs[53].Alive
                && tally.Killed == 2 && tally.Skipped == 3 && tally.Result == "partial"
                && tally.Message("cmd.exe").Contains("пропущено защищённых: 3") && codexBlocked == 5);

            // WebView2 без известного владельца через «Снять» семьи не снимается.
            FamilyReport orphans = new FamilyReport();
            // Pid 60 has no command line and its parent 1 is not in the report, so no owner can be
            // resolved; 61 names its owner on its command line.
            orphans.All.Add(new ProcInfo { Pid = 60, Parent = 1, Name = "msedgewebview2.exe", Family = "WebView2", Created = 600, Private = 50u << 20 });
            orphans.All.Add(new ProcInfo { Pid = 61, Parent = 1, Name = "msedgewebview2.exe", Family = "WebView2", Created = 610, Private = 60u << 20 });
            Dictionary<uint, string> orphanCmd = new Dictionary<uint, string> { { 61, "msedgewebview2.exe --webview-exe-name=SearchHost.exe" } };
            KillPlan orphanPlan = KillPlanner.Build(orphans, "WebView2", 0, 0, 999, Facts(orphanCmd, new HashSet<uint>(), new Dictionary<uint, ServiceInfo>(), new Dictionary<uint, int>()));
            World orphanWorld = new World();
            orphanWorld.Procs[60] = new World.P { Created = 600 };
            orphanWorld.Procs[61] = new World.P { Created = 610 };
            // Only 61 may be terminated; 60 stays alive and counts as skipped.
            KillOutcome orphanOut = FamilyKill.Execute(orphanWorld.Api(), orphanPlan, 3000, ms => { });
            check("ревью 10839 R2: WebView2 с неопределённым владельцем через «Снять» семьи не снимается («владелец не определён»), известный незащищённый владелец — снимается",
                orphanPlan.Items.First(i => i.Pid == 60).Skip == "владелец WebView2 не определён"
                && orphanPlan.Items.First(i => i.Pid == 61).Skip == null && orphanPlan.DoableCount == 1
                && orphanWorld.Terminated.SequenceEqual(new uint[] { 61 }) && orphanWorld.Procs[60].Alive
                && orphanOut.Skipped == 1 && orphanOut.Killed == 1
                && KillPlanner.Lines(orphanPlan).Any(l => l.Item1.Contains("владелец не определён") && l.Item1.Contains("не снимается")));

            // Owner lookup through parents: 70 has Created 0, 72 started at 700, and child 74 has
            // Created 0.
            Dictionary<uint, ProcInfo> owners = new Dictionary<uint, ProcInfo>
            {
                { 70, new ProcInfo { Pid = 70, Parent = 1, Name = "searchhost.exe", Family = "searchhost.exe", Created = 0 } },
                { 71, new ProcInfo { Pid = 71, Parent = 70, Name = "msedgewebview2.exe", Family = "WebView2", Created = 710 } },
                { 72, new ProcInfo { Pid = 72, Parent = 1, Name = "searchhost.exe", Family = "searchhost.exe", Created = 700 } },
                { 73, new ProcInfo { Pid = 73, Parent = 72, Name = "msedgewebview2.exe", Family = "WebView2", Created = 730 } },
                { 74, new ProcInfo { Pid = 74, Parent = 72, Name = "msedgewebview2.exe", Family = "WebView2", Created = 0 } }
            };
            // Empty facts, so an owner can come only from the parent chain.
            ProcFacts noFacts = Facts(new Dictionary<uint, string>(), new HashSet<uint>(), new Dictionary<uint, ServiceInfo>(), new Dictionary<uint, int>());
            // A parent counts only when both start times are known and the parent's is earlier:
            // 700 < 730 makes 72 the owner of 73, while 0 on the parent (71) or on the child (74)
            // gives null.
            check("ревью 10842 R2b: родитель с неизвестным временем запуска или ребёнок с неизвестным временем — владелец не определён; известный более ранний родитель — владелец",
                KillPlanner.WebViewOwner(owners[71], owners, noFacts) == null
                && KillPlanner.WebViewOwner(owners[74], owners, noFacts) == null
                && KillPlanner.WebViewOwner(owners[73], owners, noFacts) == "searchhost.exe");

            // Журнал: результат снятия пишется и тогда, когда окно уже закрыто.
            string journalDir = Path.Combine(stateDir, "journal-" + Guid.NewGuid().ToString("N"));
            // A fresh folder per run (new Guid), so journal lines from earlier runs are never
            // counted.
            JsonlLog journal = new JsonlLog(journalDir);
            World single = new World();
            single.Procs[90] = new World.P { Created = 900 };
            TaskRow dummy = new TaskRow { Pid = 90, Name = "dummy.exe", Created = 900, Access = true };
            // Begin writes an intent record and returns the op id that later records for this
            // action carry.
            string op1 = ActionJournal.Begin(journal, "manual_kill", new[] { Tuple.Create(90u, 900L, "dummy.exe") });
            // The UI callback throws as if the window were already disposed; KillWork must still
            // write exactly one result from the worker side and return 0.
            int killCode = TaskActions.KillWork(single.Api(), journal, op1, "manual_kill", dummy, null, 0u,
                (a, b, c, d) => { throw new ObjectDisposedException("Dashboard"); });
            World famWorld = new World();
            famWorld.Procs[91] = new World.P { Created = 910 };
            KillPlan famPlan = new KillPlan { Family = "x.exe" };
            famPlan.Items.Add(new KillItem { Pid = 91, Parent = 1, Created = 910, Name = "x.exe", Family = "x.exe", Private = 1u << 20 });
            string famOp = ActionJournal.Begin(journal, "manual_kill_family", famPlan.Doable.Select(i => Tuple.Create(i.Pid, i.Created, i.Name)));
            // The family path gets a callback that throws as BeginInvoke does on a closed window;
            // one result record is still expected.
            FamilyKill.Work(famWorld.Api(), famPlan, journal, famOp, ms => { }, () => double.NaN,
                (oo, a, e) => { throw new InvalidOperationException("BeginInvoke: окно закрыто"); });
            World unfinished = new World();
            unfinished.Procs[92] = new World.P { Created = 920 };
            // An op begun but never given a result, standing for an exit before the kill finished.
            string unfinishedOp = ActionJournal.Begin(journal, "manual_kill", new[] { Tuple.Create(92u, 920L, "y.exe") });
            // Abandon marks open ops unfinished: 1 on the first call shows the two earlier ops
            // were already closed by their results, and 0 on the second shows nothing is written
            // twice.
            int abandoned = ActionJournal.Abandon();
            int abandonedAgain = ActionJournal.Abandon();
            List<string> jlines = Directory.GetFiles(journalDir, "*.jsonl").SelectMany(f => File.ReadAllLines(f)).ToList();
            // Counts journal lines whose op and k fields match by substring, e.g. op1 with k
            // "intent".
            Func<string, string, int> count = (op, k) => jlines.Count(l => l.Contains("\"op\":\"" + op + "\"") && l.Contains("\"k\":\"" + k + "\""));
            // The unfinished op needs exactly one "unfinished" record, no result record, and an
            // untouched process.
            check("ревью 10844 R6: окно закрыто — результат снятия в журнале из рабочего потока (ровно один, снятие одно); выход до результата — «не завершено», без повтора",
                killCode == 0 && count(op1, "intent") == 1 && count(op1, "manual_kill") == 1
                && jlines.Any(l => l.Contains(op1) && l.Contains("\"result\":\"ok\"")) && single.Terminated.Count == 1
                && count(famOp, "intent") == 1 && count(famOp, "manual_kill_family") == 1 && famWorld.Terminated.Count == 1
                && abandoned == 1 && abandonedAgain == 0
                && count(unfinishedOp, "unfinished") == 1 && count(unfinishedOp, "manual_kill") == 0
                && unfinished.Terminated.Count == 0 && unfinished.Posted.Count == 0);

            // Окно подтверждения длинного плана при 250%: кнопки в подвале, прокрутка до конца, по умолчанию «Отмена».
            bool formOk = false;
            int height = 0, natural = 0;
            // A 200-line plan rendered at 250%.
            using (ConfirmForm form = ConfirmForm.ForPlan(LongPlan(200)))
            {
                // 2.5 is the 250% scale; the 240 DPI set below equals 2.5 × 96.
                form.PrepareRender(Theme.Make(false), 2.5f);
                int width = (int)(form.WidthDip * 2.5f);
                // Working-area height in pixels the window must fit into.
                int area = 1600;
                // A 1×1 bitmap only supplies a Graphics at the right DPI for measuring.
                using (Bitmap probe = new Bitmap(1, 1))
                {
                    probe.SetResolution(240f, 240f);
                    using (Graphics g = Graphics.FromImage(probe))
                    {
                        // FitHeight is expected to stay within the area, while MeasureHeight gives
                        // the unclamped height; natural > area then proves scrolling is needed.
                        height = form.FitHeight(g, width, area);
                        natural = form.MeasureHeight(g, width);
                    }
                }
                using (Bitmap bmp = new Bitmap(width, height))
                {
                    bmp.SetResolution(240f, 240f);
                    using (Graphics g = Graphics.FromImage(bmp)) form.Render(g, width, height);
                    // Both buttons must lie below the scrolling view and inside the bitmap.
                    bool footer = form.OkRect.Top >= form.ViewHeight && form.OkRect.Bottom <= height
                        && form.CancelRect.Top >= form.ViewHeight && form.CancelRect.Left >= 0 && form.OkRect.Right <= width;
                    // The view must start at the top.
                    bool scrolls = natural > area && form.ContentHeight > form.ViewHeight && form.ScrollY == 0;
                    // After scrolling to the end and rendering again, the last line's bottom must
                    // lie inside the view and the buttons must still sit in the footer.
                    form.ScrollToEnd();
                    using (Graphics g = Graphics.FromImage(bmp)) form.Render(g, width, height);
                    bool atEnd = form.ScrollY > 0 && form.LastLineBottom - form.ScrollY <= form.ViewHeight
                        && form.OkRect.Bottom <= height && form.OkRect.Top >= form.ViewHeight;
                    bool handled;
                    // Return must give No, so the default choice is Cancel, and a right click on
                    // OK must not count as consent.
                    formOk = height <= area && footer && scrolls && atEnd && form.Lines.Count >= 200
                        && form.Summary.StartsWith("Будет снято", StringComparison.Ordinal)
                        && form.KeyResult(Keys.Return, out handled) == DialogResult.No
                        && form.ClickResult(MouseButtons.Right, "ok") == DialogResult.None;
                }
            }
            // The check name includes the measured heights, so a failing run shows them.
            check(string.Format(CultureInfo.InvariantCulture,
                "ревью 10847 R8: план на 200 строк при 250% — окно {0} px из {1} (рабочая область 1600), кнопки в неподвижном подвале, прокрутка до последней строки; по умолчанию «Отмена», правый щелчок — не согласие",
                height, natural), formOk);

            // Single-process plan: pid 22 with start time 220 matches the report and resolves its
            // owner; 221 does not match, so that plan is marked Gone and holds no items.
            KillPlan one = KillPlanner.Build(r, null, 22, 220, 999, facts);
            KillPlan gone = KillPlanner.Build(r, null, 22, 221, 999, facts);
            check("пункт 14: снять один процесс — тот же экземпляр (PID + время запуска); чужое время — «уже завершился», без действия",
                one.SingleProcess && one.DoableCount == 1 && one.Items[0].Owner == "SearchHost.exe" && one.Consequence.Contains("SearchHost.exe")
                && gone.Gone && gone.Items.Count == 0);
        }
    }
}
