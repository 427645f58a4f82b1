using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace CynoRen.MemGuard {

/// <summary>Один опрос SystemMonitor. NaN — замера нет; свежесть каждого источника — в Fresh.</summary>
internal sealed class MonitorReading {
    public DateTime Utc;
    public string CpuName = "";
    public int Threads;
    public double CpuPct = double.NaN, CpuTempC = double.NaN;
    public string CpuTempNote = "", GpuProcNote = "";
    public Sample Mem;
    public bool MemOk;
    public List<GpuReading> Gpus = new List<GpuReading>();
    public List<Dxgi.Adapter> Inventory = new List<Dxgi.Adapter>();
    public bool InventoryKnown, InventoryOk;
    public Dictionary<string, double> DiskBusy = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    public double DiskBusyMax = double.NaN, NetRxBps = double.NaN, NetTxBps = double.NaN;
    public int NetAdapters;
    public List<DiskReading> Disks = new List<DiskReading>();
    public string SystemRoot = "";
    public double SystemTotalBytes = double.NaN, SystemFreeBytes = double.NaN;
    public PlatformReading Platform = new PlatformReading();
    public GpuProcReading GpuProcs;                  // null — замера процессов ещё не было
    // A null list for a card means there is no per-process source for it.
    public Dictionary<string, List<GpuProcUse>> GpuTop = new Dictionary<string, List<GpuProcUse>>(StringComparer.Ordinal);
    public DiskHealthReport Health;
    public BatterySnapshot Battery;
    public TimeSpan Uptime;
    public long ReadMs, MidMs;
    public ImmutableWhoMembers WhoMembers;
    public DataQuality WhoIdentityQuality;
    public FamilyReport WhoReport;
    public KillPlan WhoPlan;
    public DateTime WhoObservedUtc = DateTime.MinValue;
    public long WhoMonotonic;
    public Freshness Fresh = new Freshness();

    /// <summary>
    /// A copy for the UI thread: the containers the monitor changes in place are copied, so the
    /// next read into the original does not reach it.
    /// </summary>
    public MonitorReading Clone() {
        var c = (MonitorReading)MemberwiseClone();
        c.Fresh = Fresh.Clone();
        c.Gpus = Gpus.Select(g => g.Copy()).ToList();
        c.Disks = Disks.Select(d => d.Copy()).ToList();
        c.Inventory = new List<Dxgi.Adapter>(Inventory);
        c.DiskBusy = new Dictionary<string, double>(DiskBusy, StringComparer.OrdinalIgnoreCase);
        c.GpuTop = new Dictionary<string, List<GpuProcUse>>(GpuTop, StringComparer.Ordinal);
        return c;
    }
}

/// <summary>Одна видеокарта. NaN — величина не измерена.</summary>
internal sealed class GpuReading {
    public string Key = "", Luid = "", Title = "", Name = "", Note = "";
    public bool Nvidia, SharedMemory, LoadMeasured, FanUnsupported;
    public double LoadPct = double.NaN, TempC = double.NaN, MemUsedGiB = double.NaN, MemTotalGiB = double.NaN,
        FanPct = double.NaN, PowerW = double.NaN;
    /// <summary>Any measured value; a card without one borrows the previous reading.</summary>
    public bool HasValues {
        get { return !double.IsNaN(LoadPct) || !double.IsNaN(TempC) || !double.IsNaN(MemUsedGiB)
            || !double.IsNaN(FanPct) || !double.IsNaN(PowerW); }
    }
    internal GpuReading Copy() { return (GpuReading)MemberwiseClone(); }
}

/// <summary>Один том: место и активность (NaN — активность не измерена).</summary>
internal sealed class DiskReading {
    public string Name = "", Label = "";
    public double FreeGiB, TotalGiB;
    public double ActivityPct = double.NaN;
    internal DiskReading Copy() { return (DiskReading)MemberwiseClone(); }
}

/// <summary>Нагрузка одного процесса на видеокарту.</summary>
internal sealed class GpuProcUse {
    public uint Pid;
    public double Pct;
    public string Luid = "", Engine = "", Name = "";
    public bool Nvml;
}

/// <summary>Замер процессов на видеокартах: счётчик «GPU Engine» по LUID и NVML.</summary>
internal sealed class GpuProcReading {
    public DateTime Utc;
    public bool Ok, NvmlOk;
    public string Note = "";
    public Dictionary<string, Dictionary<uint, GpuProcUse>> ByLuid =
        new Dictionary<string, Dictionary<uint, GpuProcUse>>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<uint, GpuProcUse> Nvml = new Dictionary<uint, GpuProcUse>();
    Dictionary<uint, GpuProcUse> all;
    /// <summary>Per PID over every card and NVML, the highest use; built on first read.</summary>
    public Dictionary<uint, GpuProcUse> All {
        get {
            if (all != null) return all;
            var merged = new Dictionary<uint, GpuProcUse>();
            foreach (var uses in ByLuid.Values) foreach (var u in uses.Values) GpuEngine.MergeMax(merged, u);
            foreach (var u in Nvml.Values) GpuEngine.MergeMax(merged, u);
            return all = merged;
        }
    }
}

internal static class GpuEngine {
    /// <summary>Keeps the higher use per PID.</summary>
    public static void MergeMax(Dictionary<uint, GpuProcUse> into, GpuProcUse u) {
        GpuProcUse old;
        if (!into.TryGetValue(u.Pid, out old) || u.Pct > old.Pct) into[u.Pid] = u;
    }

    /// <summary>Подпись движка по engtype счётчика; незнакомый тип — как есть.</summary>
    public static string EngineLabel(string engine) {
        string e = engine ?? "";
        if (e.StartsWith("3D", StringComparison.OrdinalIgnoreCase)) return "3D";
        if (e.StartsWith("VideoDecode", StringComparison.OrdinalIgnoreCase)) return "декодирование видео";
        if (e.StartsWith("VideoEncode", StringComparison.OrdinalIgnoreCase)) return "кодирование видео";
        if (e.StartsWith("VideoProcessing", StringComparison.OrdinalIgnoreCase)) return "обработка видео";
        if (e.StartsWith("Copy", StringComparison.OrdinalIgnoreCase)) return "копирование";
        if (e.StartsWith("Compute", StringComparison.OrdinalIgnoreCase)) return "вычисления";
        return e;
    }
}

/// <summary>
/// Процессы на видеокартах: PDH «\GPU Engine(*)\Utilization Percentage» (экземпляры
/// pid_N_luid_0x…_0x…_phys_0_eng_K_engtype_X) и NVML по процессам.
/// </summary>
internal sealed class GpuProcessSampler : IDisposable {
    Pdh pdh;
    NvidiaGpu nv;
    bool engine;

    public static GpuProcessSampler Open(NvidiaGpu nv) {
        var s = new GpuProcessSampler { nv = nv, pdh = new Pdh() };
        s.engine = s.pdh.Add("engine", @"\GPU Engine(*)\Utilization Percentage");
        // The first Collect primes the rate counter, so the first Read already covers an interval.
        s.pdh.Collect();
        return s;
    }

    public GpuProcReading Read(Dictionary<string, bool> knownLuids) {
        var r = new GpuProcReading { Utc = DateTime.UtcNow };
        if (!engine) r.Note = "счётчика Windows «GPU Engine» нет";
        else {
            pdh.Collect();
            Dictionary<string, double> values = pdh.Values("engine");
            foreach (KeyValuePair<string, double> kv in values) {
                uint pid; string luid, type;
                if (!Instance(kv.Key, out pid, out luid, out type) || !knownLuids.ContainsKey(luid)) continue;
                Dictionary<uint, GpuProcUse> uses;
                if (!r.ByLuid.TryGetValue(luid, out uses)) r.ByLuid[luid] = uses = new Dictionary<uint, GpuProcUse>();
                // A process shows the use of its busiest engine on that card.
                GpuEngine.MergeMax(uses, new GpuProcUse { Pid = pid, Pct = kv.Value, Luid = luid, Engine = type });
            }
            r.Ok = values.Count > 0;
            if (!r.Ok) r.Note = "счётчик «GPU Engine» не ответил";
        }
        if (nv != null) {
            string note;
            Dictionary<uint, double> loads = nv.ReadProcesses(out note);
            if (loads != null) {
                foreach (KeyValuePair<uint, double> kv in loads)
                    r.Nvml[kv.Key] = new GpuProcUse { Pid = kv.Key, Pct = kv.Value, Engine = "NVML", Nvml = true };
                r.NvmlOk = true;
            }
        }
        return r;
    }

    static bool Instance(string name, out uint pid, out string luid, out string type) {
        pid = 0; luid = null; type = "";
        int p = name.IndexOf("pid_", StringComparison.OrdinalIgnoreCase);
        int l = name.IndexOf("luid_", StringComparison.OrdinalIgnoreCase);
        if (p < 0 || l < 0 || name.Length < l + 26) return false;
        int end = name.IndexOf('_', p + 4);
        if (end < 0 || !uint.TryParse(name.Substring(p + 4, end - p - 4), NumberStyles.None, CultureInfo.InvariantCulture, out pid))
            return false;
        // The same 26-character key as Dxgi.LuidKey: luid_0xHHHHHHHH_0xLLLLLLLL.
        luid = name.Substring(l, 26);
        int t = name.IndexOf("engtype_", StringComparison.OrdinalIgnoreCase);
        if (t >= 0) type = name.Substring(t + 8);
        return true;
    }

    public void Dispose() { if (pdh != null) { pdh.Dispose(); pdh = null; } }
}

/// <summary>Фоновые работы медленного яруса: одна работа с данным именем за раз.</summary>
internal static class TierWorker {
    static readonly HashSet<string> running = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>False while a job with this name is still running; the caller then retries later.</summary>
    public static bool Start(string name, Action work) {
        lock (running) if (!running.Add(name)) return false;
        var t = new Thread(() => {
            try { work(); }
            catch (Exception) { }
            finally { lock (running) running.Remove(name); }
        }) { IsBackground = true, Name = "tier:" + name };
        t.Start();
        return true;
    }
}
}
