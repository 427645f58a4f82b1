/*
 * Turns memory, CPU, disk, health and GPU readings into per-resource pressure data and answers
 * "why is it slow" and health-score queries from that data. Observe condenses each reading into
 * InsightDatum rows under one lock: the freshest value per resource goes to the health list, and
 * minute-scale points with per-family shares go to the history list, both trimmed to a sliding
 * window. Why and Health call Observe first and then copy the lists under the lock. Why also
 * merges older rows parsed from the daily JSONL journal, which LoadJournal re-reads at most once
 * per sample period. Any capture, journal or stale-alarm problem marks the result partial and
 * replaces its answer with a "no reliable data" summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace CynoRen.MemGuard {
 internal sealed class Insight : IInsight {
  /// <summary>
  /// Largest gap in seconds between two consecutive family reports for which CPU-time deltas are
  /// turned into per-family CPU shares.
  /// </summary>
  internal const double MaxFamilyGapSeconds = 240.0;
  /// <summary>
  /// Analysis window of 15 minutes. Trim and the journal parser keep one extra minute beyond it.
  /// </summary>
  const double Window = 15.0 * 60.0;
  readonly object gate = new object();
  /// <summary>
  /// Minute-scale points carrying per-family shares; these are the input for Loads and Why.
  /// </summary>
  readonly List<InsightDatum> history = new List<InsightDatum>();
  /// <summary>
  /// Latest point per resource; this is the input for Health.
  /// </summary>
  readonly List<InsightDatum> health = new List<InsightDatum>();
  /// <summary>
  /// Rows last parsed from the journal. They are reused until LoadJournal decides to re-read.
  /// </summary>
  List<InsightDatum> journal = new List<InsightDatum>();
  string journalDir = "";
  string journalReason = "";
  string captureReason = "";
  /// <summary>
  /// Set while one caller reads the journal files, so concurrent callers reuse the cached rows
  /// instead of reading in parallel.
  /// </summary>
  bool reading;
  DateTime readAt = DateTime.MinValue;
  DateTime newest = DateTime.MinValue;
  DateTime reportAt = DateTime.MinValue;
  /// <summary>
  /// Report object whose data was last folded into history, with reportAt holding its memory sample
  /// time. Comparing by reference stops the same report from being counted twice.
  /// </summary>
  FamilyReport reportRef;
  /// <summary>
  /// Process id mapped to {creation time, CPU time} from the previous report. It is the baseline
  /// for CPU deltas.
  /// </summary>
  Dictionary<uint, long[]> previousCpu = new Dictionary<uint, long[]>();
  /// <summary>
  /// Resources whose last high reading has gone stale. Any entry keeps Why and Health partial until
  /// a fresh known pressure for that resource clears it.
  /// </summary>
  readonly HashSet<string> staleMetrics = new HashSet<string>(StringComparer.Ordinal);
  readonly double warn;
  readonly double crit;
  readonly double sampleSeconds;
  readonly double minAvailable;
  readonly bool configValid;
  bool journalFault;

  public Insight() : this(new Config()) {}

  public Insight(Config config) {
   config = config ?? new Config();
   warn = config.WarnPct;
   crit = config.CritPct;
   // Sampling period, at least 2 s. Memory readings count as fresh for three periods.
   sampleSeconds = Math.Max(2, config.SampleSeconds);
   minAvailable = Math.Max(0.0, config.UnloadMinAvailGiB);
   // Thresholds need 0 ≤ warn < crit ≤ 100. Otherwise Observe records only a capture reason, and
   // every query reports unreliable data.
   configValid = InsightCore.Finite(warn) && InsightCore.Finite(crit) && warn >= 0.0 && crit > warn && crit <= 100.0;
  }

  static bool ValidTime(DateTime t, DateTime now) { return t.Kind == DateTimeKind.Utc && t > DateTime.MinValue && t <= now; }
  static bool Number(double x) { return InsightCore.Finite(x); }
  static bool Percent(double x) { return Number(x) && x >= 0.0 && x <= 100.0; }
  /// <summary>
  /// Linear position of value between low and high, passed through InsightCore.Clamp. For example,
  /// 92.5 between 85 and 100 gives 0.5.
  /// </summary>
  static double Ramp(double value, double low, double high) { return InsightCore.Clamp((value - low) / (high - low)); }
  /// <summary>
  /// Takes the larger of two values but ignores a non-finite side. This lets a NaN "no reading yet"
  /// be combined with a real pressure.
  /// </summary>
  static double Maximum(double a, double b) {
   if (!Number(a)) return b;
   if (!Number(b)) return a;
   return Math.Max(a, b);
  }

  /// <summary>
  /// Deep copy that includes a new Shares dictionary. Data leaves or enters the locked lists only
  /// as clones, so callers cannot change the shared rows.
  /// </summary>
  static InsightDatum Clone(InsightDatum x) {
   return new InsightDatum {
    Utc = x.Utc, Resource = x.Resource, Load = x.Load, Pressure = x.Pressure,
    Known = x.Known, PressureKnown = x.PressureKnown, LoadKnown = x.LoadKnown, SharesComplete = x.SharesComplete,
    PeriodSeconds = x.PeriodSeconds,
    Shares = new Dictionary<string, double>(x.Shares, StringComparer.Ordinal)
   };
  }

  static bool Equal(InsightDatum a, InsightDatum b) {
   return a.Known == b.Known && a.PressureKnown == b.PressureKnown && a.LoadKnown == b.LoadKnown &&
    a.Load.Equals(b.Load) && a.Pressure.Equals(b.Pressure) && a.PeriodSeconds.Equals(b.PeriodSeconds) &&
    a.SharesComplete == b.SharesComplete &&
    a.Shares.Count == b.Shares.Count && a.Shares.All(p => b.Shares.ContainsKey(p.Key) && b.Shares[p.Key].Equals(p.Value));
  }

  /// <summary>
  /// Adds a point keyed by resource and time. An exact repeat is ignored. A conflicting repeat
  /// replaces both with a point that has no known load or pressure, so contradictory measurements
  /// count as unknown.
  /// </summary>
  static void Store(List<InsightDatum> target, InsightDatum x) {
   var old = target.FirstOrDefault(v => v.Resource == x.Resource && v.Utc == x.Utc);
   if (old != null) {
    if (Equal(old, x)) return;
    target.RemoveAll(v => v.Resource == x.Resource && v.Utc == x.Utc);
    x = new InsightDatum {
     Utc = x.Utc, Resource = x.Resource,
     Known = false,
     PressureKnown = false
    };
   }
   target.Add(Clone(x));
  }

  /// <summary>
  /// Drops points outside the window (plus one minute) or later than now. Each list is then capped
  /// at 4096 entries by removing the earliest-added ones.
  /// </summary>
  void Trim(DateTime now) {
   var from = now.AddSeconds(-(Window + 60.0));
   history.RemoveAll(x => x.Utc < from || x.Utc > now);
   health.RemoveAll(x => x.Utc < from || x.Utc > now);
   if (history.Count > 4096) history.RemoveRange(0, history.Count - 4096);
   if (health.Count > 4096) health.RemoveRange(0, health.Count - 4096);
  }

  /// <summary>
  /// A reading counts as fresh for a key when its UTC time is not in the future and is at most
  /// three periods old, and the freshness tracker knows the key, ties it to this reading's time and
  /// reports no staleness (NaN).
  /// </summary>
  static bool Fresh(MonitorReading m, string key, DateTime now, double seconds) {
   return m != null && ValidTime(m.Utc, now) && (now - m.Utc).TotalSeconds <= seconds * 3.0 && m.Fresh.Known(key) && m.Fresh.ReadAt(key, m.Utc) && double.IsNaN(m.Fresh.Stale(key, now));
  }

  /// <summary>
  /// Pressure rises from 0 at the warn percentage to its top at crit. A low-available-memory ramp
  /// can raise it. For example, with a 4 GiB minimum and 1 GiB available, (4−1)/4 gives 0.75.
  /// </summary>
  double MemoryPressure(double pct, double available) {
   double v = Ramp(pct, warn, crit);
   if (Number(available) && available >= 0.0 && minAvailable > 0.0) v = Math.Max(v, Ramp(minAvailable - available, 0.0, minAvailable));
   return v;
  }

  /// <summary>
  /// Builds a point whose load is stored as a fraction (73% becomes 0.73). The point is Known if
  /// either load or pressure is a finite number.
  /// </summary>
  static InsightDatum Metric(string resource, DateTime utc, double pct, double pressure, double period) {
   bool load = Percent(pct);
   bool p = Number(pressure);
   return new InsightDatum {
    Utc = utc, Resource = resource,
    Load = load ? pct / 100.0 : double.NaN, LoadKnown = load,
    Pressure = pressure, Known = load || p, PressureKnown = p, PeriodSeconds = period,
    SharesComplete = false
   };
  }

  /// <summary>
  /// Called on every Why and Health query. Each resource's pressure is a 0..1 ramp that starts near
  /// its alarm level.
  /// </summary>
  public void Observe(Snapshot mem, MonitorReading live, DateTime nowUtc) {
   try {
    // Rejects non-UTC times and extreme years. This keeps the window arithmetic and the
    // previous-day journal name in range.
    if (nowUtc.Kind != DateTimeKind.Utc || nowUtc.Year < 2 || nowUtc.Year > 9998) return;
    if (!configValid) { lock (gate) { captureReason = "Недостоверные пороги памяти"; } return; }
    var samples = new List<InsightDatum>();
    // Local list that shadows the field. Its rows are merged into the field by Store only at the
    // end, inside the lock.
    var history = new List<InsightDatum>();
    FamilyReport report = null;
    DateTime memoryUtc = DateTime.MinValue;
    var shares = new Dictionary<string, double>(StringComparer.Ordinal);
    var cpu = new Dictionary<uint, long[]>();
    var names = new Dictionary<uint, string>();
    double usedPct = double.NaN, usedPressure = double.NaN;
    var stale = new HashSet<string>(StringComparer.Ordinal);
    // An old memory reading that had already reached warn marks memory as stale instead of being
    // silently dropped.
    if (mem != null && ValidTime(mem.S.Utc, nowUtc) && (nowUtc - mem.S.Utc).TotalSeconds > sampleSeconds * 3.0 && mem.S.Pct >= warn) stale.Add("memory");
    if (live != null && live.Fresh.Known("cputemp") && !Fresh(live, "cputemp", nowUtc, 2.0) && live.CpuTempC >= 85.0) stale.Add("cpu");
    if (mem != null && ValidTime(mem.S.Utc, nowUtc) && (nowUtc - mem.S.Utc).TotalSeconds <= sampleSeconds * 3.0) {
     Sample s = mem.S;
     bool used = Number(s.CommitGiB) && Number(s.LimitGiB) && s.CommitGiB >= 0.0 && s.LimitGiB > 0.0 && s.CommitGiB <= s.LimitGiB;
     memoryUtc = s.Utc;
     usedPct = used ? 100.0 * s.CommitGiB / s.LimitGiB : double.NaN;
     usedPressure = used ? MemoryPressure(usedPct, s.AvailGiB) : double.NaN;
     samples.Add(Metric("memory", memoryUtc, usedPct, usedPressure, sampleSeconds));
     report = mem.R;
     // Each family's share is its bytes converted by Units.Gb and divided by the committed amount.
     // Rows with the same name are summed.
     if (used && report != null && s.CommitGiB > 0.0) {
      foreach (var row in report.Rows.ToArray()) {
       if (row == null || string.IsNullOrWhiteSpace(row.Name)) continue;
       double v = row.Bytes / Units.Gb / s.CommitGiB;
       double old; shares[row.Name] = (shares.TryGetValue(row.Name, out old) ? old : 0.0) + v;
      }
      foreach (var p in report.All.ToArray()) {
       // Keeps each process's creation time and CPU time so the next report can compute CPU
       // deltas. A process whose creation time changed between reports is then treated as a
       // different process.
       if (p == null || p.Created <= 0 || p.Cpu < 0) continue;
       cpu[p.Pid] = new[] { p.Created, p.Cpu }; names[p.Pid] = p.Family ?? "";
      }
     }
    }
    bool liveCpu = Fresh(live, "cpu", nowUtc, 2.0);
    bool liveReadings = liveCpu || Fresh(live, "cputemp", nowUtc, 2.0);
    if (liveReadings) {
     // CPU pressure is the larger of load from 85% to 100% and temperature from 85 °C to 95 °C. A
     // fresh platform thermal flag forces it to 1.
     double p = liveCpu && Percent(live.CpuPct) ? Ramp(live.CpuPct, 85.0, 100.0) : double.NaN;
     if (Fresh(live, "cputemp", nowUtc, 2.0) && Number(live.CpuTempC)) p = Maximum(p, Ramp(live.CpuTempC, 85.0, 95.0));
     if (Fresh(live, "platform", nowUtc, 10.0) && live.Platform != null && PlatformText.Thermal(live.Platform)) p = 1.0;
     samples.Add(Metric("cpu", live.Utc, liveCpu ? live.CpuPct : double.NaN, p, 2.0));
    }
    if (Fresh(live, "diskact", nowUtc, 2.0)) {
     double p = Percent(live.DiskBusyMax) ? Ramp(live.DiskBusyMax, 85.0, 100.0) : double.NaN;
     // Disk pressure also rises as free space on any drive drops from 10% to 5%. For example, 7%
     // free gives (10−7)/5 = 0.6, and 5% or less gives the maximum.
     if (Fresh(live, "diskspace", nowUtc, 10.0)) foreach (var d in live.Disks.ToArray()) if (d.TotalGiB > 0 && Number(d.FreeGiB)) p = Maximum(p, Ramp(10.0 - 100.0 * d.FreeGiB / d.TotalGiB, 0.0, 5.0));
     var metric = Metric("disk", live.Utc, live.DiskBusyMax, p, 2.0);
     samples.Add(metric); history.Add(Clone(metric));
    }
    if (live != null && live.Health != null && ValidTime(live.Health.Utc, nowUtc)) {
     foreach (var d in live.Health.Disks.ToArray()) {
      int sev = d.Severity;
      string key = "health:" + d.Key;
      // A health entry is used only if it is not carried over, was read at the health snapshot's
      // time and is at most 180 s old. A stale severe entry marks disk as stale instead.
      bool fresh = !d.Carried && live.Fresh.Known(key) && live.Fresh.ReadAt(key, live.Health.Utc) && (nowUtc - live.Health.Utc).TotalSeconds <= 180.0;
      if (sev > 0 && !fresh) stale.Add("disk");
      if (sev > 0) {
       // Severity 2 maps to full pressure. Any other positive severity maps to 0.5.
       if (fresh) samples.Add(Metric("disk", live.Health.Utc, double.NaN, sev == 2 ? 1.0 : 0.5, 60.0));
      }
     }
    }
    if (live != null) {
     var gpus = new List<InsightDatum>();
     foreach (var g in live.Gpus.ToArray()) {
      if (g == null) continue;
      if (!Fresh(live, "gpu:" + g.Key, nowUtc, 2.0)) {
       if (live.Fresh.Known("gpu:" + g.Key) && (g.LoadPct >= 85.0 || g.TempC >= 80.0)) stale.Add("gpu");
       continue;
      }
      double pressure = Percent(g.LoadPct) ? Ramp(g.LoadPct, 85.0, 100.0) : double.NaN;
      // GPU pressure is the larger of load from 85% to 100% and temperature from 80 °C to 90 °C.
      if (Number(g.TempC)) pressure = Maximum(pressure, Ramp(g.TempC, 80.0, 90.0));
      var metric = Metric("gpu", live.Utc, g.LoadPct, pressure, 2.0);
      if (metric.Known && live.GpuProcs != null && ValidTime(live.GpuProcs.Utc, nowUtc) && (nowUtc - live.GpuProcs.Utc).TotalSeconds <= 30.0 && report != null) {
       DateTime reportTime;
       // When this report was already folded in, its original time applies. Otherwise the current
       // memory sample time applies.
       lock (gate) reportTime = object.ReferenceEquals(report, reportRef) ? reportAt : memoryUtc;
       Dictionary<uint, GpuProcUse> uses = null;
       if (g.Luid.Length > 0) live.GpuProcs.ByLuid.TryGetValue(g.Luid, out uses);
       // With no per-adapter match, the NVML per-process table is used, but only when exactly one
       // NVIDIA GPU is present. This way the figures cannot belong to another card.
       if (uses == null && g.Nvidia && live.Gpus.Count(x => x.Nvidia) == 1 && live.GpuProcs.NvmlOk) uses = live.GpuProcs.Nvml;
       // Process GPU figures count only if the report is at most 30 s newer than the process
       // snapshot and the process existed by then. Within a family, the busiest process's
       // percentage is used, not the sum.
       if (uses != null && reportTime >= live.GpuProcs.Utc && (reportTime - live.GpuProcs.Utc).TotalSeconds <= 30.0)
        foreach (var p in report.All.ToArray()) if (p != null && p.Created > 0 && p.Created <= live.GpuProcs.Utc.ToFileTimeUtc() && !string.IsNullOrWhiteSpace(p.Family) && uses.TryGetValue(p.Pid, out GpuProcUse u) && Percent(u.Pct)) {
         double old;
         if (!metric.Shares.TryGetValue(p.Family, out old) || u.Pct / 100.0 > old) metric.Shares[p.Family] = u.Pct / 100.0;
        }
      }
      gpus.Add(metric);
     }
     if (gpus.Count > 0) {
      // Of the GPUs, the known one under most pressure represents the resource. If none is known,
      // the first is used.
      var chosen = gpus.Where(x => x.Known).OrderByDescending(x => x.Pressure).FirstOrDefault() ?? gpus[0];
      samples.Add(Clone(chosen)); history.Add(Clone(chosen));
     }
    }
    lock (gate) {
     // Trimming is tied to the newest time ever seen. A call with an earlier clock therefore
     // cannot discard newer rows.
     if (nowUtc > newest) newest = nowUtc;
     foreach (var group in samples.GroupBy(x => x.Resource)) {
      // For each resource, the highest known pressure wins. Ties go to the earlier time, and
      // unknown samples rank below every known one.
      var chosen = group.OrderByDescending(x => x.Known && x.PressureKnown ? x.Pressure : -1.0).ThenBy(x => x.Utc).First();
      var old = health.Where(x => x.Resource == chosen.Resource && x.Known && x.PressureKnown).OrderByDescending(x => x.Utc).FirstOrDefault();
      if (chosen.Known && chosen.PressureKnown) {
       // The health entry is replaced only by a point that is newer or at least as severe as the
       // latest known one. A stale alarm is cleared only by such a known point while the resource
       // is not stale in this call.
       if (old == null || chosen.Utc >= old.Utc || chosen.Pressure >= old.Pressure) {
       health.RemoveAll(x => x.Resource == chosen.Resource);
       health.Add(Clone(chosen));
       }
       if (!stale.Contains(chosen.Resource)) staleMetrics.Remove(chosen.Resource);
      } else
       Store(health, chosen);
     }
     foreach (var s in stale) staleMetrics.Add(s);
     // Each new family report, identified by reference and with a later memory time, adds one
     // memory point with its family shares to history.
     if (report != null && !object.ReferenceEquals(report, reportRef) && memoryUtc > reportAt) {
      var point = Metric("memory", memoryUtc, usedPct, usedPressure, 60.0);
      point.Shares = shares;
      Store(this.history, point);
      // The first report has no earlier time, so the gap is 0 and only the CPU baseline is stored.
      double gap = reportAt == DateTime.MinValue ? 0.0 : (memoryUtc - reportAt).TotalSeconds;
      if (liveCpu && gap > 5.0 && gap <= MaxFamilyGapSeconds && live.Threads > 0) {
       var aggregated = new Dictionary<string, double>(StringComparer.Ordinal);
       foreach (var item in cpu) {
        long[] old;
        // Skips processes that are new, whose creation time changed (a reused id) or whose CPU
        // counter went backwards.
        if (!previousCpu.TryGetValue(item.Key, out old) || old[0] != item.Value[0] || item.Value[1] < old[1]) continue;
        string family = names[item.Key];
        if (family.Length == 0) continue;
        // A CPU-time delta becomes a fraction of all threads over the gap, using 10,000,000
        // counter units per second. For example, 3×10⁸ units over 60 s on 8 threads gives 30/60/8
        // = 0.0625.
        double value = (item.Value[1] - old[1]) / 10000000.0 / gap / live.Threads;
        double total;
        aggregated[family] = (aggregated.TryGetValue(family, out total) ? total : 0.0) + value;
       }
       // liveCpu implies that a CPU sample was added above. Its pressure is reused for the
       // family-share point, re-timed to the report.
       var c = Clone(samples.First(x => x.Resource == "cpu"));
       c.Utc = memoryUtc; c.PeriodSeconds = 60.0; c.Shares = aggregated;
       history.Add(c);
      }
      reportRef = report; reportAt = memoryUtc; previousCpu = cpu;
     }
     foreach (var item in history) Store(this.history, item);
     Trim(newest);
     // A successful capture clears any earlier failure reason.
     captureReason = "";
    }
   } catch (Exception e) {
    lock (gate) captureReason = "Не удалось принять замер: " + e.GetType().Name;
   }
  }

  /// <summary>
  /// Returns null, with known false, when the last capture failed. Otherwise the ranking comes from
  /// InsightCore.Loads on a copy of history.
  /// </summary>
  public List<InsightCulprit> Loads(DateTime nowUtc, out bool known) {
   known = false;
   try {
    List<InsightDatum> values;
    bool noHistory;
    lock (gate) { values = history.Select(Clone).ToList(); noHistory = captureReason.Length > 0; }
    return noHistory ? null : InsightCore.Loads(values, nowUtc, out known);
   } catch (Exception) { return null; }
  }

  public InsightReport Why(Snapshot mem, MonitorReading live, string logDir, DateTime nowUtc) {
   try {
    Observe(mem, live, nowUtc);
    var journal = LoadJournal(logDir, nowUtc);
    List<InsightDatum> history; string reason; bool partial;
    lock (gate) { history = this.history.Select(Clone).ToList(); reason = captureReason + journalReason + (staleMetrics.Count > 0 ? "Прежняя тревога требует свежего замера. " : ""); partial = captureReason.Length > 0 || journalFault || staleMetrics.Count > 0; }
    var firstLive = history.GroupBy(x => x.Resource).ToDictionary(g => g.Key, g => g.Min(x => x.Utc));
    // Journal rows are added only for times before the first live row of the same resource, so
    // live and journal data never cover the same span twice.
    history.AddRange(journal.Where(x => !firstLive.ContainsKey(x.Resource) || x.Utc < firstLive[x.Resource]).Select(Clone));
    var report = InsightCore.Why(history, nowUtc);
    if (reason.Length > 0) { report.Partial = true; report.Calm = false; report.Reason = reason; }
    // With partial inputs, no top culprit is named, even if InsightCore found one.
    if (partial) { report.Known = false; report.Top = null; report.Others.Clear(); report.Summary = Text("Нет достоверных данных", "Reliable data unavailable"); }
    return Translate(report);
   } catch (Exception e) { return new InsightReport { Known = false, Partial = true, Reason = "Insight: " + e.GetType().Name, Summary = Text("Нет достоверных данных", "Reliable data unavailable") }; }
  }

  public HealthScore Health(Snapshot mem, MonitorReading live, string logDir, DateTime nowUtc) {
   try {
    Observe(mem, live, nowUtc);
    List<InsightDatum> values; string reason; bool partial;
    lock (gate) { values = health.Select(Clone).ToList(); reason = captureReason + (staleMetrics.Count > 0 ? "Прежняя тревога требует свежего замера" : ""); partial = captureReason.Length > 0 || staleMetrics.Count > 0; }
    var score = InsightCore.Health(values, nowUtc);
    if (partial) { score.Known = false; score.Raise = reason; }
    return Translate(score);
   } catch (Exception e) { return new HealthScore { Known = false, Raise = "Insight: " + e.GetType().Name }; }
  }

  /// <summary>
  /// Returns a copy of the cached journal rows for dir. The rows are re-read when the directory
  /// changed, on first use, when the clock moved back or after one sample period.
  /// </summary>
  List<InsightDatum> LoadJournal(string dir, DateTime now) {
   if (string.IsNullOrWhiteSpace(dir)) { lock (gate) { journalFault = false; journalReason = "Журнал не задан; вывод по текущим наблюдениям. "; return new List<InsightDatum>(); } }
   bool shouldRead = false;
   // Only the caller that sets reading does the file work. Others get the current cache, or an
   // empty list if it belongs to another directory.
   lock (gate) if (!reading && (journalDir != dir || readAt == DateTime.MinValue || now < readAt || (now - readAt).TotalSeconds >= sampleSeconds)) { reading = true; shouldRead = true; }
   if (shouldRead) {
    var values = new List<InsightDatum>(); string reason = ""; bool fault = false;
    try {
     string folder = Path.GetFullPath(dir);
     // Network paths are refused. The exception is recorded as an unavailable-history fault.
     if (folder.StartsWith("\\\\", StringComparison.Ordinal)) throw new IOException("remote logs are not supported");
     var lines = new List<string>();
     // Reads yesterday's and today's files by UTC date, so a window that spans midnight is still
     // covered.
     for (int d = -1; d <= 0; d++) {
      string p = Path.Combine(folder, "memguard-" + now.Date.AddDays(d).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl");
      if (File.Exists(p)) lines.AddRange(ReadTail(p));
     }
     values = ParseJournal(lines, now, warn, crit, minAvailable, out reason);
     fault = reason.Length > 0;
     // An empty journal replaces the reason text, but fault still comes from parsing.
     if (lines.Count == 0) reason = "Нет истории в журнале; данные накапливаются. ";
    } catch (Exception e) { fault = true; reason = "История недоступна: " + e.GetType().Name + ". "; }
    lock (gate) { journal = values; journalDir = dir; journalReason = reason; journalFault = fault; readAt = now; reading = false; }
   }
   lock (gate) return journalDir == dir ? journal.Select(Clone).ToList() : new List<InsightDatum>();
  }

  /// <summary>
  /// Returns the complete lines within the last 2 MiB (2097152 bytes) of a file, leaving the writer
  /// free to keep appending.
  /// </summary>
  static IEnumerable<string> ReadTail(string path) {
   using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
    long length = stream.Length, from = Math.Max(0L, length - 2097152L);
    stream.Position = from; var bytes = new byte[length - from];
    int got = 0, n; while (got < bytes.Length && (n = stream.Read(bytes, got, bytes.Length - got)) > 0) got += n;
    // When reading starts mid-file, everything up to the first newline is dropped as a partial
    // line. The trailing bytes after the last newline are also dropped, because they may still be
    // being written.
    int a = 0, z = got; if (from > 0) { while (a < got && bytes[a] != 10) a++; if (a < got) a++; }
    while (z > a && bytes[z - 1] != 10) z--;
    // The decoder throws on invalid UTF-8, and LoadJournal records the exception as a fault.
    string text = new UTF8Encoding(false, true).GetString(bytes, a, z - a);
    return text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
   }
  }

  /// <summary>
  /// Accepts only boxed numeric values of the listed types, so a JSON string such as "5" is
  /// rejected. The result must also be finite.
  /// </summary>
  static bool NumValue(object value, out double n) {
   n = double.NaN;
   if (!(value is byte || value is short || value is int || value is long || value is float || value is double || value is decimal)) return false;
   try { n = Convert.ToDouble(value, CultureInfo.InvariantCulture); return Number(n); } catch { return false; }
  }

  static bool Num(IDictionary<string, object> row, string key, out double n) {
   n = double.NaN;
   object v;
   return row.TryGetValue(key, out v) && NumValue(v, out n);
  }

  static System.Collections.IList ArrayOf(object x) { return x as System.Collections.IList; }

  /// <summary>
  /// Rebuilds memory and CPU points from journal lines and counts every rejected line or conflict.
  /// A non-zero count becomes the returned reason.
  /// </summary>
  internal static List<InsightDatum> ParseJournal(IEnumerable<string> lines, DateTime now, double warn, double crit, double minAvail, out string reason) {
   var rows = new List<KeyValuePair<DateTime, Dictionary<string, object>>>();
   int malformed = 0;
   var serializer = new JavaScriptSerializer { MaxJsonLength = 131072, RecursionLimit = 16 };
   foreach (var raw in lines) {
    if (string.IsNullOrWhiteSpace(raw)) continue;
    try {
     // Each line must begin with the "t" key holding a 20-character timestamp. The length check
     // guarantees that Substring(6, 20) fits.
     if (raw.Length < 27 || !raw.StartsWith("{\"t\":\"", StringComparison.Ordinal)) { malformed++; continue; }
     DateTime when;
     if (!DateTime.TryParseExact(raw.Substring(6, 20), "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when)) { malformed++; continue; }
     // Lines outside the window or in the future are skipped without being counted as malformed.
     if (when > now || when < now.AddSeconds(-(Window + 60.0))) continue;
     // Exactly one "t" key and one "k" key are allowed. A line with repeated keys is rejected
     // before deserializing.
     if (raw.Split(new[] { "\"t\":" }, StringSplitOptions.None).Length != 2 || raw.Split(new[] { "\"k\":" }, StringSplitOptions.None).Length != 2) { malformed++; continue; }
     var row = serializer.DeserializeObject(raw) as Dictionary<string, object>;
     if (row == null) { malformed++; continue; }
     rows.Add(new KeyValuePair<DateTime, Dictionary<string, object>>(when, row));
    } catch { malformed++; }
   }
   var output = new List<InsightDatum>();
   var samples = new Dictionary<DateTime, Dictionary<string, object>>();
   // Sample rows ("s") hold count c, limit l and available a, with 0 ≤ c ≤ l and l > 0. They are
   // indexed by their second so that "top" rows can find them.
   foreach (var item in rows.Where(x => x.Value.ContainsKey("k") && x.Value["k"] as string == "s")) {
    double count, limit, available;
    if (Num(item.Value, "c", out count) && Num(item.Value, "l", out limit) && limit > 0 && count >= 0 && count <= limit) {
     Dictionary<string, object> old;
     if (samples.TryGetValue(item.Key, out old)) {
      double oldCount, oldLimit, oldAvail;
      Num(old, "c", out oldCount); Num(old, "l", out oldLimit); Num(old, "a", out oldAvail); Num(item.Value, "a", out available);
      // A second sample at the same second with other values flags the first as a conflict, which
      // makes its "top" rows rejected. Two missing "a" values compare equal, because
      // NaN.Equals(NaN) is true.
      if (!oldCount.Equals(count) || !oldLimit.Equals(limit) || !oldAvail.Equals(available)) { old["conflict"] = true; malformed++; }
     } else samples[item.Key] = item.Value;
    } else malformed++;
   }
   foreach (var item in rows) {
    object kind;
    if (!item.Value.TryGetValue("k", out kind)) continue;
    if (kind as string == "top") {
     Dictionary<string, object> sample;
     // A "top" row needs a non-conflicting sample at the same second with a positive count.
     if (!samples.TryGetValue(item.Key, out sample) || sample.ContainsKey("conflict") || !Num(sample, "c", out double count) || !Num(sample, "l", out double limit) || count <= 0 || limit <= 0) { malformed++; continue; }
     Num(sample, "a", out double available);
     // Pressure is computed the same way as MemoryPressure, using the thresholds passed in.
     double p = Ramp(100.0 * count / limit, warn, crit);
     if (Number(available) && available >= 0 && minAvail > 0.0) p = Math.Max(p, Ramp(minAvail - available, 0.0, minAvail));
     var datum = Metric("memory", item.Key, 100.0 * count / limit, p, 60.0);
     var families = item.Value.TryGetValue("fam", out object valueFamilies) ? ArrayOf(valueFamilies) : null;
     if (families == null) { malformed++; continue; }
     // Each family entry is [name, bytes], and its share is bytes divided by the sample count. At
     // the first bad entry the point becomes unknown and stops, but it is still added.
     foreach (var f in families) {
      var tuple = ArrayOf(f);
      if (tuple == null || tuple.Count < 2 || !(tuple[0] is string)) {
       malformed++;
       datum.Known = false;
       break;
      }
      double bytes;
      if (!NumValue(tuple[1], out bytes)) { datum.Known = false; malformed++; break; }
      if (!Number(bytes) || bytes < 0) { datum.Known = false; malformed++; break; }
      string name = (string)tuple[0]; double old; datum.Shares[name] = (datum.Shares.TryGetValue(name, out old) ? old : 0.0) + bytes / count;
     }
     output.Add(datum);
    } else if (kind as string == "tmp") {
     var cpu = item.Value.TryGetValue("cpu", out object valueCpu) ? ArrayOf(valueCpu) : null;
     if (cpu == null) continue;
     // Starts with load and pressure marked known. Load is then the summed process CPU percentage
     // as a fraction.
     var datum = Metric("cpu", item.Key, 0.0, 0.0, 60.0);
     double sum = 0.0;
     foreach (var f in cpu) {
      var tuple = ArrayOf(f);
      if (tuple == null || tuple.Count < 2 || !(tuple[0] is string)) {
       datum.Known = false; malformed++; break;
      }
      double cpuValue;
      if (!NumValue(tuple[1], out cpuValue)) { datum.Known = false; malformed++; break; }
      if (!Percent(cpuValue)) {
       datum.Known = false;
       malformed++;
       break;
      }
      datum.Shares[(string)tuple[0]] = cpuValue / 100.0; sum += cpuValue;
     }
     // Pressure counts as known only from 85% total load. For example, shares of 50% and 40% sum
     // to 90, giving (90−85)/15 ≈ 0.33.
     datum.Load = sum / 100.0; datum.Pressure = Ramp(sum, 85.0, 100.0); datum.PressureKnown = sum >= 85.0;
     // A temperature of 85 °C or more, or a thermal flag of 1 or more, makes pressure known and
     // can raise it. The thermal flag raises it to 1.
     double temp; if (Num(item.Value, "cpu_c", out temp) && temp >= 85.0) { datum.Pressure = Math.Max(datum.Pressure, Ramp(temp, 85.0, 95.0)); datum.PressureKnown = true; }
     double thermal; if (Num(item.Value, "thermal", out thermal) && thermal >= 1.0) { datum.Pressure = 1.0; datum.PressureKnown = true; }
     output.Add(datum);
    }
   }
   reason = malformed == 0 ? "" : "Часть записей истории недостоверна: " + malformed + ". ";
   return output;
  }

  /// <summary>
  /// English is used unless the UI culture starts with "ru".
  /// </summary>
  static bool English { get { return !CultureInfo.CurrentUICulture.Name.StartsWith("ru", StringComparison.OrdinalIgnoreCase); } }
  static string Text(string ru, string en) { return English ? en : ru; }
  static string ResourceName(string r) { return r == "memory" ? "Memory" : r == "cpu" ? "CPU" : r == "gpu" ? "GPU" : "Disk"; }

  /// <summary>
  /// For English, rewrites the summary, the reason and each culprit's evidence line from the
  /// structured fields.
  /// </summary>
  static InsightReport Translate(InsightReport r) {
   if (!English) return r;
   r.Summary = r.Top != null ? "Largest measured contribution: " + (r.Top.Family.Length > 0 ? r.Top.Family : ResourceName(r.Top.Resource) + " — process unknown") : r.Calm ? "Measured resources look calm" : "Not enough fresh history: allow at least 5 minutes";
   if (r.Reason.Length > 0) r.Reason = "Partial data: some sources or history are unavailable";
   foreach (var c in r.Top == null ? r.Others.ToArray() : new[] { r.Top }.Concat(r.Others).ToArray())
    c.Evidence = "Observed share at least " + (c.Share * 100.0).ToString("0.#", CultureInfo.InvariantCulture) + "%; window " + c.FromUtc.ToString("HH:mm:ss") + "–" + c.ToUtc.ToString("HH:mm:ss") + " UTC; coverage confidence index " + (c.Confidence * 100.0).ToString("0") + "%" + (c.Family.Length == 0 ? "; process contribution not measured" : "");
   return r;
  }

  static HealthScore Translate(HealthScore s) {
   if (!English) return s;
   string[] names = { "Memory", "CPU", "Disk", "GPU" };
   // Part names are assigned by position in the order Memory, CPU, Disk, GPU. Each hint depends on
   // whether the part is known and whether it reached its maximum points.
   for (int i = 0; i < s.Parts.Count; i++) { s.Parts[i].Name = names[i]; s.Parts[i].Hint = !s.Parts[i].Known ? "No fresh measurement" : s.Parts[i].Points == s.Parts[i].Max ? "Measured headroom is sufficient" : "Reduce concurrent load or check cooling; high load is not a hardware diagnosis"; }
   // When the score is known, the hint of the known part with the fewest points is used, prefixed
   // by a note when fewer than four parts were measured.
   int known = s.Parts.Count(x => x.Known); s.Raise = !s.Known ? "Reliable data unavailable; refresh the previous warning" : (known < 4 ? "Partial score: measured " + known + " of 4. " : "") + s.Parts.Where(x => x.Known).OrderBy(x => x.Points).First().Hint; return s;
  }
 }
}
