/*
 * Turns one monitor reading plus a published memory snapshot into a DashboardSnapshot. Build fills
 * the raw memory, CPU, GPU and system-disk metrics, then Project derives per-resource levels,
 * causes, hour-long graph series and the top-family process rows. The instance keeps state between
 * calls: CPU times from the previous process report, graph history, hysteresis levels, the last
 * GPU load and temperature per adapter, and the two fixed GPU slots. Successive readings should
 * therefore go through the same instance in order. Each value carries a Collecting, Valid, Stale
 * or Unavailable state taken from when its source last succeeded, and the expensive row lists are
 * rebuilt only when one of their inputs changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace CynoRen.MemGuard
{
    internal sealed class DSnapshotBuilder
    {
        /// <summary>
        /// Age in seconds after which fast-sampled values (CPU, RAM, GPU, network, disk busy) turn
        /// Stale, and the grace period in which a source that never succeeded is still Collecting.
        /// </summary>
        public const double FastStaleSeconds = 8;
        /// <summary>
        /// Longer age limit used for disk space, the process report, per-process GPU readings and
        /// the platform thermal state.
        /// </summary>
        public const double DiskStaleSeconds = 30;
        /// <summary>
        /// Holds display levels across builds, keyed by strings such as "ram", "cpu" and "temp|"
        /// plus a scope, so a level does not flicker when a value hovers near a threshold.
        /// </summary>
        private readonly DisplayHysteresis display = new DisplayHysteresis();
        /// <summary>
        /// Graph series keyed by metric, source and scope joined with "|"; Remember trims each one
        /// to the last hour.
        /// </summary>
        private readonly Dictionary<string, GraphSeries> history = new Dictionary<string, GraphSeries>(StringComparer.Ordinal);
        /// <summary>
        /// Cumulative CPU time per process identity from the last accepted process report; it is
        /// the baseline for the next delta.
        /// </summary>
        private Dictionary<ProcessKey, long> previousCpu = new Dictionary<ProcessKey, long>();
        /// <summary>
        /// CPU percentages from the last two accepted reports; a process missing from either report
        /// has no entry.
        /// </summary>
        private Dictionary<ProcessKey, double> processCpu = new Dictionary<ProcessKey, double>();
        private ImmutableWhoMembers cachedMembers = ImmutableWhoMembers.Empty;
        private long previousWhoStamp;
        private long previousWhoGeneration;
        /// <summary>
        /// Report the cached member list was built from; it is compared by reference, not by
        /// content.
        /// </summary>
        private FamilyReport cachedMembersReport;
        /// <summary>
        /// Up to two adapter LUIDs fixed by the first successful inventory; they keep the GPU 1 and
        /// GPU 2 positions stable.
        /// </summary>
        private readonly List<string> slots = new List<string>();
        /// <summary>
        /// Last accepted load per LUID with the reading time, so an adapter that drops out still
        /// shows a cached value that ages to Stale.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<double, DateTime>> lastLoad = new Dictionary<string, KeyValuePair<double, DateTime>>(StringComparer.Ordinal);
        /// <summary>
        /// Last fresh temperature per LUID with the reading time; same role as lastLoad.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<double, DateTime>> lastTemp = new Dictionary<string, KeyValuePair<double, DateTime>>(StringComparer.Ordinal);
        /// <summary>
        /// Every adapter seen in any inventory, by LUID, used to name a slot whose adapter is no
        /// longer listed.
        /// </summary>
        private readonly Dictionary<string, Dxgi.Adapter> known = new Dictionary<string, Dxgi.Adapter>(StringComparer.Ordinal);
        /// <summary>
        /// Together with the fields below, these are the keys of the process-row cache; Project
        /// rebuilds the four row lists when any of them differs from the current inputs.
        /// </summary>
        private bool whoCacheReady, whoCacheStale, gpuCacheStale;
        private FamilyReport whoCacheReport;
        private KillPlan whoCachePlan;
        private GpuProcReading whoCacheGpu;
        private long whoCacheEpoch, whoCacheStamp;
        private DateTime whoCacheAt, gpuCacheAt, gpuCacheValueAt;
        private string whoCacheMarks;
        private IReadOnlyList<WhoRow> memoryRowsCache, cpuRowsCache, gpuRowsCache, tempRowsCache;
        private Dictionary<ProcessKey, double> gpuValuesCache;
        /// <summary>
        /// Snapshot sequence number, incremented atomically in Build.
        /// </summary>
        private long sequence;
        private bool slotsFixed;
        private int inventoryCount;
        /// <summary>
        /// Incremented each time the GPU slots are fixed.
        /// </summary>
        public int SlotAssignments;
        public bool SlotsFixed { get { return slotsFixed; } }
        /// <summary>
        /// Matches only the two exact reason strings for the user mark, explicit or default; any
        /// other reason text is not treated as a user mark.
        /// </summary>
        private static bool UserSkip(string reason) {
            return reason == "помечено «Не трогать»" || reason == "помечено «Не трогать» (по умолчанию)";
        }

        /// <summary>
        /// Returns the reason an item must not be closed, or null if it may be. The two out flags
        /// record when a user mark or a stale owner reason was discarded, which still blocks the
        /// AllowedSoft verdict in Rows.
        /// </summary>
        private static string CurrentReason(KillItem item, FamilyReport report, out bool rightsUnknown, out bool ownerBlocked) {
            // A null item means the process identity was not found in the plan, so it is blocked
            // because its start time is unknown.
            rightsUnknown = false; ownerBlocked = false; if (item == null) return "время запуска неизвестно";
            // A reason starting with this owner prefix was computed earlier for a WebView process
            // and is checked again below against the current marks.
            string reason = item.Skip; bool stale = reason != null && reason.StartsWith("обслуживает «", StringComparison.Ordinal);
            // Any other planner reason that is neither a user mark nor an owner reason is final
            // and returned unchanged.
            if (reason != null && !UserSkip(reason) && !stale) return reason;
            // A family mark takes precedence over both the user-mark reason and the owner reason.
            string keep = FamilyMarks.Why(item.Family); if (keep != null) return keep;
            // The user mark is dropped as a reason, but rightsUnknown stays set, so Rows will not
            // mark the family closable.
            if (UserSkip(reason)) { reason = null; rightsUnknown = true; }
            if (KillPlanner.IsWebView(item.Name)) {
                // A WebView process with no known owner is always blocked and flagged as
                // owner-blocked.
                if (string.IsNullOrEmpty(item.Owner)) { ownerBlocked = true; return "владелец WebView2 не определён"; }
                // The owner's mark is looked up first through its family in the report, then by
                // its lower-cased name.
                string ownerKeep = FamilyMarks.Why(KillPlanner.OwnerFamily(item.Owner, report)) ?? FamilyMarks.Why(item.Owner.ToLowerInvariant());
                if (ownerKeep != null) { ownerBlocked = true; return "обслуживает «" + item.Owner + "» — " + ownerKeep; }
                // The owner is no longer kept, so the stale owner reason is dropped and
                // rightsUnknown is set instead. A non-WebView item with such a reason skips this
                // branch and returns that reason.
                if (stale) { reason = null; rightsUnknown = true; }
            }
            return reason;
        }

        /// <summary>
        /// Null maps to Unknown; every state other than Valid, Stale and Collecting maps to
        /// Unavailable.
        /// </summary>
        private static DataQuality Quality(MetricValue v) { return v == null ? DataQuality.Unknown : v.State == MetricState.Valid ? DataQuality.Known : v.State == MetricState.Stale ? DataQuality.Stale : v.State == MetricState.Collecting ? DataQuality.Collecting : DataQuality.Unavailable; }

        /// <summary>
        /// Builds a value and judges its state from its time alone. A MinValue time gives
        /// Collecting; a non-finite value or a future time gives Unavailable; an age over the limit
        /// gives Stale. For example, a time 40 s old with age 30 gives Stale. Unlike Fast,
        /// Collecting never turns into Unavailable here.
        /// </summary>
        private static MetricValue Raw(double value, DateTime observed, string source, DateTime now, double age) {
            var v = new MetricValue { Value = value, ObservedUtc = observed, Source = source };
            v.State = observed == DateTime.MinValue ? MetricState.Collecting : double.IsNaN(value) || double.IsInfinity(value) || observed > now ? MetricState.Unavailable : (now - observed).TotalSeconds > age ? MetricState.Stale : MetricState.Valid;
            return v;
        }

        /// <summary>
        /// Non-finite values become a null Value and a MinValue time becomes a null time. A null
        /// input gives Unknown quality with an empty source and error code.
        /// </summary>
        private static MetricReading ReadMetric(string key, MetricValue v, long gen, string scope) {
            return new MetricReading(key, v != null && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value) ? (double?)v.Value : null, Quality(v), v == null || v.ObservedUtc == DateTime.MinValue ? (DateTime?)null : v.ObservedUtc, gen, v == null ? "" : v.Source, scope, v == null ? "" : v.ErrorCode);
        }

        /// <summary>
        /// Wraps a value derived from another metric, taking its time, source and state from basis.
        /// For example, used bytes inherit a Stale state from a stale UsedPct. The result is
        /// Unavailable when basis is null or the derived value is not finite.
        /// </summary>
        private static MetricReading Counter(string key, double value, MetricValue basis, long gen, string scope) {
            return ReadMetric(key, new MetricValue { Value = value, ObservedUtc = basis == null ? DateTime.MinValue : basis.ObservedUtc, Source = basis == null ? "" : basis.Source, State = basis == null || double.IsNaN(value) || double.IsInfinity(value) ? MetricState.Unavailable : basis.State }, gen, scope);
        }

        /// <summary>
        /// Reading for a metric that is listed but not collected; it has no value and is
        /// Unavailable.
        /// </summary>
        private static MetricReading Missing(string key, long gen, string scope) { return new MetricReading(key, null, DataQuality.Unavailable, null, gen, "", scope, ""); }

        /// <summary>
        /// Adds one reading to its one-hour series and stores the result in history. A reading
        /// without a time is placed at now.
        /// </summary>
        private GraphSeries Remember(MetricReading metric, DateTime now, double age) {
            string key = metric.MetricKey + "|" + metric.SourceKey + "|" + metric.ScopeKey; DateTime at = metric.ObservedUtc ?? now;
            GraphSeries series; if (!history.TryGetValue(key, out series)) series = new GraphSeries(metric.MetricKey, metric.SourceKey, metric.ScopeKey, metric.SourceGeneration, metric.Quality, null);
            // Guards AddHours(-1), which would throw when now lies within the first hour of the
            // DateTime range.
            var cutoff = now.Ticks >= TimeSpan.TicksPerHour ? now.AddHours(-1) : DateTime.MinValue;
            // Rebuilds the series without points older than the cutoff; the cast relies on Points
            // being an ImmutableGraphPoints.
            if (series.Points.Count > 0 && series.Points[0].ObservedUtc < cutoff) series = new GraphSeries(series.MetricKey, series.SourceKey, series.ScopeKey, series.SourceGeneration, series.Quality, ((ImmutableGraphPoints)series.Points).TrimBefore(cutoff));
            // A reading already older than the window is not drawn, but the trimmed series is
            // still stored.
            if (at < cutoff) { history[key] = series; return series; }
            var last = series.Points.Count == 0 ? null : series.Points[series.Points.Count - 1];
            // The same time, generation and quality mean the reading was already added, so
            // repeated builds from one reading do not add duplicate points.
            if (last != null && last.ObservedUtc == at && last.SourceGeneration == metric.SourceGeneration && last.Quality == metric.Quality) return series;
            // Marks a gap before the point if it is the first point, the source generation
            // changed, either side is not Known, time went backwards, or the gap exceeds age. For
            // example, with age 8, points at 10:00:00 and 10:00:12 are 12 s apart, so the line
            // breaks.
            bool breakBefore = last == null || last.SourceGeneration != metric.SourceGeneration || last.Quality != DataQuality.Known || metric.Quality != DataQuality.Known || at < last.ObservedUtc || (at - last.ObservedUtc).TotalSeconds > age;
            var next = series.Append(new GraphPoint(at, metric.SourceGeneration, metric.Value, metric.Quality, breakBefore), now.Ticks >= TimeSpan.TicksPerHour ? now.AddHours(-1) : DateTime.MinValue, metric.Quality);
            history[key] = next;
            return next;
        }

        /// <summary>
        /// Returns the held level from the hysteresis, or a negative value when there is none (see
        /// LevelOf). The warn and critical thresholds and the inclusive and percentage flags are
        /// passed through unchanged.
        /// </summary>
        private int Held(string key, MetricValue metric, DashboardSnapshot s, double warn, double critical, bool inclusive, bool percentage) {
            return display.Observe(key, metric, s.CollectorGeneration, s.MonotonicStamp, warn, critical, inclusive, 3d, 8d, percentage);
        }

        /// <summary>
        /// Negative levels mean no level and become null.
        /// </summary>
        private static DisplayLevel? LevelOf(int value) { return value >= 0 ? (DisplayLevel?)value : null; }

        /// <summary>
        /// Maps PCI vendor IDs to a label; both 0x1002 and 0x1022 are reported as AMD, and any
        /// other ID as "other".
        /// </summary>
        public static string VendorOf(uint id) {
            switch (id) { case 0x8086: return "Intel"; case 0x10DE: return "NVIDIA"; case 0x1002: case 0x1022: return "AMD"; default: return "other"; }
        }

        /// <summary>
        /// Treats an adapter as integrated when it is from Intel or has less than 1 GiB of
        /// dedicated memory.
        /// </summary>
        private static bool Integrated(Dxgi.Adapter a) { return a.Vendor == 0x8086 || a.DedicatedGiB < 1d; }

        /// <summary>
        /// Drops software adapters and puts integrated ones first, then sorts by LUID with ordinal
        /// comparison, so the same adapter set always gives the same order.
        /// </summary>
        internal static List<Dxgi.Adapter> Order(IEnumerable<Dxgi.Adapter> list) {
            return list.Where(a => !a.Software).OrderBy(a => Integrated(a) ? 0 : 1).ThenBy(a => a.Luid, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Turns cumulative process CPU times into percentages of the whole machine. The method
        /// returns early when the report and generation are unchanged, so rebuilding from the same
        /// reading keeps the last deltas instead of clearing them.
        /// </summary>
        private void UpdateCpu(MonitorReading m, long gen) {
            if (m == null || m.WhoReport == null || m.WhoMonotonic == previousWhoStamp && gen == previousWhoGeneration) return;
            // Only processes with a known creation time are kept; the first entry wins when a pid
            // and creation time repeat.
            var now = m.WhoReport.All.Where(x => x.Created > 0).GroupBy(x => new ProcessKey(x.Pid, x.Created)).ToDictionary(x => x.Key, x => x.First().Cpu);
            var deltas = new Dictionary<ProcessKey, double>();
            // A source change or first reading restarts CPU history; it is Collecting, not a fresh zero.
            double elapsed = (double)(m.WhoMonotonic - previousWhoStamp) / System.Diagnostics.Stopwatch.Frequency;
            // Deltas need the same source generation, a previous stamp and positive elapsed time;
            // otherwise processCpu is cleared and the lists show Collecting.
            if (gen == previousWhoGeneration && previousWhoStamp > 0 && elapsed > 0) {
                // A process that is new, or whose counter went down, gets no entry and makes its
                // family Partial.
                foreach (var pair in now) if (previousCpu.TryGetValue(pair.Key, out var before) && pair.Value >= before)
                    deltas[pair.Key] = Math.Min(100, 100d * (pair.Value - before) / 10000000d / elapsed / Math.Max(1, m.Threads));
            }
            // The baseline always moves forward, even when no deltas were computed.
            previousCpu = now;
            processCpu = deltas;
            previousWhoStamp = m.WhoMonotonic; previousWhoGeneration = gen;
        }

        /// <summary>
        /// Builds up to ten rows, one per process family, for one metric. Families are ranked by
        /// the sum of their measured values, and each row carries its action eligibility and
        /// protection reason. With secondary set, each row also gets a process_gpu_pct reading
        /// summed the same way.
        /// </summary>
        private List<WhoRow> Rows(
            DashboardSnapshot s,
            string metric,
            Dictionary<ProcessKey, double> values,
            DateTime at,
            string source,
            Dictionary<ProcessKey, double> secondary = null) {
            var rows = new List<WhoRow>();
            var m = s.Reading;
            // Without both a process report and a plan there are no rows.
            if (m == null || m.WhoReport == null || m.WhoPlan == null) return rows;
            // Rows are Stale when the process data is over 30 s older than the snapshot; a
            // MinValue time always counts as stale.
            var stale = (s.ObservedUtc - at).TotalSeconds > DiskStaleSeconds;
            // Only families with at least one measured process are ranked; ties sort by family
            // name with ordinal comparison, and only the first ten are kept.
            foreach (var group in m.WhoReport.All.GroupBy(x => x.Family)
                .Where(g => g.Any(x => values.ContainsKey(new ProcessKey(x.Pid, x.Created))))
                .OrderByDescending(g => g.Select(x => new ProcessKey(x.Pid, x.Created)).Distinct().Where(values.ContainsKey).Sum(k => values[k]))
                .ThenBy(g => g.Key, StringComparer.Ordinal).Take(10)) {
                var procs = group.GroupBy(x => new ProcessKey(x.Pid, x.Created)).Select(x => x.First()).ToArray();
                var identities = procs.Select(x => new ProcessKey(x.Pid, x.Created)).ToArray();
                var measured = identities.Where(values.ContainsKey).ToArray();
                if (measured.Length == 0) continue;
                // Known when every process in the family was measured; Partial when only some
                // were.
                DataQuality quality = stale ? DataQuality.Stale : measured.Length == identities.Length ? DataQuality.Known : DataQuality.Partial;
                var rowMetrics = new List<MetricReading> { new MetricReading(metric, measured.Sum(k => values[k]), quality, at, s.CollectorGeneration, source, group.Key, "") };
                if (secondary != null) {
                    var secondaryMeasured = identities.Where(secondary.ContainsKey).ToArray();
                    // The GPU reading is Unavailable when no process in the family has a GPU
                    // value, and follows the same Stale, Known and Partial rule otherwise.
                    rowMetrics.Add(new MetricReading("process_gpu_pct", secondaryMeasured.Length == 0 ? (double?)null : secondaryMeasured.Sum(k => secondary[k]), secondaryMeasured.Length == 0 ? DataQuality.Unavailable : stale ? DataQuality.Stale : secondaryMeasured.Length == identities.Length ? DataQuality.Known : DataQuality.Partial, at, s.CollectorGeneration, "gpu-engine", group.Key, ""));
                }
                // Plan items are matched by pid and creation time, with a missing creation time
                // matched as 0; a process not in the plan gives a null item.
                var items = identities.Select(k => m.WhoPlan.Items.FirstOrDefault(x => x.Pid == k.Pid && x.Created == (k.CreationFileTimeUtc ?? 0L))).ToArray();
                bool rightsUnknown = false, ownerBlocked = false; string richReason = null;
                // The first non-null reason among the family's processes becomes the row's reason,
                // while the two flags collect across all of them.
                foreach (var item in items) { bool blockedRight, blockedOwner; string reason = CurrentReason(item, m.WhoReport, out blockedRight, out blockedOwner); rightsUnknown |= blockedRight; ownerBlocked |= blockedOwner; if (richReason == null && reason != null) richReason = reason; }
                // An explicit user mark decides; only when none is set does the default-kept rule
                // apply.
                bool userKept = FamilyMarks.User(group.Key) == "keep" || (FamilyMarks.User(group.Key) == null && FamilyMarks.DefaultKept(group.Key));
                bool builtin = FamilyMarks.Builtin(group.Key) || items.Any(x => x != null && KillPlanner.RefusalShort(x.Name, x.Pid, 0) != null);
                bool admin = items.Any(x => x != null && x.Admin);
                // A family can be closed softly only with no reason, known rights, fresh data and
                // at least one process with visible windows.
                bool closable = richReason == null && !rightsUnknown && !stale && items.Any(x => x != null && x.Windows > 0);
                // Eligibility is chosen in order: any admin process gives NeedsAdmin, then a
                // reason gives Protected, then closable gives AllowedSoft, and otherwise
                // NoVisibleWindow.
                rows.Add(new WhoRow("family:" + group.Key, group.Key, group.Key, identities, rowMetrics, quality, at, s.CollectorGeneration,
                    admin ? ActionEligibility.NeedsAdmin : richReason != null ? ActionEligibility.Protected : closable ? ActionEligibility.AllowedSoft : ActionEligibility.NoVisibleWindow,
                    userKept, builtin, ownerBlocked, closable, richReason, richReason == null && !rightsUnknown && !stale && !admin && items.Any(x => x != null && x.Skip == null)));
            }
            // The final order is by the primary value, with missing values last, then by row key.
            return rows.OrderByDescending(x => x.Metrics[0].Value ?? double.MinValue).ThenBy(x => x.RowKey, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Fills a new snapshot from the monitor reading m and the published memory snapshot mem;
        /// either may be null. Project runs last because it reads every field filled here, and it
        /// sets s.Reason from the winning cause.
        /// </summary>
        public DashboardSnapshot Build(Config cfg, MonitorReading m, Snapshot mem, DateTime now, long collectorGeneration = 0) {
            // The sequence number comes from an atomic increment; the monotonic stamp comes from
            // Stopwatch.
            var s = new DashboardSnapshot(Interlocked.Increment(ref sequence), collectorGeneration, now, System.Diagnostics.Stopwatch.GetTimestamp());
            s.BatteryExpected = BatteryReader.Presence; s.Reading = m; s.MemorySource = mem;
            if (cfg != null) { s.Memory.WarnPct = cfg.WarnPct; s.Memory.CritPct = cfg.CritPct; s.Memory.ClearPct = cfg.ClearPct; s.Memory.ClearMinutes = cfg.ClearMinutes; }
            // activeSince starts the grace period in which a source that never succeeded counts as
            // Collecting rather than Unavailable.
            DateTime activeSince = m == null ? now : m.Fresh.ActiveSince;
            // The commit signal is used only when the published snapshot is not from the future
            // and has a positive limit. Its stale limit is 3 × SampleSeconds but at least 8 s, so
            // the default of 10 gives 30 s.
            if (mem != null && mem.At <= now && mem.S.LimitGiB > 0) {
                s.Memory.CommitSignal = Fast(mem.S.Pct, mem.At, activeSince, now, "published:AlarmState", Math.Max(8, 3 * (cfg == null ? 10 : cfg.SampleSeconds)));
                s.Memory.Smooth = mem.Smooth; s.Memory.CommitAlarm = mem.Lv;
                // The commit alarm counts only when the signal is Valid and every input is in
                // range; otherwise Project passes -1 for it.
                s.Memory.CommitAlarmKnown = s.Memory.CommitSignal.State == MetricState.Valid && mem.S.Pct >= 0 && mem.S.Pct <= 100 && mem.S.CommitGiB >= 0 && mem.S.CommitGiB <= mem.S.LimitGiB && !double.IsNaN(mem.Smooth) && !double.IsInfinity(mem.Smooth) && mem.Lv >= 0 && mem.Lv <= Level.Critical;
            }
            if (m != null) {
                s.Cpu = Fast(m.CpuPct, m.Fresh.LastOk("cpu"), activeSince, now, "pdh:cpu", 8);
                s.CpuName = m.CpuName ?? "";
                s.Battery = m.Battery;
                s.CpuTemperature = Fast(m.CpuTempC, m.Fresh.LastOk("cputemp"), activeSince, now, "acpi:thermal", 8);
                // No temperature has arrived yet but the monitor left a note, so the value is
                // shown as Unavailable rather than still Collecting.
                if (s.CpuTemperature.State == MetricState.Collecting && !string.IsNullOrEmpty(m.CpuTempNote)) s.CpuTemperature.State = MetricState.Unavailable;
            }
            Sample raw = default(Sample); bool have = false; DateTime basis = DateTime.MinValue; double staleAfter = FastStaleSeconds;
            // Live memory from the monitor is preferred; the published snapshot is the fallback.
            if (m != null && m.MemOk) { raw = m.Mem; have = true; basis = m.Fresh.LastOk("mem"); }
            else if (mem != null) {
                raw = mem.S; have = true; basis = mem.At;
                // The fallback gets a wider stale limit: 3 × SampleSeconds with a floor of 8 s.
                // For example, SampleSeconds 5 gives 15 s, and no config gives 3 × 2 = 6, raised
                // to 8.
                staleAfter = Math.Max(FastStaleSeconds, 3d * (cfg == null ? 2 : Math.Max(1, cfg.SampleSeconds)));
            }
            if (have) {
                double total = raw.TotalGiB * Units.Gb, avail = raw.AvailGiB * Units.Gb;
                s.Memory.TotalBytes = total; s.Memory.AvailBytes = avail;
                // Physical use is Unavailable unless the total is positive and the available
                // amount is finite and between 0 and the total.
                if (total <= 0 || double.IsNaN(total) || double.IsInfinity(total) || double.IsNaN(avail) || double.IsInfinity(avail) || avail < 0 || avail > total)
                    s.Memory.UsedPct = new MetricValue { State = MetricState.Unavailable, ErrorCode = "ram-range", ObservedUtc = basis, Source = "GlobalMemoryStatusEx" };
                else s.Memory.UsedPct = Fast(100 * (total - avail) / total, basis, activeSince, now, "GlobalMemoryStatusEx", staleAfter);
                s.Memory.CommitPct = raw.Pct; s.Memory.CommitBytes = raw.CommitGiB * Units.Gb; s.Memory.LimitBytes = raw.LimitGiB * Units.Gb;
                // The raw commit value is used only with a finite positive limit, commit within
                // the limit and a percent from 0 to 100.
                s.Memory.CurrentCommit = raw.LimitGiB > 0 && !double.IsInfinity(raw.LimitGiB) && raw.CommitGiB >= 0 && raw.CommitGiB <= raw.LimitGiB && raw.Pct >= 0 && raw.Pct <= 100
                    ? Fast(raw.Pct, basis, activeSince, now, "published:raw-commit", staleAfter) : new MetricValue { State = MetricState.Unavailable, ErrorCode = "commit-range" };
            } else s.Memory.UsedPct = new MetricValue { State = MetricState.Collecting };
            BuildGpus(s, m, now, activeSince);
            if (m != null) {
                var diskOk = m.Fresh.LastOk("sysdisk");
                var disk = new DiskMetric { Root = m.SystemRoot, TotalBytes = m.SystemTotalBytes, FreeBytes = m.SystemFreeBytes, ObservedUtc = diskOk };
                // Disk space that has never been read is Collecting for 30 s after activeSince,
                // then Unavailable. A NaN total also fails the check that follows, because !(x >
                // 0) is true for NaN.
                if (diskOk == DateTime.MinValue) disk.State = (now - activeSince).TotalSeconds > DiskStaleSeconds ? MetricState.Unavailable : MetricState.Collecting;
                else if (!(m.SystemTotalBytes > 0) || double.IsInfinity(m.SystemTotalBytes) || double.IsNaN(m.SystemFreeBytes) || double.IsInfinity(m.SystemFreeBytes) || m.SystemFreeBytes < 0 || m.SystemFreeBytes > m.SystemTotalBytes)
                    disk.State = MetricState.Unavailable;
                else disk.State = (now - diskOk).TotalSeconds > DiskStaleSeconds ? MetricState.Stale : MetricState.Valid;
                s.SystemDisk = disk;
            }
            if (cfg != null && (m != null || mem != null)) {
                string detail, why;
                // StatusOf returns the status level and its explanation; the explanation is kept
                // only for level 1 or higher.
                int level = MiniForm.StatusOf(m, mem, cfg, now, out detail, out why);
                s.Reason = level >= 1 ? why : "";
            }
            Project(s, now);
            return s;
        }

        /// <summary>
        /// Derives the per-resource states, the overall level and the reason text from the snapshot
        /// fields filled by Build. It also updates CPU deltas, the member projection, the row cache
        /// and graph history.
        /// </summary>
        private void Project(DashboardSnapshot s, DateTime now) {
            var m = s.Reading; long gen = s.CollectorGeneration;
            // Runs first so processCpu matches this reading before any rows are built.
            UpdateCpu(m, gen);
            var members = m == null ? null : m.WhoMembers;
            var identity = m == null ? DataQuality.Collecting : m.WhoIdentityQuality;
            // When the reading carries no member list, one is built from the report and reused
            // while the same report object arrives; denied processes make the identity Partial.
            if (members == null && m != null && m.WhoReport != null) {
                if (!ReferenceEquals(cachedMembersReport, m.WhoReport)) {
                    cachedMembersReport = m.WhoReport;
                    cachedMembers = ImmutableWhoMembers.FromReport(m.WhoReport);
                }
                members = cachedMembers;
                identity = m.WhoReport.Denied == 0 ? DataQuality.Known : DataQuality.Partial;
            }
            // Timing overrides the identity quality: no process time gives Collecting, and data
            // older than 30 s gives Stale.
            if (m == null || m.WhoObservedUtc == DateTime.MinValue) identity = DataQuality.Collecting;
            else if ((now - m.WhoObservedUtc).TotalSeconds > DiskStaleSeconds) identity = DataQuality.Stale;
            s.SetWhoMembersProjection(members ?? ImmutableWhoMembers.Empty, identity,
                m == null || m.WhoObservedUtc == DateTime.MinValue ? default(DateTime?) : m.WhoObservedUtc, gen);

            var whoChecked = m == null ? DateTime.MinValue : m.WhoObservedUtc;
            var gpuChecked = m == null ? DateTime.MinValue : m.Fresh.LastOk("gpuproc");
            var gpuValuesAt = m == null || m.GpuProcs == null ? DateTime.MinValue : m.GpuProcs.Utc;
            bool whoStale = (now - whoChecked).TotalSeconds > DiskStaleSeconds;
            bool gpuStale = (now - gpuChecked).TotalSeconds > DiskStaleSeconds;
            // The saved family marks are part of the cache key because row eligibility depends on
            // them.
            string marks = UserState.Get("FamilyMarks", "");
            if (!whoCacheReady || !ReferenceEquals(whoCacheReport, m == null ? null : m.WhoReport) || !ReferenceEquals(whoCachePlan, m == null ? null : m.WhoPlan)
                || !ReferenceEquals(whoCacheGpu, m == null ? null : m.GpuProcs) || whoCacheEpoch != gen || whoCacheStamp != (m == null ? 0 : m.WhoMonotonic)
                || whoCacheAt != whoChecked || gpuCacheAt != gpuChecked || gpuCacheValueAt != gpuValuesAt || whoCacheStale != whoStale || gpuCacheStale != gpuStale || whoCacheMarks != marks) {
                var gpuValues = new Dictionary<ProcessKey, double>();
                // Per-process GPU values are used only while that source succeeded within
                // DiskStaleSeconds. The year check keeps ToFileTimeUtc from throwing on a time
                // before 1601.
                if (m != null && m.GpuProcs != null && m.GpuProcs.Utc.Year >= 1601 && m.WhoReport != null && m.Fresh.LastOk("gpuproc") != DateTime.MinValue &&
                    (now - m.Fresh.LastOk("gpuproc")).TotalSeconds <= DiskStaleSeconds)
                    foreach (var x in m.WhoReport.All)
                        if (x.Created > 0 && x.Created <= m.GpuProcs.Utc.ToFileTimeUtc() && m.GpuProcs.All.TryGetValue(x.Pid, out var use) && !double.IsNaN(use.Pct) && !double.IsInfinity(use.Pct))
                            gpuValues[new ProcessKey(x.Pid, x.Created)] = use.Pct;
                // Private commit bytes per process identity, with the same first-entry rule as
                // UpdateCpu.
                var privateValues = m == null || m.WhoReport == null ? new Dictionary<ProcessKey, double>() : m.WhoReport.All.Where(x => x.Created > 0).GroupBy(x => new ProcessKey(x.Pid, x.Created)).ToDictionary(x => x.Key, x => (double)x.First().Private);
                memoryRowsCache = SnapshotValues.Freeze(Rows(s, "private_commit_bytes", privateValues, whoChecked, "PrivateUsage"));
                cpuRowsCache = SnapshotValues.Freeze(Rows(s, "process_cpu_pct", processCpu, whoChecked, "process-times/monotonic/logical-cores"));
                gpuRowsCache = SnapshotValues.Freeze(Rows(s, "process_gpu_pct", gpuValues, m == null ? whoChecked : m.Fresh.LastOk("gpuproc"), "gpu-engine"));
                // The temperature list ranks families by CPU and adds GPU use as a second reading.
                tempRowsCache = SnapshotValues.Freeze(Rows(s, "process_cpu_pct", processCpu, whoChecked, "process-times/monotonic/logical-cores", gpuValues));
                gpuValuesCache = gpuValues;
                whoCacheReport = m == null ? null : m.WhoReport; whoCachePlan = m == null ? null : m.WhoPlan; whoCacheGpu = m == null ? null : m.GpuProcs;
                whoCacheEpoch = gen; whoCacheStamp = m == null ? 0 : m.WhoMonotonic; whoCacheAt = whoChecked; gpuCacheAt = gpuChecked; gpuCacheValueAt = gpuValuesAt; whoCacheStale = whoStale; gpuCacheStale = gpuStale; whoCacheMarks = marks; whoCacheReady = true;
            }
            // Builds one ResourceState from a primary reading, counters, series, level, cause and
            // rows. A cause exists only when the level is above 0 and a cause reading was given.
            Func<ResourceKey, MetricReading, IEnumerable<MetricReading>, IEnumerable<GraphSeries>, int, string, MetricReading, IReadOnlyList<WhoRow>, string, ResourceState> resource = (key, primary, counters, series, level, causeKey, causeValue, rows, whoMetric) => {
                string displayName = "";
                // A disk-health cause gets a display name built from the disk in the health report
                // whose key matches the cause's scope.
                if (causeKey == "disk_health" && m != null && m.Health != null && causeValue != null) {
                    var disk = m.Health.Disks.FirstOrDefault(x => x.Key == causeValue.ScopeKey);
                    if (disk != null) displayName = string.Format(CultureInfo.GetCultureInfo("ru-RU"), "диск {0}: {1}", disk.Number, DiskHealthReader.Verdict(disk));
                }
                var cause = level > 0 && causeValue != null ? new CauseReading(causeKey, key, (DisplayLevel)level, causeValue, causeValue.SourceKey + "|" + causeValue.ScopeKey, displayName) : null;
                // The list is ready only when no process was denied and, for CPU and temperature,
                // every process has a CPU delta, or, for graphics, a GPU value; memory needs only
                // the report.
                bool whoReady = m != null && m.WhoReport != null && m.WhoReport.Denied == 0 && (key == ResourceKey.Memory ||
                    ((key == ResourceKey.Cpu || key == ResourceKey.Temperature) && processCpu.Count == m.WhoReport.All.Count) ||
                    (key == ResourceKey.Graphics && gpuValuesCache.Count == m.WhoReport.All.Count));
                // With rows, the state is Stale, Ready or Partial. Without rows, disk and network
                // are Unavailable, an empty ready report is Empty, CPU or temperature with no
                // deltas yet are Collecting, and the rest are Unavailable.
                WhoListState whoState = rows.Count > 0 ? (rows.Any(x => x.Quality == DataQuality.Stale) ? WhoListState.Stale : whoReady ? WhoListState.Ready : WhoListState.Partial) :
                    key == ResourceKey.Disk || key == ResourceKey.Network ? WhoListState.Unavailable : m != null && m.WhoReport != null && m.WhoReport.All.Count == 0 && whoReady ? WhoListState.Empty :
                    (key == ResourceKey.Cpu || key == ResourceKey.Temperature) && (m != null && m.WhoReport != null && processCpu.Count == 0) ? WhoListState.Collecting : WhoListState.Unavailable;
                return new ResourceState(key, primary.Quality, LevelOf(level), primary, counters, series, whoState, whoMetric, rows, whoReady, "", cause);
            };
            var memoryRead = ReadMetric("physical_used_pct", s.Memory.UsedPct, gen, "physical");
            // The RAM level uses the configured warn and critical percents, held through the
            // hysteresis.
            int memoryLevel = Held("ram", s.Memory.UsedPct, s, s.Memory.WarnPct, s.Memory.CritPct, true, true);
            var memoryCommit = ReadMetric("commit_pct", s.Memory.CurrentCommit, gen, "commit");
            int commitAlarm = s.Memory.CommitAlarmKnown ? (int)s.Memory.CommitAlarm : -1;
            // Commit becomes the cause only when its alarm is strictly above the RAM level. For
            // example, RAM level 1 and commit alarm 2 give level 2 with the commit_reserve cause.
            bool commitWins = commitAlarm > memoryLevel;
            var memory = resource(ResourceKey.Memory, memoryRead, new[] {
                Counter("physical_used_bytes", s.Memory.TotalBytes - s.Memory.AvailBytes, s.Memory.UsedPct, gen, "physical"),
                Counter("physical_total_bytes", s.Memory.TotalBytes, s.Memory.UsedPct, gen, "physical"),
                Counter("physical_avail_bytes", s.Memory.AvailBytes, s.Memory.UsedPct, gen, "physical"),
                Counter("commit_reserve_bytes", s.Memory.LimitBytes - s.Memory.CommitBytes, s.Memory.CurrentCommit, gen, "commit")
            }, new[] { Remember(memoryRead, now, FastStaleSeconds) }, Math.Max(memoryLevel, commitAlarm), commitWins ? "commit_reserve" : "physical_memory", commitWins ? memoryCommit : memoryRead, memoryRowsCache, "private_commit_bytes");
            var cpuLoad = ReadMetric("cpu_load_pct", s.Cpu, gen, "all-logical-cores");
            // CPU load warns at 95 %; a critical threshold of double.MaxValue cannot be reached by
            // load alone.
            int cpuLevel = Held("cpu", s.Cpu, s, 95, double.MaxValue, true, true);
            var platform = m == null ? null : Raw(PlatformText.Severity(m.Platform), m.Fresh.LastOk("platform"), "pdh:platform", now, DiskStaleSeconds);
            // The platform thermal severity counts only when the platform reading is Valid within
            // DiskStaleSeconds, and it wins the cause only when strictly above the load level.
            int thermal = platform != null && platform.State == MetricState.Valid ? PlatformText.Severity(m.Platform) : -1;
            bool thermalCause = thermal > cpuLevel;
            var thermalRead = ReadMetric("cpu_thermal_state", platform, gen, "ACPI-platform");
            cpuLevel = Math.Max(cpuLevel, thermal);
            // A zero value that only carries the platform reading's time and state, used as the
            // basis for the frequency counter.
            var platformQuality = m == null ? null : Raw(0, m.Fresh.LastOk("platform"), "pdh:platform", now, DiskStaleSeconds);
            var cpuCounters = new[] {
                cpuLoad,
                Counter("cpu_frequency_ghz_approx", m == null ? double.NaN : m.Platform.CurrentGHz, platformQuality, gen, "platform"),
                Counter("cpu_logical_threads", m == null || m.Threads <= 0 ? double.NaN : m.Threads, s.Cpu, gen, "all-logical-cores")
            };
            var cpu = resource(ResourceKey.Cpu, cpuLoad, cpuCounters, new[] { Remember(cpuLoad, now, FastStaleSeconds) }, cpuLevel, thermalCause ? "cpu_thermal_limit" : "cpu_load", thermalCause ? thermalRead : cpuLoad, cpuRowsCache, "process_cpu_pct");

            // The headline GPU is the one with the highest valid load, or the first GPU when none
            // is valid.
            var cards = s.Gpus.Where(x => x.Load.State == MetricState.Valid).OrderByDescending(x => x.Load.Value).ToArray();
            var card = cards.FirstOrDefault() ?? s.Gpus.FirstOrDefault();
            var load = ReadMetric("gpu_load_pct", card == null ? null : card.Load, gen, card == null ? "" : card.AdapterKey);
            var gpuSeries = s.Gpus.Select(x => Remember(ReadMetric("gpu_load_pct", x.Load, gen, x.AdapterKey), now, FastStaleSeconds)).ToArray();
            // Memory counters come from that GPU's raw reading; shared-memory adapters give NaN,
            // so those counters are Unavailable.
            var gpu = m == null || card == null ? null : m.Gpus.FirstOrDefault(x => x.Luid == card.AdapterKey);
            var gpuCounters = new[] {
                load,
                Counter("gpu_dedicated_used_bytes", gpu == null || gpu.SharedMemory ? double.NaN : gpu.MemUsedGiB * Units.Gb, card == null ? null : card.Load, gen, load.ScopeKey),
                Counter("gpu_dedicated_total_bytes", gpu == null || gpu.SharedMemory ? double.NaN : gpu.MemTotalGiB * Units.Gb, card == null ? null : card.Load, gen, load.ScopeKey),
                ReadMetric("gpu_temp_c", card == null ? null : card.Temperature, gen, load.ScopeKey)
            };
            // Graphics level 0 needs a Known load. Each GPU temperature then raises the level
            // through the hysteresis at 80 and 90, and on a tie above 0 the hotter GPU wins.
            int graphicsLevel = load.Quality == DataQuality.Known ? 0 : -1; MetricReading hotGpu = null;
            foreach (var x in s.Gpus) { int held = Held("temp|" + x.AdapterKey, x.Temperature, s, 80, 90, false, false); var reading = ReadMetric("gpu_temp_c", x.Temperature, gen, x.AdapterKey); if (held > graphicsLevel || (held == graphicsLevel && held > 0 && (hotGpu == null || reading.Value > hotGpu.Value))) { graphicsLevel = held; hotGpu = reading; } }
            var graphics = resource(ResourceKey.Graphics, load, gpuCounters, gpuSeries, graphicsLevel, "gpu_hot", hotGpu, gpuRowsCache, "process_gpu_pct");
            // Trailing slashes are trimmed so a root like "C:\" becomes the "C:" key used to look
            // up DiskBusy.
            string diskKey = (s.SystemDisk.Root ?? "").TrimEnd('\\', '/');
            var diskBusy = ReadMetric("disk_busy_pct", Raw(m != null && m.DiskBusy.TryGetValue(diskKey, out var busy) ? busy : double.NaN,
                m == null ? DateTime.MinValue : m.Fresh.LastOk("diskact"), "pdh:physical-disk", now, FastStaleSeconds), gen, diskKey);
            var freeBytes = Raw(s.SystemDisk.FreeBytes, s.SystemDisk.ObservedUtc, "GetDiskFreeSpaceEx", now, DiskStaleSeconds);
            double freePercent = s.SystemDisk.TotalBytes > 0 ? 100.0 * s.SystemDisk.FreeBytes / s.SystemDisk.TotalBytes : double.NaN;
            // Free-space severity applies only when the free-bytes value is Valid.
            int diskLevel = freeBytes.State == MetricState.Valid ? SystemMonitor.FreeSeverity(freePercent) : -1;
            var diskFree = ReadMetric("disk_free_bytes", freeBytes, gen, diskKey);
            MetricReading healthRead = null;
            // Each disk's health turns Stale after 180 s, and Effective gets both the severity and
            // that staleness. A disk becomes the cause only when strictly worse, so ties keep the
            // free-space cause or the earlier disk key.
            if (m != null && m.Health != null) foreach (var disk in m.Health.Disks.OrderBy(x => x.Key, StringComparer.Ordinal)) if (disk.Health != null && m.Fresh.LastOk("health:" + disk.Key) != DateTime.MinValue) { var h = Raw(disk.Severity, m.Fresh.LastOk("health:" + disk.Key), "NVMe-health", now, 180); int effective = MonitorView.Effective(disk.Severity, h.State != MetricState.Valid); if (effective > diskLevel) { diskLevel = effective; healthRead = ReadMetric("disk_health_state", h, gen, disk.Key); } }
            var disk2 = resource(ResourceKey.Disk, diskBusy, new[] { diskFree, Counter("disk_total_bytes", s.SystemDisk.TotalBytes, freeBytes, gen, diskKey), Missing("disk_read_bps", gen, diskKey), Missing("disk_write_bps", gen, diskKey) }, new[] { Remember(diskBusy, now, FastStaleSeconds) }, diskLevel, healthRead == null ? "disk_free" : "disk_health", healthRead ?? diskFree, new List<WhoRow>(), "process_file_rw_bps");

            // Byte rates are multiplied by 8 to give bits per second.
            var rx = Raw(m == null ? double.NaN : m.NetRxBps * 8, m == null ? DateTime.MinValue : m.Fresh.LastOk("net"), "pdh:network-filtered", now, FastStaleSeconds);
            var tx = Raw(m == null ? double.NaN : m.NetTxBps * 8, m == null ? DateTime.MinValue : m.Fresh.LastOk("net"), "pdh:network-filtered", now, FastStaleSeconds);
            var networkRx = ReadMetric("net_rx_bits_ps", rx, gen, "filtered-physical-adapters");
            var networkTx = ReadMetric("net_tx_bits_ps", tx, gen, "filtered-physical-adapters");
            // Network has no alarm: level 0 when receive is Known, otherwise none, and never a
            // cause.
            var net = resource(ResourceKey.Network, networkRx, new[] { networkRx, networkTx, Missing("established_tcp_count", gen, "process") }, new[] { Remember(networkRx, now, FastStaleSeconds), Remember(networkTx, now, FastStaleSeconds) }, networkRx.Quality == DataQuality.Known ? 0 : -1, "", null, new List<WhoRow>(), "established_tcp_count");

            var temperatures = new List<MetricReading> { ReadMetric("platform_temp_c", s.CpuTemperature, gen, "ACPI-platform") };
            temperatures.AddRange(s.Gpus.Select(g => ReadMetric("gpu_temp_c", g.Temperature, gen, g.AdapterKey)));
            // The headline temperature is the highest Known value; ties prefer the platform
            // sensor, then scope order. With none Known, the platform reading is used.
            var primaryTemp = temperatures.Where(x => x.Quality == DataQuality.Known && x.Value.HasValue)
                .OrderByDescending(x => x.Value.Value).ThenBy(x => x.MetricKey == "platform_temp_c" ? 0 : 1).ThenBy(x => x.ScopeKey, StringComparer.Ordinal).FirstOrDefault() ?? temperatures.First();
            int tempLevel = -1; MetricReading hotTemp = null;
            // Platform thresholds are 85 and 95, GPU thresholds 80 and 90; at an equal level of 0
            // or more, the hotter reading wins.
            foreach (var t in temperatures) { double? c = t.Value; var raw = Raw(c ?? double.NaN, t.ObservedUtc ?? DateTime.MinValue, t.SourceKey, now, FastStaleSeconds); int held = Held("temp|" + t.ScopeKey, raw, s, t.MetricKey == "gpu_temp_c" ? 80 : 85, t.MetricKey == "gpu_temp_c" ? 90 : 95, false, false);
                if (held > tempLevel || (held == tempLevel && held >= 0 && (hotTemp == null || t.Value > hotTemp.Value))) { tempLevel = held; hotTemp = t; } }
            var tempSeries = temperatures.Select(x => Remember(x, now, FastStaleSeconds)).ToArray();
            // The peak covers only Known points still kept in history, so it is marked Partial
            // with the "partial-hour" scope.
            var historicalPeak = tempSeries.SelectMany(x => x.Points).Where(x => x.Value.HasValue && x.Quality == DataQuality.Known).Select(x => x.Value.Value).ToArray();
            // cpuCounters[1] is the approximate CPU frequency counter, shown again with the
            // temperatures.
            var tempCounters = new List<MetricReading>(temperatures) { new MetricReading("temperature_peak_hour_c", historicalPeak.Length == 0 ? (double?)null : historicalPeak.Max(), historicalPeak.Length == 0 ? DataQuality.Unavailable : DataQuality.Partial, historicalPeak.Length == 0 ? (DateTime?)null : now, gen, "observed-history", "partial-hour", ""), Missing("motherboard_temp_c", gen, "motherboard"), cpuCounters[1] };
            var temp = resource(ResourceKey.Temperature, primaryTemp, tempCounters, tempSeries, tempLevel, hotTemp != null && hotTemp.MetricKey == "gpu_temp_c" ? "gpu_hot" : "platform_hot", hotTemp, tempRowsCache, "process_cpu_pct");
            var resources = new List<ResourceState> { memory, cpu, graphics, disk2, net, temp };
            // The overall cause is the resource with the highest level that has a cause; ties go
            // to the lowest ResourceKey value.
            var state = resources.Where(x => x.Level.HasValue && x.Cause != null).OrderByDescending(x => x.Level.Value).ThenBy(x => (int)x.Key).FirstOrDefault();
            // Without Valid RAM and CPU values, the overall level is null and its quality Stale.
            bool hasFact = s.Memory.UsedPct.State == MetricState.Valid && s.Cpu.State == MetricState.Valid;
            DisplayLevel? overallLevel = state != null ? state.Level : hasFact ? DisplayLevel.Normal : (DisplayLevel?)null;
            s.SetResourceProjection(resources, new Overall(overallLevel, hasFact ? DataQuality.Known : DataQuality.Stale, state == null ? null : state.Cause));
            // A disk-health cause takes its text from the worst health-source reason; every other
            // cause uses CauseText.
            if (state != null && state.Cause.CauseKey == "disk_health" && m != null) { MonitorView.WorstOf(m, now, key => key.StartsWith("health:", StringComparison.Ordinal), out _, out _, out string reason); s.Reason = UiText.Reason(reason); }
            else s.Reason = state == null ? "" : CauseText(state.Cause);
        }
        /// <summary>
        /// Builds the user-facing line for a cause from its live value, rounded to a whole number.
        /// It returns an empty string when there is no cause, no value, or an unknown cause key.
        /// </summary>
        internal static string CauseText(CauseReading cause) {
            if (cause == null || cause.LiveValue == null || !cause.LiveValue.Value.HasValue) return "";
            string value = Math.Round(cause.LiveValue.Value.Value).ToString("0", CultureInfo.CurrentCulture);
            switch (cause.CauseKey) {
                case "physical_memory": return cause.Level == DisplayLevel.Critical ? UiText.T("Памяти почти не осталось: занято ", "Memory is almost full: ") + value + UiText.T(" %", "% in use") : UiText.T("Память заполнена на ", "Memory is ") + value + UiText.T(" %", "% full");
                case "commit_reserve": return UiText.T("Программы заняли почти весь запас памяти: ", "Programs are using most of the memory reserve: ") + value + UiText.T(" %", "%");
                case "cpu_load": return UiText.T("Процессор загружен на ", "CPU load is ") + value + UiText.T(" %", "%");
                case "cpu_thermal_limit": return UiText.Reason("частота снижена: перегрев");
                // Disk health uses the cause's stored reason and adds an out-of-date note when the
                // live value is Stale.
                case "disk_health": return UiText.Reason(cause.ExistingReason) + (cause.LiveValue.Quality == DataQuality.Stale ? " · " + UiText.T("Данные устарели", "Data is out of date") : "");
                case "platform_hot": return UiText.T("Платформа горячая: ", "The platform is hot: ") + value + " °C";
                case "gpu_hot": return UiText.T("Видеокарта горячая: ", "The graphics card is hot: ") + value + " °C";
                // Free space is in bytes; it is divided by Units.Gb and shown with one decimal
                // place.
                case "disk_free": return UiText.T("На диске мало места: свободно ", "Low disk space: ") + (cause.LiveValue.Value.Value / Units.Gb).ToString("0.0", CultureInfo.CurrentCulture) + UiText.T(" ГБ", " GB free");
                default: return "";
            }
        }
        /// <summary>
        /// Builds a value for a source that reports its last success time. Never succeeding gives
        /// Collecting, then Unavailable; otherwise the value is Valid or Stale by age.
        /// </summary>
        private static MetricValue Fast(double value, DateTime lastOk, DateTime activeSince, DateTime now, string source, double staleAfter) {
            var v = new MetricValue { Source = source };
            // A monitor restart must not advertise remembered LastOk as a fresh startup reading.
            if (lastOk == DateTime.MinValue) { v.State = (now - activeSince).TotalSeconds > staleAfter ? MetricState.Unavailable : MetricState.Collecting; return v; }
            v.ObservedUtc = lastOk; v.Value = value;
            // A non-finite value keeps its time but is Unavailable with error code "nan".
            if (double.IsNaN(value) || double.IsInfinity(value)) { v.State = MetricState.Unavailable; v.ErrorCode = "nan"; v.Value = double.NaN; return v; }
            v.State = (now - lastOk).TotalSeconds > staleAfter ? MetricState.Stale : MetricState.Valid;
            return v;
        }

        /// <summary>
        /// Reuses this build's metric for the adapter when it is present. Otherwise it creates a
        /// non-present entry with the remembered name, load and temperature, so the slot keeps its
        /// place.
        /// </summary>
        private GpuMetric Slot(string luid, DashboardSnapshot s, MonitorReading m, DateTime now, DateTime since) {
            var existing = s.Gpus.FirstOrDefault(x => x.AdapterKey == luid); if (existing != null) return existing;
            Dxgi.Adapter a; var gpu = new GpuMetric { AdapterKey = luid, Present = false };
            if (known.TryGetValue(luid, out a)) { gpu.DisplayName = a.Name; gpu.Vendor = VendorOf(a.Vendor); gpu.IsIntegrated = Integrated(a); }
            gpu.Load = Remembered(lastLoad, luid, now, since); gpu.Temperature = Remembered(lastTemp, luid, now, since);
            return gpu;
        }
        private MetricValue Remembered(Dictionary<string, KeyValuePair<double, DateTime>> map, string luid, DateTime now, DateTime since) {
            // Without a cached value, the result is Collecting until FastStaleSeconds after since,
            // then Unavailable. A cached value goes through Fast with its own time and turns Stale
            // as it ages.
            KeyValuePair<double, DateTime> p; if (!map.TryGetValue(luid, out p)) return new MetricValue { State = (now - since).TotalSeconds > FastStaleSeconds ? MetricState.Unavailable : MetricState.Collecting };
            return Fast(p.Key, p.Value, since, now, "cache", FastStaleSeconds);
        }

        private GpuMetric Metric(Dxgi.Adapter a, MonitorReading m, DateTime now, DateTime since) {
            var g = new GpuMetric { AdapterKey = a.Luid, DisplayName = a.Name, Vendor = VendorOf(a.Vendor), IsIntegrated = Integrated(a) };
            // Readings are matched by LUID, and an empty LUID never matches.
            var reading = m.Gpus.FirstOrDefault(x => x.Luid == a.Luid && x.Luid.Length > 0);
            if (reading != null) {
                // Only a measured, finite load from 0 to 100 updates the cache, stamped with the
                // reading time.
                if (reading.LoadMeasured && !double.IsNaN(reading.LoadPct) && !double.IsInfinity(reading.LoadPct) && reading.LoadPct >= 0 && reading.LoadPct <= 100)
                    lastLoad[a.Luid] = new KeyValuePair<double, DateTime>(reading.LoadPct, m.Utc);
                // A temperature is cached only when its source succeeded exactly at this reading's
                // time, meaning it is new in this reading.
                bool tempFresh = !double.IsNaN(reading.TempC) && m.Fresh.LastOk("gpu:" + reading.Key) == m.Utc;
                if (tempFresh) lastTemp[a.Luid] = new KeyValuePair<double, DateTime>(reading.TempC, m.Utc);
                g.ProcessCoverageKnown = m.GpuTop != null && m.GpuTop.ContainsKey(reading.Key);
                if (!reading.SharedMemory) { g.DedicatedUsedBytes = reading.MemUsedGiB * Units.Gb; g.DedicatedTotalBytes = reading.MemTotalGiB * Units.Gb; }
            }
            // Both values come from the cache, so an adapter without a reading this time still
            // shows its last value as it ages.
            g.Load = Remembered(lastLoad, a.Luid, now, since); g.Load.Source = reading != null && reading.Nvidia ? "nvml/pdh" : "pdh:gpu3d";
            g.Temperature = Remembered(lastTemp, a.Luid, now, since); g.Temperature.Source = "nvml";
            // Without an NVIDIA reading, a temperature that never arrived is shown as Unavailable
            // rather than Collecting.
            if (g.Temperature.State == MetricState.Collecting && (reading == null || !reading.Nvidia)) g.Temperature.State = MetricState.Unavailable;
            return g;
        }

        /// <summary>
        /// Fills s.Gpus from the inventory and chooses the adapters shown in the two GPU positions.
        /// Before the inventory is known, both positions get placeholders and the method returns
        /// early.
        /// </summary>
        private void BuildGpus(DashboardSnapshot s, MonitorReading m, DateTime now, DateTime since) {
            if (m == null || !m.InventoryKnown) { s.Inventory = InventoryState.Collecting; s.Gpu1 = Placeholder(0); s.Gpu2 = Placeholder(1); return; }
            s.Inventory = m.InventoryOk ? InventoryState.Valid : InventoryState.Unavailable;
            var devices = Order(m.Inventory);
            // Every adapter seen is remembered, even from a failed inventory, so Slot can name it
            // later.
            foreach (var x in devices) known[x.Luid] = x;
            // First successful modern enumeration wins. Later order changes are ignored.
            if (!slotsFixed && m.InventoryOk) { slots.Clear(); slots.AddRange(devices.Take(2).Select(x => x.Luid)); inventoryCount = devices.Count; slotsFixed = true; SlotAssignments++; }
            // Each listed adapter gets a metric in inventory order, before the slots are resolved
            // against them.
            foreach (var device in devices) s.Gpus.Add(Metric(device, m, now, since));
            // Until the slots are fixed, the positions follow the current order, and the second
            // may be null.
            if (!slotsFixed) { s.Gpu1 = s.Gpus.Count > 0 ? s.Gpus[0] : Placeholder(0); s.Gpu2 = s.Gpus.Count > 1 ? s.Gpus[1] : null; return; }
            s.Gpu1 = slots.Count > 0 ? Slot(slots[0], s, m, now, since) : null;
            s.Gpu2 = slots.Count > 1 ? Slot(slots[1], s, m, now, since) : null;
            // The second position is empty only when fewer than two slots were fixed and the
            // inventory that fixed them had fewer than two adapters.
            s.SecondSlotEmpty = slots.Count < 2 && inventoryCount < 2;
        }
        /// <summary>
        /// Both positions get the same empty, non-present entry.
        /// </summary>
        private static GpuMetric Placeholder(int index) { return new GpuMetric { AdapterKey = "", Present = false }; }
    }
}
