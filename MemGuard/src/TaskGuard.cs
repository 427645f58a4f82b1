using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoRen.MemGuard
{
    /// <summary>
    /// The rules behind the kill: which processes may not be killed, which
    /// only get a warning, how a tree's kill list is built, and how a
    /// process's CPU share is measured.
    ///
    /// All of it as pure functions over (name, pid, created) and the same
    /// snapshot the list is built from, so the kill matches what was shown.
    /// Names are lowercased with the invariant culture, so no locale folds
    /// a name into one the table does not hold.
    /// </summary>
    internal static class TaskGuard
    {
        /// <summary>
        /// Killing these brings Windows itself down or ends the session.
        /// Matched on the name.
        /// </summary>
        private static readonly HashSet<string> Critical = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "[system process]", "system", "idle", "registry",
            "secure system", "memory compression",
            "smss.exe", "csrss.exe", "wininit.exe", "winlogon.exe",
            "services.exe", "lsass.exe", "lsaiso.exe"
        };

        /// <summary>
        /// Infrastructure the machine depends on - remote access, cooling and
        /// the CI runner. These may be killed, but only after a warning.
        /// </summary>
        private static readonly Dictionary<string, string> Infra = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "sshd.exe", "связь" },                { "tailscaled.exe", "связь" }, { "tailscale-ipn.exe", "связь" },
            { "winrm.exe", "связь" },               { "wsmprovhost.exe", "связь" },
            { "gcuservice.exe", "охлаждение" },     { "gcubridge.exe", "охлаждение" },
            { "runner.listener.exe", "раннер CI" }, { "runner.worker.exe", "раннер CI" }
        };

        /// <summary>
        /// Why this process must not be killed - or null.
        /// </summary>
        public static string Refusal(string name, uint pid, uint selfPid)
        {
            // A null name is treated as empty. Trimming and invariant lowercasing feed the exact
            // comparisons below, since Critical already ignores case on its own.
            string low = (name ?? "").Trim().ToLowerInvariant();
            // Pids 0 and 4 are refused whatever name the row carries.
            if (pid == 0 || pid == 4 || Critical.Contains(low))
            {
                return "это системный процесс Windows: его снятие роняет систему (синий экран или выход из сеанса). MemGuard такие не снимает.";
            }
            if (low == "svchost.exe")
            {
                return "это служба Windows (svchost): снимать через «Службы» (services.msc) — там видно, какую службу вы останавливаете.";
            }
            // StartsWith matches every name beginning with "vmmem", not only that exact name.
            if (low == "vmwp.exe" || low.StartsWith("vmmem", StringComparison.Ordinal)
                || low == "vmcompute.exe" || low == "vmms.exe" || low == "multipassd.exe")
            {
                return "это процесс виртуальной машины (Hyper-V, WSL, Docker, Multipass): снятие мгновенно выключит машину или управление ею, на Dream это остановит прод. Останавливайте машину штатно: multipass stop, wsl --shutdown или «Диспетчер Hyper-V».";
            }
            // Checked after the system and VM rules, so their messages win when more than one
            // applies.
            if (pid == selfPid)
            {
                return "это сам MemGuard: закройте его через меню значка «Выход».";
            }
            return null;
        }

        /// <summary>
        /// The warning for a process whose family MemGuard itself never
        /// touches - or null.
        /// </summary>
        public static string AgentWarning(string family)
        {
            // A null or empty family never warns.
            return !string.IsNullOrEmpty(family) && Config.NeverTouch.Contains(family)
                ? "Это «" + family + "» — из списка, который MemGuard сам никогда не трогает (агенты и их инструменты, Docker и WSL, Hyper-V, игры, части Windows). Если это агент — его работа прервётся, незаписанное пропадёт."
                : null;
        }

        /// <summary>
        /// The warning for infrastructure, or null: dropping these takes the
        /// box off its network, stops the cooling service, or breaks a
        /// running build.
        /// </summary>
        public static string Warning(string name, string family)
        {
            string kind;
            // Infra ignores case, so the name is only trimmed here. An infra match returns its own
            // message and never reaches the agent warning.
            if (Infra.TryGetValue((name ?? "").Trim(), out kind))
            {
                // Any kind other than the first two gets the CI text; the table holds only these
                // three kinds.
                return kind == "связь"
                    ? "Это связь (SSH, Tailscale, WinRM): снятие оборвёт удалённый доступ — на Dream до него потом не достучаться."
                    : kind == "охлаждение"
                        ? "Это служба охлаждения: она держит обороты вентиляторов и лимиты мощности (на Dream — Fan Boost)."
                        : "Это раннер CI GitHub: идущая сборка оборвётся и упадёт.";
            }
            return AgentWarning(family);
        }

        /// <summary>
        /// The refusal when the start time was not read: without it there is
        /// no proof the pid still names the process that was shown.
        /// </summary>
        public static string Unverified(long created)
        {
            // Zero or below means the creation time was never read, as with a Toolhelp row whose
            // OpenProcess or GetProcessTimes failed.
            return created <= 0
                ? "время запуска процесса неизвестно — нельзя убедиться, что это тот же процесс, а не новый под тем же номером. Обновите список; без прав администратора время запуска некоторых процессов не видно, а MemGuard права не повышает (решение 846)."
                : null;
        }

        /// <summary>
        /// A process's CPU as a percentage of the whole machine, given CPU
        /// time spent and wall seconds passed. 100 is every core running flat
        /// out. NaN when it cannot be measured (no interval yet, no cores, or
        /// a counter that went backwards).
        /// </summary>
        public static double CpuPct(long cpuBefore, long cpuAfter, double seconds, int cores)
        {
            // A cpuAfter below cpuBefore gives NaN rather than a negative share.
            if (seconds <= 0 || cores <= 0 || cpuAfter < cpuBefore)
            {
                return double.NaN;
            }
            // The counters are in 100-ns ticks, hence 1e7 per second. Example: 40,000,000 ticks
            // over 2 s on 4 cores is 4 / 2 / 4 * 100 = 50. Anything above 100 is capped at 100.
            return Math.Min(100.0, (cpuAfter - cpuBefore) / 1e7 / seconds / cores * 100.0);
        }

        /// <summary>
        /// What one tree kill does, in TreeOrder's order, each pid paired
        /// with its protection - null means kill it. A process below a
        /// protected one inside the tree is protected as its child.
        /// </summary>
        public static List<KeyValuePair<uint, string>> TreePlan(uint root, IList<TaskRow> rows, Func<TaskRow, string> protect)
        {
            // Every pid's own verdict is collected first, so the inheritance pass sees each
            // ancestor's verdict whatever the order.
            List<uint> order = TreeOrder(root, rows);
            Dictionary<uint, TaskRow> byPid = new Dictionary<uint, TaskRow>();
            foreach (TaskRow row in rows)
            {
                // The last row wins for a duplicated pid, the same rule TreeOrder uses, so both
                // work from the same row.
                byPid[row.Pid] = row;
            }
            // Only ancestors inside this tree pass protection down; a protected parent outside it
            // shields nothing.
            HashSet<uint> snap = new HashSet<uint>(order);
            Dictionary<uint, string> own = new Dictionary<uint, string>();
            foreach (uint pid in order)
            {
                // protect runs exactly once per pid in the tree.
                own[pid] = protect(byPid[pid]);
            }
            List<KeyValuePair<uint, string>> plan = new List<KeyValuePair<uint, string>>();
            foreach (uint pid in order)
            {
                string shield = own[pid];
                TaskRow row = byPid[pid];
                // Walks up until the root, the tree's edge, a protected ancestor or 64 hops. The
                // root never inherits. The nearest protected ancestor is the one named, because a
                // set shield ends the loop.
                for (int hops = 0; shield == null && row.Pid != root && snap.Contains(row.Parent) && hops < 64; hops++)
                {
                    if (own[row.Parent] != null)
                    {
                        shield = "дочерний процесс защищённого «" + byPid[row.Parent].Name + "»";
                    }
                    row = byPid[row.Parent];
                }
                plan.Add(new KeyValuePair<uint, string>(pid, shield));
            }
            return plan;
        }

        /// <summary>
        /// The process tree under a root, every child BEFORE its own parent
        /// and the root last.
        /// The creation time is the proof that a numeric parent is the real
        /// one - Windows reuses PIDs, so a child counts only when both times
        /// are known and it started no earlier than its parent.
        /// </summary>
        public static List<uint> TreeOrder(uint root, IList<TaskRow> rows)
        {
            // For a duplicated pid the last row wins.
            Dictionary<uint, TaskRow> byPid = new Dictionary<uint, TaskRow>();
            foreach (TaskRow row in rows)
            {
                byPid[row.Pid] = row;
            }
            List<uint> order = new List<uint>();
            TaskRow rootRow;
            if (!byPid.TryGetValue(root, out rootRow))
            {
                // An unknown root yields an empty list, so nothing is killed.
                return order;
            }
            Dictionary<uint, List<uint>> childrenOf = new Dictionary<uint, List<uint>>();
            foreach (TaskRow row in rows)
            {
                TaskRow parent;
                // Skips a self-parented row, a parent absent from the snapshot, a pair lacking a
                // creation time, and a child older than its parent, which means a reused parent
                // pid.
                if (row.Pid != row.Parent && byPid.TryGetValue(row.Parent, out parent)
                    && parent.Created > 0 && row.Created > 0 && row.Created >= parent.Created)
                {
                    List<uint> kids;
                    if (!childrenOf.TryGetValue(row.Parent, out kids))
                    {
                        childrenOf[row.Parent] = kids = new List<uint>();
                    }
                    kids.Add(row.Pid);
                }
            }
            // Equal creation times can let two rows name each other as parent, so links may loop;
            // seen stops a second visit.
            HashSet<uint> seen = new HashSet<uint>();
            // Children-first order, iterative: a stack entry is (pid, closing),
            // so a deep parent chain cannot overflow the call stack.
            Stack<KeyValuePair<uint, bool>> pending = new Stack<KeyValuePair<uint, bool>>();
            pending.Push(new KeyValuePair<uint, bool>(root, false));
            while (pending.Count > 0)
            {
                KeyValuePair<uint, bool> step = pending.Pop();
                if (step.Value)
                {
                    order.Add(step.Key);
                }
                else if (seen.Add(step.Key))
                {
                    // The closing entry is pushed before the children, so it pops after all of
                    // them and the parent lands after its subtree.
                    pending.Push(new KeyValuePair<uint, bool>(step.Key, true));
                    List<uint> kids;
                    if (childrenOf.TryGetValue(step.Key, out kids))
                    {
                        // Pushed descending so they pop ascending, giving the same order for the
                        // same snapshot.
                        foreach (uint child in kids.OrderByDescending(x => x))
                        {
                            if (!seen.Contains(child))
                            {
                                pending.Push(new KeyValuePair<uint, bool>(child, false));
                            }
                        }
                    }
                }
            }
            return order;
        }
    }
}
