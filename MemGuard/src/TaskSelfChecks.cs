/*
 * Runs self-checks of the process actions and reports each one through the check callback as a
 * description plus a pass flag. Most cases drive TaskActions, TaskGuard, TreeTally, TasksView,
 * ConfirmForm and HungScenario against Fake. Fake is a scripted ProcApi whose delegates only count
 * calls and return configured answers, so each case can assert exactly which system calls were
 * made. The final case starts a child PING.EXE and reads its real creation time through Native. It
 * then acts on the child through the TaskActions overloads that take no ProcApi, and a finally
 * block ends and disposes the child whatever happened. Cases run in a fixed order and several
 * reuse message and sentCount, so each assertion must read them before the next action overwrites
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CynoRen.MemGuard {
/// <summary>
/// Самопроверки действий над процессами. Снятие, закрытие окон, дерево,
/// подтверждение и владение пустышкой проверяются на поддельном описателе.
/// Последняя проверка снимает настоящий дочерний PING.EXE из системной папки,
/// который читается настоящими запросами Windows.
/// </summary>
internal static class TaskSelfChecks {
    /// <summary>Описатель, который притворяется процессом: открывается, но еще выполняется.</summary>
    sealed class Fake {
        /// <summary>
        /// Process number that every scripted handle claims; Owner maps this value to the windows
        /// that count as the process's own.
        /// </summary>
        public const uint Pid = 4242;
        /// <summary>
        /// Creation time that Created reports; callers pass 1000 as the expected time, so any other
        /// value here acts as a reused number belonging to a different process.
        /// </summary>
        public long ActualCreated = 1000;
        /// <summary>
        /// Nonzero makes Open fail with this error and return IntPtr.Zero before Opens is counted,
        /// so Attempts grows but Opens does not.
        /// </summary>
        public int OpenError;
        /// <summary>
        /// When false, Created still writes ActualCreated but reports the read as failed.
        /// </summary>
        public bool TimesOk = true;
        /// <summary>
        /// Answer to a zero-millisecond wait: true yields 0 (signalled, the process ended), false
        /// yields 0x102 (WAIT_TIMEOUT, still running).
        /// </summary>
        public bool Exited;
        /// <summary>
        /// Result of nonzero waits that are not routed to CloseWait: 0 means the process ended,
        /// 0x102 a timeout, uint.MaxValue a failed wait.
        /// </summary>
        public uint KillWait;
        /// <summary>
        /// Error reported by Terminate only when TerminateOk is false.
        /// </summary>
        public int TerminateError = 5;
        public bool TerminateOk = true;
        /// <summary>
        /// Error written by every wait call whatever its result; it matters only where the wait
        /// returns uint.MaxValue.
        /// </summary>
        public int WaitError = 6;
        /// <summary>
        /// Error reported by PostClose only when PostOk is false.
        /// </summary>
        public int PostError = 5;
        public bool PostOk = true;
        /// <summary>
        /// uint.MaxValue leaves it off; any other value is returned by waits longer than 2000 ms,
        /// so the long close-grace wait can differ from the short wait after killing.
        /// </summary>
        public uint CloseWait = uint.MaxValue;
        /// <summary>
        /// Window list returned for any pid; each call hands out a copy, so the action under test
        /// cannot change it.
        /// </summary>
        public readonly List<IntPtr> Wins = new List<IntPtr>();
        /// <summary>
        /// Window owner lookup; windows missing here report owner 0, so they never match Pid.
        /// </summary>
        public readonly Dictionary<IntPtr, uint> Owner = new Dictionary<IntPtr, uint>();
        /// <summary>
        /// Call counters shared by every ProcApi made from this instance, so totals add up across
        /// several actions on one Fake.
        /// </summary>
        public int Attempts, Opens, Closes, Terminates, Posts;

        /// <summary>Описатель для TaskActions: ничего не запускает и не закрывает без команды.</summary>
        public ProcApi Api() {
            // Fixed nonzero handle returned on every successful open; the delegates ignore which
            // handle they receive.
            IntPtr handle = new IntPtr(0x4000);
            ProcApi.OpenFn open = delegate(uint access, uint pid, out int error) {
                Attempts++;
                error = OpenError;
                if (OpenError != 0) return IntPtr.Zero;
                Opens++;
                return handle;
            };
            ProcApi.CreatedFn created = delegate(IntPtr handleValue, out long time) {
                time = ActualCreated;
                return TimesOk;
            };
            ProcApi.CallFn terminate = delegate(IntPtr handleValue, out int error) {
                Terminates++;
                error = TerminateOk ? 0 : TerminateError;
                return TerminateOk;
            };
            // The timeout picks the answer: 0 polls Exited, more than 2000 ms uses CloseWait when
            // it is set, and anything else returns KillWait.
            ProcApi.WaitFn wait = delegate(IntPtr handleValue, uint ms, out int error) {
                error = WaitError;
                if (ms == 0) return Exited ? 0u : 0x102u;
                if (ms > 2000 && CloseWait != uint.MaxValue) return CloseWait;
                return KillWait;
            };
            // Close only counts, which lets Untouched compare Opens with Closes to see that every
            // opened handle was released.
            Action<IntPtr> close = delegate { Closes++; };
            Func<uint, List<IntPtr>> list = delegate(uint pid) { return new List<IntPtr>(Wins); };
            Func<IntPtr, uint> owner = delegate(IntPtr window) {
                uint found;
                return Owner.TryGetValue(window, out found) ? found : 0;
            };
            ProcApi.CallFn post = delegate(IntPtr window, out int error) {
                Posts++;
                error = PostOk ? 0 : PostError;
                return PostOk;
            };
            return new ProcApi {
                Open = open, Created = created, Terminate = terminate, Wait = wait,
                Close = close, Windows = list, WindowPid = owner, PostClose = post
            };
        }

        /// <summary>
        /// Adds count windows with handles 0x100, 0x101 and so on, each owned by Pid; for example
        /// OwnWindows(2) adds 0x100 and 0x101.
        /// </summary>
        public void OwnWindows(int count) {
            for (int item = 0; item < count; item++) {
                IntPtr window = new IntPtr(0x100 + item);
                Wins.Add(window);
                Owner[window] = Pid;
            }
        }

        /// <summary>
        /// True when nothing was terminated, no close message was posted and each successful open
        /// was matched by a close.
        /// </summary>
        public bool Untouched { get { return Terminates == 0 && Posts == 0 && Opens == Closes; } }
    }

    /// <summary>
    /// Cases run top to bottom, and a failed expectation is reported only through check, not thrown
    /// by this method.
    /// </summary>
    public static void Run(Action<string, bool> check) {
        // message is overwritten by each action, so any assertion on its text must follow the call
        // that produced it with no other action in between.
        string message, pendingMessage;
        int sentCount;

        // Действие допускается только к подтвержденной цели. Неизвестное время
        // запуска — отказ с кодом 5 у обоих действий без открытия процесса; другое
        // время запуска под тем же номером — «уже завершился» (код 2), без снятия
        // и без команд окнам, дескриптор закрыт.
        Fake strict = new Fake();
        // Expected time 0 stands for an unknown start: both actions must return 5 with Attempts 0,
        // meaning Open was never tried. Api is called once per action, but both ProcApi objects
        // share strict's counters.
        int silenceKill = TaskActions.Kill(strict.Api(), Fake.Pid, 0, out message);
        int silenceWin = TaskActions.CloseWindows(strict.Api(), Fake.Pid, 0, out sentCount, out message);
        check("задачи R1: неизвестное время запуска — отказ «Снять» и «Закрыть», к процессу не обращались", silenceKill == 5 && silenceWin == 5 && strict.Attempts == 0 && strict.Untouched && sentCount == 0);
        // The process reports 1001 while the caller expects 1000: both actions open a handle
        // (Opens 2), see the mismatch and return 2 with no terminate or post, and Untouched
        // confirms both handles were closed.
        strict = new Fake { ActualCreated = 1001 };
        strict.OwnWindows(2);
        int strayKill = TaskActions.Kill(strict.Api(), Fake.Pid, 1000, out message);
        int strayWin = TaskActions.CloseWindows(strict.Api(), Fake.Pid, 1000, out sentCount, out message);
        check("задачи R1: новый процесс под старым номером — «уже завершился», ни одного снятия и ни одной команды окнам", strayKill == 2 && strayWin == 2 && strict.Opens == 2 && strict.Untouched && sentCount == 0);
        // Процесс исчез между подтверждением и действием: снятие считается уже
        // выполненным, окна закрывать нечем и некуда.
        Fake gone = new Fake { OpenError = 87 };
        strayKill = TaskActions.Kill(gone.Api(), Fake.Pid, 1000, out message);
        strayWin = TaskActions.CloseWindows(gone.Api(), Fake.Pid, 1000, out sentCount, out message);
        // Exited makes the zero-millisecond poll report the process as ended, so the actions open
        // it, find it finished and return 2 without touching it.
        Fake leaving = new Fake { Exited = true };
        leaving.OwnWindows(1);
        int raceKill = TaskActions.Kill(leaving.Api(), Fake.Pid, 1000, out message);
        int raceWin = TaskActions.CloseWindows(leaving.Api(), Fake.Pid, 1000, out sentCount, out message);
        check("задачи R1: процесс исчез во время подтверждения — «уже завершился», без снятия и без команд окнам",
            strayKill == 2 && strayWin == 2 && gone.Attempts == 2 && gone.Untouched
            && raceKill == 2 && raceWin == 2 && leaving.Opens == 2 && leaving.Untouched);
        // A creation time that cannot be read on an open handle is a refusal (5), not a gone
        // process, and the handle must still be closed.
        Fake blind = new Fake { TimesOk = false };
        strayKill = TaskActions.Kill(blind.Api(), Fake.Pid, 1000, out message);
        strayWin = TaskActions.CloseWindows(blind.Api(), Fake.Pid, 1000, out sentCount, out message);
        check("задачи R1: время запуска не читается на дескрипторе — отказ без действия", strayKill == 5 && strayWin == 5 && blind.Untouched);
        // Окна ищутся по владельцу процесса: окно другого процесса не получает
        // команды. Число успевших — по числу принятых команд каждому своему окну;
        // отказ PostMessage и отсутствие окон — не успех.
        Fake windows = new Fake();
        windows.OwnWindows(1);
        IntPtr foreign = new IntPtr(0x9A1);
        windows.Wins.Add(foreign);
        windows.Owner[foreign] = 7777;
        windows.Wins.Add(new IntPtr(0x9A0));
        strayWin = TaskActions.CloseWindows(windows.Api(), Fake.Pid, 1000, out sentCount, out message);
        // Both posts are attempted but rejected, so the call must return 1 with refused 0; a
        // rejected post does not count as a sent command.
        Fake refusing = new Fake { PostOk = false };
        refusing.OwnWindows(2);
        int refused;
        int refusedWin = TaskActions.CloseWindows(refusing.Api(), Fake.Pid, 1000, out refused, out message);
        // No windows at all must yield 6 and no posts.
        Fake bare = new Fake();
        int none;
        int noneWin = TaskActions.CloseWindows(bare.Api(), Fake.Pid, 1000, out none, out message);
        check("задачи R1: «Закрыть» — только окнам этого процесса; отказ PostMessage — не успех; нет окон — не успех",
            strayWin == 0 && sentCount == 1 && windows.Posts == 1 && windows.Opens == windows.Closes
            && refusedWin == 1 && refused == 0 && refusing.Posts == 2 && refusing.Opens == refusing.Closes
            && noneWin == 6 && none == 0 && bare.Posts == 0);
        // Success paths: Kill makes one TerminateProcess through one open handle, and CloseWindows
        // posts once per own window and never terminates.
        Fake strong = new Fake();
        silenceKill = TaskActions.Kill(strong.Api(), Fake.Pid, 1000, out message);
        Fake many = new Fake();
        many.OwnWindows(3);
        strayWin = TaskActions.CloseWindows(many.Api(), Fake.Pid, 1000, out sentCount, out message);
        check("задачи R1: известный процесс — один TerminateProcess, по одной команде каждому своему окну, дескрипторы закрыты",
            silenceKill == 0 && strong.Terminates == 1 && strong.Opens == 1 && strong.Closes == 1
            && strayWin == 0 && sentCount == 3 && many.Posts == 3 && many.Terminates == 0 && many.Closes == 1);
        // Дерево: процесс с неизвестным временем запуска в дерево не входит,
        // и его потомки тоже.
        List<TaskRow> unproven = new List<TaskRow> {
            new TaskRow { Pid = 100, Parent = 1, Created = 1000 },
            new TaskRow { Pid = 101, Parent = 100, Created = 0 },
            new TaskRow { Pid = 102, Parent = 100, Created = 1200 },
            new TaskRow { Pid = 103, Parent = 101, Created = 1300 },
            new TaskRow { Pid = 200, Parent = 1, Created = 0 },
            new TaskRow { Pid = 201, Parent = 200, Created = 1500 } };
        // Rows 101 and 200 have creation time 0. From root 100 the walk drops 101 and, through it,
        // 103, leaving child 102 before root 100. From root 200 only the root is returned, because
        // its child 201 hangs on an unproven link. Unverified must return a reason for times 0 and
        // below and null for a positive time.
        List<uint> tree = TaskGuard.TreeOrder(100, unproven);
        check("задачи R1: дерево не принимает связь с неизвестным временем запуска",
            tree.SequenceEqual(new uint[] { 102, 100 })
            && TaskGuard.TreeOrder(200, unproven).SequenceEqual(new uint[] { 200 })
            && TaskGuard.Unverified(0) != null && TaskGuard.Unverified(-5) != null && TaskGuard.Unverified(1) == null);

        // Ожидание после снятия различает «снято», «ожидается» и ошибку с кодом;
        // повторного снятия нет.
        Fake done = new Fake();
        // KillWait 0 lets the post-kill wait see the exit, so the result is 0 (ok) after one
        // terminate.
        int killed = TaskActions.Kill(done.Api(), Fake.Pid, 1000, out message);
        Fake slow = new Fake { KillWait = 0x102 };
        // pendingMessage keeps this case's text because message is overwritten by the next Kill. A
        // 0x102 timeout must return 4, and its Message must not start with the success wording.
        int pending = TaskActions.Kill(slow.Api(), Fake.Pid, 1000, out pendingMessage);
        // uint.MaxValue makes the wait fail with error 6, so Kill must return 3, and message, now
        // from this call, must mention the code.
        Fake failed = new Fake { KillWait = uint.MaxValue, WaitError = 6 };
        int waiting = TaskActions.Kill(failed.Api(), Fake.Pid, 1000, out message);
        TaskRow target = new TaskRow { Pid = Fake.Pid, Name = "x.exe", Created = 1000 };
        check("задачи R2: ожидание после снятия — сигнал «снято», тайм-аут «ожидается», ошибка «ошибка» с кодом; повторного снятия нет",
            killed == 0 && done.Terminates == 1 && TaskActions.Result(killed) == "ok"
            && pending == 4 && slow.Terminates == 1 && TaskActions.Result(pending) == "pending"
            && TaskActions.Message(pending, target, pendingMessage).Contains("не подтвердила")
            && !TaskActions.Message(pending, target, pendingMessage).StartsWith("Снято", StringComparison.Ordinal)
            && waiting == 3 && failed.Terminates == 1 && TaskActions.Result(waiting) == "error"
            && message.Contains("код 6") && slow.Closes == 1 && failed.Closes == 1);
        // A refused Terminate must return 1 after a single attempt, with the handle still closed.
        Fake denied = new Fake { TerminateOk = false, TerminateError = 5 };
        int refusal = TaskActions.Kill(denied.Api(), Fake.Pid, 1000, out message);
        check("задачи R2: отказ TerminateProcess — «нет прав», без повторной попытки",
            refusal == 1 && denied.Terminates == 1 && denied.Closes == 1);
        // Итоги снятия дерева: каждый исход считается отдельно, общий результат
        // и сообщение собираются из них.
        TreeTally tally = new TreeTally();
        // One outcome of each code from 0 to 5, so every counter is 1, Count is 6 and the mix
        // gives partial. In the smaller tallies, pending beside a kill yields pending, gone beside
        // a kill still yields ok, a lone 1 yields denied, and 3 with 1 yields error.
        foreach (int part in new[] { 0, 2, 4, 1, 5, 3 }) tally.Add(part);
        TreeTally pendingOnly = new TreeTally();
        pendingOnly.Add(0);
        pendingOnly.Add(4);
        TreeTally mixed = new TreeTally();
        mixed.Add(0);
        mixed.Add(2);
        TreeTally denied1 = new TreeTally();
        denied1.Add(1);
        TreeTally refused1 = new TreeTally();
        refused1.Add(3);
        refused1.Add(1);
        string treeMessage = tally.Message("x.exe");
        check("задачи R2: дерево — снято, уже завершились, ожидается, отказано, нет прав и ошибка считаются отдельно",
            tally.Killed == 1 && tally.Gone == 1 && tally.Pending == 1 && tally.Denied == 1
            && tally.Refused == 1 && tally.Failed == 1 && tally.Count == 6
            && tally.Result == "partial" && treeMessage.StartsWith("Снято 1 из 6", StringComparison.Ordinal)
            && treeMessage.Contains("не подтверждён: 1") && tally.LogFields().Contains("\"pending\":1")
            && tally.LogFields().Contains("\"gone\":1")
            && pendingOnly.Result == "pending" && pendingOnly.Message("x.exe").StartsWith("Снято 1 из 2", StringComparison.Ordinal)
            && mixed.Result == "ok" && denied1.Result == "denied" && refused1.Result == "error");
        // «Закрыть, через 10 с снять»: закрылся сам — TerminateProcess не вызван;
        // завис — один вызов; окон не было — снятие сразу; чужие окна и процесс
        // с неизвестным временем не трогаются.
        Fake polite = new Fake { KillWait = 0 };
        polite.OwnWindows(2);
        IntPtr closing = new IntPtr(0x977);
        polite.Wins.Add(closing);
        polite.Owner[closing] = 7777;
        bool closedFirst;
        int closedOwn;
        int politeWin = TaskActions.CloseThenKill(polite.Api(), Fake.Pid, 1000, 10000, out closedFirst, out closedOwn, out message);
        // CloseWait 258 (0x102) makes the long grace wait time out, so one terminate follows.
        // Shorter waits still read KillWait 0, so the result is 0 and the message must report not
        // closing within 10 s.
        Fake stubborn = new Fake { CloseWait = 258, KillWait = 0 };
        stubborn.OwnWindows(1);
        bool stubbornClosed;
        int stubbornOwn;
        int stubbornWin = TaskActions.CloseThenKill(stubborn.Api(), Fake.Pid, 1000, 10000, out stubbornClosed, out stubbornOwn, out message);
        // With no windows there is nothing to post, so the kill must happen at once even with a
        // 3000 ms grace.
        Fake bareFake = new Fake();
        bool bareClosed;
        int bareOwn;
        int bareWin = TaskActions.CloseThenKill(bareFake.Api(), Fake.Pid, 1000, 3000, out bareClosed, out bareOwn, out message);
        // Expected time 0 must be refused with 5 before any open attempt, although the process has
        // an own window.
        Fake stranger = new Fake();
        stranger.OwnWindows(1);
        bool strangerClosed;
        int strangerOwn;
        int strangerWin = TaskActions.CloseThenKill(stranger.Api(), Fake.Pid, 0, 10000, out strangerClosed, out strangerOwn, out message);
        check("пункт 1: «закрыть, через 10 с снять» — закрылся сам без снятия; завис — один TerminateProcess; без окон — сразу снятие; чужие окна и неизвестное время не трогаются",
            politeWin == 0 && closedFirst && closedOwn == 2 && polite.Terminates == 0 && polite.Posts == 2 && polite.Opens == polite.Closes
            && stubbornWin == 0 && !stubbornClosed && stubbornOwn == 1 && stubborn.Terminates == 1 && stubborn.Opens == stubborn.Closes
            && TaskActions.CloseKillMessage(stubbornWin, new TaskRow { Name = "x.exe", Pid = Fake.Pid }, stubbornClosed, stubbornOwn, "", 10).Contains("не закрылся за 10 с")
            && bareWin == 0 && bareFake.Terminates == 1 && bareFake.Posts == 0
            && strangerWin == 5 && stranger.Attempts == 0 && stranger.Untouched);
        // Сортировка: не отвечающие — первыми строками по любой колонке. Причины
        // запрета «Снять»: системный, «Не трогать», нет доступа, неизвестное время.
        List<TaskRow> unsorted = new List<TaskRow> {
            new TaskRow { Pid = 1, Name = "a.exe", Private = 900 },
            new TaskRow { Pid = 2, Name = "b.exe", Private = 10, Hung = true },
            new TaskRow { Pid = 3, Name = "c.exe", Private = 500 },
            new TaskRow { Pid = 4, Name = "d.exe", Private = 5, Hung = true } };
        // In both sort orders the two hung rows must come first and row 1 third; by name, hung
        // b.exe (2) leads, then d.exe, then a.exe (1).
        List<TaskRow> byMemory = TasksView.Sort(unsorted, 2, true);
        List<TaskRow> byName = TasksView.Sort(unsorted, 0, false);
        check("пункт 1: не отвечающие — первыми строками при сортировке по памяти и по имени",
            byMemory.Take(2).All(delegate (TaskRow item) { return item.Hung; }) && byMemory[2].Pid == 1
            && byName.Take(2).All(delegate (TaskRow item) { return item.Hung; }) && byName[0].Pid == 2 && byName[2].Pid == 1);
        // The current process id is passed as the own pid to KillBlockOf and InfoText; written is
        // an empty list and the last argument is null in every KillBlockOf call.
        uint own = (uint)Process.GetCurrentProcess().Id;
        List<TaskRow> written = new List<TaskRow>();
        // Each blocked row differs from the allowed row 704 in one field: a system image name, a
        // family blocked by default, Access false, or Created 0; only 704 gets null, meaning Kill
        // is allowed.
        check("пункт 2: кнопки снятия неактивны с причиной — системный, «нужно для работы», нет доступа, неизвестное время; обычный — можно",
            TasksView.KillBlockOf(new TaskRow { Pid = 700, Name = "csrss.exe", Created = 1, Access = true }, own, written, null) == "системный процесс Windows"
            && TasksView.KillBlockOf(new TaskRow { Pid = 701, Name = "node.exe", Family = "Codex", Created = 1, Access = true }, own, written, null) == "помечено «Не трогать» (по умолчанию)"
            && TasksView.KillBlockOf(new TaskRow { Pid = 702, Name = "x.exe", Family = "x.exe", Created = 1, Access = false }, own, written, null).StartsWith("нет доступа", StringComparison.Ordinal)
            && TasksView.KillBlockOf(new TaskRow { Pid = 703, Name = "x.exe", Family = "x.exe", Created = 0, Access = true }, own, written, null) == "время запуска неизвестно"
            && TasksView.KillBlockOf(new TaskRow { Pid = 704, Name = "x.exe", Family = "x.exe", Created = 1, Access = true }, own, written, null) == null);
        // «Что это за процесс»: семья, кто запустил и чей процесс; у процесса,
        // чей родитель уже завершился, — пометка «Не трогать» и чужой владелец.
        // Приоритет «Реального времени» не ставится и не предлагается.
        List<TaskRow> snapshot = new List<TaskRow> {
            new TaskRow { Pid = 50, Parent = 4, Name = "explorer.exe", Created = 100, Path = @"C:\Windows\explorer.exe" },
            new TaskRow { Pid = 51, Parent = 50, Name = "app.exe", Family = "app.exe", Created = 200, Access = true },
            new TaskRow { Pid = 52, Parent = 99, Name = "orphan.exe", Family = "Codex", Created = 300, Access = true } };
        // Row 51's parent 50 is in the snapshot, so the text must name explorer.exe with its PID,
        // and the delegate's 0 must yield the current user's wording. Row 52's parent 99 is
        // absent, so the text must say the launcher already ended, and the delegate's 1 must yield
        // another user's wording.
        string described = TasksView.InfoText(snapshot[1], snapshot, own, delegate { return 0; });
        string orphaned = TasksView.InfoText(snapshot[2], snapshot, own, delegate { return 1; });
        // 0x100 is the Windows realtime priority class: SetPriority must refuse it with 5, and
        // Priorities must not offer it.
        check("пункт 3: «Что это за процесс» — семья, кто запустил, чей; «Реального времени» MemGuard не ставит",
            described.Contains("«app.exe»") && described.Contains("Запустил: explorer.exe (PID 50)")
            && described.Contains("ваш") && orphaned.Contains("помечено «Не трогать» (по умолчанию)")
            && orphaned.Contains("уже завершился") && orphaned.Contains("другого пользователя")
            && TaskActions.SetPriority(Fake.Pid, 1000, 0x100, out message) == 5
            && !TaskActions.Priorities.Any(delegate (Tuple<uint, string> item) { return item.Item1 == 0x100; }));
        // Правый и средний щелчок над «Снять» — не согласие, левый — согласие;
        // по умолчанию Enter — «Отмена», Tab переносит его на «Снять».
        using (ConfirmForm plashka = new ConfirmForm()) {
            // Only a left click on ok counts as consent: right and middle clicks give None, and a
            // left click on cancel gives No.
            DialogResult rightClick = plashka.ClickResult(MouseButtons.Right, "ok");
            DialogResult middleClick = plashka.ClickResult(MouseButtons.Middle, "ok");
            DialogResult leftClick = plashka.ClickResult(MouseButtons.Left, "ok");
            DialogResult cancelClick = plashka.ClickResult(MouseButtons.Left, "cancel");
            bool reachable, tabbed;
            // These three calls share the form's focus state and must stay in this order: Enter
            // first hits Cancel (No), Tab moves the default to the kill button (None), and Enter
            // then accepts (Yes).
            DialogResult defaultKey = plashka.KeyResult(Keys.Enter, out reachable);
            DialogResult afterTab = plashka.KeyResult(Keys.Tab, out tabbed);
            bool accepted;
            DialogResult movedKey = plashka.KeyResult(Keys.Enter, out accepted);
            check("ревью 10844 R5: правый и средний щелчок над «Снять» — не согласие; левый — согласие; Enter по умолчанию — «Отмена», после Tab — «Снять»",
                rightClick == DialogResult.None && middleClick == DialogResult.None
                && leftClick == DialogResult.Yes && cancelClick == DialogResult.No
                && defaultKey == DialogResult.No && afterTab == DialogResult.None
                && movedKey == DialogResult.Yes && reachable && tabbed && accepted);
        }

        // Владение пустышкой: чужой признак, номер с другим временем запуска, чужое
        // окно или отсутствие признака не дают ни закрытия со снятием, ни уборки;
        // с подтвержденным владением уборка снимает процесс.
        Func<uint, long, string> honestLine = delegate(uint pid, long created) {
            // Returns a command line with the token only for creation time 1000; any other time
            // reads as no command line, which is how the foreign-time case fails.
            return created == 1000 ? "\"MemGuard.exe\" /dummy-hang --token mg-dummy-0123456789abcdef" : null; };
        // Supplies a window title carrying the expected token for any pid.
        Func<uint, List<string>> honestWindow = delegate(uint pid) {
            return new List<string> { "MemGuard — пустышка для проверки · mg-dummy-0123456789abcdef" }; };
        // Verify runs with one change per case: another token, time 1001, a window titled without
        // the token, or an empty token; only the first result may be Ok.
        HungScenario.Ownership honest = HungScenario.Verify(4242, 1000, "mg-dummy-0123456789abcdef", honestLine, honestWindow);
        HungScenario.Ownership foreignToken = HungScenario.Verify(4242, 1000, "mg-dummy-ffffffffffffffff", honestLine, honestWindow);
        HungScenario.Ownership foreignTime = HungScenario.Verify(4242, 1001, "mg-dummy-0123456789abcdef", honestLine, honestWindow);
        HungScenario.Ownership foreignWindow = HungScenario.Verify(4242, 1000, "mg-dummy-0123456789abcdef", honestLine,
            delegate { return new List<string> { "Чужое окно" }; });
        HungScenario.Ownership noToken = HungScenario.Verify(4242, 1000, "", honestLine, honestWindow);
        // All four guarded calls share closing2, so Attempts 0 at the end proves none of them even
        // tried to open the process; each must return 5.
        Fake closing2 = new Fake();
        closing2.OwnWindows(1);
        bool guardedClosed;
        int guardedOwn;
        string guardedError;
        int guardedClose = HungScenario.GuardedCloseThenKill(closing2.Api(), foreignToken, 10000,
            out guardedClosed, out guardedOwn, out guardedError);
        int guardedClean = HungScenario.GuardedCleanup(closing2.Api(), foreignTime);
        int guardedClean2 = HungScenario.GuardedCleanup(closing2.Api(), foreignWindow);
        int guardedClose2 = HungScenario.GuardedCloseThenKill(closing2.Api(), noToken, 10000,
            out guardedClosed, out guardedOwn, out guardedError);
        // With a verified ownership result, the cleanup performs a normal Kill: one terminate, 0
        // returned, and opens balanced by closes.
        Fake sansDeadline = new Fake();
        int guardedCleanOne = HungScenario.GuardedCleanup(sansDeadline.Api(), honest);
        check("ревью 10844 R7: без квитанции владения (чужой признак, номер с другим временем, чужое окно, нет признака) — ни CloseThenKill, ни уборки; с квитанцией — проверенный Kill",
            honest.Ok && !foreignToken.Ok && !foreignTime.Ok && !foreignWindow.Ok && !noToken.Ok
            && guardedClose == 5 && guardedClean == 5
            && guardedClean2 == 5 && guardedClose2 == 5
            && closing2.Attempts == 0 && closing2.Untouched
            && guardedCleanOne == 0 && sansDeadline.Terminates == 1 && sansDeadline.Opens == sansDeadline.Closes);

        // Настоящий процесс: собственный дочерний PING.EXE из системной папки,
        // без окна, пингует только 127.0.0.1. Его время запуска читается
        // настоящими запросами Windows.
        Process pinger = null;
        try {
            // The child starts without a shell or a window; 30 echo requests keep it running long
            // enough for all the steps below.
            pinger = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "PING.EXE"), "-n 30 127.0.0.1") {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true });
            uint pingerId = (uint)pinger.Id;
            long shownCreated = 0;
            // Reads the creation time through the system directly; if the open fails, shownCreated
            // stays 0 and the check fails on shownCreated > 0.
            IntPtr shownHandle = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pingerId);
            if (shownHandle != IntPtr.Zero) {
                try {
                    long created, exited, kernel, user;
                    Native.GetProcessTimes(shownHandle, out created, out exited, out kernel, out user);
                    shownCreated = created;
                }
                finally { Native.CloseHandle(shownHandle); }
            }
            // Без времени запуска и с чужим временем — отказ, процесс жив;
            // с верным временем — снят, и выход подтвержден.
            int notTimed = TaskActions.Kill(pingerId, 0, out message);
            bool pingerAlive = !pinger.HasExited;
            // An expected time one tick off makes both actions see a different process under the
            // same number and answer 2, leaving the child running.
            int strayTime = TaskActions.Kill(pingerId, shownCreated + 1, out message);
            int goneWin = TaskActions.CloseWindows(pingerId, shownCreated + 1, out sentCount, out message);
            bool stillAlive = !pinger.HasExited;
            // With the real time Kill must return 0, and WaitForExit must confirm the exit within
            // 3000 ms.
            int pingerKilled = TaskActions.Kill(pingerId, shownCreated, out message);
            bool exited2 = pinger.WaitForExit(3000);
            check("задачи: собственный дочерний ping — без времени и с чужим временем отказ (жив), с верным временем снят и выход подтверждён",
                shownCreated > 0 && notTimed == 5 && pingerAlive && strayTime == 2 && goneWin == 2 && stillAlive && pingerKilled == 0 && exited2);
        }
        catch (Exception error) {
            // Any exception fails the real-process check with its type and message instead of
            // leaving this method.
            check("задачи: собственный дочерний ping — " + error.GetType().Name + ": " + error.Message, false);
        }
        finally {
            if (pinger != null) {
                // Ends the child if an earlier step stopped before killing it; errors here are
                // swallowed so that Dispose still runs.
                try { if (!pinger.HasExited) pinger.Kill(); } catch (Exception) { }
                pinger.Dispose();
            }
        }
    }
}

/// <summary>
/// Plain data record of a time, a kind, a field map and an order number, with no behaviour of its
/// own.
/// </summary>
internal sealed class TimelineLogRow {
    public DateTime At;
    public string Kind;
    public Dictionary<string, object> Data;
    public int Order;
}
}
