using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CynoRen.MemGuard
{
    /// <summary>Один процесс плана. Skip == null — снимается; иначе код причины (UiText.SkipReasons).</summary>
    internal sealed class KillItem
    {
        public uint Pid, Parent;
        public long Created;
        public string Name, Family;
        /// <summary>Программа, которую обслуживает процесс WebView2; "" — не WebView2 или владелец не определён.</summary>
        public string Owner = "";
        public string Skip;
        public ulong Private;
        public int Windows;
        public bool Admin, AutoStart;
        /// <summary>Имя службы в этом процессе; "" — не служба.</summary>
        public string Service = "";
    }

    internal sealed class KillPlan
    {
        public string Family = "";
        public readonly List<KillItem> Items = new List<KillItem>();
        public string Consequence = "";
        /// <summary>План построен для одного процесса (PID + время запуска).</summary>
        public bool SingleProcess;
        /// <summary>Одиночный план: процесса с этим PID и временем запуска уже нет.</summary>
        public bool Gone;
        string title;
        /// <summary>Заголовок плана; без явного — имя семьи.</summary>
        public string Title { get { return title ?? Family; } set { title = value; } }
        public IEnumerable<KillItem> Doable { get { return Items.Where(i => i.Skip == null); } }
        public int DoableCount { get { return Items.Count(i => i.Skip == null); } }
        public ulong DoableBytes { get { ulong sum = 0; foreach (KillItem i in Doable) sum += i.Private; return sum; } }
    }

    /// <summary>
    /// Строит план снятия по снимку семей. Сведения Windows (командные строки, права, службы,
    /// окна) приходят через ProcFacts, поэтому план проверяется на выдуманных процессах.
    /// </summary>
    internal static class KillPlanner
    {
        /// <summary>Стиль строки окна подтверждения (ConfirmForm): Blocking — защищён, Muted — нужны права.</summary>
        public enum LineStyle { Normal = 0, Blocking = 1, Muted = 2, Summary = 3 }

        static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
        const string ExeNameKey = "--webview-exe-name=";

        /// <summary>
        /// pid != 0 — план одного процесса (тот же PID и время запуска, иначе Gone); pid == 0 —
        /// все процессы семьи, а при заданном owner только WebView2 этой программы.
        /// </summary>
        public static KillPlan Build(FamilyReport rep, string family, uint pid, long created, uint selfPid, ProcFacts facts, string owner = null)
        {
            KillPlan plan = new KillPlan { Family = family ?? "" };
            Dictionary<uint, ProcInfo> byPid = new Dictionary<uint, ProcInfo>();
            foreach (ProcInfo p in rep.All) byPid[p.Pid] = p;
            Dictionary<uint, int> windows = facts.Windows();
            Dictionary<uint, ServiceInfo> services = facts.Services();
            if (pid != 0)
            {
                plan.SingleProcess = true;
                ProcInfo p;
                if (!byPid.TryGetValue(pid, out p) || p.Created != created) { plan.Gone = true; return plan; }
                plan.Items.Add(Item(p, rep, byPid, selfPid, facts, windows, services));
                plan.Family = p.Family ?? "";
                plan.Title = p.Name;
            }
            else
            {
                foreach (ProcInfo p in rep.All.Where(x => x.Family == family))
                {
                    KillItem it = Item(p, rep, byPid, selfPid, facts, windows, services);
                    if (owner == null || string.Equals(it.Owner, owner, StringComparison.OrdinalIgnoreCase)) plan.Items.Add(it);
                }
                if (owner != null) plan.Title = "WebView2 для " + owner;
            }
            plan.Consequence = ConsequenceOf(plan);
            return plan;
        }

        static KillItem Item(ProcInfo p, FamilyReport rep, Dictionary<uint, ProcInfo> byPid, uint selfPid, ProcFacts facts,
            Dictionary<uint, int> windows, Dictionary<uint, ServiceInfo> services)
        {
            KillItem it = new KillItem { Pid = p.Pid, Parent = p.Parent, Created = p.Created, Name = p.Name, Family = p.Family, Private = p.Private };
            int count;
            if (windows.TryGetValue(p.Pid, out count)) it.Windows = count;
            ServiceInfo svc;
            if (services.TryGetValue(p.Pid, out svc)) { it.Service = svc.Display.Length > 0 ? svc.Display : svc.Name; it.AutoStart = svc.AutoStart; }
            bool webView = IsWebView(p.Name);
            if (webView) it.Owner = WebViewOwner(p, byPid, facts) ?? "";
            // Порядок причин: запрет Windows и самого MemGuard, неизвестное время запуска,
            // пометка семьи, владелец WebView2, права.
            it.Skip = RefusalShort(p.Name, p.Pid, selfPid)
                ?? (p.Created <= 0 ? "время запуска неизвестно" : null)
                ?? FamilyMarks.Why(p.Family);
            if (it.Skip == null && webView)
            {
                if (it.Owner.Length == 0) it.Skip = "владелец WebView2 не определён";
                else
                {
                    string keep = FamilyMarks.Why(OwnerFamily(it.Owner, rep)) ?? FamilyMarks.Why(it.Owner.ToLowerInvariant());
                    if (keep != null) it.Skip = "обслуживает «" + it.Owner + "» — " + keep;
                }
            }
            if (it.Skip == null && !facts.SelfElevated && facts.Rights(p.Pid, p.Created) == 1)
            {
                it.Skip = "нужны права администратора";
                it.Admin = true;
            }
            return it;
        }

        static string ConsequenceOf(KillPlan plan)
        {
            List<KillItem> doable = plan.Doable.ToList();
            if (doable.Count == 0) return "Снимать нечего: все процессы пропущены.";
            List<string> owners = doable.Where(i => IsWebView(i.Name) && i.Owner.Length > 0)
                .Select(i => i.Owner).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            string text = doable.Any(i => i.Windows > 0)
                ? "Сначала окнам уйдёт команда «закрыть»; через 3 с всё, что ещё работает, будет завершено без сохранения — несохранённые данные пропадут."
                : "Процессы будут завершены сразу, без сохранения — несохранённые данные в них пропадут.";
            if (owners.Count > 0)
                text = "В " + string.Join(", ", owners.Select(o => "«" + o + "»"))
                    + " страницы, которые показываются через WebView2, станут пустыми или перезагрузятся; сами программы останутся. " + text;
            return text;
        }

        /// <summary>Строка итога, затем по строке на процесс: снимаемые, защищённые, требующие прав.</summary>
        public static List<Tuple<string, int>> Lines(KillPlan plan)
        {
            List<Tuple<string, int>> lines = new List<Tuple<string, int>>();
            int skipped = plan.Items.Count(i => i.Skip != null);
            lines.Add(Tuple.Create(string.Format(Ru, "Будет снято: {0} проц., ≈{1}", plan.DoableCount, TaskActions.Mb(plan.DoableBytes))
                + (skipped > 0 ? string.Format(Ru, "; пропущено {0}", skipped) : ""), (int)LineStyle.Summary));
            foreach (KillItem i in plan.Doable)
                lines.Add(Tuple.Create(Label(i) + " — будет снято", (int)LineStyle.Normal));
            foreach (KillItem i in plan.Items.Where(x => x.Skip != null && !x.Admin))
                lines.Add(Tuple.Create(Label(i) + " — не снимается: " + i.Skip, (int)LineStyle.Blocking));
            foreach (KillItem i in plan.Items.Where(x => x.Skip != null && x.Admin))
                lines.Add(Tuple.Create(Label(i) + " — не снимается: " + i.Skip
                    + (i.Service.Length == 0 ? ""
                        : "; служба «" + i.Service + "»" + (i.AutoStart
                            ? " на автозапуске: остановите её в «Службах» и отключите автозапуск, иначе она вернётся"
                            : ": остановить её можно в «Службах»")), (int)LineStyle.Muted));
            return lines;
        }

        static string Label(KillItem i)
        {
            string name = !IsWebView(i.Name) ? i.Name
                : i.Owner.Length > 0 ? "WebView2 для «" + i.Owner + "»" : "WebView2, владелец не определён";
            return string.Format(Ru, "{0} (PID {1}) · {2}", name, i.Pid, TaskActions.Mb(i.Private));
        }

        /// <summary>Сводка пропусков плана — та же, что в интерфейсе.</summary>
        public static string SkipSummary(KillPlan plan)
        {
            return UiText.SkipSummary(plan);
        }

        public static bool IsWebView(string name)
        {
            return string.Equals(name, "msedgewebview2.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Семья программы-владельца: по её процессу в снимке, иначе по имени, как у Probe.</summary>
        public static string OwnerFamily(string ownerExe, FamilyReport rep)
        {
            if (string.IsNullOrEmpty(ownerExe)) return "";
            ProcInfo p = rep == null ? null : rep.All.FirstOrDefault(x => string.Equals(x.Name, ownerExe, StringComparison.OrdinalIgnoreCase));
            return p != null ? p.Family : Probe.FamilyByName(ownerExe.ToLowerInvariant());
        }

        /// <summary>
        /// Короткий код запрета TaskGuard.Refusal (те же правила) или null — снимать можно.
        /// </summary>
        public static string RefusalShort(string name, uint pid, uint selfPid)
        {
            string why = TaskGuard.Refusal(name, pid, selfPid);
            if (why == null) return null;
            if (why.StartsWith("это сам MemGuard", StringComparison.Ordinal)) return "сам MemGuard";
            if (why.StartsWith("это служба Windows", StringComparison.Ordinal)) return "служба Windows (svchost) — через «Службы»";
            if (why.StartsWith("это процесс виртуальной машины", StringComparison.Ordinal)) return "процесс виртуальной машины";
            return "системный процесс Windows";
        }

        /// <summary>
        /// Программа, которую обслуживает WebView2: ключ --webview-exe-name, иначе владелец
        /// родителя-WebView2, иначе имя родителя. Родитель засчитывается, только когда оба времени
        /// запуска известны и он запущен не позже ребёнка; иначе null.
        /// </summary>
        public static string WebViewOwner(ProcInfo p, Dictionary<uint, ProcInfo> byPid, ProcFacts facts)
        {
            for (int hops = 0; p != null && p.Created > 0 && hops < 64; hops++)
            {
                string named = ExeName(facts.CommandLine(p.Pid, p.Created));
                if (named != null) return named;
                ProcInfo parent;
                if (!byPid.TryGetValue(p.Parent, out parent) || parent.Pid == p.Pid
                    || parent.Created <= 0 || parent.Created > p.Created) return null;
                if (!IsWebView(parent.Name)) return parent.Name;
                p = parent;
            }
            return null;
        }

        static string ExeName(string commandLine)
        {
            if (commandLine == null) return null;
            int at = commandLine.IndexOf(ExeNameKey, StringComparison.OrdinalIgnoreCase);
            if (at < 0) return null;
            string rest = commandLine.Substring(at + ExeNameKey.Length);
            int end;
            if (rest.StartsWith("\"", StringComparison.Ordinal))
            {
                rest = rest.Substring(1);
                end = rest.IndexOf('"');
            }
            else end = rest.IndexOfAny(new[] { ' ', '\t' });
            string value = (end < 0 ? rest : rest.Substring(0, end)).Trim();
            return value.Length > 0 ? value : null;
        }
    }
}
