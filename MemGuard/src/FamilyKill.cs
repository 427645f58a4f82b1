/*
 * Stops a process family or a single process in two stages: first it asks processes that have
 * windows to close them, then it forcibly ends whatever is still left in the plan. Ask runs on the
 * UI thread. It builds a fresh plan, asks the user to confirm, opens a journal entry, and then
 * hands Work to the thread pool. Work runs Execute, measures memory afterwards, closes the journal
 * entry and calls back. The UI marshals that callback onto its own thread to show the result from
 * Message. A shared volatile flag lets only one removal run at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    /// <summary>
    /// Мягкое снятие семейства или одного диагностированного процесса:
    /// план → подтверждение → сначала закрытие окон → ожидание выхода
    /// → казнь оставшихся doable. Каждое снятие фиксируется в журнале.
    /// </summary>
    internal static class FamilyKill
    {
        /// <summary>Миллисекунд на добровольный выход после команды окнам.</summary>
        public const int CloseWaitMs = 3000;
        /// <summary>
        /// Set on the UI thread after confirmation and cleared by the completion callback. While it
        /// is set, Ask refuses to start another removal.
        /// </summary>
        static volatile bool running;

        /// <summary>
        /// Fixed Russian culture, so that the numbers and percentages in user messages format the
        /// same regardless of system settings.
        /// </summary>
        static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        /// <summary>
        /// Чистый этап исполнения (без UI), тестируемый через ProcApi-заглушку:
        /// закрытие окон → ожидание → казнь тех, кто не вышел после окон.
        /// </summary>
        public static KillOutcome Execute(ProcApi api, KillPlan plan, int closeWaitMs, Action<int> sleep)
        {
            // Skipped counts only items the planner marked with a skip reason. Doable is copied
            // here so that Message can later compute how many processes were not removed.
            var o = new KillOutcome { Skipped = plan.Items.Count(i => i.Skip != null), Doable = plan.DoableCount };
            var doable = plan.Doable.ToList();
            var ended = new HashSet<uint>();                   // вышли после окон — в исполнение попадать не должны
            var closed = new HashSet<uint>();
            foreach (var it in doable.Where(i => i.Windows > 0))
            {
                // Only codes 0 and 2 are acted on. 0 means the close request was delivered, and 2
                // means the process is already gone, so it is credited at once. Any other code
                // leaves the process for the forced kill below.
                int r = TaskActions.CloseWindows(api, it.Pid, it.Created, out _, out _);
                if (r == 0) closed.Add(it.Pid);
                else if (r == 2) { o.Gone++; o.FreedBytes += it.Private; ended.Add(it.Pid); }
            }
            // The program waits only if at least one close request was actually delivered. A plan
            // with no windowed processes therefore goes straight to killing.
            if (closed.Count > 0 && closeWaitMs > 0) sleep(closeWaitMs);

            // Уже вышедшие после окон пропускаются; сначала корни пакета,
            // затем дочерние, внутри — по убыванию занятой памяти.
            var pids = new HashSet<uint>(doable.Select(i => i.Pid));
            // Roots come first: items whose parent is not in the plan sort before items whose
            // parent is. Within each group, larger private memory goes first. Example: A (parent
            // outside, 200 MB), B (child of A, 500 MB) and C (parent outside, 100 MB) are ordered
            // A, C, B.
            foreach (var it in doable
                .Where(i => !ended.Contains(i.Pid))
                .OrderBy(i => pids.Contains(i.Parent) ? 1 : 0)
                .ThenByDescending(i => i.Private))
            {
                int r = TaskActions.Kill(api, it.Pid, it.Created, out string reason);
                switch (r)
                {
                    // Freed memory is credited only for outcome codes 0 and 2. Pending, denied,
                    // refused and failed outcomes add nothing to FreedBytes.
                    case 0:
                        o.Killed++;
                        o.FreedBytes += it.Private;
                        break;
                    case 2:
                        // Code 2 for a process that was sent a close request means it exited on
                        // its own after that request, so it counts as Closed. Otherwise it had
                        // already vanished.
                        if (closed.Contains(it.Pid)) o.Closed++; else o.Gone++;
                        o.FreedBytes += it.Private;
                        break;
                    case 4:
                        o.Pending++;
                        // Every problem text is written as name, then " — ", then reason. Message
                        // relies on that separator to strip the name.
                        o.Problems.Add(it.Name + " — завершение запрошено, выход не подтверждён за 2 с");
                        break;
                    case 1:
                        o.Denied++;
                        o.Problems.Add(it.Name + " — нужны права администратора");
                        break;
                    case 5:
                        o.Refused++;
                        o.Problems.Add(it.Name + " — " + reason);
                        break;
                    default:
                        o.Failed++;
                        o.Problems.Add(it.Name + " — " + reason);
                        break;
                }
            }
            return o;
        }

        public static string Message(KillPlan plan, KillOutcome o, double pctBefore, double pctAfter)
        {
            string msg = "«" + plan.Title + "»: ";
            // The message builds the success part only when at least one process ended. Otherwise
            // it reports that nothing was removed, but can still append failures and skips below.
            if (o.Ended == 0)
                msg += "ничего не снято.";
            else
            {
                msg += string.Format(Ru, "освобождено ≈{0} — снято {1} из {2} проц.",
                    TaskActions.Mb(o.FreedBytes), o.Ended, o.Doable);
                if (o.Closed > 0)
                    msg += string.Format(Ru, " Сами закрылись после команды окнам: {0}.", o.Closed);
                // NaN marks a memory reading that is missing. Ask passes the before value, and
                // Work passes NaN as after if the measurement failed, so the percentage sentence
                // is left out then.
                if (!double.IsNaN(pctBefore) && !double.IsNaN(pctAfter))
                    msg += string.Format(Ru, " Выделено было {0:0}%, стало {1:0}%.", pctBefore, pctAfter);
            }
            // Failures are derived as planned minus ended rather than counted separately. Example:
            // 5 doable and 3 ended gives 2 not removed.
            int failed = o.Doable - o.Ended;
            if (failed > 0)
            {
                // Группируем причины отказов по тексту: одинаковые причины
                // сводятся в одну строку со счётчиком.
                var groups = o.Problems
                    .Select(p => p.Substring(p.IndexOf(" — ", StringComparison.Ordinal) + 3))
                    .GroupBy(x => x)
                    .Select(x => x.Key + (x.Count() > 1 ? " (" + x.Count() + ")" : ""));
                // Two processes that failed for the same reason collapse into one entry followed
                // by "(2)". Different reasons are joined with "; ".
                msg += string.Format(Ru, " Не снято {0}: {1}.", failed, string.Join("; ", groups));
            }
            if (o.Skipped > 0)
                msg += string.Format(Ru, " Пропущено {0}: {1}.", o.Skipped, KillPlanner.SkipSummary(plan));
            return msg;
        }

        // --- координация (UI) ---------------------------------------------

        /// <summary>
        /// Снятие по живому снимку: план строится заново, при заданном владельце
        /// (WebView2) пустой план означает, что процессов уже нет. Затем
        /// подтверждение пользователя и фоновое исполнение.
        /// </summary>
        public static void Ask(Dashboard host, string family, uint pid, long created, string owner)
        {
            // Checked before sampling, so a second click during a running removal costs no
            // snapshot and gets no second confirmation.
            if (running) { host.Notify("Предыдущее снятие ещё идёт — подождите несколько секунд."); return; }
            Sample before;
            FamilyReport rep;
            // The snapshot taken here also supplies the before percentage that is shown later in
            // the result message.
            try { before = Probe.Take(); rep = Probe.Families(before); }
            catch (Exception ex) { host.Notify("Список процессов не прочитан: " + ex.Message); return; }
            KillPlan plan = KillPlanner.Build(rep, family, pid, created,
                (uint)System.Diagnostics.Process.GetCurrentProcess().Id, ProcFacts.Real(), owner);
            // With an owner given, an empty plan is read as the processes having already exited.
            // The list is refreshed instead of reporting that there was nothing to do.
            if (owner != null && plan.Items.Count == 0)
            {
                host.Notify("Процессов WebView2 для «" + owner + "» уже нет — список обновлён.");
                host.Reload();
                return;
            }
            if (plan.SingleProcess && plan.Gone)
            {
                host.Notify("Процесс уже завершился (или его номер занят другим) — список обновлён.");
                host.Reload();
                return;
            }
            if (plan.DoableCount == 0)
            {
                // A plan with nothing doable is still journaled, with result "refused", but
                // without a journal batch or any command.
                Log(host.Log, plan, null, "refused");
                host.Notify("«" + plan.Title + "»: снимать нечего — " + KillPlanner.SkipSummary(plan) + ".");
                return;
            }
            using (var f = ConfirmForm.ForPlan(plan))
            {
                f.SetTheme(host.th);
                // Any answer other than Yes, including closing the dialog, abandons the removal,
                // and the running flag is never set.
                if (f.ShowDialog(host) != DialogResult.Yes) return;
            }
            running = true;
            // Запись журнала — раньше команды. Один пакет = одна запись.
            JsonlLog log = host.Log;
            // The batch is opened before any close or kill command is sent, and lists each doable
            // process by pid, start time and name.
            string op = ActionJournal.Begin(log,
                plan.SingleProcess ? "manual_kill_memory" : "manual_kill_family",
                plan.Doable.Select(i => Tuple.Create(i.Pid, i.Created, i.Name)));
            // The "3 s" in this text matches CloseWaitMs.
            host.Notify(string.Format(Ru, "«{0}»: {1}снимаю {2} проц.…",
                plan.Title, plan.Doable.Any(i => i.Windows > 0) ? "закрываю окна, через 3 с " : "",
                plan.DoableCount));
            ThreadPool.QueueUserWorkItem(delegate
            {
                Work(ProcApi.Real, plan, log, op, Thread.Sleep, () => Probe.Take().Pct, delegate (KillOutcome o, double after, string error)
                {
                    // Флаг снимается и при невозможности передать итог форме.
                    try
                    {
                        // The flag is cleared inside the marshalled delegate, so it is cleared on
                        // the UI thread. A null outcome means Execute threw, and then only the
                        // error text is shown.
                        host.BeginInvoke((Action)(delegate
                        {
                            running = false;
                            if (o == null) { host.Notify("Снятие прервано ошибкой: " + error); return; }
                            host.Notify(Message(plan, o, before.Pct, after));
                            host.Reload();
                        }));
                    }
                    catch (Exception) { running = false; throw; }
                });
            });
        }

        public static void Ask(Dashboard host, string family, uint pid, long created)
        {
            // Overload without an owner, so an empty plan is not treated as the processes already
            // being gone.
            Ask(host, family, pid, created, null);
        }

        /// <summary>
        /// Рабочий проход: исполнение, пауза, замер после; итог всегда
        /// фиксируется в журнале, даже при ошибке исполнения. Сбой обратного
        /// вызова проход не роняет.
        /// </summary>
        public static KillOutcome Work(ProcApi api, KillPlan plan, JsonlLog log, string op,
            Action<int> sleep, Func<double> pctAfter, Action<KillOutcome, double, string> done)
        {
            KillOutcome o = null;
            string error = null;
            double after = double.NaN;
            try
            {
                o = Execute(api, plan, CloseWaitMs, sleep);
                // The one-second pause gives the system time to reflect the freed memory before
                // the after percentage is read.
                sleep(1000);
                after = pctAfter();
            }
            catch (Exception ex)
            {
                // If Execute threw, the outcome stays null. If only the measurement threw, the
                // outcome is kept, the error is recorded and after stays NaN.
                error = ex.Message;
            }
            string finalResult = o == null ? "error" : o.Result;
            // The batch is always closed with "error" or the outcome's own result. The journal
            // supplies the late flag that the log record carries.
            ActionJournal.End(op, finalResult, late =>
                Log(log, plan, o, finalResult, op, late, error));
            // Callback failures are swallowed so that a broken UI hand-off cannot escape onto the
            // thread-pool thread. The outcome is still returned.
            try { done(o, after, error); }
            catch (Exception) { }
            return o;
        }

        static void Log(JsonlLog log, KillPlan plan, KillOutcome o, string result)
        {
            // Short form for records outside a batch, with no op, no late mark and no error.
            Log(log, plan, o, result, null, false, null);
        }

        // op — пакет этого снятия в журнале.
        static void Log(JsonlLog log, KillPlan plan, KillOutcome o, string result,
            string op, bool late, string error)
        {
            // Without a log this writes nothing. Write failures are swallowed below, so journaling
            // never interrupts a removal.
            if (log == null) return;
            try
            {
                log.Write("{\"t\":" + Json.T(DateTime.UtcNow)
                    + ",\"k\":" + Json.S(plan.SingleProcess ? "manual_kill_memory" : "manual_kill_family")
                    + (op != null ? ",\"op\":" + Json.S(op) : "")
                    + (late ? ",\"late\":true" : "")
                    + (error != null ? ",\"msg\":" + Json.S(error) : "")
                    + ",\"fam\":" + Json.S(plan.Family)
                    + (plan.SingleProcess && plan.Items.Count > 0
                        ? ",\"pid\":" + plan.Items[0].Pid + ",\"name\":" + Json.S(plan.Items[0].Name) : "")
                    + ",\"result\":" + Json.S(result)
                    + ",\"planned\":" + plan.DoableCount
                    + ",\"planned_mb\":" + Json.N(plan.DoableBytes / 1048576.0)
                    + (o != null ? o.LogFields()
                        : ",\"skipped\":" + plan.Items.Count(i => i.Skip != null))
                    // Сводка пропусков остаётся рядом с исходом.
                    + ",\"skip\":" + Json.S(KillPlanner.SkipSummary(plan)) + "}");
            }
            catch (Exception) { }
        }
    }
}
