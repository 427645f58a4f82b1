using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CynoRen.MemGuard
{
    internal sealed class BatteryHistory
    {
        private static readonly TimeSpan Every = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan KeepFor = TimeSpan.FromDays(90);
        private const long MaxBytes = 2 * 1024 * 1024, TrimTo = 1536 * 1024;
        private static readonly Regex Record = new Regex(
            "^\\{\"t\":\"([^\"]+)\",\"pct\":(-?\\d+)(?:,\"full\":(\\d+))?(?:,\"design\":(\\d+))?\\}$", RegexOptions.CultureInvariant);

        private bool loaded;
        private DateTime last = DateTime.MinValue, first = DateTime.MinValue;

        public BatteryHistory(string dir)
        {
            Path = System.IO.Path.Combine(dir, "battery-history.jsonl");
            Source = BatteryReader.Read;
        }

        public string Path { get; private set; }
        /// <summary>The full battery read; tests put a fake here.</summary>
        public Func<BatterySnapshot> Source { get; set; }
        /// <summary>The last snapshot Tick read; the tray takes it for the wear notice and sets it back to null.</summary>
        public BatterySnapshot Fresh { get; set; }
        /// <summary>The last read or rotation problem of this writer; "" when none.</summary>
        public string Problem = "";
        /// <summary>The last write failure; the next good write clears it.</summary>
        public static string LastWriteProblem { get; set; } = "";

        /// <summary>
        /// Adds a point at most every 10 minutes, counted from the last record in the file, so the
        /// battery is read only that often. Without a battery nothing is written.
        /// </summary>
        public void Tick(DateTime utc)
        {
            if (!loaded)
            {
                loaded = true;
                string problem;
                List<BatteryPoint> points = ReadPoints(Path, out problem);
                if (problem.Length > 0) Problem = "read:" + problem;
                if (points.Count > 0) { first = points.Min(p => p.Utc); last = points.Max(p => p.Utc); }
            }
            if (last != DateTime.MinValue && utc >= last && utc - last < Every) return;
            last = utc;
            BatterySnapshot s = Source();
            Fresh = s;
            if (s == null || !s.SystemHasBattery || !s.ChargePct.Known || !UpdateEffects.MayWrite) return;
            BatteryUnit u = s.Units.FirstOrDefault();
            bool relative = u == null || (u.Relative.Known && u.Relative.Value);
            string line = Line(new BatteryPoint
            {
                Utc = utc,
                Pct = s.ChargePct.Value,
                FullMwh = !relative && u.FullChargedCapacityMwh.Known ? u.FullChargedCapacityMwh.Value : (int?)null,
                DesignMwh = !relative && u.DesignedCapacityMwh.Known ? u.DesignedCapacityMwh.Value : (int?)null,
            }) + "\n";
            long size = File.Exists(Path) ? new FileInfo(Path).Length : 0;
            if ((first != DateTime.MinValue && utc - first > KeepFor) || size + line.Length > MaxBytes) Rotate(utc, line);
            else
            {
                try
                {
                    using (var fs = new FileStream(Path, FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        byte[] data = new UTF8Encoding(false).GetBytes(line);
                        fs.Write(data, 0, data.Length);
                    }
                    if (first == DateTime.MinValue) first = utc;
                    LastWriteProblem = "";
                }
                catch (Exception e) { LastWriteProblem = "write:" + e.GetType().Name; }
            }
        }

        /// <summary>
        /// Rewrites the file without lines older than 90 days and, above 2 MiB, keeps only the
        /// newest 1.5 MiB, through a temporary file and File.Replace. A failed read leaves the file
        /// as it was.
        /// </summary>
        private void Rotate(DateTime utc, string line)
        {
            string[] lines;
            try
            {
                using (var fs = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fs, new UTF8Encoding(false)))
                    lines = reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception e) { Problem = "read:" + e.GetType().Name; return; }
            var keep = new List<string>();
            long bytes = Encoding.UTF8.GetByteCount(line);
            // Newest first, so the size limit drops the oldest lines.
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                BatteryPoint p = Parse(lines[i].TrimEnd('\r'));
                if (p == null || utc - p.Utc > KeepFor) continue;
                long n = Encoding.UTF8.GetByteCount(lines[i]) + 1;
                if (bytes + n > TrimTo) break;
                bytes += n;
                keep.Add(lines[i]);
            }
            keep.Reverse();
            string tmp = Path + ".tmp";
            try
            {
                File.WriteAllText(tmp, string.Concat(keep.Select(l => l + "\n")) + line, new UTF8Encoding(false));
                File.Replace(tmp, Path, null);
                first = keep.Count > 0 ? Parse(keep[0]).Utc : utc;
                LastWriteProblem = "";
                Problem = "";
            }
            catch (Exception e)
            {
                LastWriteProblem = "rotate:" + e.GetType().Name;
                try { File.Delete(tmp); } catch (Exception) { }
            }
        }

        /// <summary>All readable points in file order; broken lines are skipped. A missing file is an empty history.</summary>
        public static List<BatteryPoint> ReadPoints(string path, out string problem)
        {
            problem = "";
            var points = new List<BatteryPoint>();
            try
            {
                if (!File.Exists(path)) return points;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fs, new UTF8Encoding(false)))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        BatteryPoint p = Parse(line);
                        if (p != null) points.Add(p);
                    }
                }
            }
            catch (Exception e) { problem = e.GetType().Name; }
            return points;
        }

        private static BatteryPoint Parse(string line)
        {
            Match m = Record.Match(line.Trim());
            DateTime t;
            int pct, full = 0, design = 0;
            if (!m.Success || !DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t) ||
                !int.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out pct) ||
                (m.Groups[3].Success && !int.TryParse(m.Groups[3].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out full)) ||
                (m.Groups[4].Success && !int.TryParse(m.Groups[4].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out design)))
                return null;
            return new BatteryPoint { Utc = t, Pct = pct, FullMwh = m.Groups[3].Success ? full : (int?)null, DesignMwh = m.Groups[4].Success ? design : (int?)null };
        }

        /// <summary>One JSON line: {"t":"…Z","pct":80,"full":61591,"design":96002}; unknown capacities are left out.</summary>
        public static string Line(BatteryPoint p)
        {
            return "{\"t\":" + Json.T(p.Utc) + ",\"pct\":" + p.Pct.ToString(CultureInfo.InvariantCulture) +
                (p.FullMwh != null ? ",\"full\":" + p.FullMwh.Value.ToString(CultureInfo.InvariantCulture) : "") +
                (p.DesignMwh != null ? ",\"design\":" + p.DesignMwh.Value.ToString(CultureInfo.InvariantCulture) : "") + "}";
        }

        public static BatteryHistorySummary Summarize(string path, DateTime nowUtc)
        {
            string problem;
            List<BatteryPoint> points = ReadPoints(path, out problem);
            return Summarize(points, problem, nowUtc);
        }

        /// <summary>
        /// The day (every point of the last 24 h), the week (the last point of each hour of the last
        /// 7 days), the day's charge range and the full-charge capacity now (at most 2 days old), a
        /// week ago and a month ago.
        /// </summary>
        public static BatteryHistorySummary Summarize(List<BatteryPoint> points, string problem, DateTime nowUtc)
        {
            List<BatteryPoint> sorted = points.Where(p => p.Utc <= nowUtc).OrderBy(p => p.Utc).ToList();
            var s = new BatteryHistorySummary { Problem = problem ?? "", Count = points.Count };
            s.Day = sorted.Where(p => nowUtc - p.Utc <= TimeSpan.FromDays(1)).ToList();
            s.Week = sorted.Where(p => nowUtc - p.Utc <= TimeSpan.FromDays(7))
                .GroupBy(p => p.Utc.Ticks / TimeSpan.TicksPerHour).Select(g => g.Last()).ToList();
            if (s.Day.Count > 0) { s.DayMin = s.Day.Min(p => p.Pct); s.DayMax = s.Day.Max(p => p.Pct); }
            Func<double, double, int?> full = (fromDays, toDays) => sorted.Where(p => p.FullMwh != null &&
                nowUtc - p.Utc <= TimeSpan.FromDays(fromDays) && nowUtc - p.Utc >= TimeSpan.FromDays(toDays))
                .Select(p => p.FullMwh).LastOrDefault();
            s.FullNow = full(2, 0);
            s.FullWeekAgo = full(14, 7);
            s.FullMonthAgo = full(60, 30);
            return s;
        }
    }

    internal sealed class BatteryHistorySummary
    {
        public List<BatteryPoint> Day = new List<BatteryPoint>();
        public List<BatteryPoint> Week = new List<BatteryPoint>();
        public int? FullNow, FullWeekAgo, FullMonthAgo;
        public int? DayMin, DayMax;
        public string Problem = "";
        public int Count;
    }
}
