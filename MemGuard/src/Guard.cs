/*
 * Runs one pass of a memory watchdog and writes its outcome as JSON lines to a monthly log and as
 * a single JSON object to the given writer. A pass loads saved state, takes a memory sample, then
 * handles processes in this order: configured leaker processes (stopping them), the low-memory
 * step machine, per-process growth tracking, and then the temperature and cooling-service checks.
 * Every alert goes through one `signal` closure, which throttles repeats per key using dates kept
 * in `State.Alerts` and writes one alarm file per signal. `State` is loaded at the start and
 * persisted after the growth section and again at the end, so counters, growth baselines and alert
 * dates carry over between passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CynoRen.MemGuard {
    // Сторож памяти. Один прогон: измерить, решить, при необходимости вмешаться, сохранить состояние.
    // Каждый сигнал — отдельный файл в папке тревог. Ничего не запускает. Стоп — только разобранный
    // leaker с совпавшим путём.
    internal static class Guard {
        // --- стоп --------------------------------------------------------------------------------------

        private const uint PROCESS_TERMINATE = 0x0001, SYNCHRONIZE = 0x00100000;

        /// <summary>
        /// Native import for the full executable path of an open process. `size` goes in as the
        /// buffer capacity in characters and comes back as the number of characters written.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr process, uint exitCode);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        // Полный путь к исполняемому, либо null, когда процесса уже нет или нет прав на его разбор.
        private static string ImagePath(uint pid) {
            // Limited query access is enough to read the image path. If the open fails, the method
            // returns null instead of throwing, and `lk.PathMatches` then receives null.
            IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try {
                StringBuilder sb = new StringBuilder(1024);
                int size = sb.Capacity;
                // On success `size` is the path length without the terminating null, so only that
                // part of the buffer is returned.
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
            }
            finally { Native.CloseHandle(h); }
        }

        // Закрыть процесс, только если он тот же самый, что просканирован: проверка по PID и
        // времени создания. "gone" — процесса уже нет, время не то — "reused".
        private static string Stop(uint pid, long created, out string error) {
            error = null;
            // SYNCHRONIZE is requested so the handle can be waited on after termination, and query
            // access so the creation time can be read.
            IntPtr h = Native.OpenProcess(SYNCHRONIZE | Native.PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_TERMINATE, false, pid);
            if (h == IntPtr.Zero) {
                int e = Marshal.GetLastWin32Error();
                // Error 87 from OpenProcess is taken to mean the PID no longer exists, and is
                // reported as "gone" rather than as a failure.
                if (e == 87) return "gone";
                error = "OpenProcess: " + new System.ComponentModel.Win32Exception(e).Message;
                return "failed";
            }
            try {
                long ct, et, kt, ut;
                // The creation time from the kernel is compared with the `created` value recorded
                // at scan time. A PID that was reused by a new process has a different creation
                // time, so it yields "reused" and is left running.
                if (!Native.GetProcessTimes(h, out ct, out et, out kt, out ut)) {
                    error = "GetProcessTimes: " + Marshal.GetLastWin32Error();
                    return "failed";
                }
                if (ct != created) return "reused";
                if (!TerminateProcess(h, PROCESS_TERMINATE)) {
                    error = "TerminateProcess: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
                    return "failed";
                }
                // A return of 0 means the handle became signalled, i.e. the process has exited.
                // After 5 seconds without that, the process is still reported as terminated, but
                // as "stopped-pending".
                return WaitForSingleObject(h, 5000) == 0 ? "stopped" : "stopped-pending";
            }
            finally { Native.CloseHandle(h); }
        }

        // --- тепло -------------------------------------------------------------------------------------

        // Датчик ACPI читается в фоновом потоке с ограниченным ожиданием: запрос WMI может надолго
        // зависнуть внутри провайдера. Не дождались — в этом прогоне показания нет.
        private static double? AcpiTempCBounded(out string state) {
            double? result = null;
            string st = "error";
            // The lambda writes `result` and `st`, which are captured locals; they are read only
            // after a successful Join. The thread is a background thread, so a query that never
            // returns does not keep the process alive at exit.
            Thread t = new Thread(() => { result = AcpiTempC(out st); }) { IsBackground = true };
            t.Start();
            // The 12-second join is longer than the 10-second WMI timeout set in AcpiTempC, so a
            // query that times out normally still reports its own state. Only a provider that
            // hangs past that ends up as "error".
            if (t.Join(TimeSpan.FromSeconds(12))) { state = st; return result; }
            state = "error";
            return null;
        }

        // Зона, объявленная самим железом через MSAcpi_ThermalZoneTemperature. Максимум по зонам, °C.
        // state: "ok"; "none" — тепловых зон нет (на многих материнских платах они не объявляются);
        // "error" — запрос WMI не прошёл.
        private static double? AcpiTempC(out string state) {
            // "error" is preset so that any path leaving early without setting the state reports a
            // failure.
            state = "error";
            try {
                EnumerationOptions opt = new EnumerationOptions {
                    Timeout = TimeSpan.FromSeconds(10),
                    ReturnImmediately = true
                };
                // The query runs against the root\WMI namespace, not the default one.
                // ReturnImmediately makes enumeration lazy, so the configured timeout applies
                // while the results are being walked.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(new ManagementScope(@"root\WMI"),
                    new ObjectQuery(@"SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"), opt)) {
                    double max = double.MinValue;
                    foreach (ManagementObject zone in s.Get()) using (zone) {
                        // CurrentTemperature is in tenths of a kelvin. For example, 3232 becomes
                        // 323.2 K, which minus 273.15 is about 50 °C. The hottest zone wins.
                        max = Math.Max(max, Convert.ToDouble(zone["CurrentTemperature"],
                            CultureInfo.InvariantCulture) / 10.0 - 273.15);
                    }
                    // `max` stays at its `double.MinValue` sentinel only when the query returned
                    // no zones; that case is reported as "none" with no reading.
                    state = max == double.MinValue ? "none" : "ok";
                    return max == double.MinValue ? null : (double?)Math.Round(max, 1);
                }
            }
            catch (ManagementException e) {
                // На машине без тепловых зон класса или провайдера может не быть — это не ошибка.
                state = e.ErrorCode == ManagementStatus.InvalidClass ||
                        e.ErrorCode == ManagementStatus.NotSupported ||
                        e.ErrorCode == ManagementStatus.NotFound ? "none" : "error";
                return null;
            }
            catch {
                state = "error";
                return null;
            }
        }

        // --- машина состояния памяти (чистая, с самопроверкой) -----------------------------------------

        // Шаг управления памятью. crit — нехватка в этом прогоне, roomy — память с запасом.
        // Сигнал нехватки — со второго прогона подряд в нехватке (короткий пик не алёртит), возврат
        // в норму — после трёх прогонов подряд с запасом. Возвращает "crit", "ok" или "".
        public static string CritStep(bool crit, bool roomy, ref int critRuns, ref int okRuns, ref bool active) {
            // A crit pass increments `critRuns` and clears `okRuns`. A non-crit pass clears
            // `critRuns` and counts `okRuns` only while roomy, so a pass that is neither crit nor
            // roomy resets both counters.
            if (crit) { critRuns++; okRuns = 0; }
            else { critRuns = 0; okRuns = roomy ? okRuns + 1 : 0; }
            // While the shortage lasts, this returns "crit" on every pass from the second one
            // onward. Repeats are throttled only by the signal's repeat interval in Run.
            if (crit && critRuns >= 2) { active = true; return "crit"; }
            // "ok" is returned only once per episode, because `active` is cleared here. Later
            // roomy passes return "" even as `okRuns` keeps growing.
            if (active && okRuns >= 3) { active = false; return "ok"; }
            return "";
        }

        // Самопроверка логики сторожа без Windows: разбор leaker-строк, запретный список и шаг нехватки.
        public static void SelfChecks(Action<string, bool> check) {
            // разбор строки: возраст, объём, владельцы
            List<Leaker> l = Leaker.ParseList("GamingCenter3_Cross.exe|C:\\Program Files\\WindowsApps\\ControlCenter3_*\\GamingCenter3_Cross.exe|60|1536|GCUService,GCUBridge");
            check("сторож: строка утечки разобрана", l.Count == 1 && l[0].MaxAgeMin == 60 && l[0].MaxPrivateMB == 1536.0 && l[0].Keep.Length == 2);

            // путь — только под своим подкаталогом: чужой exe с тем же именем не попадает
            check("сторож: путь — только свой пакет",
                l[0].PathMatches("C:\\Program Files\\WindowsApps\\ControlCenter3_5.1.50.36_x64__wrbgcf7aesyd8\\GamingCenter3_Cross.exe")
                && !l[0].PathMatches("C:\\Users\\x\\Downloads\\GamingCenter3_Cross.exe")
                && !l[0].PathMatches(null));

            // по умолчанию выключен: сторож не знает владельца и не трогает ничего
            check("сторож: по умолчанию выключен, список пуст", !new Config().GuardEnabled && new Config().GuardLeakers.Count == 0);

            // True only when ParseList throws InvalidDataException. A spec that parses returns
            // false, and any other exception type propagates out of SelfChecks.
            Func<string, bool> bad = (spec) => { try { Leaker.ParseList(spec); return false; } catch (InvalidDataException) { return true; } };
            // неполная строка — ошибка настройки: пустой путь и «*» не принимаются молча,
            // а обрываются на загрузке.
            check("сторож: неполная строка, пустой путь, «*», имя без .exe — ошибка настройки",
                bad("GamingCenter3_Cross.exe|*") && bad("x.exe||60|100") && bad("x.exe|*|60|100")
                && bad("x|C:\\a\\x|60|100") && bad("x.exe|C:\\a\\y.exe|60|100"));
            // запретный список: система, VM, связь, охлаждение
            check("сторож: система, VM, связь и охлаждение запрещены при любой настройке",
                bad("vmwp.exe|C:\\Windows\\System32\\vmwp.exe|1|64")
                && bad("lsass.exe|C:\\Windows\\System32\\lsass.exe|1|64")
                && bad("GCUService.exe|C:\\x\\GCUService.exe|1|64")
                && Leaker.Denied("vmmem", "") && Leaker.Denied("claude.exe", "Claude")
                && !Leaker.Denied("GamingCenter3_Cross.exe", "GamingCenter3_Cross.exe"));

            // триггер нехватки: один прогон — шум, два подряд — нехватка; норма — после трёх
            // прогонов подряд с запасом.
            int cr = 0, oke = 0; bool act = false;
            // Trace: crit 1 gives "", crit 2 gives "crit", roomy gives "" with critRuns reset,
            // crit again gives "" (critRuns is back to 1 and active stays true). Roomy 1 and 2
            // give "", roomy 3 gives "ok", and roomy 4 gives "" because active is already false.
            string seq = string.Join(",",
                CritStep(true, false, ref cr, ref oke, ref act),
                CritStep(true, false, ref cr, ref oke, ref act),
                CritStep(false, true, ref cr, ref oke, ref act),
                CritStep(true, false, ref cr, ref oke, ref act),
                CritStep(false, true, ref cr, ref oke, ref act),
                CritStep(false, true, ref cr, ref oke, ref act),
                CritStep(false, true, ref cr, ref oke, ref act),
                CritStep(false, true, ref cr, ref oke, ref act));
            check("сторож: нехватка — со второго прогона, норма — после трёх с запасом, без мигания", seq == ",crit,,,,,ok,");
        }

        // --- главный проход ----------------------------------------------------------------------------

        // Системные процессы, VM и сам сторож в учёт роста не попадают.
        private static bool NotGrowth(string name) {
            // Names are compared in lower case. A null name becomes empty and counts as
            // growth-eligible. "vmmem" is matched by prefix so that its suffixed variants are
            // excluded too.
            string n = (name ?? "").ToLowerInvariant();
            return n == "idle" || n == "system" || n == "registry" || n == "memory compression"
                || n == "secure system" || n.StartsWith("vmmem") || n == "vmwp.exe" || n == "vmcompute.exe"
                || n == "memguard.exe";
        }

        /// <summary>
        /// Returns 3 when the guard is disabled, 1 when the main pass threw, and 0 otherwise. `dry`
        /// suppresses stopping processes, alarm files and state saving, but log lines are still
        /// written.
        /// </summary>
        public static int Run(Config cfg, bool dry, TextWriter o) {
            DateTime now = DateTime.UtcNow;
            if (!cfg.GuardEnabled) {
                o.WriteLine("{\"mode\":\"guard\",\"enabled\":false,\"note\":\"GuardEnabled=0 в memguard.ini — сторож ничего не делает\"}");
                return 3;
            }
            string logDir = cfg.Abs(cfg.LogDir);
            // The log file is per calendar month in UTC, for example guard-2024-05.jsonl. The
            // state file is a single file in the same directory.
            string logPath = Path.Combine(logDir, "guard-" + now.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".jsonl");
            string statePath = Path.Combine(logDir, "guard-state.tsv");
            List<string> emitted = new List<string>(), healed = new List<string>();
            State st = new State();

            // Every log line shares the pass start time `now`. Write failures are swallowed, so
            // logging never aborts the pass.
            Action<string> log = (json) => {
                try {
                    Directory.CreateDirectory(logDir);
                    File.AppendAllText(logPath, "{\"t\":" + Json.T(now) + ",\"v\":" + Json.S("0.26.0") + "," + json + "}\n", new UTF8Encoding(false));
                }
                catch { }
            };

            // Сигнал: у каждого ключа своя дата, повтор не раньше чем через repeatMin минут (0 — по
            // настройке). Каждый сигнал — отдельный файл в папке тревог. false — подавлен повтором.
            Func<string, string, string, string, int, bool> signal = (kind, key, title, details, repeatMin) => {
                // A `repeatMin` of 0 means the configured repeat interval applies. The leak "abs"
                // signal passes 1440 instead, which limits it to once per day.
                int every = repeatMin > 0 ? repeatMin : cfg.GuardRepeatMinutes;
                // A key that fired less than `every` minutes ago is suppressed and nothing is
                // logged. The key's date is updated only when the signal actually fires.
                if (st.Alerts.TryGetValue(key, out DateTime last) && (now - last).TotalMinutes < every) return false;
                st.Alerts[key] = now;
                emitted.Add(kind);
                log("\"k\":\"signal\",\"kind\":" + Json.S(kind) + ",\"key\":" + Json.S(key) + ",\"title\":" + Json.S(title) + ",\"dry\":" + (dry ? "true" : "false"));
                // In a dry run, or with alarm files turned off, the signal still counts as emitted
                // and is logged, but no file is written.
                if (dry || !cfg.AlarmFile) return true;
                try {
                    string adir = cfg.Abs(cfg.AlarmDir);
                    Directory.CreateDirectory(adir);
                    // `emitted.Count` is part of the file name so that several signals raised
                    // within the same second get distinct files.
                    string name = "alarm-" + now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-guard-" + kind + "-" + emitted.Count + ".json";
                    string json = "{\"schema\":\"pn-memguard-guard.v1\",\"created_utc\":" + Json.T(now) + ",\"kind\":" + Json.S(kind)
                        + ",\"host\":" + Json.S(cfg.HostLabel) + ",\"version\":" + Json.S("0.26.0")
                        + ",\"note\":{\"title\":" + Json.S(title) + ",\"details\":" + Json.S(details)
                        + ",\"tags\":[" + Json.S("to:" + cfg.NotifyLane) + "," + Json.S("memory-guard") + "]}}";
                    File.WriteAllText(Path.Combine(adir, name), json + "\n", new UTF8Encoding(false));
                }
                catch (Exception e) { log("\"k\":\"err\",\"where\":\"alarm\",\"msg\":" + Json.S(e.Message)); }
                return true;
            };
            Action<string, string, string, string> alert = (kind, key, title, details) => signal(kind, key, title, details, 0);

            int code = 0;
            string fatal = null;
            Sample s = new Sample();
            double? temp = null;
            string topNames = "";
            int leaks = 0;

            // Загрузка состояния тоже может бросить: тогда сторож начинает с нуля и состояние не сохраняет.
            bool stateOk = true;
            // `State` is created before loading because `signal` captures `st`. If loading fails,
            // a fresh state is used and `stateOk` blocks any save, so a file that could not be
            // read is not overwritten.
            try { st = State.Load(statePath); } catch (Exception e) { stateOk = false; st = new State(); log("\"k\":\"err\",\"where\":\"state_load\",\"msg\":" + Json.S(e.Message)); }
            // Сохранение состояния; в пробном прогоне и при несчитанном состоянии — нет.
            Action persist = () => {
                // Returning here skips the save entirely; a dry run leaves the saved state exactly
                // as the last real pass left it.
                if (dry || !stateOk) return;
                try { Directory.CreateDirectory(logDir); st.Save(statePath); }
                catch (Exception e) { log("\"k\":\"err\",\"where\":\"state\",\"msg\":" + Json.S(e.Message)); }
            };
            try {
                s = Probe.Take();
                FamilyReport fam = Probe.Families(s);
                // Lists the five largest processes by private bytes, excluding NotGrowth names.
                // The text is reused in the memory alerts and in the run summary.
                topNames = string.Join("; ", fam.All.Where(p => !NotGrowth(p.Name)).OrderByDescending(p => p.Private)
                    .Take(5).Select(p => string.Format(CultureInfo.InvariantCulture, "{0} {1:0} МБ", p.Name, p.Private / (1024.0 * 1024.0))).ToList());

                // leaker'ы: процесс из настроенного списка закрывается только после проверки пути и
                // личности (PID + время создания).
                foreach (Leaker lk in cfg.GuardLeakers) foreach (ProcInfo p in fam.All.Where(x => string.Equals(x.Name, lk.Exe, StringComparison.OrdinalIgnoreCase)).ToList()) try {
                    // The deny check runs before the process is touched, and its own try/catch
                    // wraps each process. An error on one process raises a guard-error and the
                    // loop moves on to the next.
                    if (Leaker.Denied(p.Name, p.Family)) { log("\"k\":\"skip_denied\",\"pid\":" + p.Pid + ",\"family\":" + Json.S(p.Family)); continue; }
                    string path = ImagePath(p.Pid);
                    if (!lk.PathMatches(path)) { log("\"k\":\"skip_path\",\"pid\":" + p.Pid + ",\"path\":" + Json.S(path ?? "")); continue; }
                    // An age of -1 stands for an unknown creation time. Since it is below any age
                    // threshold, such a process can be stopped only on memory.
                    double age = p.Created != 0 ? (now - DateTime.FromFileTimeUtc(p.Created)).TotalMinutes : -1;
                    double privMB = p.Private / (1024.0 * 1024.0);
                    // The process is kept only when both age and memory are under their limits.
                    // With limits of 60 min and 1536 MB, 45 min and 2000 MB is stopped, while 45
                    // min and 800 MB is skipped.
                    if (age < lk.MaxAgeMin && privMB < lk.MaxPrivateMB) continue; // мал для обоих признаков
                    string why = string.Format(CultureInfo.InvariantCulture, "возраст {0:0} мин (порог {1}), память {2:0} МБ (порог {3:0})",
                        age, lk.MaxAgeMin, privMB, lk.MaxPrivateMB);
                    if (dry) { log("\"k\":\"would_stop\",\"pid\":" + p.Pid + ",\"why\":" + Json.S(why)); healed.Add(lk.Exe + " (пробный прогон)"); continue; }
                    // `p.Created` is passed so that Stop can reject a PID that now belongs to a
                    // different process.
                    string result = Stop(p.Pid, p.Created, out string err);
                    log("\"k\":\"stop\",\"exe\":" + Json.S(lk.Exe) + ",\"pid\":" + p.Pid + ",\"result\":" + Json.S(result) + ",\"mb\":" + Json.N(privMB) + ",\"why\":" + Json.S(why) + (err != null ? ",\"err\":" + Json.S(err) : ""));
                    // A process that already exited, or whose PID was reused, needs no alert; the
                    // stop log line already records the outcome.
                    if (result == "gone" || result == "reused") continue;
                    if (result == "failed") { alert("guard-error", "stop-failed:" + lk.Exe, cfg.HostLabel + ": сторож не смог закрыть " + lk.Exe, why + ". Ошибка: " + err + ". Закрыть вручную и проверить права задачи."); continue; }
                    // после закрытия — проверка нужных служб
                    List<string> keep = lk.Keep.Select(k => k + "=" + (Process.GetProcessesByName(k).Length > 0 ? "работает" : "НЕТ")).ToList();
                    string keepState = keep.Count > 0 ? string.Join(", ", keep) : "не заданы";
                    // Both "stopped" and "stopped-pending" count as healed. The Keep entries are
                    // checked by process name, and a name with no running process is marked НЕТ.
                    healed.Add(lk.Exe);
                    alert("healed", "healed:" + lk.Exe + ":" + p.Pid, string.Format(CultureInfo.InvariantCulture, "{0}: закрыт {1} — освобождено {2:0} МБ", cfg.HostLabel, lk.Exe, privMB),
                        why + ". Итог: " + result + ". Службы: " + keepState + ".");
                    // A Keep process missing after the stop raises a separate crit alert, keyed
                    // per leaker so that its repeats are throttled apart from the heal notice.
                    if (keep.Any(k => k.EndsWith("=НЕТ"))) alert("crit", "keep:" + lk.Exe, cfg.HostLabel + ": нужная служба не работает", "После закрытия " + lk.Exe + ": " + keepState + ". Проверить вручную.");
                }
                catch (Exception e) { log("\"k\":\"err\",\"where\":\"leaker\",\"pid\":" + p.Pid + ",\"msg\":" + Json.S(e.Message)); alert("guard-error", "leaker-err:" + lk.Exe, cfg.HostLabel + ": ошибка сторожа при " + lk.Exe, e.Message); }

                // --- память: нехватка ---------------------------------------------------------------------
                bool crit = s.AvailGiB < cfg.GuardAvailCritGiB || s.Pct > cfg.GuardCommitCritPct;
                // `roomy` requires a margin past the crit thresholds: at least 1 GiB more
                // available memory and commit 5 points lower. With a 2 GiB / 90% setting, that
                // means at least 3 GiB available and at most 85% commit.
                bool roomy = s.AvailGiB >= cfg.GuardAvailCritGiB + 1 && s.Pct <= cfg.GuardCommitCritPct - 5;
                int critRuns = st.CritRuns, okRuns = st.OkRuns;
                bool active = st.CritActive;
                // Counters go through locals because properties of `st` cannot be passed by `ref`.
                // They are copied back immediately afterwards.
                string step = CritStep(crit, roomy, ref critRuns, ref okRuns, ref active);
                st.CritRuns = critRuns;
                st.OkRuns = okRuns;
                st.CritActive = active;
                if (step == "crit") {
                    alert("crit", "mem-crit",
                        string.Format(CultureInfo.InvariantCulture, "{0}: мало памяти — доступно {1:0.0} ГиБ, commit {2:0}%", cfg.HostLabel, s.AvailGiB, s.Pct),
                        string.Format(CultureInfo.InvariantCulture, "Два прогона подряд: доступно меньше {0:0.0} ГиБ или commit больше {1:0}%. Самые большие процессы: {2}.", cfg.GuardAvailCritGiB, cfg.GuardCommitCritPct, topNames));
                }
                else if (step == "ok") {
                    // Clearing the crit date lets the next shortage alert fire at once instead of
                    // waiting out the repeat interval.
                    st.Alerts.Remove("mem-crit");
                    alert("ok", "mem-ok",
                        string.Format(CultureInfo.InvariantCulture, "{0}: память снова в норме — доступно {1:0.0} ГиБ, commit {2:0}%", cfg.HostLabel, s.AvailGiB, s.Pct),
                        "Три прогона подряд с запасом. Самые большие процессы: " + topNames + ".");
                    // The ok date is dropped as well, so the next recovery notice is not
                    // suppressed by this one.
                    st.Alerts.Remove("mem-ok");
                }

                // --- рост процессов: первая точка наблюдения на каждый процесс ---------------------------
                HashSet<string> live = new HashSet<string>();
                foreach (ProcInfo p in fam.All) {
                    // Processes with an unknown creation time are not tracked, because their key
                    // would not distinguish a reused PID.
                    if (p.Created == 0 || NotGrowth(p.Name)) continue;
                    // The key includes the PID and creation time, so a restarted process or a
                    // reused PID starts a fresh baseline.
                    string procKey = p.Name + "|" + p.Pid + "|" + p.Created;
                    double mb = p.Private / (1024.0 * 1024.0);
                    live.Add(procKey);
                    KeyValuePair<DateTime, double> first;
                    // The first sighting only records a baseline of time and MB; growth is judged
                    // from the next pass on.
                    if (!st.Procs.TryGetValue(procKey, out first)) {
                        st.Procs[procKey] = new KeyValuePair<DateTime, double>(now, mb);
                        continue;
                    }
                    double hours = (now - first.Key).TotalHours;
                    double grew = mb - first.Value;
                    // Growth is converted to GiB per day. For example, 512 MB over 6 h is 512 / 6
                    // × 24 / 1024 = 2.0 GiB/day.
                    double perDay = hours > 0 ? grew / hours * 24 / 1024 : 0;
                    string growth = string.Format(CultureInfo.InvariantCulture,
                        "PID {0}, запущен {1:yyyy-MM-dd HH:mm}Z. За {2:0.0} ч наблюдения вырос на {3:0} МБ (~{4:0.0} ГиБ в сутки). Если процесс не нужен постоянно — внести в GuardLeakers; иначе разобрать причину.",
                        p.Pid, DateTime.FromFileTimeUtc(p.Created), hours, grew, perDay);
                    if (hours >= cfg.GuardLeakMinHours && grew > cfg.GuardLeakGrowthGiB * 1024) {
                        leaks++;
                        // The baseline moves to the current point only when the signal actually
                        // fires, so further alerts require fresh growth past the threshold. A
                        // suppressed signal keeps the old baseline.
                        if (signal("leak-suspect", "leak:" + procKey, string.Format(CultureInfo.InvariantCulture, "{0}: {1} растёт — {2:0} МБ", cfg.HostLabel, p.Name, mb), growth, 0))
                            st.Procs[procKey] = new KeyValuePair<DateTime, double>(now, mb);
                    }
                    else if (mb > cfg.GuardLeakAbsGiB * 1024) {
                        // This size-only check runs only when the growth check failed, and it uses
                        // its own "abs:" key with a daily repeat.
                        leaks++;
                        signal("leak-suspect", "abs:" + procKey, string.Format(CultureInfo.InvariantCulture, "{0}: {1} занимает {2:0} МБ", cfg.HostLabel, p.Name, mb), growth, 1440);
                    }
                }
                // Baselines of processes absent from this sample are dropped, which keeps the
                // state file limited to live processes.
                foreach (string gone in st.Procs.Keys.Where(k => !live.Contains(k)).ToList()) st.Procs.Remove(gone);
                // State is saved here, before the temperature query that can block for up to 12 s,
                // so the memory and growth results survive even if the rest of the pass stalls or
                // throws.
                persist();

                // --- тепло и охлаждение -------------------------------------------------------------------
                string tempState;
                temp = AcpiTempCBounded(out tempState);
                // The time of each reading is taken right after it, separately from `now`, because
                // the probes themselves can take noticeable time.
                DateTime tempAt = DateTime.UtcNow;
                if (temp.HasValue && temp.Value > cfg.GuardHotC) {
                    alert("hot", "hot",
                        string.Format(CultureInfo.InvariantCulture, "{0}: датчик ACPI {1:0} °C", cfg.HostLabel, temp.Value),
                        string.Format(CultureInfo.InvariantCulture, "Порог {0:0} °C. Проверить обдув (Fan Boost — обороты 100%) и нагрузку.", cfg.GuardHotC));
                }
                Dictionary<string, string> services = Cooling.ProbeServices();
                DateTime servicesAt = DateTime.UtcNow;
                log(Cooling.LogFields(temp, tempState, tempAt, services, servicesAt));
                foreach (KeyValuePair<string, string> svc in services) {
                    // Whether a stopped cooling service alerts is decided by `Cooling.AlarmStep`,
                    // working on the same `st.Alerts` dictionary. When it fires, the alert is also
                    // throttled by its "cooling:" key.
                    if (Cooling.AlarmStep(st.Alerts, svc.Key, svc.Value, now))
                        alert("cooling", "cooling:" + svc.Key,
                            string.Format(CultureInfo.InvariantCulture, "{0}: служба охлаждения {1} остановлена", cfg.HostLabel, svc.Key),
                            "Службы охлаждения MemGuard не запускает и не трогает (решение 587). Проверить Control Center и запустить службу вручную.");
                }

                // даты сигналов старше двух суток больше не нужны
                foreach (string old in st.Alerts.Where(kv => (now - kv.Value).TotalDays > 2).Select(kv => kv.Key).ToList()) st.Alerts.Remove(old);
            }
            catch (Exception e) {
                // A failure anywhere in the main pass is recorded with its exception type and
                // message, and makes the exit code 1.
                fatal = e.GetType().Name + ": " + e.Message;
                log("\"k\":\"err\",\"msg\":" + Json.S(fatal));
                code = 1;
                try { alert("guard-error", "guard-error", cfg.HostLabel + ": ошибка сторожа MemGuard", fatal); } catch { }
            }

            // This save also runs after a failure, keeping whatever counters and baselines were
            // updated before the exception.
            persist();

            // The summary line in the log and the object written to `o` carry the same fields. The
            // stdout object additionally includes the timestamp and version, since the log wrapper
            // adds those itself.
            log("\"k\":\"run\",\"mode\":\"guard\",\"dry\":" + (dry ? "true" : "false") + ",\"ok\":" + (code == 0 ? "true" : "false")
                + ",\"avail_gib\":" + Json.N(s.AvailGiB) + ",\"commit_pct\":" + Json.N(s.Pct)
                + ",\"temp_c\":" + (temp != null ? Json.N(temp.Value) : "null")
                + ",\"top\":" + Json.S(topNames) + ",\"crit_active\":" + (st.CritActive ? "true" : "false")
                + ",\"leaks\":" + leaks + ",\"healed\":[" + string.Join(",", healed.Select(Json.S)) + "]"
                + ",\"signals\":[" + string.Join(",", emitted.Select(Json.S)) + "]"
                + (fatal != null ? ",\"error\":" + Json.S(fatal) : ""));
            o.WriteLine("{\"t\":" + Json.T(now) + ",\"version\":" + Json.S("0.26.0") + ",\"mode\":\"guard\",\"dry\":" + (dry ? "true" : "false")
                + ",\"ok\":" + (code == 0 ? "true" : "false")
                + ",\"avail_gib\":" + Json.N(s.AvailGiB) + ",\"commit_pct\":" + Json.N(s.Pct)
                + ",\"temp_c\":" + (temp != null ? Json.N(temp.Value) : "null")
                + ",\"top\":" + Json.S(topNames) + ",\"crit_active\":" + (st.CritActive ? "true" : "false")
                + ",\"leaks\":" + leaks + ",\"healed\":[" + string.Join(",", healed.Select(Json.S)) + "]"
                + ",\"signals\":[" + string.Join(",", emitted.Select(Json.S)) + "]"
                + (fatal != null ? ",\"error\":" + Json.S(fatal) : "") + "}");
            return code;
        }

        // Состояние между прогонами: шаг нехватки, первая точка роста по процессу, даты последних
        // сигналов. Строки TSV: "crit", "p", "a"; нечитаемые строки пропускаются.
        private sealed class State {
            /// <summary>
            /// Consecutive-pass counters and the active flag for the CritStep machine, restored
            /// from the "crit" line.
            /// </summary>
            public int CritRuns;
            public int OkRuns;
            public bool CritActive;
            /// <summary>
            /// Growth baselines keyed by "name|pid|created", each holding the UTC time and private
            /// MB of the first observation.
            /// </summary>
            public Dictionary<string, KeyValuePair<DateTime, double>> Procs = new Dictionary<string, KeyValuePair<DateTime, double>>();
            /// <summary>
            /// Last fire time per signal key, used by `signal` for throttling. Entries idle for
            /// more than two days are pruned at the end of each pass.
            /// </summary>
            public Dictionary<string, DateTime> Alerts = new Dictionary<string, DateTime>();

            public static State Load(string path) {
                State st = new State();
                if (!File.Exists(path)) return st;
                // Lines are split on tabs. Lines with an unknown tag or the wrong field count are
                // ignored, and a parse error drops only that line.
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8)) {
                    string[] f = line.Split('\t');
                    try {
                        // Times are stored as UTC ticks and numbers use the invariant culture,
                        // matching exactly what Save writes.
                        if (f[0] == "p" && f.Length == 4)
                            st.Procs[f[1]] = new KeyValuePair<DateTime, double>(new DateTime(long.Parse(f[2]), DateTimeKind.Utc), double.Parse(f[3], CultureInfo.InvariantCulture));
                        else if (f[0] == "a" && f.Length == 3)
                            st.Alerts[f[1]] = new DateTime(long.Parse(f[2]), DateTimeKind.Utc);
                        else if (f[0] == "crit" && f.Length == 4) {
                            // If several "crit" lines exist, the last one wins; Save writes only
                            // one.
                            st.CritActive = f[1] == "1";
                            st.CritRuns = int.Parse(f[2]);
                            st.OkRuns = int.Parse(f[3]);
                        }
                    }
                    catch { }
                }
                return st;
            }

            // Запись через .tmp и замену, чтобы оборванный прогон не оставил половину файла.
            public void Save(string path) {
                StringBuilder sb = new StringBuilder();
                // The "crit" line is written first, followed by one "p" line per baseline and one
                // "a" line per alert date.
                sb.Append("crit\t").Append(CritActive ? "1" : "0").Append('\t').Append(CritRuns).Append('\t').Append(OkRuns).Append('\n');
                foreach (KeyValuePair<string, KeyValuePair<DateTime, double>> p in Procs)
                    sb.Append("p\t").Append(p.Key).Append('\t').Append(p.Value.Key.Ticks).Append('\t').Append(p.Value.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
                foreach (KeyValuePair<string, DateTime> a in Alerts)
                    sb.Append("a\t").Append(a.Key).Append('\t').Append(a.Value.Ticks).Append('\n');
                // The full content is written to a sibling .tmp file first, so the real file is
                // only ever swapped whole.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                // File.Replace requires the destination to exist, so the first save falls back to
                // a plain move.
                if (File.Exists(path)) { File.Replace(tmp, path, null); return; }
                File.Move(tmp, path);
            }
        }
    }
}
