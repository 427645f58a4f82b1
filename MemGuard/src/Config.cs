/*
 * Holds the monitor's settings with built-in defaults, and Load overlays them from a key=value
 * text file. Load starts from a fresh default instance, skips blank, comment and section-header
 * lines, parses each known key with invariant culture and clamps several integers to a floor or
 * range. It then rejects the file if the percentage thresholds are out of order. Abs resolves
 * relative directory settings against BaseDir. MayClose and MayUnload combine the fixed NeverTouch
 * blocklist with the editable per-feature family lists.
 */
using System;
using System.Collections.Generic;

namespace CynoRen.MemGuard
{
    internal sealed class Config
    {
        public int SampleSeconds = 10, SmoothSeconds = 30, TopEveryMinutes = 1, ClearMinutes = 10, TopRows = 10;
        public double WarnPct = 85, CritPct = 92, ClearPct = 80;
        public string LogDir = "logs", AlarmDir = "alarms", NotifyLane = "Инфраструктура-Codex", GuardLogDir = "";
        public bool AlarmFile = true, Sound = true;
        public double PurgeMaxFreeGiB = 1.0, PurgeMinStandbyGiB = 4.0;
        public int PurgeCooldownMinutes = 15;
        public string PurgeDir = @"C:\ProgramData\CynoRen\MemGuard";
        public bool CloseSuggest = true;
        public string[] CloseFamilies = new string[] { "Chrome", "Edge", "Firefox", "Telegram", "OBS" };
        public double CloseMinGiB = 1.0;
        public bool UnloadEnabled = true;
        public string[] UnloadFamilies = new string[] { "Chrome", "Edge", "Firefox", "Telegram", "WebView2" };
        public double UnloadMinAvailGiB = 3.0, UnloadIdleCpuPct = 1.0, UnloadMinProcessMB = 50.0;
        public int UnloadCooldownMinutes = 5, UnloadProcessCooldownMinutes = 30, UnloadMaxPerPass = 40;
        /// <summary>
        /// Load replaces this only with a non-empty value, so an empty HostLabel line keeps the
        /// machine name.
        /// </summary>
        public string HostLabel = Environment.MachineName;
        public double GuardAvailCritGiB = 3.0, GuardCommitCritPct = 90.0, GuardLeakAbsGiB = 4.0,
                      GuardLeakGrowthGiB = 1.5, GuardLeakMinHours = 2.0, GuardHotC = 90.0;
        public int GuardRepeatMinutes = 60;
        public List<Leaker> GuardLeakers = new List<Leaker>();
        public double MiniOpacity = 0.94;
        public string Hotkey = "Ctrl+Alt+Shift+M";
        public int BatterySaverFactor = 3;
        public bool TempHistory = true;
        public string UpdateSource = "";
        public List<string> Notes = new List<string>();

