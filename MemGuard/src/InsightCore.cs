namespace CynoRen.MemGuard;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>Read-only process facts for the Why card.</summary>
internal sealed class ProgramFacts
{
    internal string Path = "";
    internal string Description = "";
    internal string Company = "";
    internal static readonly ProgramFacts Empty = new ProgramFacts();
    private static readonly Dictionary<string, ProgramFacts> cache =
        new Dictionary<string, ProgramFacts>(StringComparer.OrdinalIgnoreCase);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(IntPtr process, int flags,
        StringBuilder name, ref int size);

    /// <summary>Returns path or empty values without process handles escaping.</summary>
    internal static ProgramFacts Read(uint pid)
    {
        // The query-limited right is enough to read the image path; a failed open yields Empty.
        IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return Empty;
        string path;
        try
        {
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            if (!QueryFullProcessImageNameW(h, 0, sb, ref size)) return Empty;
            // On success size holds the written character count, so the string is cut to exactly
            // the path.
            path = sb.ToString(0, size);
        }
        finally { Native.CloseHandle(h); }
        ProgramFacts f;
        // The cache is keyed on the case-insensitive path, so version info is read once per
        // executable, not once per process.
        if (cache.TryGetValue(path, out f)) return f;
        f = new ProgramFacts { Path = path };
        try
        {
            var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            f.Description = (vi.FileDescription ?? "").Trim();
            f.Company = (vi.CompanyName ?? "").Trim();
        }
        catch (System.Exception) { }
        cache[path] = f;
        return f;
    }
}

internal sealed class InsightDatum
{
    public DateTime Utc;
    public string Resource = "";
    public double Load = double.NaN, Pressure = double.NaN;
    public double PeriodSeconds = 10;
    /// <summary>False means missing: absence is never fabricated idle or busy time.</summary>
    public bool Known = true, PressureKnown = true, LoadKnown = true, SharesComplete;
    public Dictionary<string, double> Shares = new Dictionary<string, double>(StringComparer.Ordinal);
}

internal sealed class InsightTracePoint
{
    public DateTime Utc;
    public double Share;
    /// <summary>False separates a stall from an unknown interval.</summary>
    public bool Known;
}

internal static class InsightCore
{
    private static readonly string[] Resources = { "memory", "cpu", "disk", "gpu" };
    private static readonly string[] Titles = { "Память", "Процессор", "Диски", "Видеокарта" };
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    private const double WindowSeconds = 15 * 60, WarmSeconds = 5 * 60;
    public const double LoadWarmSeconds = 60;

    private sealed class Bucket
    {
        public string Resource;
        public double KnownSeconds, LoadTime, PressureSeconds, PressureTime;
        public bool PressureFresh, LoadFresh, Fresh, StaleAlarm, PartialShares;
        public DateTime First = DateTime.MaxValue, Last = DateTime.MinValue, PressureAt = DateTime.MinValue, LoadAt = DateTime.MinValue;
        public double LastPressure = double.NaN, LastPeriod = 10, PressurePeriod = 10, LoadPeriod = 10;
        public readonly Dictionary<string, double> ShareTime = new Dictionary<string, double>(StringComparer.Ordinal);
        public readonly Dictionary<string, double> SeenSeconds = new Dictionary<string, double>(StringComparer.Ordinal);
    }

    internal static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
    internal static double Clamp(double x) { return Math.Max(0, Math.Min(1, x)); }
    private static bool Unit(double x) { return Finite(x) && x >= 0 && x <= 1; }

    /// <summary>
    /// Accepts only UTC stamps at least one window away from both ends of the DateTime range, so
    /// now.AddSeconds(-WindowSeconds) and s.Utc.AddSeconds(ttl) can never overflow.
    /// </summary>
    private static bool Clock(DateTime t) { return t.Kind == DateTimeKind.Utc && t.Ticks >= TimeSpan.FromSeconds(WindowSeconds).Ticks && t.Ticks <= DateTime.MaxValue.Ticks - TimeSpan.FromSeconds(WindowSeconds).Ticks; }

