using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace CynoRen.MemGuard
{
    /// <summary>
    /// MemGuard's own battery-saving mode: on battery the sampling tick and the family census run
    /// less often. The state fields are set by the tray on every tick.
    /// </summary>
    internal static class BatterySaver
    {
        public static bool Known, HasBattery, OnAc, Active;
        /// <summary>-1 means unknown.</summary>
        public static int Percent = -1;
        public static int SampleSeconds = 10, Factor = 3;
        /// <summary>Asks the tray to reapply the cadence.</summary>
        public static Action Wake;

        /// <summary>Reads the power source; returns whether it is known.</summary>
        public static bool PowerNow(out bool hasBattery, out bool onAc, out int percent)
        {
            BatterySnapshot s = BatteryReader.ReadPower();
            hasBattery = s.SystemHasBattery;
            onAc = s.OnAc;
            percent = s.ChargePct.Known ? s.ChargePct.Value : -1;
            return !s.PresenceUnknown;
        }

        public static bool IsActive(bool known, bool hasBattery, bool onAc, int factor, bool recovery = false)
        {
            return known && hasBattery && !onAc && factor > 1 && !recovery;
        }

        /// <summary>Active: the sample period times the factor, but never over 45 s (or under the period).</summary>
        public static int IntervalMs(int sampleSec, bool active, int factor)
        {
            return (active ? Math.Max(sampleSec, Math.Min(sampleSec * factor, 45)) : sampleSec) * 1000;
        }

        /// <summary>Active: the census period times the factor, but never over 2 minutes (or under the period).</summary>
        public static int TopEveryMinutes(int top, bool active, int factor)
        {
            return active ? Math.Max(top, Math.Min(top * factor, 2)) : top;
        }

        /// <summary>How many samples make up the smoothing window at the actual interval.</summary>
        public static int SmoothKeep(int smoothSec, int intervalSec)
        {
            return Math.Max(1, smoothSec / Math.Max(1, intervalSec));
        }

        public static int ClampFactor(int factor) { return Math.Max(1, Math.Min(10, factor)); }

        public static string Line(bool known, bool hasBattery, bool onAc, int sampleSec, int factor)
        {
            if (!known || !hasBattery) return null;
            if (onAc) return UiText.T("От сети — обычный режим, проверка памяти раз в " + sampleSec + " с",
                "On mains — normal mode, memory is checked every " + sampleSec + " s");
            if (factor <= 1) return UiText.T("Бережный режим выключен в настройках", "Battery-saving mode is off in the settings");
            int every = IntervalMs(sampleSec, true, factor) / 1000;
            return UiText.T("Бережный режим: от батареи MemGuard проверяет память раз в " + every + " с вместо " + sampleSec,
                "Battery-saving mode: on battery MemGuard checks memory every " + every + " s instead of " + sampleSec);
        }

        /// <summary>Opens Windows battery saver, or the power options if that fails; null start means the shell.</summary>
        public static bool OpenSettings(Func<string, string, bool> start)
        {
            start = start ?? Shell;
            return start("ms-settings:batterysaver", "") || start("control.exe", "powercfg.cpl");
        }

        private static bool Shell(string file, string args)
        {
            try
            {
                using (Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true })) return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>A close or trim action starts: the tray reapplies the cadence (receipt measuring keeps the normal tick).</summary>
        public static void NotifyActivity()
        {
            var wake = Wake;
            if (wake != null) wake();
        }
    }

    /// <summary>Low-charge notice once per discharge; wear notices once per level (20 %, 40 %).</summary>
    internal sealed class BatteryAlerts
    {
        private bool armed = true;

        /// <summary>"off" is 0; a stored percentage is itself; anything else is the default 20.</summary>
        public static int Threshold(string value)
        {
            if (value == "off") return 0;
            int n;
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 0 && n <= 100 ? n : 20;
        }

        /// <summary>Fires once at or below the threshold; mains power or a rise above threshold + 5 re-arms it.</summary>
        public BatteryNotice Low(int th, bool known, bool hasBattery, bool onAc, int pct)
        {
            if (!known || !hasBattery) return null;
            if (onAc) { armed = true; return null; }
            if (pct < 0 || th <= 0) return null;
            if (pct > th + 5) { armed = true; return null; }
            if (pct > th || !armed) return null;
            armed = false;
            return new BatteryNotice
            {
                Title = UiText.T("Заряд батареи " + pct + " %", "Battery charge " + pct + "%"),
                Text = UiText.T("Скоро стоит подключить зарядку.", "Time to plug in the charger soon."),
            };
        }

        /// <summary>
        /// Wear reaching a new level (20 or 40) above the one already notified moves the level and,
        /// unless notices are off, gives one notice.
        /// </summary>
        public static BatteryNotice Wear(int th, double? wear, int notified, out int level)
        {
            level = notified;
            if (wear == null || double.IsNaN(wear.Value)) return null;
            int reached = wear.Value >= 40 ? 40 : wear.Value >= 20 ? 20 : 0;
            if (reached <= notified) return null;
            level = reached;
            if (th <= 0) return null;
            string n = Math.Round(wear.Value).ToString("0", CultureInfo.CurrentCulture);
            return new BatteryNotice
            {
                Title = UiText.T("Износ батареи — " + n + " %", "Battery wear — " + n + "%"),
                Text = UiText.T("Батарея держит меньше заряда, чем новая, — это обычно с возрастом. Подробности — в разделе «Батарея».",
                    "The battery holds less charge than when it was new — this is normal with age. Details are in the Battery section."),
            };
        }

        public static int NotifiedLevel(string value) { return value == "20" ? 20 : value == "40" ? 40 : 0; }
    }

    /// <summary>Advice on the laptop maker's charge limit; MemGuard itself never changes it.</summary>
    internal static class BatteryLife
    {
        private static volatile string manufacturer;

        /// <summary>The laptop maker (already passed through Vendor), or null when unknown.</summary>
        public static string Manufacturer { get { return manufacturer; } }

        public static void SetForSelfTest(string maker) { manufacturer = maker; }

        /// <summary>Reads the maker and model from the BIOS keys on the thread pool.</summary>
        public static void LoadInBackground()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    using (RegistryKey bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                        if (bios != null)
                            manufacturer = Vendor(bios.GetValue("SystemManufacturer") as string, bios.GetValue("SystemProductName") as string);
                }
                catch (Exception) { }
            });
        }

        /// <summary>The maker, except Microsoft on anything that is not a Surface (a virtual machine, say).</summary>
        public static string Vendor(string manufacturer, string model)
        {
            if (string.IsNullOrWhiteSpace(manufacturer)) return null;
            string m = manufacturer.Trim();
            if (string.Equals(m, "Microsoft Corporation", StringComparison.OrdinalIgnoreCase) &&
                (model ?? "").IndexOf("Surface", StringComparison.OrdinalIgnoreCase) < 0) return null;
            return m;
        }

        /// <summary>The maker's charge-limit setting; exact names only, never a substring match.</summary>
        public static string Utility(string maker)
        {
            switch ((maker ?? "").Trim().ToUpperInvariant())
            {
                case "ASUSTEK COMPUTER INC.": return "MyASUS → «Battery Health Charging»";
                case "LENOVO": return UiText.T("Lenovo Vantage → «Питание» → «Режим сохранения»", "Lenovo Vantage → «Power» → «Conservation Mode»");
                case "DELL INC.": return UiText.T("Dell Power Manager → «Аккумулятор» → «Primarily AC Use»", "Dell Power Manager → «Battery» → «Primarily AC Use»");
                case "HP": case "HEWLETT-PACKARD": return UiText.T("HP Support Assistant или BIOS → «Battery Health Manager»", "HP Support Assistant or BIOS → «Battery Health Manager»");
                case "SAMSUNG ELECTRONICS CO., LTD.": return "Samsung Settings → «Battery Life Extender»";
                case "MICROSOFT CORPORATION": return UiText.T("приложение Surface → «Smart Charging»", "Surface app → «Smart Charging»");
                case "MICRO-STAR INTERNATIONAL CO., LTD.": return "MSI Center → «Battery Master»";
                case "ACER": return "Acer Care Center → «Battery Charge Limit»";
                case "HUAWEI": case "HONOR": return UiText.T("PC Manager → «Умная зарядка»", "PC Manager → «Smart Charge»");
                default: return null;
            }
        }

        public static string Advice(bool hasBattery, string maker)
        {
            if (!hasBattery) return null;
            string u = Utility(maker);
            string head = UiText.T("Чтобы батарея служила дольше, включите ограничение заряда (обычно около 80 %)",
                "To make the battery last longer, turn on a charge limit (usually about 80%)");
            string tail = UiText.T(" MemGuard эту настройку не меняет.", " MemGuard does not change this setting.");
            return u != null ? head + ": " + u + "." + tail
                : head + UiText.T(", если оно есть в программе производителя.", ", if the laptop maker's app has one.") + tail;
        }
    }

    internal sealed class DrainRow
    {
        public string Family = "";
        public double Cpu, Gpu;
    }

    internal sealed class DrainReport
    {
        public List<DrainRow> Rows = new List<DrainRow>();
        /// <summary>The processor load history is warmed up, so "no rows" means no noticeable load.</summary>
        public bool Known;
    }

    /// <summary>What drains the battery: the families' processor and graphics shares from the insight loads.</summary>
    internal static class BatteryDrain
    {
        /// <summary>Null when Insight gave no loads; otherwise up to three families with at least 5 % together.</summary>
        public static DrainReport Pick(List<InsightCulprit> loads, bool known)
        {
            if (loads == null) return null;
            var rows = loads.Where(c => (c.Resource == "cpu" || c.Resource == "gpu") && !string.IsNullOrEmpty(c.Family))
                .GroupBy(c => c.Family, StringComparer.Ordinal)
                .Select(g => new DrainRow
                {
                    Family = g.Key,
                    Cpu = g.Where(c => c.Resource == "cpu").Sum(c => c.Share),
                    Gpu = g.Where(c => c.Resource == "gpu").Sum(c => c.Share),
                })
                .Where(r => r.Cpu + r.Gpu >= 0.05)
                .OrderByDescending(r => r.Cpu + r.Gpu)
                .Take(3).ToList();
            return new DrainReport { Rows = rows, Known = known };
        }

        public static List<string> Lines(bool known, bool hasBattery, bool onAc, DrainReport r)
        {
            var lines = new List<string>();
            if (!known || !hasBattery || onAc || r == null) return lines;
            if (r.Rows.Count == 0)
            {
                lines.Add(r.Known ? UiText.T("Заметной нагрузки нет — программы почти не расходуют батарею",
                        "No noticeable load — programs are hardly draining the battery")
                    : UiText.T("Что расходует батарею — ещё собираем данные о нагрузке",
                        "What drains the battery — still collecting load data"));
                return lines;
            }
            lines.Add(UiText.T("Что расходует батарею — оценка по нагрузке, не точные ватты:",
                "What drains the battery — an estimate by load, not exact watts:"));
            foreach (DrainRow row in r.Rows)
            {
                var parts = new List<string>();
                long cpu = (long)Math.Round(row.Cpu * 100), gpu = (long)Math.Round(row.Gpu * 100);
                if (cpu > 0) parts.Add(UiText.T("процессор ", "processor ") + cpu + UiText.T("\u00A0%", "%"));
                if (gpu > 0) parts.Add(UiText.T("видеокарта ", "graphics ") + gpu + UiText.T("\u00A0%", "%"));
                lines.Add(row.Family + " — " + string.Join(", ", parts));
            }
            return lines;
        }
    }
}
