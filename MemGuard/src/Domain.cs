/*
 * Holds the domain model for a resource-monitoring dashboard: immutable graph series, per-process
 * "who" rows, cause readings, per-resource states and an overall level, plus mutable metric
 * holders that collectors fill. DashboardSnapshot starts with one Collecting state per resource
 * key, then publishes its projections once: optionally the who-members map through
 * SetWhoMembersProjection, then the six resources and the overall result through
 * SetResourceProjection, which must come last. DisplayHysteresis sits apart as per-key state that
 * callers feed a sample at a time, so that a displayed severity rises at once but falls only after
 * a timed hold.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
namespace CynoRen.MemGuard {
/// <summary>
/// Null keys become empty strings, and the points pass through ImmutableGraphPoints.Copy so later
/// changes to the caller's sequence stay out of the series.
/// </summary>
sealed class GraphSeries {
    public string MetricKey { get; private set; }
    public string SourceKey { get; private set; }
    public string ScopeKey { get; private set; }
    public long SourceGeneration { get; private set; }
    public DataQuality Quality { get; private set; }
    public IReadOnlyList<GraphPoint> Points { get; private set; }
    public GraphSeries(string metricKey, string sourceKey, string scopeKey,
        long generation, DataQuality quality, IEnumerable<GraphPoint> points) {
        MetricKey = metricKey ?? ""; SourceKey = sourceKey ?? ""; ScopeKey = scopeKey ?? "";
        SourceGeneration = generation; Quality = quality;
        Points = ImmutableGraphPoints.Copy(points);
    }
    /// <summary>
    /// The cast requires Points to be the ImmutableGraphPoints built by the constructor; the new
    /// series takes its generation from the appended point and its quality from the caller, not
    /// from this series.
    /// </summary>
    internal GraphSeries Append(GraphPoint point, DateTime oldestUtc, DataQuality quality) {
        return new GraphSeries(MetricKey, SourceKey, ScopeKey, point.SourceGeneration, quality,
             ((ImmutableGraphPoints)Points).Append(point, oldestUtc));
    }
}
/// <summary>
/// The constructor derives the action flags from the members' identity and the protection flags, so
/// a row cannot claim an action its identity does not support.
/// </summary>
sealed class WhoRow {
    public string RowKey { get; private set; }
    public string FamilyKey { get; private set; }
    public string FullName { get; private set; }
    public IReadOnlyList<ProcessKey> Members { get; private set; }
    public IReadOnlyList<MetricReading> Metrics { get; private set; }
    public DataQuality Quality { get; private set; }
    public DateTime? ObservedUtc { get; private set; }
    public long SourceGeneration { get; private set; }
    public ActionEligibility Eligibility { get; private set; }
    public bool UserProtected { get; private set; }
    public bool HardProtected { get; private set; }
    public bool OwnerProtected { get; private set; }
    public bool CanSoft { get; private set; }
    public bool CanEnd { get; private set; }
    public string ProtectionReason { get; private set; }
    public WhoRow(string rowKey, string familyKey, string fullName,
        IEnumerable<ProcessKey> members, IEnumerable<MetricReading> metrics,
        DataQuality quality, DateTime? observedUtc, long generation,
        ActionEligibility eligibility, bool userProtected, bool hardProtected,
        bool ownerProtected, bool canSoft, string protectionReason,
        bool? canEnd = null) {
        if (string.IsNullOrEmpty(rowKey)) throw new ArgumentException("rowKey");
        RowKey = rowKey; FamilyKey = familyKey ?? ""; FullName = fullName ?? "";
        // Equal keys are deduplicated first; distinct keys that share a pid then collapse into one
        // ProcessKey with a null second part. For example, keys (40, A) and (40, B) become a
        // single member (40, null), and the row's quality is forced to Partial.
        var groups = (members ?? Enumerable.Empty<ProcessKey>()).Distinct().GroupBy(x => x.Pid).ToArray();
        bool duplicatePid = groups.Any(x => x.Count() > 1);
        Members = SnapshotValues.Freeze(groups.Select(x => x.Count() == 1 ? x.First()
            : new ProcessKey(x.Key, null)));
        if (duplicatePid) quality = DataQuality.Partial;
        Metrics = SnapshotValues.Freeze(metrics); Quality = quality;
        ObservedUtc = observedUtc; SourceGeneration = generation;
        UserProtected = userProtected; HardProtected = hardProtected;
        OwnerProtected = ownerProtected; ProtectionReason = protectionReason ?? "";
        // Stable identity needs no protection flag, at least one member, and every member
        // verified; an empty row can never act.
        bool stableIdentity = !userProtected && !hardProtected && !ownerProtected
            && Members.Count > 0 && Members.All(p => p.IsVerified);
        CanSoft = stableIdentity && canSoft && eligibility == ActionEligibility.AllowedSoft;
        // When canEnd is not given it follows the identity-checked CanSoft, not the caller's
        // canSoft.
        CanEnd = canEnd ?? CanSoft;
        // Without stable identity an AllowedSoft eligibility is shown as Unknown; any other
        // eligibility is kept as given.
        Eligibility = !stableIdentity && eligibility == ActionEligibility.AllowedSoft
            ? ActionEligibility.Unknown : eligibility;
    }
}
sealed class CauseReading {
    public string CauseKey { get; private set; }
    public ResourceKey Resource { get; private set; }
    public DisplayLevel Level { get; private set; }
    public MetricReading LiveValue { get; private set; }
    public string SourceIdentity { get; private set; }
    public string ExistingReason { get; private set; }
    public CauseReading(string causeKey, ResourceKey resource, DisplayLevel level,
        MetricReading value, string sourceIdentity, string existingReason = "") {
        // Null strings are stored as empty strings; the resource, level and live value are kept as
        // passed.
        ExistingReason = existingReason ?? ""; CauseKey = causeKey ?? ""; Resource = resource;
        Level = level; LiveValue = value; SourceIdentity = sourceIdentity ?? "";
    }
}
sealed class ResourceState {
    public ResourceKey Key { get; private set; }
    public DataQuality Quality { get; private set; }
    public DisplayLevel? Level { get; private set; }
    public MetricReading Primary { get; private set; }
    public IReadOnlyList<MetricReading> Counters { get; private set; }
    public IReadOnlyList<GraphSeries> Series { get; private set; }
    public WhoListState WhoState { get; private set; }
    public string WhoMetricKey { get; private set; }
    public IReadOnlyList<WhoRow> WhoRows { get; private set; }
    public bool CoverageComplete { get; private set; }
    public string CoverageReason { get; private set; }
    public CauseReading Cause { get; private set; }
    public ResourceState(ResourceKey key, DataQuality quality, DisplayLevel? level,
        MetricReading primary, IEnumerable<MetricReading> counters,
        IEnumerable<GraphSeries> series, WhoListState whoState, string whoMetricKey,
        IEnumerable<WhoRow> whoRows, bool coverageComplete, string coverageReason,
        CauseReading cause) {
        // Keys must lie in the Memory..Temperature range, which is the range the six canonical slots
        // cover.
        if (key < ResourceKey.Memory || key > ResourceKey.Temperature)
            throw new ArgumentOutOfRangeException("key");
        Key = key; Quality = quality; Level = level; Primary = primary;
        Counters = SnapshotValues.Freeze(counters);
        Series = SnapshotValues.Freeze(series);
        WhoState = whoState; WhoMetricKey = whoMetricKey ?? "";
        WhoRows = SnapshotValues.Freeze(whoRows); CoverageComplete = coverageComplete;
        CoverageReason = coverageReason ?? ""; Cause = cause;
    }
    /// <summary>
    /// Both arrays hold six entries indexed by the key's integer value, so the nth entry belongs to
    /// the nth key from Memory to Temperature. The primary reading carries no value and Collecting
    /// quality, and the row list is empty with a Collecting who-state.
    /// </summary>
    internal static ResourceState Collecting(ResourceKey key) {
        string[] primary = { "physical_used_pct", "cpu_load_pct",
            "gpu_load_pct", "disk_busy_pct", "net_rx_bits_ps",
            "platform_temp_c" };
        string[] metric = { "private_commit_bytes", "process_cpu_pct",
            "process_gpu_pct", "process_file_rw_bps", "established_tcp_count",
            "process_cpu_pct" };
        var primaryReading = new MetricReading(primary[(int)key], null, DataQuality.Collecting, null, 0, "", "", "");
        return new ResourceState(key, DataQuality.Collecting, null, primaryReading,
            null, null, WhoListState.Collecting, metric[(int)key], null, false, "", null);
    }
}
sealed class Overall {
    public DisplayLevel? Level { get; private set; }
    public DataQuality Quality { get; private set; }
    public CauseReading Cause { get; private set; }
    public Overall(DisplayLevel? level, DataQuality quality, CauseReading cause) {
        Level = level; Quality = quality; Cause = cause;
    }
    /// <summary>
    /// One shared instance with no level, used as the starting overall result of every snapshot.
    /// </summary>
    internal static readonly Overall Collecting = new Overall(null, DataQuality.Collecting, null);
}
sealed class MetricValue {
    public MetricState State;
    public double Value = double.NaN;
    public DateTime ObservedUtc = DateTime.MinValue;
    public string Source = "";
    public string ErrorCode = "";
    /// <summary>
    /// Only Valid or Stale states with a non-NaN value count as a number; an infinite value still
    /// counts.
    /// </summary>
    public bool HasNumber { get { return (State == MetricState.Valid || State == MetricState.Stale)
            && !double.IsNaN(Value); } }
}
sealed class GpuMetric {
    public bool IsIntegrated;
    public bool ProcessCoverageKnown;
    public string AdapterKey = "";
    public string DisplayName = "";
    public string Vendor = "";
    public bool Present = true;
    public MetricValue Load = new MetricValue();
    public MetricValue Temperature = new MetricValue();
    /// <summary>
    /// Byte figures stay NaN until a collector fills them, which readers must treat as unknown
    /// rather than zero.
    /// </summary>
    public double DedicatedUsedBytes = double.NaN;
    public double DedicatedTotalBytes = double.NaN;
}
sealed class DiskMetric {
    public MetricState State;
    public string Root = "";
    public double TotalBytes = double.NaN, FreeBytes = double.NaN;
    public DateTime ObservedUtc = DateTime.MinValue;
}
sealed class MemoryMetric {
    public Level CommitAlarm;
    public bool CommitAlarmKnown;
    public bool FixtureThresholdsUnknown;
    public double TotalBytes = double.NaN, AvailBytes = double.NaN;
    public MetricValue UsedPct = new MetricValue();
    public MetricValue CommitSignal = new MetricValue(), CurrentCommit = new MetricValue();
    /// <summary>
    /// Thresholds are percentages with defaults of 85 for warning, 92 for critical and 80 for
    /// clearing.
    /// </summary>
    public double Smooth = double.NaN, WarnPct = 85, CritPct = 92, ClearPct = 80;
    public int ClearMinutes = 10;
    public double CommitPct = double.NaN, CommitBytes = double.NaN, LimitBytes = double.NaN;
}
/// <summary>
/// The two private flags make each projection publishable only once and keep the who-members map
/// from being set after the resources.
/// </summary>
sealed class DashboardSnapshot { private bool membersReady, projectionReady; public MonitorReading Reading; public Snapshot MemorySource;
    public InventoryState Inventory; public GpuMetric Gpu1, Gpu2; public bool SecondSlotEmpty;
    public BatterySnapshot Battery; public bool? BatteryExpected;
    public IReadOnlyDictionary<string, IReadOnlyList<ProcessKey>> WhoMembers { get; private set; }
    public DataQuality WhoMembersQuality { get; private set; }
    public long WhoMembersGeneration { get; private set; }
    public DateTime? WhoMembersObservedUtc { get; private set; }
    /// <summary>
    /// Throws if either projection is already published, so a caller must set members before
    /// SetResourceProjection and only once.
    /// </summary>
    internal void SetWhoMembersProjection(ImmutableWhoMembers map, DataQuality quality,
        DateTime? observed, long generation) { if (projectionReady || membersReady)
            throw new InvalidOperationException("who members already published");
        WhoMembers = map ?? ImmutableWhoMembers.Empty; WhoMembersQuality = quality;
        WhoMembersObservedUtc = observed; WhoMembersGeneration = generation; membersReady = true; }
    public IReadOnlyList<ResourceState> Resources { get; private set; }
    public Overall OverallResult { get; private set; }
    /// <summary>
    /// Zero sequence, generation and monotonic stamp, with ObservedUtc at DateTime.MinValue, which
    /// the resource projection later reads as "no observation time".
    /// </summary>
    public DashboardSnapshot() : this(0, 0, DateTime.MinValue, 0) {}
    public MetricValue Cpu = new MetricValue();
    public string CpuName = "";
    public Dictionary<string, double[]> Series = new Dictionary<string, double[]>(StringComparer.Ordinal);
    public MemoryMetric Memory = new MemoryMetric();
    public List<GpuMetric> Gpus = new List<GpuMetric>();
    public MetricValue CpuTemperature = new MetricValue();
    public DiskMetric SystemDisk = new DiskMetric();
    public string Reason = "";
    /// <summary>
    /// One Collecting state per ResourceKey value, built once and shared by every snapshot;
    /// SetResourceProjection accepts it only if the enum has exactly six values in canonical order.
    /// </summary>
    static readonly IReadOnlyList<ResourceState> initialResources =
        SnapshotValues.Freeze(Enum.GetValues(typeof(ResourceKey)).Cast<ResourceKey>()
            .Select(ResourceState.Collecting));
    internal DashboardSnapshot(long sequence, long generation, DateTime observed,
        long monotonic) {
        WhoMembers = ImmutableWhoMembers.Empty;
        WhoMembersQuality = DataQuality.Collecting;
        Sequence = sequence; CollectorGeneration = generation; ObservedUtc = observed;
        MonotonicStamp = monotonic; Resources = initialResources;
        OverallResult = CynoRen.MemGuard.Overall.Collecting;
    }
    /// <summary>
    /// OverallState values other than Ok, Improve and Critical give no level and Collecting
    /// quality; the resources stay in their Collecting states.
    /// </summary>
    internal static DashboardSnapshot ForFixture(OverallState overall, long sequence = 0,
        long generation = 0, DateTime? observed = null, long monotonic = 0) {
        var snapshot = new DashboardSnapshot(sequence, generation, observed ?? DateTime.MinValue,
            monotonic);
        DisplayLevel? level;
        switch (overall) {
        default: level = null; break;
        case OverallState.Ok: level = DisplayLevel.Normal; break;
        case OverallState.Improve: level = DisplayLevel.Attention; break;
        case OverallState.Critical: level = DisplayLevel.Critical; break;
        }
        var quality = level.HasValue ? DataQuality.Known : DataQuality.Collecting;
        snapshot.SetResourceProjection(initialResources, new Overall(level, quality, null));
        return snapshot;
    }
    /// <summary>
    /// Indexing by the key's integer value is valid because SetResourceProjection only publishes
    /// lists where each entry's key equals its index.
    /// </summary>
    public ResourceState Get(ResourceKey key) {
        if (key < ResourceKey.Memory || key > ResourceKey.Temperature)
            throw new ArgumentOutOfRangeException("key");
        return Resources[(int)key];
    }
    internal void SetResourceProjection(IEnumerable<ResourceState> resources, Overall overall) {
        if (projectionReady) throw new InvalidOperationException("snapshot projection already published");
        var frozen = SnapshotValues.Freeze(resources);
        // Exactly six non-null entries are required, with the entry at index i having key i.
        if (frozen.Count != 6 || frozen.Where((r, i) => r == null || r.Key != (ResourceKey)i).Any())
            throw new ArgumentException("six resources in canonical order required");
        if (overall == null) throw new ArgumentNullException("overall");
        // The overall level must be at least the highest resource level above Normal. For example,
        // one Critical resource with an Attention overall throws; if every resource is Normal or
        // has no level, any overall passes.
        var actual = frozen.Where(r => r.Level.HasValue && r.Level.Value > DisplayLevel.Normal)
            .Select(r => r.Level.Value).ToArray();
        if (actual.Length > 0 && (!overall.Level.HasValue
            || overall.Level.Value < actual.Max()))
            throw new ArgumentException("overall cannot be below a resource");
        // Rows from every resource are grouped by RowKey and their members concatenated. Quality
        // is Partial if any who-list is Partial, Known if any is Ready or Empty, and Collecting
        // otherwise; a MinValue observation time is published as null.
        if (!membersReady && Reading == null) {
            // Unit fixtures and isolated projections use concrete rows.
            SetWhoMembersProjection(new ImmutableWhoMembers(frozen.SelectMany(x => x.WhoRows)
                .GroupBy(x => x.RowKey).Select(g => new KeyValuePair<string,
                IEnumerable<ProcessKey>>(g.Key, g.SelectMany(x => x.Members)))),
                frozen.Any(x => x.WhoState == WhoListState.Partial)
                    ? DataQuality.Partial : frozen.Any(x => x.WhoState == WhoListState.Ready
                    || x.WhoState == WhoListState.Empty) ? DataQuality.Known : DataQuality.Collecting,
                ObservedUtc == DateTime.MinValue ? (DateTime?)null : ObservedUtc, CollectorGeneration);
        }
        // The fields are written only after every check passes, so a rejected projection leaves
        // the snapshot unchanged and still unpublished.
        Resources = frozen; OverallResult = overall; projectionReady = true;
    }
    public long Sequence { get; private set; }
    public long CollectorGeneration { get; private set; }
    public DateTime ObservedUtc { get; private set; }
    public long MonotonicStamp { get; private set; }
    /// <summary>
    /// Critical maps to Critical and Attention to Improve; Normal maps to Ok only with Known
    /// quality, so a Normal level of Partial quality still reads as Collecting.
    /// </summary>
    public OverallState Overall {
        get {
            var level = OverallResult.Level;
            if (level == DisplayLevel.Critical) return OverallState.Critical;
            if (level == DisplayLevel.Attention) return OverallState.Improve;
            return level == DisplayLevel.Normal && OverallResult.Quality == DataQuality.Known
                ? OverallState.Ok : OverallState.Collecting;
        }
    }
}
// One raw severity per resource.  Clearing requires one continuous descent
// that has remained below the exact active edge margin for the whole hold.
sealed class DisplayHysteresis {
    /// <summary>
    /// Times are in seconds; a clear needs ClearHoldSeconds of continuous descent, and each step
    /// down restarts the count.
    /// </summary>
    internal const double ClearHoldSeconds = 60;
    internal const double PercentageMargin = 3, TemperatureMargin = 3;
    /// <summary>
    /// Dropping every entry makes the next fresh sample of each key start from its raw level.
    /// </summary>
    internal void Reset() { states.Clear(); }
    /// <summary>
    /// Level runs 0 to 2; LastStamp and BelowSince are Stopwatch timestamps, and BelowSince marks
    /// where the current continuous descent began.
    /// </summary>
    sealed class Entry { public int Level; public long Epoch, LastStamp; public DateTime Observation;
        public string Source; public double Warn, Critical, Margin; public bool Inclusive;
        public long? BelowSince; }
    readonly Dictionary<string, Entry> states = new Dictionary<string, Entry>(StringComparer.Ordinal);
    /// <summary>
    /// Converts a Stopwatch tick difference into seconds; the result is negative when to is earlier
    /// than from.
    /// </summary>
    static double Seconds(long from, long to) { return (double)(to - from) / Stopwatch.Frequency; }
    /// <summary>
    /// Returns 2 for critical, 1 for warning, 0 otherwise. With warn 85 and critical 92, a value of
    /// 92 gives 2 when inclusive and 1 when not.
    /// </summary>
    static int Raw(double value, double warn, double critical, bool inclusive) {
        if (inclusive ? value >= critical : value > critical) return 2;
        return (inclusive ? value >= warn : value > warn) ? 1 : 0;
    }
    internal int Observe(string key, MetricValue value, long epoch, long stamp,
        double warn, double critical, bool inclusive, double margin,
        double freshSeconds, bool percentage) {
        // Stale values are not fresh; the value must be Valid, carry an observation time, be
        // finite and, for percentages, lie within 0 to 100.
        bool fresh = value != null && value.State == MetricState.Valid
            && value.ObservedUtc != DateTime.MinValue && !double.IsNaN(value.Value)
            && !double.IsInfinity(value.Value) && (!percentage || (value.Value >= 0
            && value.Value <= 100));
        // A non-fresh sample discards the key's history and returns -1, so hysteresis never
        // carries across a gap in valid data.
        if (!fresh) { states.Remove(key); return -1; }
        int raw = Raw(value.Value, warn, critical, inclusive);
        Entry e;
        // An entry is reused only if the epoch, source, thresholds, inclusivity and margin all
        // match the call.
        bool compatible = states.TryGetValue(key, out e) && e.Epoch == epoch
            && e.Source == value.Source && e.Warn == warn && e.Critical == critical
            && e.Inclusive == inclusive && e.Margin == margin;
        // Repeating the same observation returns the held level and leaves LastStamp and the hold
        // untouched, so polling one sample twice does not advance the clear timer.
        if (compatible && e.Observation == value.ObservedUtc) return e.Level;
        // The state restarts at the raw level, with no hold, when the settings changed, the stamp
        // went backwards, or more than freshSeconds passed since the last accepted sample.
        if (!compatible || stamp < e.LastStamp || Seconds(e.LastStamp, stamp) > freshSeconds)
        { states[key] = new Entry { Level = raw, Epoch = epoch, LastStamp = stamp,
            Observation = value.ObservedUtc, Source = value.Source, Warn = warn,
            Critical = critical, Inclusive = inclusive, Margin = margin }; return raw; }
        e.LastStamp = stamp; e.Observation = value.ObservedUtc;
        // A rise takes effect at once and cancels any descent in progress.
        if (raw > e.Level) { e.Level = raw; e.BelowSince = null; }
        else {
            double edge = e.Level >= 2 ? critical : warn;
            // The descent must stay strictly below the active edge minus the margin. With level 1,
            // warn 85 and margin 3, only values under 82 count, and any sample at 82 or above
            // restarts the hold.
            if (e.Level == 0 || !(value.Value < edge - margin)) e.BelowSince = null;
            else {
                if (!e.BelowSince.HasValue) e.BelowSince = stamp;
                // After a full hold the level drops by only one step, even if the raw level is
                // lower.
                if (Seconds(e.BelowSince.Value, stamp) >= ClearHoldSeconds) {
                    e.Level--; double next = e.Level >= 2 ? critical : warn;
                    // If the value is already below the next edge minus the margin, a new hold
                    // starts now. With critical 92, warn 85, margin 3 and a steady value of 80,
                    // level 2 drops to 1 after 60 seconds and to 0 after another 60.
                    e.BelowSince = e.Level > 0 && value.Value < next - margin ? stamp : (long?)null;
                }
            }
        }
        return e.Level;
    }
}
}