    private static InsightDatum Copy(InsightDatum s)
    {
        var d = new InsightDatum { Utc = s.Utc, Resource = s.Resource, Load = s.Load, Pressure = s.Pressure, PeriodSeconds = s.PeriodSeconds, Known = s.Known, PressureKnown = s.PressureKnown, LoadKnown = s.LoadKnown, SharesComplete = s.SharesComplete };
        // A sample must name a known resource, keep Load and Pressure in 0..1 when they are known,
        // have a positive finite period, and know at least one of load or pressure.
        bool ok = Resources.Contains(s.Resource) && (!s.LoadKnown || Unit(s.Load)) && Finite(s.PeriodSeconds) && s.PeriodSeconds > 0 && (!s.PressureKnown || Unit(s.Pressure)) && (s.LoadKnown || s.PressureKnown);
        double total = 0;
        if (s.Shares == null) ok = false; else foreach (var p in s.Shares)
        { if (string.IsNullOrWhiteSpace(p.Key) || !Unit(p.Value)) ok = false; else { d.Shares[p.Key] = p.Value; total += p.Value; } }
        // A GPU may have per-engine shares above 100%; every other resource is one PC percentage.
        if (s.Resource != "gpu" && total > 1.000000001) ok = false;
        d.Known = s.Known && ok;
        // An invalid sample keeps its timestamp but loses shares and pressure, so it can still end
        // freshness without adding made-up values.
        if (!d.Known) { d.Shares.Clear(); d.PressureKnown = false; }
        return d;
    }
    private static bool Same(InsightDatum a, InsightDatum b)
    {
        return a.Known == b.Known && a.PressureKnown == b.PressureKnown && a.LoadKnown == b.LoadKnown
            && a.SharesComplete == b.SharesComplete && a.Load.Equals(b.Load) && a.Pressure.Equals(b.Pressure) && a.PeriodSeconds.Equals(b.PeriodSeconds)
            && a.Shares.Count == b.Shares.Count && a.Shares.All(p => b.Shares.ContainsKey(p.Key) && b.Shares[p.Key].Equals(p.Value));
    }

    // A future timestamp is clock damage, never proof that a current problem is resolved.
    private static List<InsightDatum> Normalize(IEnumerable<InsightDatum> source, DateTime now, out bool broken)
    {
        broken = false;
        var list = new List<InsightDatum>();
        if (source == null) return list;
        foreach (var s in source)
        {
            if (s == null || !Clock(s.Utc) || s.Utc > now || !Resources.Contains(s.Resource)) { broken = true; continue; }
            var d = Copy(s);
            // Only a sample that claimed to be known and failed validation counts as damage; one
            // already marked unknown is a plain miss.
            if (s.Known && !d.Known) broken = true;
            list.Add(d);
        }
        var stable = new List<InsightDatum>();
        // Grouping and ordering by ordinal resource, then time, make the result independent of
        // input order.
        foreach (var g in list.GroupBy(x => new { x.Resource, x.Utc }).OrderBy(g => g.Key.Resource, StringComparer.Ordinal).ThenBy(g => g.Key.Utc))
        {
            var first = g.First();
            // Conflicting duplicates for one resource and instant become a single unknown point
            // rather than one arbitrary pick, and the run is marked broken.
            if (g.Any(x => !Same(first, x))) { broken = true; stable.Add(new InsightDatum { Utc = first.Utc, Resource = first.Resource, Known = false, PressureKnown = false }); }
            else stable.Add(first);
        }
        return stable;
    }

