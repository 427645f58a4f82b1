/*
 * Turns a JSON fixture file into fixed dashboard state and builds the dashboard snapshots drawn
 * from it. Load reads the file bytes, hashes them and requires schemaVersion 1. It then keeps the
 * UI flags, a base snapshot, a list of override frames and host details that DetailsOf renders at
 * the fixture's pinned clock. Frame overlays one series entry on the base snapshot, and Parse
 * turns the merged dictionary into a DashboardSnapshot, checking ranges, ages and threshold
 * declarations on the way. The small lookup helpers fall back to defaults, NaN or empty
 * collections, so a missing key or a JSON value of the wrong type never throws at lookup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace CynoRen.MemGuard {
/// Byte-pinned UI fixture.
internal sealed class Fixture {
    public string Name = "";
    public string Path = "";
    /// <summary>
    /// Set from BrandFonts.Sha over the raw file bytes as read, before any JSON decoding.
    /// </summary>
    public string Sha256 = "";
    /// <summary>
    /// Pinned clock from clockUtc; frame times, metric ages and cooling sample times are all offset
    /// from it rather than from the current time.
    /// </summary>
    public DateTime ClockUtc;
    public Dictionary<string, object> Snapshot = new Dictionary<string, object>();
    /// <summary>
    /// Each entry is a partial top-level dictionary that Frame overlays on Snapshot; non-object
    /// array elements are dropped at load, so indices count only object entries.
    /// </summary>
    public List<Dictionary<string, object>> Series = new List<Dictionary<string, object>>();
    public DHostDetails Details = new DHostDetails();
    public string Open = "";
    public string Mode = "simple";
    public string Theme = "";
    public bool Explain, License, MemoryOffer, UsageExplain;
    public string CleanupCase = "unknown";
    /// <summary>
    /// Stays null when "startup" is missing or is not a JSON object.
    /// </summary>
    public Dictionary<string, object> Startup;

    public static Fixture Load(string path) {
        var bytes = File.ReadAllBytes(path);
        var fx = new Fixture { Path = path, Sha256 = BrandFonts.Sha(bytes) };
        // JavaScriptSerializer yields Dictionary<string, object> for objects and object[] for
        // arrays, so a top-level array or scalar gives null here and fails the check below.
        var root = new JavaScriptSerializer().DeserializeObject(new UTF8Encoding(false).GetString(bytes)) as Dictionary<string, object>;
        if (root == null || I(root, "schemaVersion", 0) != 1) throw new InvalidDataException("fixture schemaVersion != 1");
        fx.Name = S(root, "name", System.IO.Path.GetFileNameWithoutExtension(path));
        fx.ClockUtc = T(root, "clockUtc");
        fx.Snapshot = O(root, "snapshot");
        if (root.ContainsKey("series") && root["series"] is object[])
            foreach (object o in (object[])root["series"])
                if (o is Dictionary<string, object>) fx.Series.Add((Dictionary<string, object>)o);
        // O returns an empty dictionary when uiState is absent, so every UI field below falls back
        // to its default.
        var ui = O(root, "uiState");
        fx.Open = S(ui, "openSection", "");
        fx.Mode = S(ui, "mode", "simple");
        fx.Theme = S(ui, "theme", "");
        fx.Explain = B(ui, "explain"); fx.License = B(ui, "license");
        fx.MemoryOffer = B(ui, "memoryOffer"); fx.UsageExplain = B(ui, "usageExplain");
        fx.CleanupCase = S(ui, "cleanupCase", "unknown");
        // Runs after ClockUtc is set, because the details use it as their "now".
        fx.Details = DetailsOf(root, fx.ClockUtc);
        object startup;
        if (root.TryGetValue("startup", out startup)) fx.Startup = startup as Dictionary<string, object>;
        return fx;
    }

    static DHostDetails DetailsOf(Dictionary<string, object> root, DateTime now) {
        var d = new DHostDetails { At = now, WhyPending = false };
        // Each object in "families" becomes one DFamily; non-object elements are skipped by A.
        foreach (var f in A(root, "families"))
            d.Families.Add(new DFamily { Name = S(f, "name", ""), Bytes = N(f, "bytes"),
                Count = I(f, "count", 0), Protected = B(f, "protected"),
                ProtectedWhy = S(f, "protectedWhy", ""), CanSoftClose = B(f, "canSoftClose") });
        var why = O(root, "why");
        d.WhyKnown = B(why, "known"); d.WhyCalm = B(why, "calm"); d.WhyError = B(why, "error");
        d.WhySummary = UiText.Pick(S(why, "summary", "")); d.WhyEvidence = UiText.Pick(S(why, "evidence", ""));
        d.WhyTime = S(why, "time", "");
        d.HealthText = UiText.Pick(S(why, "health", ""));
        var tl = O(root, "timeline");
        d.TimelineError = B(tl, "error");
        // Each event time is converted to local time and formatted with the current culture, so
        // the text depends on the machine's time zone and culture; a missing atUtc uses T's
        // fallback date.
        d.Timeline = A(tl, "events").Select(e => T(e, "atUtc").ToLocalTime()
            .ToString("dd.MM HH:mm", CultureInfo.CurrentCulture) + " · " +
            UiText.Pick(S(e, "title", ""))).ToList();
        // Only the first receipt object is shown; with no receipts ReceiptLine is left unset.
        var r = A(root, "receipts").FirstOrDefault();
        if (r != null)
            d.ReceiptLine = DHostView.ReceiptLine(new ReceiptView {
                Target = S(r, "target", ""), Result = S(r, "result", "unknown"),
                State = S(r, "state", "unknown"), FreedNowGiB = NullN(r, "freedNowGiB"),
                Freed30sGiB = NullN(r, "freed30sGiB"), Freed5mGiB = NullN(r, "freed5mGiB") });
        var upd = O(root, "updates");
        d.Version = S(upd, "version", "0.26.0");
        d.UpdateLine = DHostView.UpdateLine(new CynoRen.MemGuard.UpdateState {
            Stage = S(upd, "stage", "idle"), Reason = S(upd, "reason", ""), Available = S(upd, "available", ""),
            Current = S(upd, "current", ""), Notice = S(upd, "notice", "") });
        var pg = O(root, "purge");
        string ps = S(pg, "state", "noData");
        // Any unrecognised state string, including a missing one, maps to NoData.
        d.Purge = new PurgeStatus { State = ps == "scheduled" ? PurgeView.Scheduled : ps == "off" ? PurgeView.Off :
            ps == "stale" ? PurgeView.Stale : ps == "readError" ? PurgeView.ReadError : PurgeView.NoData };
        object cobj;
        if (root != null && root.TryGetValue("cooling", out cobj) && cobj is Dictionary<string, object>) {
            var c = (Dictionary<string, object>)cobj;
            // readFailed takes precedence, and the other cooling fields are then ignored.
            if (B(c, "readFailed")) d.Cooling = new CoolingView { ReadFailed = true, AtUtc = now, Frozen = true };
            else {
                // The sample time is set back from the pinned clock by ageSec; a missing age gives
                // DateTime.MinValue and so an unusable time.
                double ageSec = N(c, "ageSec");
                var s = new CoolingSample { AtUtc = double.IsNaN(ageSec) ? DateTime.MinValue : now.AddSeconds(-ageSec), TempState = S(c, "temp_state", "none") };
                double t = N(c, "temp_c");
                // A numeric temp_c overrides temp_state with "ok"; otherwise TempState keeps
                // temp_state, or "none" when it is missing.
                if (!double.IsNaN(t)) { s.TempC = t; s.TempState = "ok"; }
                foreach (string name in CynoRen.MemGuard.Cooling.ServiceNames)
                    s.Services[name] = S(c, "svc_" + name, "error");
                d.Cooling = new CoolingView { Sample = s, AtUtc = now, Frozen = true };
            }
        }
        // -1 marks an absent usageDays, and UsageKnown below is derived from it.
        d.UsageDays = I(O(root, "uiState"), "usageDays", -1);
        d.UsageKnown = d.UsageDays >= 0;
        string us = S(O(root, "uiState"), "usageState", "ok");
        // Unrecognised usageState strings map to Health.Ok.
        d.UsageHealth = us == "saveError" ? UsageDays.Health.SaveError : us == "recovery" ? UsageDays.Health.Recovered :
            us == "clock" ? UsageDays.Health.ClockBack : us == "unreadable" ? UsageDays.Health.Unreadable : UsageDays.Health.Ok;
        return d;
    }

    /// One periodic frame: series overrides overlay the base snapshot.
    public DashboardSnapshot Frame(int index, long sequence) {
        // A shallow copy, so overrides replace whole top-level keys and the base Snapshot
        // dictionary is not changed.
        var merged = new Dictionary<string, object>(Snapshot);
        if (index >= 0 && index < Series.Count)
            foreach (var kv in Series[index]) merged[kv.Key] = kv.Value;
        // Frame time advances 1.5 s per index, e.g. index 4 gives ClockUtc plus 6 s even when
        // Series has only two entries; a negative index uses the base snapshot at ClockUtc.
        return Parse(merged, ClockUtc.AddSeconds(index < 0 ? 0 : index * 1.5),
            sequence);
    }

    /// <summary>
    /// Missing or unrecognised state strings map to Collecting.
    /// </summary>
    static MetricState St(string s) {
        return s == "valid" ? MetricState.Valid : s == "stale" ? MetricState.Stale :
               s == "unavailable" ? MetricState.Unavailable : MetricState.Collecting;
    }
    /// <summary>
    /// A missing or null "value" becomes NaN; ObservedUtc is the frame time minus ageSeconds, e.g.
    /// ageSeconds 10 gives 10 s before the frame.
    /// </summary>
    static MetricValue MV(Dictionary<string, object> d, DateTime at) {
        if (d == null) return new MetricValue();
        return new MetricValue { State = St(S(d, "state", "collecting")),
            Value = d.ContainsKey("value") && d["value"] != null ? N(d, "value") : double.NaN,
            ObservedUtc = at.AddSeconds(-I(d, "ageSeconds", 0)), Source = "fixture" };
    }

    static DashboardSnapshot Parse(Dictionary<string, object> m, DateTime at, long sequence) {
        string ov = S(m, "overall", "collecting");
        var s = DashboardSnapshot.ForFixture(
            ov == "ok" ? OverallState.Ok : ov == "improve" ? OverallState.Improve :
            ov == "critical" ? OverallState.Critical : OverallState.Collecting,
            sequence, 0, at, sequence);
        s.Cpu = MV(O(m, "cpu"), at);
        s.CpuName = S(m, "cpuName", "");
        var mem = O(m, "memory");
        s.Memory.TotalBytes = N(mem, "totalBytes");
        s.Memory.AvailBytes = N(mem, "availBytes");
        s.Memory.CommitPct = N(mem, "commitPct");
        s.Memory.CommitBytes = N(mem, "commitBytes");
        s.Memory.LimitBytes = N(mem, "limitBytes");
        var memState = St(S(mem, "state", "collecting"));
        // RAM used is derived from the same physical-memory snapshot as total
        // and available bytes, never from the commit percentage.
        double fixtureTotal = s.Memory.TotalBytes, fixtureAvail = s.Memory.AvailBytes;
        // States other than Valid or Stale carry no number; otherwise used percent is (total -
        // avail) / total, e.g. total 16e9 and avail 4e9 give 75. NaN or out-of-range bytes fail
        // the comparisons and give Unavailable with "ram-range".
        s.Memory.UsedPct = memState != MetricState.Valid && memState != MetricState.Stale ?
            new MetricValue { State = memState } :
            (fixtureTotal > 0 && fixtureAvail >= 0 && fixtureAvail <= fixtureTotal) ?
            new MetricValue { State = memState, Value = 100 * (fixtureTotal - fixtureAvail) / fixtureTotal,
                ObservedUtc = at, Source = "fixture" } :
            new MetricValue { State = MetricState.Unavailable, ErrorCode = "ram-range" };
        s.Memory.CurrentCommit = MV(O(mem, "raw"), at);
        double commitAge = (at - s.Memory.CurrentCommit.ObservedUtc).TotalSeconds;
        // A valid raw commit becomes Unavailable when it lies in the future or its value is
        // outside 0..100 (NaN fails both negated tests), and Stale when it is more than 8 s old,
        // e.g. ageSeconds 10.
        if (s.Memory.CurrentCommit.State == MetricState.Valid) {
            if (commitAge < 0 || !(s.Memory.CurrentCommit.Value >= 0) ||
                !(s.Memory.CurrentCommit.Value <= 100))
                s.Memory.CurrentCommit.State = MetricState.Unavailable;
            else if (commitAge > 8) s.Memory.CurrentCommit.State = MetricState.Stale;
        }
        s.Memory.Smooth = N(mem, "smooth");
        var alarm = O(mem, "alarm");
        var declaration = O(mem, "thresholds");
        double warn = ThresholdNumber(declaration, "warnPct");
        double crit = ThresholdNumber(declaration, "critPct");
        double clear = ThresholdNumber(declaration, "clearPct");
        double sample = ThresholdNumber(declaration, "sampleSeconds");
        double clearMinutes = ThresholdNumber(declaration, "clearMinutes");
        // clearMinutes must be a positive whole number that fits in an int, otherwise -1, which
        // fails the check below; e.g. 2.5 gives -1.
        int minutes = clearMinutes > 0 && clearMinutes <= int.MaxValue && Math.Truncate(clearMinutes) == clearMinutes ?
            (int)clearMinutes : -1;
        // Requires 0 <= clear < warn < crit <= 100, e.g. 60/80/90 passes while warn 90 with crit
        // 80 fails, plus a positive whole clearMinutes and a finite positive sampleSeconds.
        bool thresholdsKnown = !double.IsNaN(warn) && !double.IsNaN(crit) && !double.IsNaN(clear) &&
            clear >= 0 && clear < warn && warn < crit && crit <= 100 && minutes > 0 &&
            !double.IsNaN(sample) && !double.IsInfinity(sample) && sample > 0;
        s.Memory.FixtureThresholdsUnknown = !thresholdsKnown;
        // Threshold values are copied only when the whole declaration passes; otherwise only
        // FixtureThresholdsUnknown records the failure.
        if (thresholdsKnown) {
            s.Memory.WarnPct = warn;
            s.Memory.CritPct = crit;
            s.Memory.ClearPct = clear;
            s.Memory.ClearMinutes = minutes;
        }
        s.Memory.CommitSignal = MV(alarm, at);
        string lvl = S(alarm, "level", "");
        // An unrecognised level displays as Normal, but CommitAlarmKnown below is then false.
        s.Memory.CommitAlarm = lvl == "critical" ? Level.Critical : lvl == "warn" ? Level.Warn : Level.Normal;
        double alarmAge = (at - s.Memory.CommitSignal.ObservedUtc).TotalSeconds;
        // The freshness window is max(8, 3 * sampleSeconds), e.g. 8 s for sample 2 and 15 s for
        // sample 5; a NaN Smooth or signal value fails the range tests.
        s.Memory.CommitAlarmKnown = thresholdsKnown &&
            (lvl == "normal" || lvl == "warn" || lvl == "critical") &&
            s.Memory.CommitSignal.State == MetricState.Valid && s.Memory.CommitSignal.Value >= 0 &&
            s.Memory.CommitSignal.Value <= 100 &&
            s.Memory.Smooth >= 0 && s.Memory.Smooth <= 100 && alarmAge >= 0 &&
            alarmAge <= Math.Max(8, 3 * sample);
        if (s.Memory.CommitSignal.State == MetricState.Valid) {
            // The age test is gated on known thresholds because sample is NaN otherwise.
            if (thresholdsKnown && alarmAge > Math.Max(8, 3 * sample)) {
                s.Memory.CommitSignal.State = MetricState.Stale;
            }
        }
        string inv = S(m, "inventory", "collecting");
        s.Inventory = inv == "valid" ? InventoryState.Valid :
                      inv == "unavailable" ? InventoryState.Unavailable : InventoryState.Collecting;
        foreach (var gd in A(m, "gpus"))
            s.Gpus.Add(new GpuMetric { AdapterKey = S(gd, "key", ""), DisplayName = S(gd, "name", ""),
                Vendor = S(gd, "vendor", ""), IsIntegrated = B(gd, "integrated"),
                Load = MV(O(gd, "load"), at), Temperature = MV(O(gd, "temperature"), at) });
        // Integrated adapters come first, then the others in ordinal key order; OrderBy is stable,
        // so equal keys keep their fixture order.
        s.Gpus = s.Gpus.OrderBy(g => g.IsIntegrated ? 0 : 1).ThenBy(g => g.AdapterKey,
            StringComparer.Ordinal).ToList();
        // GPU slots are filled only when the inventory is valid; with a single GPU the second slot
        // is null and flagged empty.
        if (s.Inventory == InventoryState.Valid) {
            s.Gpu1 = s.Gpus.ElementAtOrDefault(0);
            s.Gpu2 = s.Gpus.ElementAtOrDefault(1);
            s.SecondSlotEmpty = s.Gpus.Count < 2;
        }
        s.CpuTemperature = MV(O(m, "cpuTemperature"), at);
        // "battery" and "batteryExpected" are separate facts: "none" (valid,
        // no battery) is never the same state as "expected, no reading".
        if (m.ContainsKey("battery")) s.Battery = BatteryFixture.Parse(O(m, "battery"), at);
        // Only a JSON boolean is accepted; any other value leaves BatteryExpected untouched.
        if (m.ContainsKey("batteryExpected") && m["batteryExpected"] is bool)
            s.BatteryExpected = (bool)m["batteryExpected"];
        var disk = O(m, "systemDisk");
        // The disk reading has no age field and is always stamped at the frame time.
        s.SystemDisk = new DiskMetric { Root = S(disk, "root", ""), TotalBytes = N(disk, "totalBytes"),
            FreeBytes = N(disk, "freeBytes"), State = St(S(disk, "state", "collecting")), ObservedUtc = at };
        s.Reason = S(m, "reason", "");
        return s;
    }

    /// <summary>
    /// Never returns null, so callers can chain lookups on nested sections.
    /// </summary>
    static Dictionary<string, object> O(Dictionary<string, object> d, string k) {
        object v; return d != null && d.TryGetValue(k, out v) && v is Dictionary<string, object> ?
            (Dictionary<string, object>)v : new Dictionary<string, object>();
    }
    /// <summary>
    /// Non-object array elements are dropped, and a missing key or a non-array value yields an
    /// empty sequence.
    /// </summary>
    static IEnumerable<Dictionary<string, object>> A(Dictionary<string, object> d, string k) {
        object v; return d != null && d.TryGetValue(k, out v) && v is object[] ?
            ((object[])v).OfType<Dictionary<string, object>>() : Enumerable.Empty<Dictionary<string, object>>();
    }
    /// <summary>
    /// A non-string value, such as a number, also returns the default.
    /// </summary>
    static string S(Dictionary<string, object> d, string k, string def) {
        object v; return d != null && d.TryGetValue(k, out v) && v is string ? (string)v : def;
    }
    /// <summary>
    /// Only a literal JSON true gives true; strings such as "true" give false.
    /// </summary>
    static bool B(Dictionary<string, object> d, string k) {
        object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v;
    }
    /// <summary>
    /// Accepts only the numeric types the serializer produces; a string, bool or null gives NaN. No
    /// null check is made on values, and every caller passes O's result.
    /// </summary>
    static double ThresholdNumber(Dictionary<string, object> values, string key) {
        object raw;
        if (!values.TryGetValue(key, out raw) || !(raw is int) && !(raw is long) && !(raw is decimal) &&
            !(raw is double)) return double.NaN;
        return Convert.ToDouble(raw, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Any non-string value is converted: a bool gives 0 or 1, and a fractional number is rounded
    /// to even (2.5 becomes 2). Out-of-range numbers and nested objects throw.
    /// </summary>
    static int I(Dictionary<string, object> d, string k, int def) {
        object v; return d != null && d.TryGetValue(k, out v) && v != null && !(v is string) ?
            Convert.ToInt32(v, CultureInfo.InvariantCulture) : def;
    }
    /// <summary>
    /// Returns NaN for a missing, null or string value, so callers test with double.IsNaN or with
    /// comparisons that NaN fails.
    /// </summary>
    static double N(Dictionary<string, object> d, string k) {
        object v; return d != null && d.TryGetValue(k, out v) && v != null && !(v is string) ?
            Convert.ToDouble(v, CultureInfo.InvariantCulture) : double.NaN;
    }
    static double? NullN(Dictionary<string, object> d, string k) {
        // Maps NaN to null, so receipt amounts that are absent stay distinct from zero.
        double v = N(d, k); return double.IsNaN(v) ? (double?)null : v;
    }
    static DateTime T(Dictionary<string, object> d, string k) {
        string s = S(d, k, "");
        DateTime dt;
        // Unparseable input falls back to a fixed date, never to the current time.
        return DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt) ?
            dt : new DateTime(2026, 11, 2, 9, 0, 0, DateTimeKind.Utc);
    }
}
}