        /// <summary>
        /// Matching ignores case. MayClose and MayUnload refuse these families even when a user
        /// lists them in CloseFamilies or UnloadFamilies.
        /// </summary>
        public static readonly HashSet<string> NeverTouch = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Codex", "Claude", "ChatGPT", "Cursor", "VS Code", "Android Studio", "Ollama", "node", "Python", "Java",
          "WSL/Docker (VM)", "Docker", "Hyper-V", "Defender", "Сжатие памяти", "Рабочий стол (dwm)", "Проводник", "Steam" };
        /// <summary>
        /// Every name here also appears in NeverTouch.
        /// </summary>
        public static readonly HashSet<string> SystemFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "WSL/Docker (VM)", "Hyper-V", "Defender", "Сжатие памяти", "Рабочий стол (dwm)" };
        public string BaseDir = "";

        /// <summary>
        /// These have no initializer, so they are false unless the file sets them to exactly "1".
        /// </summary>
        public bool PurgeEnabled, GuardEnabled;

        /// <summary>
        /// Splits on commas, trims each piece and drops empty ones, so " Chrome, ,Edge " gives
        /// ["Chrome","Edge"]. An empty value gives an empty array, which makes MayClose or
        /// MayUnload refuse every family.
        /// </summary>
        static string[] List(string v) { return Array.FindAll(Array.ConvertAll(v.Split(','), x => x.Trim()), x => x.Length > 0); }
        /// <summary>
        /// Both tests ignore case. "chrome" passes with the default list, but "Steam" fails even if
        /// added to CloseFamilies, because NeverTouch is checked first.
        /// </summary>
        public bool MayClose(string family) { return !NeverTouch.Contains(family) && Array.Exists(CloseFamilies, f => StringComparer.OrdinalIgnoreCase.Equals(f, family)); }
        public bool MayUnload(string family) { return !NeverTouch.Contains(family) && Array.Exists(UnloadFamilies, f => StringComparer.OrdinalIgnoreCase.Equals(f, family)); }

        /// <summary>
        /// If the file is missing, returns the defaults with BaseDir set, and no threshold check
        /// runs. A malformed number makes int.Parse or double.Parse throw, and the exception leaves
        /// Load, so no partly loaded config is returned.
        /// </summary>
        public static Config Load(string baseDir, string path)
        {
            var c = new Config { BaseDir = baseDir };
            if (!System.IO.File.Exists(path)) return c;
            foreach (var raw in System.IO.File.ReadAllLines(path, System.Text.Encoding.UTF8))
            {
                var line = raw.Trim();
                // Lines starting with '[' are skipped, so section headers have no effect. A key
                // repeated anywhere in the file keeps its last value.
                if (line.Length == 0 || line[0] == '#' || line[0] == ';' || line[0] == '[') continue;
                int eq = line.IndexOf('=');
                // Skips lines with no '=' and lines whose key would be empty.
                if (eq <= 0) continue;
                var k = line.Substring(0, eq).Trim();
                // Only the first '=' splits the line, so a value may itself contain '='.
                var v = line.Substring(eq + 1).Trim();
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                // Key matching is case-sensitive, and unknown or misspelled keys are silently
                // ignored.
                switch (k)
                {
                    case "SampleSeconds": c.SampleSeconds = Math.Max(2, int.Parse(v, ci)); break;
                    case "SmoothSeconds": c.SmoothSeconds = Math.Max(0, int.Parse(v, ci)); break;
                    case "TopEveryMinutes": c.TopEveryMinutes = Math.Max(1, int.Parse(v, ci)); break;
                    case "BatterySaverFactor": c.BatterySaverFactor = BatterySaver.ClampFactor(int.Parse(v, ci)); break;
                    case "ClearMinutes": c.ClearMinutes = Math.Max(0, int.Parse(v, ci)); break;
                    case "TopRows": c.TopRows = Math.Max(3, int.Parse(v, ci)); break;
                    case "WarnPct": c.WarnPct = double.Parse(v, ci); break;
                    case "CritPct": c.CritPct = double.Parse(v, ci); break;
                    case "ClearPct": c.ClearPct = double.Parse(v, ci); break;
                    case "LogDir": c.LogDir = v; break;
                    case "GuardLogDir": c.GuardLogDir = v; break;
                    case "AlarmDir": c.AlarmDir = v; break;
                    case "NotifyLane": c.NotifyLane = v; break;
                    // Only the exact text "1" enables a flag; "true", "yes" or "on" all set it to
                    // false.
                    case "AlarmFile": c.AlarmFile = v == "1"; break;
                    case "Sound": c.Sound = v == "1"; break;
                    case "PurgeEnabled": c.PurgeEnabled = v == "1"; break;
                    case "PurgeMaxFreeGiB": c.PurgeMaxFreeGiB = double.Parse(v, ci); break;
                    // The value of this obsolete key is ignored; only a note is recorded in Notes.
                    case "PurgeMinAvailGiB": c.Notes.Add("PurgeMinAvailGiB устарел с 0.4.0 и не действует — условие теперь PurgeMaxFreeGiB"); break;
                    case "PurgeMinStandbyGiB": c.PurgeMinStandbyGiB = double.Parse(v, ci); break;
                    case "PurgeCooldownMinutes": c.PurgeCooldownMinutes = Math.Max(1, int.Parse(v, ci)); break;
                    case "PurgeDir": c.PurgeDir = v; break;
                    case "CloseSuggest": c.CloseSuggest = v == "1"; break;
                    case "CloseFamilies": c.CloseFamilies = List(v); break;
                    case "CloseMinGiB": c.CloseMinGiB = double.Parse(v, ci); break;
                    case "UnloadEnabled": c.UnloadEnabled = v == "1"; break;
                    case "UnloadFamilies": c.UnloadFamilies = List(v); break;
                    case "UnloadMinAvailGiB": c.UnloadMinAvailGiB = double.Parse(v, ci); break;
                    case "UnloadIdleCpuPct": c.UnloadIdleCpuPct = double.Parse(v, ci); break;
                    case "UnloadMinProcessMB": c.UnloadMinProcessMB = double.Parse(v, ci); break;
                    case "UnloadCooldownMinutes": c.UnloadCooldownMinutes = Math.Max(1, int.Parse(v, ci)); break;
                    case "UnloadProcessCooldownMinutes": c.UnloadProcessCooldownMinutes = Math.Max(5, int.Parse(v, ci)); break;
                    // Clamped to the range 1..200, so 500 becomes 200 and 0 becomes 1.
                    case "UnloadMaxPerPass": c.UnloadMaxPerPass = Math.Max(1, Math.Min(200, int.Parse(v, ci))); break;
                    case "GuardEnabled": c.GuardEnabled = v == "1"; break;
                    case "HostLabel": if (v.Length > 0) c.HostLabel = v; break;
                    case "GuardAvailCritGiB": c.GuardAvailCritGiB = double.Parse(v, ci); break;
                    case "GuardCommitCritPct": c.GuardCommitCritPct = double.Parse(v, ci); break;
                    case "GuardLeakAbsGiB": c.GuardLeakAbsGiB = double.Parse(v, ci); break;
                    case "GuardLeakGrowthGiB": c.GuardLeakGrowthGiB = double.Parse(v, ci); break;
                    case "GuardLeakMinHours": c.GuardLeakMinHours = double.Parse(v, ci); break;
                    case "GuardHotC": c.GuardHotC = double.Parse(v, ci); break;
                    case "GuardRepeatMinutes": c.GuardRepeatMinutes = Math.Max(5, int.Parse(v, ci)); break;
                    case "GuardLeakers": c.GuardLeakers = Leaker.ParseList(v); break;
                    // Clamped to the range 0.5..1.0, so 0.3 becomes 0.5.
                    case "MiniOpacity": c.MiniOpacity = Math.Max(0.5, Math.Min(1.0, double.Parse(v, ci))); break;
                    case "Hotkey": c.Hotkey = v; break;
                    case "TempHistory": c.TempHistory = v == "1"; break;
                    case "UpdateSource": c.UpdateSource = v; break;
                }
            }
            // Only the three percentage thresholds are validated here. With the defaults, 80 < 85
            // < 92 <= 100 passes, but ClearPct=85 with WarnPct=85 fails because the inequalities
            // are strict.
            if (!(c.ClearPct < c.WarnPct && c.WarnPct < c.CritPct && c.CritPct <= 100))
                throw new System.IO.InvalidDataException("Пороги должны идти ClearPct < WarnPct < CritPct <= 100");
            return c;
        }

        /// <summary>
        /// A relative value such as "logs" becomes BaseDir joined with "logs". A rooted path is
        /// returned unchanged.
        /// </summary>
        public string Abs(string p)
        {
            if (!System.IO.Path.IsPathRooted(p)) return System.IO.Path.Combine(BaseDir, p);
            return p;
        }
    }
}