    private static Bucket Aggregate(List<InsightDatum> all, string resource, DateTime now)
    {
        var b = new Bucket { Resource = resource };
        var points = all.Where(x => x.Resource == resource).OrderBy(x => x.Utc).ToList();
        var cutoff = now.AddSeconds(-WindowSeconds);
        for (int i = 0; i < points.Count; i++)
        {
            var s = points[i];
            if (!s.Known) continue;
            if (s.Utc > b.Last) { b.Last = s.Utc; b.LastPeriod = s.PeriodSeconds; }
            if (s.PressureKnown && s.Utc >= b.PressureAt) { b.PressureAt = s.Utc; b.PressurePeriod = s.PeriodSeconds; b.LastPressure = s.Pressure; }
            if (s.LoadKnown && s.Utc >= b.LoadAt) { b.LoadAt = s.Utc; b.LoadPeriod = s.PeriodSeconds; }
            // Only the part of a sample inside the last 15 minutes is weighted; an older sample
            // still counts from the cutoff while its lifetime reaches past it.
            var from = s.Utc < cutoff ? cutoff : s.Utc;
            // Propagate a sample only through its own promised uptime/window; never invent later continuity.
            double ttl = Math.Min(WindowSeconds, s.PeriodSeconds * 3);
            var until = s.Utc.AddSeconds(ttl);
            // The next sample ends this one's span, so overlapping lifetimes are never counted
            // twice; a 10 s period lives at most 30 s when nothing follows.
            if (i + 1 < points.Count && points[i + 1].Utc < until) until = points[i + 1].Utc;
            if (until > now) until = now;
            if (until <= from) continue;
            double span = (until - from).TotalSeconds;
            b.First = from < b.First ? from : b.First;
            if (s.LoadKnown) { b.KnownSeconds += span; b.LoadTime += s.Load * span; }
            if (s.PressureKnown) { b.PressureSeconds += span; b.PressureTime += s.Pressure * span; }
            if (!s.SharesComplete) b.PartialShares = true;
            // Shares are integrated only when load is known; without load they add neither share
            // time nor seen time.
            foreach (var kv in s.LoadKnown ? s.Shares : new Dictionary<string, double>())
            {
                double cur;
                b.ShareTime[kv.Key] = (b.ShareTime.TryGetValue(kv.Key, out cur) ? cur : 0) + kv.Value * span;
                b.SeenSeconds[kv.Key] = (b.SeenSeconds.TryGetValue(kv.Key, out cur) ? cur : 0) + span;
            }
        }
        if (b.Last != DateTime.MinValue)
        {
            // Fresh means the newest known sample is younger than three of its own periods, capped
            // at the window; with a 10 s period that is 30 s.
            b.Fresh = (now - b.Last).TotalSeconds <= Math.Min(WindowSeconds, b.LastPeriod * 3);
            b.PressureFresh = b.PressureAt != DateTime.MinValue && (now - b.PressureAt).TotalSeconds <= Math.Min(WindowSeconds, b.PressurePeriod * 3);
        }
        // A later known-period miss invalidates current aggregates even if that miss has no value to integrate.
        if (points.Count > 0 && !points[points.Count - 1].Known && points[points.Count - 1].Utc >= b.Last) b.Fresh = false;
        b.LoadFresh = b.LoadAt != DateTime.MinValue && (now - b.LoadAt).TotalSeconds <= Math.Min(WindowSeconds, b.LoadPeriod * 3) && b.Fresh;
        b.PressureFresh &= b.Fresh;
        // A positive pressure that is no longer fresh stays an alarm, so an old warning never
        // turns into a clean score just by ageing.
        b.StaleAlarm = !b.PressureFresh && Finite(b.LastPressure) && b.LastPressure > 0;
        return b;
    }

    public static List<InsightCulprit> Loads(IEnumerable<InsightDatum> source, DateTime now, out bool known)
    {
        known = false;
        var result = new List<InsightCulprit>();
        if (!Clock(now)) return result;
        bool broken; var all = Normalize(source, now, out broken);
        foreach (var res in new[] { "cpu", "gpu" })
        {
            var b = Aggregate(all, res, now);
            // The per-program list needs only 60 s of fresh known load, while Why needs 5 minutes
            // of both load and pressure.
            bool ok = b.LoadFresh && b.KnownSeconds >= LoadWarmSeconds;
            // known reflects only the cpu bucket; gpu rows are added when they qualify but do not
            // change it.
            if (res == "cpu") known = ok && !broken;
            if (!ok) continue;
            foreach (var kv in b.ShareTime)
                if (kv.Key.Length > 0)
                    result.Add(new InsightCulprit { Resource = res, Family = kv.Key, Share = Clamp(kv.Value / b.KnownSeconds), FromUtc = b.First, ToUtc = now });
        }
        return result;
    }

