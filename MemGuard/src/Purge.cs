/*
 * Decides whether to purge the Windows standby memory list, and does it when every gate passes.
 * Run reads the last successful purge from `purge.jsonl` to enforce a cooldown, prints a JSON
 * header unless in auto mode, then checks enabled, admin, memory conditions and cooldown in turn.
 * Only when all pass does it call PurgeNow. PurgeNow enables the profile privilege on the process
 * token and then issues the standby-purge command. A successful or status-6 purge is appended to
 * the journal, and auto runs also rewrite `purge-state.json`. The exit code tells the outcome: 0
 * ok or not needed, 3 disabled, 4 not admin, 5 privilege failure, 6 the system call returned
 * nonzero.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace CynoRen.MemGuard
{
    internal static class Purge
    {
        // Очищаем standby только при заметном грузе — свободного
        // мало И standby крупный.
        public static bool Conditions(double freeGiB, double standbyGiB, Config cfg)
        {
            // Negative readings are treated as unknown and block the purge. With limits 2 and 4
            // GiB, free 1.5 and standby 6 pass, but free 3 fails.
            return freeGiB >= 0 && standbyGiB >= 0
                && freeGiB < cfg.PurgeMaxFreeGiB
                && standbyGiB > cfg.PurgeMinStandbyGiB;
        }

        public static int Run(Config cfg, bool dry, bool auto, TextWriter o)
        {
            bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            var s = Probe.Take();
            bool cond = s.ListsKnown && Conditions(s.FreeGiB, s.StandbyGiB, cfg);
            // The log directory is created even on dry runs, before any reading.
            string dir = cfg.Abs(cfg.LogDir); Directory.CreateDirectory(dir);
            string logp = Path.Combine(dir, "purge.jsonl");
            // последний успех — из журнала (переживает рестарты)
            DateTime last = DateTime.MinValue;
            string lastFreed = "null";
            if (File.Exists(logp))
            {
                foreach (string ln in File.ReadAllLines(logp))
                {
                    // The marker is 12 characters, and a quoted 20-character timestamp is expected
                    // right after it. Hence the length check of at + 32.
                    int at = ln.IndexOf("\"done_utc\":\"", StringComparison.Ordinal);
                    if (at < 0 || ln.Length < at + 32) continue;
                    DateTime t;
                    // The stamp is parsed as UTC. Lines that are too short or unparseable are
                    // skipped, not fatal.
                    if (!DateTime.TryParse(ln.Substring(at + 12, 20), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out t))
                        continue;
                    // Only the freed amount from the newest stamp is kept. It is copied raw, up to
                    // the next comma or brace, so it goes into the state JSON unchanged.
                    if (t > last) {
                        last = t;
                        int f = ln.IndexOf("\"freed_free_gib\":", StringComparison.Ordinal);
                        lastFreed = f < 0 ? "null" : new string(ln.Substring(f + 17).TakeWhile(ch => ch != ',' && ch != '}').ToArray());
                    }
                }
            }
            // With no journal, `last` stays MinValue, so the elapsed time is huge and cooldown
            // passes. Status-6 entries also carry `done_utc`, so when read back they count toward
            // cooldown.
            bool cooldown = (DateTime.UtcNow - last).TotalMinutes >= cfg.PurgeCooldownMinutes;
            // `would_purge` is computed for the report only. The branches below re-check each gate
            // so that each one gets its own exit code.
            bool would = cfg.PurgeEnabled && admin && cond && cooldown;
            string head = "{\"mode\":" + Json.S(dry ? "dry-run" : (auto ? "auto" : "purge"))
                + ",\"version\":" + Json.S("0.26.0")
                + ",\"enabled\":" + (cfg.PurgeEnabled ? "true" : "false")
                + ",\"admin\":" + (admin ? "true" : "false")
                + ",\"avail_gib\":" + Json.N(s.AvailGiB)
                + ",\"free_gib\":" + (s.ListsKnown ? Json.N(s.FreeGiB) : "null")
                + ",\"standby_gib\":" + (s.ListsKnown ? Json.N(s.StandbyGiB) : "null")
                + ",\"conditions_met\":" + (cond ? "true" : "false")
                + ",\"cooldown_ok\":" + (cooldown ? "true" : "false")
                + ",\"would_purge\":" + (would ? "true" : "false") + "}";
            if (!auto) o.WriteLine(head);

            int code = 0; string resultLine = null;
            // Dry runs stop here, so neither the journal nor the state file is written.
            if (dry) { code = 0; } // анализ без побочных эффектов
            else if (!cfg.PurgeEnabled) { if (!auto) o.WriteLine("ОТКАЗ: очистка выключена в memguard.ini (PurgeEnabled=0)."); code = 3; }
            else if (!admin) { if (!auto) o.WriteLine("ОТКАЗ: нужны права администратора."); code = 4; }
            else if (!cond || !cooldown) { if (!auto) o.WriteLine("Условия не выполнены — очистка не нужна."); code = 0; }
            else
            {
                code = PurgeNow(o, auto);
                // Code 5 (privilege failure) is not journalled and does not restart the cooldown.
                if (code == 0 || code == 6)
                {
                    var after = Probe.Take();
                    resultLine = "{\"done_utc\":" + Json.T(DateTime.UtcNow) + ",\"version\":" + Json.S("0.26.0")
                        + ",\"status\":" + (code == 0 ? 0 : 6)
                        + ",\"before_free_gib\":" + Json.N(s.FreeGiB)
                        + ",\"before_standby_gib\":" + Json.N(s.StandbyGiB)
                        + ",\"after_free_gib\":" + (after.ListsKnown ? Json.N(after.FreeGiB) : "null")
                        + ",\"after_standby_gib\":" + (after.ListsKnown ? Json.N(after.StandbyGiB) : "null")
                        + ",\"freed_free_gib\":" + (after.ListsKnown ? Json.N(after.FreeGiB - s.FreeGiB) : "null") + "}";
                    // Written without a BOM so that each line starts with `{` and stays one JSON
                    // object per line.
                    File.AppendAllText(logp, resultLine + "\n", new UTF8Encoding(false));
                    if (!auto) o.WriteLine(resultLine);
                    // Within this run only a clean success updates the last-purge fields, whereas
                    // status 6 does not.
                    if (code == 0) { last = DateTime.UtcNow; lastFreed = after.ListsKnown ? Json.N(after.FreeGiB - s.FreeGiB) : "null"; }
                }
            }
            // состояние только для auto
            if (auto && !dry)
            {
                string state = "{\"schema\":\"pn-memguard-purge-state.v1\",\"version\":" + Json.S("0.26.0")
                    + ",\"checked_utc\":" + Json.T(DateTime.UtcNow)
                    + ",\"enabled\":" + (cfg.PurgeEnabled ? "true" : "false")
                    + ",\"admin\":" + (admin ? "true" : "false")
                    + ",\"free_gib\":" + (s.ListsKnown ? Json.N(s.FreeGiB) : "null")
                    + ",\"standby_gib\":" + (s.ListsKnown ? Json.N(s.StandbyGiB) : "null")
                    + ",\"conditions_met\":" + (cond ? "true" : "false")
                    + ",\"cooldown_ok\":" + (cooldown ? "true" : "false")
                    + ",\"exit_code\":" + code
                    + ",\"last_purge_utc\":" + (last == DateTime.MinValue ? "null" : Json.T(last))
                    + ",\"last_freed_gib\":" + lastFreed + "}";
                // Writing to a temp file and then replacing the target means readers see either
                // the old or the new full state, never a partial one.
                string p = Path.Combine(dir, "purge-state.json"), tmp = p + ".tmp";
                File.WriteAllText(tmp, state + "\n", new UTF8Encoding(false));
                if (File.Exists(p)) File.Replace(tmp, p, null); else File.Move(tmp, p);
            }
            return code;
        }

        private static int PurgeNow(TextWriter o, bool auto)
        {
            IntPtr tok;
            // Failing to open the token maps to exit code 5, the same as the other privilege
            // failures.
            if (!Native.OpenProcessToken(Native.GetCurrentProcess(), 0x28 /*ADJUST|QUERY*/, out tok))
                return 5;
            try
            {
                Native.LUID luid;
                if (!Native.LookupPrivilegeValue(null, "SeProfileSingleProcessPrivilege", out luid))
                    return 5;
                var tp = new Native.TOKEN_PRIVILEGES { Count = 1, Luid = luid, Attributes = Native.SE_PRIVILEGE_ENABLED };
                // AdjustTokenPrivileges can return true without granting the privilege. The
                // last-error check catches that "not all assigned" case.
                if (!Native.AdjustTokenPrivileges(tok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero) || Marshal.GetLastWin32Error() != 0) { if (!auto) o.WriteLine("ОТКАЗ: привилегия SeProfileSingleProcessPrivilege не выдана."); return 5; }
            }
            finally { Native.CloseHandle(tok); }

            // The purge command is passed as a 4-byte integer in unmanaged memory, freed in the
            // finally block.
            IntPtr buf = Marshal.AllocHGlobal(4);
            try { Marshal.WriteInt32(buf, Native.MemoryPurgeStandbyList); int st = Native.NtSetSystemInformation(Native.SystemMemoryListInformation, buf, sizeof(int));
                // Any nonzero status from the system call is reported as 6 without further detail.
                if (st != 0) return 6;
                return 0;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
    }
}
