/*
 * Turns cooling readings into display text, and carries the result and target models for confirmed
 * process actions. A CoolingView holds either a sample or a failed-read flag.
 * CoolingText.Summarize reduces it to one value, note and severity, and Lines expands it into one
 * line per channel. Both take each channel's own timestamp through TempAt and SvcAt, falling back
 * to the sample's AtUtc, and both judge age with StaleAt. ManualResult maps a kind and code pair
 * to localized text, and ManualTarget derives a canonical identity string from a KillPlan's doable
 * items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace CynoRen.MemGuard
{
    // The presentation-only cooling model. A failed read stays visible
    // because unreadable telemetry is not "off"; None is off.
    internal sealed class CoolingView
    {
        /// <summary>
        /// None has no sample and ReadFailed false, so Visible is false; Summarize returns the dash
        /// with neutral severity for it, and Lines returns an empty list.
        /// </summary>
        public static readonly CoolingView None = new CoolingView();

        public CoolingSample Sample;
        public DateTime AtUtc = DateTime.MinValue;
        public bool Frozen;
        public bool ReadFailed;
        public bool Visible { get { return Sample != null || ReadFailed; } }
    }

    // The compact cooling row's value, note and severity, derived from
    // CoolingView alone. Severity: 0 running, 2 critical (a stopped
    // service), -1 neutral/unknown.
    internal sealed class CoolingSummary
    {
        public string Value = "—";
        public string Note = "";
        public int Severity = -1;
    }

    internal static class CoolingText
    {
        /// <summary>
        /// An unset channel timestamp falls back to the sample's AtUtc, so a record without
        /// per-channel times still ages by its overall time.
        /// </summary>
        public static DateTime TempAt(CoolingSample s) { return s.TempAtUtc == DateTime.MinValue || s.TempAtUtc == default(DateTime) ? s.AtUtc : s.TempAtUtc; }
        public static DateTime SvcAt(CoolingSample s) { return s.SvcAtUtc == DateTime.MinValue || s.SvcAtUtc == default(DateTime) ? s.AtUtc : s.SvcAtUtc; }
        /// <summary>
        /// Stale means older than Cooling.StaleAfter or more than one minute ahead of now. A time
        /// 12 minutes old is stale, and so is one 2 minutes ahead; one 30 seconds ahead is not.
        /// </summary>
        public static bool StaleAt(DateTime atUtc, DateTime nowUtc) { return nowUtc - atUtc > Cooling.StaleAfter || atUtc - nowUtc > TimeSpan.FromMinutes(1); }
        /// <summary>
        /// A null sample is never stale, and either channel being stale makes the whole sample
        /// stale.
        /// </summary>
        public static bool Stale(CoolingSample s, DateTime nowUtc) { return s != null && (StaleAt(TempAt(s), nowUtc) || StaleAt(SvcAt(s), nowUtc)); }
        private static string Old() { return UiText.T("данные устарели", "data is out of date"); }
        private static string When(DateTime atUtc, DateTime nowUtc) { return StaleAt(atUtc, nowUtc) ? Old() : Ago(atUtc, nowUtc); }

        public static CoolingSummary Summarize(CoolingView v, DateTime nowUtc)
        {
            var s = new CoolingSummary();
            if (v == null || !v.Visible) return s; // unavailable: neutral + "—"
            if (v.Sample == null) { s.Note = UiText.T("не удалось прочитать", "could not read"); return s; }
            var c = v.Sample;
            // A service absent from the dictionary counts as "error", the same as an unreadable
            // one.
            var states = Cooling.ServiceNames.Select(n => { string x; return c.Services.TryGetValue(n, out x) ? x : "error"; }).ToList();
            string mark = "";
            // Precedence is stopped, then stopping, starting, error, running. With one service
            // running and one stopped, the value is "stopped" with severity 2. Error and "none"
            // leave the value as the dash and only add a mark to the note.
            if (states.Contains("stopped")) { s.Value = UiText.T("остановлена", "stopped"); s.Severity = 2; }
            else if (states.Contains("stopping")) s.Value = UiText.T("останавливается", "stopping");
            else if (states.Contains("starting")) s.Value = UiText.T("запускается", "starting");
            else if (states.Contains("error")) mark = UiText.T("службы не прочитаны", "services not read");
            else if (states.Contains("running")) { s.Value = UiText.T("работает", "running"); s.Severity = 0; }
            else mark = UiText.T("нет службы", "no such service");
            var parts = new List<string>();
            // When a temperature exists, the age shown is from the older of the two channel times.
            // With services read at 10:05 and temperature at 10:02, the age counts from 10:02.
            var at = SvcAt(c);
            if (c.TempC != null) { parts.Add(Math.Round(c.TempC.Value).ToString("0", CultureInfo.CurrentCulture) + " °C"); if (TempAt(c) < at) at = TempAt(c); }
            if (mark.Length > 0) parts.Add(mark);
            // The service time is always checked, but the temperature time only when a temperature
            // value exists.
            bool stale = StaleAt(SvcAt(c), nowUtc) || (c.TempC != null && StaleAt(TempAt(c), nowUtc));
            parts.Add(stale ? Old() : Ago(at, nowUtc));
            // A stale reading drops severity back to neutral, so an old "stopped" reading
            // (severity 2) shows as -1 instead of critical.
            if (stale) s.Severity = -1;
            // With a temperature of 47.6 and fresh data, the note reads like "48 °C · 30 s ago".
            s.Note = string.Join(" · ", parts);
            return s;
        }

        // Whole seconds under 2 min, then whole minutes, rounded down. A
        // future instant clamps to zero.
        public static string Ago(DateTime atUtc, DateTime nowUtc)
        {
            // A gap of 119.7 s gives "119 s ago", and 125 s gives "2 min ago".
            double seconds = Math.Max(0, (nowUtc - atUtc).TotalSeconds);
            if (seconds < 120)
                return string.Format(CultureInfo.CurrentCulture, UiText.T("{0:0} с назад", "{0:0} s ago"), Math.Floor(seconds));
            return string.Format(CultureInfo.CurrentCulture, UiText.T("{0:0} мин назад", "{0:0} min ago"), Math.Floor(seconds / 60));
        }

        /// <summary>
        /// Any state outside the five listed, including "error", falls to "could not read".
        /// </summary>
        public static string Service(string state)
        {
            switch (state)
            {
                case "running": return UiText.T("работает", "running");
                case "stopped": return UiText.T("служба охлаждения остановлена", "cooling service is stopped");
                case "starting": return UiText.T("запускается", "starting");
                case "stopping": return UiText.T("останавливается", "stopping");
                case "none": return UiText.T("нет службы", "no such service");
                default: return UiText.T("не удалось прочитать", "could not read");
            }
        }

        /// <summary>
        /// Produces one ACPI zone line, one line per entry in Cooling.ServiceNames, then a fixed
        /// fan line. It returns no lines when the view is not visible, and a single line when the
        /// read failed.
        /// </summary>
        public static List<string> Lines(CoolingView v, DateTime nowUtc)
        {
            var lines = new List<string>();
            if (v == null || !v.Visible) return lines;
            string absentLoc = UiText.T("не читается на этой модели", "not readable on this model");
            if (v.Sample == null) { lines.Add(UiText.T("Охлаждение — не удалось прочитать", "Cooling — could not read")); return lines; }
            var s = v.Sample;
            // Each channel shows its own age, or the out-of-date text once that channel is stale.
            string thermal = When(TempAt(s), nowUtc), updated = When(SvcAt(s), nowUtc);
            string zone = UiText.T("Зона ACPI", "ACPI zone");
            if (s.TempC != null) lines.Add(zone + " — " + Math.Round(s.TempC.Value).ToString("0", CultureInfo.CurrentCulture) + " °C · " + thermal);
            else if (s.TempState == "none") lines.Add(zone + " — " + absentLoc + (StaleAt(TempAt(s), nowUtc) ? " · " + thermal : ""));
            else lines.Add(zone + " — " + UiText.T("не удалось прочитать", "could not read") + " · " + thermal);
            string state;
            foreach (var n in Cooling.ServiceNames)
            {
                if (!s.Services.TryGetValue(n, out state)) state = "error";
                lines.Add(UiText.T("Служба ", "Service ") + n + " — " + Service(state) + " · " + updated);
            }
            // Fan speed is always reported as not readable on this model.
            lines.Add(UiText.T("Обороты вентиляторов и Fan Boost", "Fan speed and Fan Boost") + " — " + absentLoc);
            return lines;
        }
    }

    // The outcome of a confirmed process action.
    internal sealed class ManualResult
    {
        public ManualKind Kind;
        public string IntentId = "";
        public IReadOnlyList<ManualTargetOutcome> Targets = Array.AsReadOnly(new ManualTargetOutcome[0]);
        public int Done;
        public int Of;
        /// <summary>
        /// A byte count, passed to Units.WithUnit for display.
        /// </summary>
        public ulong Freed;
        public string Code = "";

        // All result text comes from here, never re-derived at the call site.
        public string Text()
        {
            // For Force actions, four codes get force-specific wording. Any other code falls
            // through to the general switch below.
            if (Kind == ManualKind.Force)
                switch (Code)
                {
                    case "completed": return UiText.T("Задача снята", "Task ended");
                    case "partial": return UiText.T("Снято ", "Ended ") + Done + UiText.T(" из ", " of ") + Of;
                    case "denied": return UiText.T("Windows не разрешила снять задачу: нужны права администратора", "Windows did not allow ending this task: administrator rights are required");
                    case "protected": return UiText.T("Эта программа защищена, её снять нельзя", "This program is protected and cannot be ended");
                }
            switch (Code)
            {
                // The freed amount is appended only when nonzero. For 3 GiB in bytes, this yields
                // "Action completed · 3 GB".
                case "completed": return UiText.T("Действие выполнено", "Action completed") + (Freed > 0 ? " · " + Units.WithUnit(Freed) : "");
                case "partial": return UiText.T("Выполнено частично", "Partly completed") + " · " + Done + UiText.T(" из ", " of ") + Of;
                case "softTimeout": return UiText.T("Программа пока не закрылась", "The app has not closed yet");
                case "denied": return UiText.T("Windows не разрешила это действие", "Windows did not allow this action");
                case "changed": return UiText.T("Список изменился. Выберите программу снова", "The list changed. Choose the app again");
                case "protected": return UiText.T("Защищена от закрытия", "Protected from closing");
                case "nothing": return UiText.T("Программа уже закрылась", "The app has already closed");
                case "unknown": return UiText.T("Проверяем, чем закончилось действие", "Checking the result of your action");
                // Every unlisted code, including the empty default, ends here.
                default: return UiText.T("Действие не удалось. Программу можно оставить как есть", "The action failed. You can leave the app as is");
            }
        }
    }

    // A pinned target: the chosen rows' identity. `Identity` is a canonical
    // "pid:created" list.
    internal sealed class ManualTarget
    {
        public string Family = "";
        public string Identity = "";
        public KillPlan Plan;
        /// <summary>
        /// True when at least one doable item has a window count above zero.
        /// </summary>
        public bool CanSoft { get { return Plan != null && Plan.Doable.Any(i => i.Windows > 0); } }
        /// <summary>
        /// A missing plan counts as protected, as does a plan with no doable items.
        /// </summary>
        public bool Protected { get { return Plan == null || Plan.DoableCount == 0; } }

        public static string IdentityOf(KillPlan p)
        {
            if (p == null) return "";
            // Items are sorted by Pid, so the same set in any order yields the same string; pids
            // 40 and 12 give "12:…;40:…". Created is formatted invariantly so the string does not
            // change with culture.
            return string.Join(";", p.Doable.OrderBy(i => i.Pid).Select(i => i.Pid + ":" + i.Created.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