    /// <summary>Explains the largest measured contribution to the worst known shortage.</summary>
    public static InsightReport Why(IEnumerable<InsightDatum> source, DateTime now)
    {
        var report = new InsightReport();
        if (!Clock(now)) { report.Summary = "Время замера неизвестно"; return report; }
        bool broken; var all = Normalize(source, now, out broken);
        var candidates = new List<KeyValuePair<double, InsightCulprit>>();
        int usable = 0; bool calm = !broken, partial = false;
        foreach (var res in Resources)
        {
            var b = Aggregate(all, res, now);
            partial |= b.PartialShares;
            bool ok = b.LoadFresh && b.PressureFresh && b.KnownSeconds >= WarmSeconds && b.PressureSeconds >= WarmSeconds;
            if (!ok) { calm = false; continue; }
            usable++;
            // Badness is time-weighted pressure; zero pressure means nothing to explain but still
            // counts the resource as usable.
            double badness = b.PressureTime / b.PressureSeconds;
            if (badness <= 0) continue; calm = false;
            string best = "";
            double share = 0, seen = 0;
            // Attribution order is descending hold time, then lexical ID; it is input-order independent.
            foreach (var kv in b.ShareTime.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal)) { best = kv.Key; share = kv.Value / b.KnownSeconds; seen = b.SeenSeconds[kv.Key]; break; }
            bool known = best.Length > 0;
            // Each resource has its own cap: a temperature or one exhausted disk has no process share.
            // GPU sums independent GPU-Engine rows and may exceed 1. Every other load sums to at most 1.
            if (!known) share = b.LoadTime / b.KnownSeconds;
            // Confidence grows with coverage; 7.5 min of load and 15 min of pressure give 0.5 × 1
            // = 0.5 before further factors.
            double conf = Clamp(b.KnownSeconds / WindowSeconds) * Clamp(b.PressureSeconds / WindowSeconds);
            if (known)
            {
                // A program seen for only part of the known time weakens the claim in proportion.
                conf *= Clamp(seen / b.KnownSeconds);
                // With incomplete shares, the attributed fraction caps confidence: the largest
                // engine for gpu, the sum for other resources.
                if (b.PartialShares) conf *= Clamp((res == "gpu" ? b.ShareTime.Values.DefaultIfEmpty(0).Max() : b.ShareTime.Values.Sum()) / b.KnownSeconds);
            }
            else conf *= .5; // no attributable program named
            if (broken) conf *= .5;
            var c = new InsightCulprit { Resource = res, Family = best, Share = Clamp(share), Confidence = Clamp(conf), FromUtc = b.First, ToUtc = b.Last };
            string who = known ? best : "процесс не определён";
            c.Evidence = string.Format(Ru, "{0}: {1}{2:0}% за {3:0.#} мин; покрытие {4:0}%{5}", who,
                b.PartialShares && known ? "не менее " : "", share * 100, b.KnownSeconds / 60, 100 * Clamp(b.KnownSeconds / WindowSeconds), known ? "" : "; процессный вклад не измерен");
            c.Trend = Trend(all, res, best, now).Select(x => new InsightPoint { Utc = x.Utc, Share = x.Share, Known = x.Known }).ToList();
            // Ranking multiplies pressure by the culprit's share, so 0.8 pressure with a 0.5 share
            // (0.4) ranks below 0.6 pressure with 0.9 (0.54); an unnamed load counts with the full
            // pressure.
            candidates.Add(new KeyValuePair<double, InsightCulprit>(badness * (known ? share : 1), c));
        }
        var ordered = candidates.OrderByDescending(x => x.Key)
            .ThenBy(x => x.Value.Resource, StringComparer.Ordinal)
            .ThenBy(x => x.Value.Family, StringComparer.Ordinal).ToList();
        if (ordered.Count > 0)
        { report.Top = ordered[0].Value; report.Others = ordered.Skip(1).Select(x => x.Value).ToList(); report.Summary = "Основной измеренный вклад: " + (report.Top.Family.Length > 0 ? report.Top.Family : report.Top.Resource + " — процесс не определён"); }
        else { report.Calm = usable == Resources.Length && calm; report.Summary = report.Calm ? "По измеренным показателям всё спокойно" : "Недостаточно свежей истории: нужно от 5 минут по каждому ресурсу"; }
        report.Known = report.Top != null || report.Calm;
        // A report is partial when any resource lacks enough history, any input was damaged, or
        // any interval had incomplete shares.
        report.Partial = usable < Resources.Length || broken || partial;
        report.Reason = report.Partial ? "Достаточно свежей истории по " + usable + " из 4 ресурсов" : "";
        return report;
    }

    /// <summary>Pressure remaining in the last measured values, 25 points per resource.</summary>
    public static HealthScore Health(IEnumerable<InsightDatum> source, DateTime now)
    {
        var hs = new HealthScore();
        if (!Clock(now)) { hs.Raise = "Время замера неизвестно"; return hs; }
        bool broken; var all = Normalize(source, now, out broken);
        int scored = 0, points = 0, max = 0; bool stale = false, loadUnknown = false;
        for (int i = 0; i < Resources.Length; i++)
        {
            var b = Aggregate(all, Resources[i], now);
            bool known = b.PressureFresh && Finite(b.LastPressure);
            var p = new HealthPart { Name = Titles[i], Max = 25, Known = known };
            // Each resource is worth 25 points less its last pressure; 0.3 pressure gives
            // round(17.5) = 18 with midpoint away from zero.
            p.Points = known ? (int)Math.Round(25 * (1 - Clamp(b.LastPressure)), MidpointRounding.AwayFromZero) : 0;
            p.Hint = known ? (p.Points == p.Max ? "Измеренный запас достаточен" : "Уменьшите параллельную нагрузку; высокая загрузка сама по себе не означает поломку") : (b.StaleAlarm ? "Последний замер показывал давление; нужен свежий замер" : "Нет свежего измерения; балл не уменьшается");
            if (known && !b.LoadFresh) { p.Hint += "; нагрузка неизвестна, оценка по другим измеренным признакам"; loadUnknown = true; }
            hs.Parts.Add(p);
            if (known) { scored++; points += p.Points; max += p.Max; }
            stale |= b.StaleAlarm;
        }
        // Any stale alarm withholds the whole score even when other resources are fresh.
        hs.Known = max > 0 && !stale;
        hs.Score = hs.Known ? (int)Math.Round(100.0 * points / max, MidpointRounding.AwayFromZero) : 0;
        // The hint of the lowest-scoring measured resource is the headline; First is safe there
        // because scored > 0 guarantees a known part.
        hs.Raise = stale ? "Нужен новый замер: прежняя тревога не подтверждена как снятая" : scored == 0 ? "Нет данных для оценки" : (scored < 4 ? "Частичная оценка: измерено " + scored + " из 4. " : "") + hs.Parts.Where(x => x.Known).OrderBy(x => x.Points).First().Hint;
        if (loadUnknown) hs.Raise += "; часть показателей нагрузки неизвестна";
        if (broken) hs.Raise += "; повреждённые точки исключены";
        return hs;
    }

    public static List<InsightTracePoint> Trend(IEnumerable<InsightDatum> source, string resource, string family, DateTime now)
    {
        var result = new List<InsightTracePoint>();
        if (!Clock(now)) return result;
        bool broken; var all = Normalize(source, now, out broken);
        InsightDatum last = null;
        foreach (var s in all.Where(x => x.Resource == resource && x.Utc >= now.AddSeconds(-WindowSeconds)).OrderBy(x => x.Utc))
        {
            if (last != null && last.Known)
            {
                // A known point is valid for three periods; a later sample past that lifetime gets
                // an unknown marker at the expiry moment, so the chart shows a gap.
                var gap = last.Utc.AddSeconds(Math.Min(WindowSeconds, last.PeriodSeconds * 3));
                if (s.Utc > gap) result.Add(new InsightTracePoint { Utc = gap, Known = false });
            }
            // A missing family inside a complete interval is one measured zero.
            // Missing or incomplete interval: other share values are unknown, not silently dropped.
            double share = 0; bool fam = string.IsNullOrEmpty(family), hit = s.Known && s.LoadKnown && (fam ? Unit(s.Load) : s.Shares.TryGetValue(family, out share)); if (fam) { if (hit) share = s.Load; }
            result.Add(new InsightTracePoint { Utc = s.Utc, Known = hit || (!fam && s.Known && s.LoadKnown && s.SharesComplete), Share = share });
            last = s;
        }
        // An absence at the end is a gap, never a last point that invents continued measurement.
        if (last != null && last.Known)
        {
            var gap = last.Utc.AddSeconds(Math.Min(WindowSeconds, last.PeriodSeconds * 3));
            // A gap is added only if the last point expired before now, so the trend never ends on
            // invented measurement.
            if (gap < now) result.Add(new InsightTracePoint { Utc = gap, Known = false });
        }
        return result;
    }
}
