/*
 * Samples system memory through the Windows performance counters and the native memory-list query.
 * It groups every running process into a "family" by walking up its parent chain to a known root
 * executable. AlarmState turns successive commit percentages into warn, critical and clear
 * transitions with episode numbers, and Alarm writes a JSON signal file when a critical signal is
 * due. JsonlLog appends hand-built JSON lines to one file per UTC day. CloseAdvisor and Unloader
 * both act on a FamilyReport: the first posts close requests to a family's windows, and the second
 * empties the working sets of idle processes, keeping per-PID CPU baselines between scans. The
 * family walk, the unloader and the trim step pair a PID with its creation time, so a reused PID
 * is not taken for the earlier process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace CynoRen.MemGuard {

/// <summary>Один измерительный срез. Оперативное состояние системы —
/// чтобы статусная строка не занималась перфоркаунтерами дважды.</summary>
internal static class Probe {
    /// <summary>
    /// Bytes per GiB, used to convert every page or byte count in this code into fractional GiB.
    /// </summary>
    public const double GiB = 1024.0 * 1024.0 * 1024.0;

    /// <summary>
    /// GetPerformanceInfo reports counts in pages, so each figure is multiplied by PageSize and
    /// divided by GiB. Standby, modified and free stay at -1 with ListsKnown false unless the
    /// native list query succeeds, so callers must check ListsKnown before using them.
    /// </summary>
    public static Sample Take() {
        Native.PERFORMANCE_INFORMATION pi;
        if (!Native.GetPerformanceInfo(out pi, (uint)Marshal.SizeOf(typeof(Native.PERFORMANCE_INFORMATION))))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        double page = pi.PageSize.ToUInt64();
        var s = new Sample {
            Utc = DateTime.UtcNow,
            CommitGiB = pi.CommitTotal.ToUInt64() * page / GiB,
            LimitGiB = pi.CommitLimit.ToUInt64() * page / GiB,
            AvailGiB = pi.PhysicalAvailable.ToUInt64() * page / GiB,
            TotalGiB = pi.PhysicalTotal.ToUInt64() * page / GiB,
            CacheGiB = pi.SystemCache.ToUInt64() * page / GiB,
            StandbyGiB = -1, ModifiedGiB = -1, FreeGiB = -1,
        };
        // Example: 24 GiB committed against a 32 GiB limit gives 75. A zero limit yields 0 instead
        // of a division by zero.
        s.Pct = s.LimitGiB > 0 ? 100.0 * s.CommitGiB / s.LimitGiB : 0;

        // SYSTEM_MEMORY_LIST_INFORMATION: нет в PerformanceCounter — только Native API
        int psz = IntPtr.Size * 22; // 21 ULONG_PTR + SYSTEM_PAGECOUNT_GRAPH_INFORMATION хвост, с запасом
        IntPtr buf = Marshal.AllocHGlobal(psz);
        try {
            // Only status 0 is treated as success; any other return leaves the -1 values in place,
            // and the buffer is freed in every case.
            int ret = Native.NtQuerySystemInformation(Native.SystemMemoryListInformation, buf, psz, out int _);
            if (ret == 0) {
                ulong standby = 0;
                for (int i = 5; i < 13; i++) // StandbyPageCount[0..7] после 5 ранних полей
                    standby += (ulong)Marshal.ReadIntPtr(buf, i * IntPtr.Size).ToInt64();
                ulong modified = (ulong)Marshal.ReadIntPtr(buf, 2 * IntPtr.Size).ToInt64(); // ModifiedPageCount
                // Free is taken as the sum of the first two pointer-sized slots of the returned
                // structure.
                ulong free = (ulong)(Marshal.ReadIntPtr(buf, 0).ToInt64()
                                   + Marshal.ReadIntPtr(buf, IntPtr.Size).ToInt64());
                s.StandbyGiB = standby * page / GiB;
                s.ModifiedGiB = modified * page / GiB;
                s.FreeGiB = free * page / GiB;
                s.ListsKnown = true;
            }
        } finally { Marshal.FreeHGlobal(buf); }
        return s;
    }

    /// <summary>Полный список семей в файл — для калибровки, не для наблюдения.</summary>
    internal static void DumpFamilies(string path) {
        // Takes its own fresh sample, so the dump reflects the moment of the call and not the last
        // observed state.
        var r = Families(Take());
        var lines = new List<string> { $"total {r.Total} denied {r.Denied} listed {r.All.Count} families {r.Rows.Count}" };
        // Bytes / 1048576 is integer division, so sizes are truncated to whole MB; for example,
        // 1,572,864 bytes prints as 1 MB.
        lines.AddRange(r.Rows.Select(x => x.Name + "\t" + x.Count + "\t" + (x.Bytes / 1048576) + " MB"));
        File.WriteAllLines(path, lines, new UTF8Encoding(false));
    }

    /// <summary>Семьи по корню запуска. Каждый процесс суммируется ровно в одну семью,
    /// невидимое (отказ доступа) — отдельно, чтобы сумма всех семей не врала о системе.</summary>
    public static FamilyReport Families(Sample s) {
        // Works in three passes: snapshot the process list, open each process for memory and
        // times, then assign visible processes to families and sort.
        var sw = Stopwatch.StartNew();
        var procs = new Dictionary<uint, Proc>();
        IntPtr snap = Native.CreateToolhelp32Snapshot(Native.TH32CS_SNAPPROCESS, 0);
        if (snap == Native.INVALID_HANDLE_VALUE)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try {
            var entry = new Native.PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf(typeof(Native.PROCESSENTRY32W)) };
            if (Native.Process32First(snap, ref entry)) {
                do {
                    // Keyed by PID, so if a PID appeared twice in the snapshot the later entry
                    // would win. Names are lowercased here because both family tables are keyed in
                    // lowercase.
                    procs[entry.th32ProcessID] = new Proc {
                        Pid = entry.th32ProcessID,
                        Parent = entry.th32ParentProcessID,
                        Name = (entry.szExeFile ?? "").ToLowerInvariant(),
                    };
                } while (Native.Process32Next(snap, ref entry));
            }
        } finally { Native.CloseHandle(snap); }

        // The commit figure is converted back from GiB to bytes so the report can compare it with
        // the summed private bytes.
        var rep = new FamilyReport { Total = procs.Count, CommitBytes = (ulong)(s.CommitGiB * GiB) };
        uint pmSize = (uint)Marshal.SizeOf(typeof(Native.PROCESS_MEMORY_COUNTERS_EX));
        foreach (var p in procs.Values) {
            // PID 0 is skipped outright; it is counted neither as visible nor as denied.
            if (p.Pid == 0) continue;
            IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, p.Pid);
            // A process that cannot be opened adds to Denied and to a per-name counter, and it is
            // left out of every family row.
            if (h == IntPtr.Zero) { rep.Denied++; int n; rep.HiddenNames.TryGetValue(p.Name, out n); rep.HiddenNames[p.Name] = n + 1; continue; }
            try {
                if (Native.GetProcessMemoryInfo(h, out var mc, pmSize)) {
                    p.Private = mc.PrivateUsage.ToUInt64();
                    p.WorkingSet = mc.WorkingSetSize.ToUInt64();
                    p.Ok = true;
                    rep.VisibleBytes += p.Private;
                } else { rep.Denied++; int n; rep.HiddenNames.TryGetValue(p.Name, out n); rep.HiddenNames[p.Name] = n + 1; }
                // Created and Cpu stay 0 when times are unavailable; FamilyOf then skips its age
                // check, and Unloader ignores processes with Created 0.
                if (Native.GetProcessTimes(h, out long cr, out _, out long k, out long u)) { p.Created = cr; p.Cpu = k + u; }
            } finally { Native.CloseHandle(h); }
        }

        // родство: идём вверх, пока не упрёмся в корень семьи; петли и переиспользование PID
        // (родитель создан ПОСЛЕ ребёнка) обрываются.
        var byFamily = new Dictionary<string, FamilyRow>();
        foreach (var p in procs.Values) {
            // Only processes with readable memory (Ok) enter families and the All list, so the
            // rows' byte sum covers only visible private usage.
            if (!p.Ok) continue;
            string fam = FamilyOf(p, procs);
            FamilyRow row;
            if (!byFamily.TryGetValue(fam, out row)) byFamily[fam] = row = new FamilyRow { Name = fam };
            row.Bytes += p.Private;
            row.Count++;
            row.Top.Add(new ProcItem { Name = p.Name, Pid = p.Pid, Bytes = p.Private, Created = p.Created });
            row.Pids.Add(p.Pid);
            rep.All.Add(new ProcInfo {
                Pid = p.Pid, Parent = p.Parent, Name = p.Name, Family = fam,
                Created = p.Created, Cpu = p.Cpu, Private = p.Private, WorkingSet = p.WorkingSet });
        }
        // Trimming each row to its eight heaviest entries affects only Top; Pids still holds every
        // member, and CloseWindows relies on that.
        foreach (var row in byFamily.Values)
            row.Top = row.Top.OrderByDescending(x => x.Bytes).Take(8).ToList();  // только для показа, не для единственного хранения

        // Rows are sorted heaviest first; Candidates, the JSON family list and the alarm details
        // all take their prefixes from this order.
        rep.Rows = byFamily.Values.OrderByDescending(x => x.Bytes).ToList();
        rep.ElapsedMs = sw.ElapsedMilliseconds;
        return rep;
    }

    // корни = приложения. Всё их дерево относится к семье корня: дочерние рендереры/плагины
    // часто отлетают меньше порога, а топ семей без этого путается между «Codex» и «node».
    private static readonly Dictionary<string, string> Roots = new Dictionary<string, string> {
        {"codex.exe","Codex"}, {"claude.exe","Claude"}, {"cursor.exe","Cursor"},
        {"code.exe","VS Code"}, {"chrome.exe","Chrome"}, {"msedge.exe","Edge"},
        {"firefox.exe","Firefox"}, {"chatgpt.exe","ChatGPT"}, {"docker desktop.exe","Docker"},
        {"com.docker.backend.exe","Docker"}, {"steam.exe","Steam"}, {"studio64.exe","Android Studio"},
        {"obs64.exe","OBS"}, {"telegram.exe","Telegram"},
    };
    // известные демоны-одиночки (не имеет корня в roots): имя как семья
    private static readonly Dictionary<string, string> Names = new Dictionary<string, string> {
        {"vmmem","WSL/Docker (VM)"}, {"vmmemwsl","WSL/Docker (VM)"}, {"vmwp.exe","Hyper-V"},
        {"ollama.exe","Ollama"}, {"ollama app.exe","Ollama"}, {"llama-server.exe","Ollama"},
        {"msmpeng.exe","Defender"}, {"memory compression","Сжатие памяти"}, {"node.exe","node"},
        {"python.exe","Python"}, {"pythonw.exe","Python"}, {"java.exe","Java"}, {"dwm.exe","Рабочий стол (dwm)"},
        {"msedgewebview2.exe","WebView2"}, {"explorer.exe","Проводник"},
        {"cynoren.mostik.exe","Мостик"}, {"cynoren.mostik.viewer.exe","Мостик"},
    };

    /// <summary>
    /// A lowercase executable name is looked up as a root first, then in the standalone-name table,
    /// and otherwise the name itself is returned; null maps to "".
    /// </summary>
    internal static string FamilyByName(string exeLower) {
        return Roots.TryGetValue(exeLower ?? "", out var f) ? f : (Names.TryGetValue(exeLower ?? "", out f) ? f : exeLower ?? "");
    }

    /// <summary>
    /// Mutable scratch record for one process during Families; Ok is set only after memory counters
    /// were read.
    /// </summary>
    internal sealed class Proc {
        public uint Pid, Parent; public string Name; public ulong Private, WorkingSet;
        public long Created, Cpu; public bool Ok;
    }

    /// <summary>
    /// A process belongs to the first ancestor, including itself, whose name is a root. For
    /// example, a child whose grandparent's exe is in Roots takes that root's family. The walk
    /// stops after 64 steps, at a missing parent, at a self-parent, at a parent with PID 0, or at a
    /// parent created after the child.
    /// </summary>
    internal static string FamilyOf(Proc p, Dictionary<uint, Proc> procs) {
        Proc cur = p;
        for (int d = 0; d < 64 && cur != null; d++) {
            string root;
            if (Roots.TryGetValue(cur.Name, out root)) return root;
            if (!procs.TryGetValue(cur.Parent, out var par)) break;
            if (par.Pid == cur.Pid || par.Pid == 0) break;
            // создание родителя после ребёнка = PID переиспользован, это другой процесс
            if (par.Created != 0 && cur.Created != 0 && par.Created > cur.Created) break;
            cur = par;
        }
        string named;
        // If no root is found, only the starting process's own name is checked against Names,
        // never its ancestors' names, and an unknown name becomes its own family.
        return Names.TryGetValue(p.Name, out named) ? named : p.Name;
    }
}

internal static class Json {
    public static string S(string v) {
        var sb = new StringBuilder("\"");
        foreach (char c in v ?? "") {
            switch (c) {
            case '"': sb.Append("\\\""); break;
            case '\\': sb.Append("\\\\"); break;
            case '\n': sb.Append("\\n"); break;
            case '\r': sb.Append("\\r"); break;
            case '\t': sb.Append("\\t"); break;
            default:
                if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
                break;
            }
        }
        return sb.Append('"').ToString();
    }
    /// <summary>
    /// Rounds to two decimals in invariant culture, so 3.14159 becomes "3.14" and 2.0 becomes "2",
    /// with a dot separator on any locale.
    /// </summary>
    public static string N(double v) { return Math.Round(v, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }
    public static string T(DateTime utc) { return S(utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)); }
    /// <summary>
    /// Emits at most rows entries as [name, GiB, count] triples, taken from the already sorted
    /// Rows.
    /// </summary>
    public static string Families(FamilyReport r, int rows) {
        var part = r.Rows.Take(rows).Select(x => "[" + S(x.Name) + "," + N(x.Bytes / Probe.GiB) + "," + x.Count + "]");
        return "[" + string.Join(",", part) + "]";
    }
}

/// <summary>Дневной журнал jsonl: один файл на сутки.</summary>
internal sealed class JsonlLog {
    /// <summary>
    /// Static, so every JsonlLog instance serializes its appends to shared day files.
    /// </summary>
    static readonly object writeGate = new object();
    readonly string dir;
    public JsonlLog(string d) { dir = d; if (UpdateEffects.MayWrite) Directory.CreateDirectory(dir); }
    public string Dir { get { return dir; } }
    public void Write(string json) {
        if (!UpdateEffects.MayWrite) return;
        // The file name uses the UTC date, so records move to a new file at UTC midnight and not
        // at local midnight.
        string path = Path.Combine(dir, "memguard-" + DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".jsonl");
        lock (writeGate) {
            Directory.CreateDirectory(dir);
            File.AppendAllText(path, json + "\n", new UTF8Encoding(false));
        }
    }
    /// <summary>
    /// Unlike Write, this goes through RequireWrite instead of silently returning. It opens with
    /// WriteThrough and calls Flush(true) so the bytes are pushed to disk before returning. The
    /// leading newline makes the record start on its own line even if the file ended mid-line.
    /// </summary>
    internal void WriteDurable(string json) {
        UpdateEffects.RequireWrite();
        string path = Path.Combine(dir, "memguard-" + DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".jsonl");
        byte[] data = new UTF8Encoding(false).GetBytes("\n" + json + "\n");
        lock (writeGate) {
            Directory.CreateDirectory(dir);
            using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough)) {
                fs.Write(data, 0, data.Length);
                fs.Flush(true);
            }
        }
    }
    /// <summary>
    /// Builds an "err" record with the message cut to 300 characters, and swallows any failure so
    /// that logging an error never throws.
    /// </summary>
    public void Error(string where, Exception e) {
        try { Write("{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"err\",\"where\":" + Json.S(where)
            + ",\"type\":" + Json.S(e.GetType().Name) + ",\"msg\":" + Json.S(e.Message.Length > 300 ? e.Message.Substring(0, 300) : e.Message) + "}"); }
        catch { }
    }
}

internal static class Alarm {
    /// <summary>Файл-сигнал для другой программы, схема pn-memguard-alarm.v1. Уровень один: critical.</summary>
    public static string WriteSignal(Config cfg, Sample s, FamilyReport r, int episode) {
        // Returns an empty path when writes are disabled, so callers cannot treat an empty string
        // as a written file.
        if (!UpdateEffects.MayWrite) return "";
        string dir = cfg.Abs(cfg.AlarmDir);
        Directory.CreateDirectory(dir);
        // The name combines the sample's UTC second and the episode. CreateNew below throws if
        // that exact file already exists, so a second signal in the same second and episode fails
        // instead of overwriting.
        string name = "alarm-" + s.Utc.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + "-ep" + episode + ".json";
        string title = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "Память ПК: commit {0:0}% ({1:0.0} из {2:0.0} ГиБ), свободно {3:0.0} ГиБ — не запускать тяжёлое",
            s.Pct, s.CommitGiB, s.LimitGiB, s.AvailGiB);
        string details = "Топ семей: " + string.Join("; ", r.Rows.Take(5).Select(
            x => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1:0.0} ГиБ ({2} проц.)", x.Name, x.Bytes / Probe.GiB, x.Count)))
            + string.Format(System.Globalization.CultureInfo.InvariantCulture, ". Система и закрытые процессы: {0:0.0} ГиБ. Источник — MemGuard (решение 653).", r.SystemGiB);
        // The JSON is concatenated by hand; every string goes through Json.S and every number
        // through Json.N, which keeps it valid and locale-independent.
        string json = "{\"schema\":\"pn-memguard-alarm.v1\",\"created_utc\":" + Json.T(s.Utc)
            + ",\"level\":\"critical\",\"episode\":" + episode
            + ",\"pct\":" + Json.N(s.Pct) + ",\"commit_gib\":" + Json.N(s.CommitGiB) + ",\"limit_gib\":" + Json.N(s.LimitGiB)
            + ",\"avail_gib\":" + Json.N(s.AvailGiB) + ",\"system_other_gib\":" + Json.N(r.SystemGiB)
            + ",\"top\":" + Json.Families(r, 10)
            + ",\"note\":{\"title\":" + Json.S(title) + ",\"details\":" + Json.S(details)
            + ",\"tags\":[" + Json.S("to:" + cfg.NotifyLane) + "," + Json.S("memory-alarm") + "]}}";
        string final = Path.Combine(dir, name);
        using (var fs = new FileStream(final, FileMode.CreateNew, FileAccess.Write)) {
            byte[] data = new UTF8Encoding(false).GetBytes(json + "\n");
            fs.Write(data, 0, data.Length);
        }
        return final;
    }
}

/// <summary>
/// Holds the alarm level across samples. Episode increases only when leaving Normal, and
/// CriticalSignalled limits the signal file to once per episode.
/// </summary>
internal sealed class AlarmState {
    public Level Current;
    public int Episode;
    public bool CriticalSignalled;      // сигнальный файл уже ушёл в этом эпизоде
    DateTime? belowSince;
    readonly Config cfg;
    public AlarmState(Config c) { cfg = c; }

    /// <summary>Обновляет состояние; возвращает, какие сигналы надо отправить сейчас.</summary>
    public List<string> Update(double pct, DateTime now) {
        var signals = new List<string>();
        // Entering Critical from Warn keeps the same episode, so a warn-then-critical rise adds
        // "critical" and, if none was sent yet, one "critical-signal". Once at Critical, further
        // high readings add nothing.
        if (pct >= cfg.CritPct && Current != Level.Critical) {
            if (Current == Level.Normal) { Episode++; CriticalSignalled = false; }
            Current = Level.Critical; belowSince = null; signals.Add("critical");
            if (!CriticalSignalled) { CriticalSignalled = true; signals.Add("critical-signal"); }
        } else if (pct >= cfg.WarnPct && Current == Level.Normal) {
            Episode++; CriticalSignalled = false; Current = Level.Warn; belowSince = null; signals.Add("warn");
        } else if (Current != Level.Normal) {
            // уровень держится, пока commit не ниже ClearPct ClearMinutes минут — без этого на грани порога залп каждую минуту
            if (pct < cfg.ClearPct) {
                if (belowSince == null) belowSince = now;
                if ((now - belowSince.Value).TotalMinutes >= cfg.ClearMinutes) { Current = Level.Normal; belowSince = null; signals.Add("clear"); }
            } else belowSince = null;
        }
        return signals;
    }
}

/// <summary>Мягкий закрыватель: просит видимые окна семьи закрыться штатно (WM_CLOSE).
/// Состав семьи берётся из родства процессов.</summary>
internal static class CloseAdvisor {
    /// <summary>Семьи, которым Закрыть имеет смысл прямо сейчас: разрешены конфигом и тяжелее порога.</summary>
    public static List<FamilyRow> Candidates(FamilyReport r, Config cfg) {
        // Returns an empty list when there is no report or suggestions are off. Because Rows are
        // sorted by bytes, these are the up to four heaviest allowed families above CloseMinGiB.
        if (r == null || !cfg.CloseSuggest) return new List<FamilyRow>();
        return r.Rows.Where(x => cfg.MayClose(x.Name) && x.Bytes / Probe.GiB >= cfg.CloseMinGiB).Take(4).ToList();
    }
    public static int CloseWindows(string family, Config cfg, out int processes) {
        if (!cfg.MayClose(family)) throw new InvalidOperationException("семья не разрешена к закрытию: " + family);
        // The membership comes from a new snapshot, so a stale report cannot send close requests
        // to PIDs that now belong to other processes.
        var rep = Probe.Families(Probe.Take());           // свежий снимок, не тот застывший
        var row = rep.Rows.FirstOrDefault(x => x.Name == family);
        if (row == null) { processes = 0; return 0; }
        var pids = new HashSet<uint>(row.Pids);           // фиксированный состав: дочерние не текут
        processes = pids.Count;
        var sent = new List<IntPtr>();
        // The callback only collects windows that are visible, have no owner, have a non-empty
        // title and are not tool windows. Messages are posted after enumeration finishes.
        Native.EnumWindowsProc cb = (h, _) => {
            uint pid; Native.GetWindowThreadProcessId(h, out pid);
            if (pids.Contains(pid) && Native.IsWindowVisible(h) && Native.GetWindow(h, Native.GW_OWNER) == IntPtr.Zero
                && Native.GetWindowTextLength(h) > 0 && (Native.GetWindowLong(h, Native.GWL_EXSTYLE) & Native.WS_EX_TOOLWINDOW) == 0)
                sent.Add(h);
            return true;
        };
        Native.EnumWindows(cb, IntPtr.Zero);
        // Keeps the delegate reachable until EnumWindows returns, so the collector cannot reclaim
        // it while native code still calls it.
        GC.KeepAlive(cb);
        // PostMessage does not wait, so the return value counts close requests sent, not windows
        // actually closed.
        foreach (var h in sent) Native.PostMessage(h, Native.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        return sent.Count;
    }
}

internal sealed class UnloadResult {
    public DateTime Utc;
    public string Families = "", Foreground = "";
    public int Trimmed, Denied, Skipped;
    public double TrimmedGiB;
}

/// <summary>Ужималка процессов. Не закрывает ничего: опустошает рабочие наборы простаивающих
/// процессов разрешённых конфигом семей, кроме активной.</summary>
internal sealed class Unloader {
    /// <summary>
    /// Per-PID baseline: creation time for identity, the CPU total and the time it was taken, and
    /// the time of the last trim, used for the cooldown.
    /// </summary>
    sealed class Mark { public long Created, Cpu; public DateTime At = DateTime.MinValue, LastTrim = DateTime.MinValue; }
    readonly Dictionary<uint, Mark> marks = new Dictionary<uint, Mark>();
    public DateTime LastScan = DateTime.MinValue, LastAct = DateTime.MinValue;
    public UnloadResult Last;

    /// <summary>
    /// CPU times are in 100-ns units. Example: a delta of 3,000,000 over 60 s is 0.3 s, which is
    /// 0.5 %, so the process counts as idle if idlePct is above 0.5. Windows shorter than 50 s or a
    /// falling CPU total never count as idle.
    /// </summary>
    public static bool IsIdle(long cpuBefore, long cpuNow, double seconds, double idlePct) {
        if (seconds < 50) return false;                       // нет базовой дистанции — нет измерения
        if (cpuNow < cpuBefore) return false;                 // PID не тот, что был в предыдущем кадре
        double pct = (cpuNow - cpuBefore) / 10000000.0 / seconds * 100.0;  // FILETIME — 100 нс
        return pct < idlePct;
    }

    /// <summary>
    /// MinValue means the process was never trimmed, so it is not cooling down.
    /// </summary>
    public static bool CoolingDown(DateTime lastTrim, DateTime now, int minutes) {
        return lastTrim != DateTime.MinValue && (now - lastTrim).TotalMinutes < minutes;
    }

    /// <summary>
    /// Must be called repeatedly: the first sighting of a PID only records a baseline, and idleness
    /// is judged against the previous scan. With act false it only refreshes baselines and counts,
    /// and trims nothing.
    /// </summary>
    public UnloadResult Scan(Config cfg, FamilyReport r, DateTime now, bool act) {
        LastScan = now;
        string fg = ForegroundFamily(r);
        var res = new UnloadResult { Utc = now, Foreground = fg ?? "" };
        var done = new Dictionary<string, int>();
        var seen = new HashSet<uint>();
        int pending = 0;

        foreach (var p in r.All) {
            if (!cfg.MayUnload(p.Family)) continue;
            if (p.Created == 0) continue;
            seen.Add(p.Pid);
            Mark m;
            // A missing mark or a changed creation time means a new process behind this PID, so
            // the baseline restarts and no decision is made this pass.
            if (!marks.TryGetValue(p.Pid, out m) || m.Created != p.Created) {
                marks[p.Pid] = new Mark { Created = p.Created, Cpu = p.Cpu, At = now };
                continue;
            }
            // база не моложе 50 с — процесс уже измерим
            if ((now - m.At).TotalSeconds >= 50) pending++;
            bool idle = IsIdle(m.Cpu, p.Cpu, (now - m.At).TotalSeconds, cfg.UnloadIdleCpuPct);
            if (act && idle && p.Family != fg
                && p.WorkingSet / (1024.0 * 1024) >= cfg.UnloadMinProcessMB
                && !CoolingDown(m.LastTrim, now, cfg.UnloadProcessCooldownMinutes)
                && res.Trimmed < cfg.UnloadMaxPerPass) {
                ulong freed;
                // The trim is counted against the per-pass limit only when it succeeds; denied and
                // skipped attempts do not use it up.
                int rc = Trim(p, out freed);
                if (rc == 0) { res.Trimmed++; res.TrimmedGiB += freed / Probe.GiB; m.LastTrim = now;
                    int c; done.TryGetValue(p.Family, out c); done[p.Family] = c + 1; }
                else if (rc == 1) res.Denied++;   // нет прав
                else res.Skipped++;
            }
            // The baseline moves forward on every pass, so scans closer together than 50 s never
            // reach an idle verdict.
            m.Cpu = p.Cpu; m.At = now;
        }
        // Marks are dropped for PIDs not seen in this pass, which includes processes whose family
        // is no longer allowed.
        foreach (uint gone in marks.Keys.Where(x => !seen.Contains(x)).ToList()) marks.Remove(gone);
        // LastAct records only acting passes that had at least one process with a baseline of 50 s
        // or more.
        if (act && pending > 0) LastAct = now;
        if (act) {
            res.Families = string.Join(", ", done.OrderByDescending(x => x.Value).Select(x => x.Key + " " + x.Value));
            // Last keeps the most recent pass that trimmed or was refused, so passes that did
            // nothing do not overwrite it.
            if (res.Trimmed > 0 || res.Denied > 0) Last = res;
        }
        return res;
    }

    static int Trim(ProcInfo p, out ulong freed) { return TrimInstance(p.Pid, p.Created, out freed); }

    /// <summary>0 — сжали, 1 — нет прав, 2 — всё прочее (завершился, PID переиспользован, не сжался)</summary>
    internal static int TrimInstance(uint pid, long created, out ulong freed) {
        freed = 0;
        IntPtr h = Native.OpenProcess(Native.PROCESS_SET_QUOTA | Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return 1;
        try {
            long cr, e, k, u;
            // время создания сверяем точно: PID мог достаться другому процессу
            if (!Native.GetProcessTimes(h, out cr, out e, out k, out u) || cr != created) return 2;
            uint sz = (uint)Marshal.SizeOf(typeof(Native.PROCESS_MEMORY_COUNTERS_EX));
            Native.PROCESS_MEMORY_COUNTERS_EX before;
            if (!Native.GetProcessMemoryInfo(h, out before, sz)) return 2;
            if (!Native.EmptyWorkingSet(h)) return 2;   // в сессии 0/защищённых — отказ, не ошибка
            Native.PROCESS_MEMORY_COUNTERS_EX after;
            if (Native.GetProcessMemoryInfo(h, out after, sz) && before.WorkingSetSize.ToUInt64() > after.WorkingSetSize.ToUInt64())
                freed = before.WorkingSetSize.ToUInt64() - after.WorkingSetSize.ToUInt64();
            return 0;
        } finally { Native.CloseHandle(h); }
    }

    static string ForegroundFamily(FamilyReport r) {
        uint pid;
        // If there is no foreground window or its PID is not in the report, the result is null;
        // Scan then excludes no family as the active one.
        if (Native.GetForegroundWindow() is var h && h != IntPtr.Zero
            && Native.GetWindowThreadProcessId(h, out pid) != 0) {
            var p = r.All.FirstOrDefault(x => x.Pid == pid);
            return p == null ? null : p.Family;
        }
        return null;
    }
}
}
