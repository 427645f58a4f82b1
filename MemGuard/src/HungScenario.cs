/*
 * Runs a self-test of the "not responding" handling by starting two copies of this executable in
 * dummy-hang mode and acting only on copies it has confirmed as its own. StartDummy finds each
 * copy's PID and start time, and Verify turns them into an Ownership record that every close or
 * kill call checks first. The first copy must be flagged hung by Windows and appear in the hung
 * block of the tasks list. It may be rendered to a PNG, and it is then closed gracefully and
 * killed after 10 s. The second copy is removed through a single-process kill plan. The finally
 * block kills any confirmed copy still running, and the last line prints PASS or FAIL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    /// <summary>Канареечные тесты «не отвечает».
    ///
    /// Запускает собственную утилиту с ключом /dummy-hang. После показа её окно на 90 с перестаёт
    /// обрабатывать сообщения, и Windows помечает его «не отвечает».
    /// Сначала: пустышка видна в разделе «Задачи» среди не отвечающих строк, кнопка «Закрыть, через 10 с снять» доступна.
    /// Затем: пустышку закрывают по-хорошему и через 10 с снимают, затем вторую пустышку снимают по плану «Снять».
    /// Действия выполняются только над экземплярами, владение которыми подтверждено признаком запуска
    /// в командной строке и в заголовке окна.</summary>
    internal static class HungScenario
    {
        /// <summary>
        /// Window title prefix; DummyHang appends the run token to it, which is what Titles and
        /// Verify search for.
        /// </summary>
        const string Title = "MemGuard — пустышка для проверки «не отвечает»";

        /// <summary>
        /// Used by Titles with a 512-character buffer, so a title longer than 511 characters comes
        /// back truncated.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowTextW(IntPtr hwnd, StringBuilder text, int max);

        /// <summary>
        /// Result of Verify: Ok becomes true only after every check passes, and Why holds the
        /// reason for the first check that failed.
        /// </summary>
        internal sealed class Ownership
        {
            public uint Pid;
            public long Created;
            public bool Ok;
            public string Token = "";
            public string Why = "";
        }

        /// <summary>
        /// Checks run in order and stop at the first failure: known PID, start time and token, then
        /// the command line, then the window titles. Both lookups are passed in as delegates, so
        /// the checks can run against substitute data.
        /// </summary>
        internal static Ownership Verify(uint pid, long created, string token,
            Func<uint, long, string> commandLine, Func<uint, List<string>> titles)
        {
            Ownership own = new Ownership { Pid = pid, Created = created, Token = token ?? "" };
            // Tokens built in Run are "mg-dummy-" plus 32 hex digits, 41 characters in all, so
            // they pass the 16-character minimum.
            if (pid == 0 || created <= 0 || own.Token.Length < 16) { own.Why = "PID, время запуска или признак запуска неизвестны"; return own; }
            string cmd = commandLine(pid, created);
            // Любые отказы, в том числе кривая строка: командная строка должна содержать наш ключ и тот же признак.
            if (cmd == null || cmd.IndexOf("/dummy-hang", StringComparison.Ordinal) < 0 || cmd.IndexOf(own.Token, StringComparison.Ordinal) < 0)
            { own.Why = "командная строка экземпляра не содержит признака этого запуска"; return own; }
            // An empty title list fails here, because Any on an empty list is false.
            if (!titles(pid).Any(t => t.IndexOf(own.Token, StringComparison.Ordinal) >= 0))
            { own.Why = "у процесса нет окна пустышки с признаком запуска"; return own; }
            own.Ok = true; return own;
        }

        /// <summary>
        /// The out values are reset first, so a refused call reports closed false and sent 0.
        /// Refusal returns code 5 and never touches the process; otherwise both PID and start time
        /// go to TaskActions.
        /// </summary>
        internal static int GuardedCloseThenKill(ProcApi api, Ownership own, uint closeWaitMs,
            out bool closed, out int sent, out string error)
        {
            closed = false; sent = 0;
            if (own == null || !own.Ok)
            { error = "владение пустышкой не подтверждено" + (own != null && own.Why.Length > 0 ? ": " + own.Why : ""); return 5; }
            return TaskActions.CloseThenKill(api, own.Pid, own.Created, closeWaitMs, out closed, out sent, out error);
        }

        // Уборка только подтверждённого нами экземпляра; иначе ничего.
        internal static int GuardedCleanup(ProcApi api, Ownership own)
        {
            // Same refusal code 5 as GuardedCloseThenKill when ownership is not confirmed.
            if (own == null || !own.Ok) return 5;
            string error; return TaskActions.Kill(api, own.Pid, own.Created, out error);
        }

        /// <summary>
        /// Looks up the PID in TaskScanner's map of top-level windows and reads each title; a PID
        /// with no windows yields an empty list.
        /// </summary>
        static List<string> Titles(uint pid)
        {
            List<string> titles = new List<string>();
            List<IntPtr> wins; if (!TaskScanner.TopWindows().TryGetValue(pid, out wins)) return titles;
            foreach (IntPtr w in wins) { StringBuilder sb = new StringBuilder(512); GetWindowTextW(w, sb, 512); titles.Add(sb.ToString()); }
            return titles;
        }

        /// <summary>
        /// Returns true when the process is gone or the PID now belongs to another process. A
        /// failed open counts as exited only for error 87; any other open error returns false, so
        /// the process is treated as still running. An ms of 0 makes this an instant poll.
        /// </summary>
        static bool Exited(Ownership own, uint ms)
        {
            // SYNCHRONIZE | PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_TERMINATE
            int lastError; IntPtr h = ProcApi.Real.Open(0x00101001u, own.Pid, out lastError);
            // ERROR_INVALID_PARAMETER: процесса с таким PID больше нет.
            if (h == IntPtr.Zero) return lastError == 87;
            try
            {
                // An unreadable or different start time means the PID was reused, so our instance
                // has already ended.
                long created; if (!ProcApi.Real.Created(h, out created) || created != own.Created) return true;
                // WAIT_OBJECT_0
                int exitCode; return ProcApi.Real.Wait(h, ms, out exitCode) == 0u;
            }
            finally { ProcApi.Real.Close(h); }
        }

        // Окно пустышки: после показа цикл сообщений засыпает на 90 с, и Windows помечает окно как «не отвечает».
        public static int DummyHang(string token)
        {
            // Places the window 24 px from the left and bottom edges of the primary screen's
            // working area.
            Rectangle display = Screen.PrimaryScreen.WorkingArea;
            DummyForm form = new DummyForm();
            form.Text = Title + " · " + (token ?? "");
            form.StartPosition = FormStartPosition.Manual;
            form.ShowInTaskbar = true;
            form.Size = new Size(420, 140);
            form.Location = new Point(display.Left + 24, display.Bottom - 140 - 24);
            // BeginInvoke queues the sleep on the UI thread, so it starts after the window is
            // shown and blocks the message loop for 90 s. Close requests sent meanwhile go
            // unanswered, which is what the close-then-kill step in Run expects. Application.Exit
            // then ends Run.
            form.Shown += delegate { form.BeginInvoke(new Action(delegate { Thread.Sleep(90000); Application.Exit(); })); };
            Application.Run(form);
            return 0;
        }

        sealed class DummyForm : Form
        {
            /// <summary>
            /// Keeps the dummy from taking focus when it appears.
            /// </summary>
            protected override bool ShowWithoutActivation { get { return true; } }
        }

        // Запуск через cmd /c start: родителем пустышки становится cmd.exe, который сразу выходит.
        static uint StartDummy(TextWriter o, string token, out long created)
        {
            // Moved back one second so a child created right away is not rejected by the Created
            // comparison because of clock granularity.
            long startedUtc = DateTime.UtcNow.AddSeconds(-1).ToFileTimeUtc();
            Process cmd = Process.Start(new ProcessStartInfo("cmd.exe",
                "/c start \"\" \"" + Application.ExecutablePath + "\" /dummy-hang --token " + token)
            { UseShellExecute = false, CreateNoWindow = true });
            // cmd.exe is given up to 10 s to exit; its PID is kept because the dummy's Parent
            // field still names it.
            uint cmdPid = (uint)cmd.Id; cmd.WaitForExit(10000); cmd.Dispose();
            uint pid = 0; created = 0;
            // Up to 40 polls 250 ms apart, about 10 s, for a process with this parent, created
            // after startedUtc and with this executable's file name.
            for (int i = 0; i < 40 && pid == 0; i++)
            {
                List<TaskRow> rows = new List<TaskRow>();
                using (TaskScanner scanner = new TaskScanner()) scanner.ReadSystemProcesses(rows);
                TaskRow found = rows.FirstOrDefault(x => x.Parent == cmdPid && x.Created >= startedUtc
                    && string.Equals(x.Name, Path.GetFileName(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase));
                if (found != null) { pid = found.Pid; created = found.Created; }
                else Thread.Sleep(250);
            }
            if (pid == 0) throw new InvalidOperationException("пустышка не найдена после запуска");
            // The match is only a candidate until Verify confirms the token.
            o.WriteLine("кандидат в пустышки: PID " + pid + " (запущен через cmd /c start, родитель cmd PID " + cmdPid + " уже вышел), время запуска " + created + "; владение ещё не подтверждено");
            return pid;
        }

        public static int Run(Config cfg, TextWriter o, string renderOut, bool dark)
        {
            // Timings from this clock feed the log lines and the waited and removeSeconds checks.
            Stopwatch clock = Stopwatch.StartNew();
            Ownership ownFirst = null, ownSecond = null;
            bool verdict = false;
            try
            {
            // Проверка по рукам и глазам: строка с «не отвечает» сверху и кнопка «Закрыть, через 10 с снять».
            string token = "mg-dummy-" + Guid.NewGuid().ToString("N");
            uint pid = StartDummy(o, token, out long created);
            Ownership own = null;
            // Polls up to 60 times 250 ms, about 15 s, because the titled window appears some time
            // after the process starts.
            for (int i = 0; i < 60; i++)
            {
                own = Verify(pid, created, token, ProcQuery.CommandLine, Titles);
                if (own.Ok) break;
                Thread.Sleep(250);
            }
            ownFirst = own;
            bool windowShown = own.Ok;
            o.WriteLine("квитанция владения пустышкой: " + (own.Ok ? "подтверждена (признак запуска в командной строке и в заголовке окна, PID и время запуска)" : "НЕ подтверждена — " + own.Why + "; действий нет"));
            // Without confirmation nothing is closed or killed; the throw leads straight to the
            // finally block.
            if (!own.Ok) throw new InvalidOperationException("владение пустышкой не подтверждено — сценарий остановлен без действий");
            o.WriteLine(string.Format(CultureInfo.InvariantCulture, "окно появилось: {0} ({1:0.0} с)", windowShown, clock.Elapsed.TotalSeconds));

            // Rescans up to 60 times 500 ms, about 30 s, until the row with the same PID and start
            // time is marked Hung, well inside the dummy's 90 s sleep.
            List<TaskRow> rowsView = null; TaskRow victimRow = null;
            using (TaskScanner scanner = new TaskScanner())
                for (int i = 0; i < 60; i++)
                {
                    rowsView = scanner.Scan();
                    victimRow = rowsView.FirstOrDefault(x => x.Pid == pid && x.Created == created);
                    if (victimRow != null && victimRow.Hung) break;
                    Thread.Sleep(500);
                }
            bool hungApi = victimRow != null && victimRow.Hung;
            o.WriteLine(string.Format(CultureInfo.InvariantCulture, "Windows отметила «не отвечает» (IsHungAppWindow): {0} ({1:0.0} с)", hungApi, clock.Elapsed.TotalSeconds));

            // Position is checked in a copy of the list sorted with the tasks view's own rules;
            // the last scan is used, or an empty list if none ran.
            List<TaskRow> viewRows = TasksView.Sort(rowsView ?? new List<TaskRow>(), 2, true);
            int victimIndex = viewRows.FindIndex(x => x.Pid == pid);
            int hungCount = viewRows.Count(x => x.Hung);
            // The dummy must sit inside the hung block at the top of the sorted
            // list. For example, with hungCount 3, victimIndex must be 0, 1 or 2.
            bool hungOnTop = hungApi && victimIndex >= 0 && victimIndex < hungCount;
            // A null result means nothing blocks the button. The output line also requires the row
            // to exist and own at least one window.
            string block = victimRow == null ? "нет строки" : TasksView.KillBlockOf(victimRow, (uint)Process.GetCurrentProcess().Id, rowsView, ProcQuery.CommandLine);
            o.WriteLine("семья пустышки: «" + (victimRow == null ? "?" : victimRow.Family) + "»; кнопка «Закрыть, через 10 с снять»: " + (block == null && victimRow != null && victimRow.Windows > 0 ? "активна" : "неактивна — " + block));
            o.WriteLine("в списке «Задач» (сортировка по памяти): строка " + (victimIndex + 1) + " из " + viewRows.Count + ", не отвечающих сверху " + hungCount + "; первые строки: " +
                string.Join(", ", viewRows.Take(Math.Max(1, hungCount)).Select(x => x.Name + ":" + x.Pid + (x.Hung ? " (Не отвечает)" : ""))));

            // Снимок раздела «Задачи» с выделенной пустышкой.
            if (renderOut != null && hungApi)
            {
                // Rendering uses its own state folder under ToolProfile.Root, and UserState is
                // loaded from it before the dashboard is built.
                string state = Path.Combine(ToolProfile.Root, "memguard-render-state");
                Directory.CreateDirectory(state); UserState.Load(state);
                const float Scale = 2.5f;
                Dashboard dash = new Dashboard(() => null, cfg, delegate { }, delegate { });
                try
                {
                    dash.Prepare(new Snapshot { S = Probe.Take(), R = new FamilyReport() }, Theme.Make(dark), Scale, 0, -1);
                    dash.PrepareSection(2, pid, null, false);
                    // 960×700 logical units at scale 2.5 give a 2400×1750 px bitmap at 240 dpi.
                    int width = (int)(960 * Scale), height = (int)(700 * Scale);
                    using (Bitmap bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    {
                        bitmap.SetResolution(96 * Scale, 96 * Scale);
                        using (Graphics graphics = Graphics.FromImage(bitmap))
                        {
                            // The first render lays out the sections so EnsureSelectedVisible can
                            // bring the dummy's row into view; the second render draws the frame
                            // that is saved.
                            dash.RenderWithHover(graphics, width, height, -1);
                            dash.Tasks.EnsureSelectedVisible();
                            dash.RenderWithHover(graphics, width, height, -1);
                        }
                        bitmap.Save(renderOut, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                finally { dash.Dispose(); }
                o.WriteLine("снимок раздела «Задачи» с пустышкой: " + renderOut);
            }

            // «Закрыть, через 10 с снять» — пустышка сама не закрывается, после ожидания её снимают.
            TimeSpan closeStart = clock.Elapsed;

            bool closed; int closeSent; string closeError;
            // The dummy's message loop is asleep, so the expected outcome is at least one close
            // command, closed false, status 0, the full 10 s wait, and then the kill.
            int status = GuardedCloseThenKill(ProcApi.Real, own, 10000, out closed, out closeSent, out closeError);
            double waited = (clock.Elapsed - closeStart).TotalSeconds;
            // Waits up to 3 s for the killed process to actually end.
            bool selfExited = Exited(own, 3000);
            o.WriteLine(string.Format(CultureInfo.InvariantCulture, "закрыть по-хорошему → через 10 с снять: исход {0}, команд окнам {1}, закрылась сама {2}, прошло {3:0.0} с, процесс завершён {4}{5}",
                TaskActions.Result(status), closeSent, closed, waited, selfExited, closeError.Length > 0 ? ", " + closeError : ""));
            o.WriteLine("сообщение окна: " + TaskActions.CloseKillMessage(status, victimRow ?? new TaskRow { Name = "пустышка", Pid = pid }, closed, closeSent, closeError, 10));

            // Requires every check from the first pass; waited ≥ 9.5 s shows that the kill came
            // after the close grace period, not before it.
            bool firstPass = windowShown && hungApi && hungOnTop && block == null && closeSent >= 1 && !closed && status == 0 && waited >= 9.5 && selfExited;

            // Второй проход: план «Снять» для второй пустышки и его выполнение.
            string token2 = "mg-dummy-" + Guid.NewGuid().ToString("N");
            // The second dummy gets a fresh token, so the first instance's token cannot confirm
            // it.
            uint pid2 = StartDummy(o, token2, out long created2);
            Ownership own2 = null;
            for (int i = 0; i < 60; i++)
            {
                own2 = Verify(pid2, created2, token2, ProcQuery.CommandLine, Titles);
                if (own2.Ok) break;
                Thread.Sleep(250);
            }
            ownSecond = own2;
            bool second = own2.Ok;
            o.WriteLine("квитанция владения второй пустышкой: " + (own2.Ok ? "подтверждена" : "НЕ подтверждена — " + own2.Why + "; действий нет"));
            FamilyReport report = Probe.Families(Probe.Take());
            // The plan is built from a fresh family report, aimed at the second dummy's PID and
            // start time, with our own PID passed in.
            KillPlan plan2 = KillPlanner.Build(report, null, pid2, created2, (uint)Process.GetCurrentProcess().Id, ProcFacts.Real());
            o.WriteLine(string.Format(CultureInfo.InvariantCulture, "пункт 14: план «Снять» для второй пустышки PID {0}: семья «{1}», к снятию {2}, пропущено {3}, окон {4}; что случится: {5}",
                pid2, plan2.Family, plan2.DoableCount, plan2.Items.Count(i => i.Skip != null), plan2.Items.Sum(i => i.Windows), plan2.Consequence));
            // Execute runs only when the plan covers exactly one process and that process is the
            // confirmed dummy, matched by PID and start time.
            bool prepared = second && own2.Ok && plan2.SingleProcess && plan2.DoableCount == 1 && plan2.Items.Count == 1 && plan2.Items[0].Pid == own2.Pid && plan2.Items[0].Created == own2.Created;
            KillOutcome outcome2 = null; double removeSeconds = 0;
            if (prepared)
            {
                TimeSpan removeStart = clock.Elapsed;
                // removeSeconds ≥ 2.9 in the verdict shows that the 3000 ms grace passed without
                // the dummy closing itself.
                outcome2 = FamilyKill.Execute(ProcApi.Real, plan2, 3000, Thread.Sleep);
                removeSeconds = (clock.Elapsed - removeStart).TotalSeconds;
            }
            // Checked only for a confirmed instance; an unconfirmed PID is never waited on.
            bool gone2 = own2.Ok && Exited(own2, 3000);
            if (outcome2 != null)
                o.WriteLine(string.Format(CultureInfo.InvariantCulture, "пункт 14: выполнено за {0:0.0} с — снято {1}, сами закрылись {2}, не снято {3}, итог {4}, процесс завершён {5}; сообщение: {6}",
                    removeSeconds, outcome2.Killed, outcome2.Closed, outcome2.Doable - outcome2.Ended, outcome2.Result, gone2, FamilyKill.Message(plan2, outcome2, double.NaN, double.NaN)));
            // Assigned only at the end of the try, so any exception leaves the verdict false.
            verdict = firstPass && prepared && outcome2 != null && outcome2.Ended == 1 && outcome2.Result == "ok" && removeSeconds >= 2.9 && gone2;
            }
            catch (Exception scenarioError) { o.WriteLine("ошибка сценария: " + scenarioError.GetType().Name + ": " + scenarioError.Message); }
            finally
            {
                // Аварийная уборка — только своих подтверждённых экземпляров; чужой PID трогать нельзя.
                foreach (Ownership own in new[] { ownFirst, ownSecond })
                    if (own != null && own.Ok && !Exited(own, 0))
                    {
                        // Errors are swallowed so that cleanup of the second instance and the
                        // verdict line still run if the first cleanup fails.
                        try { o.WriteLine("аварийная уборка своей пустышки PID " + own.Pid + ": " + TaskActions.Result(GuardedCleanup(ProcApi.Real, own))); } catch (Exception) { }
                    }
            }

            // Return value 0 means pass and 1 means fail, matching the printed line.
            o.WriteLine(verdict ? "SCENARIO PASS" : "SCENARIO FAIL");
            return verdict ? 0 : 1;
        }
    }
}
