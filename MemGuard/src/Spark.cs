using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;

namespace CynoRen.MemGuard
{
    // One series of fine buckets. Every sample writes its own 2 s slot
    // (identified by its absolute slot index, so a gap is plainly absent
    // rather than replayed) AND accumulates into its minute's accumulator
    // (reset when the stored minute key changes, so a gap never bridges
    // into a stale one).
    internal sealed class Spark
    {
        public const int MinuteSlots = 30;   // 2 s slots = 60 s window
        public const int HourSlots = 60;     // one-minute means = 1 h window
        private const long SlotTicks = TimeSpan.TicksPerSecond * 2;

        private readonly double[] sec = new double[MinuteSlots];
        private readonly long[] secKey = new long[MinuteSlots];
        private readonly double[] minSum = new double[HourSlots];
        private readonly int[] minCnt = new int[HourSlots];
        private readonly long[] minKey = new long[HourSlots];

        public void Add(double v, DateTime utc)
        {
            // NaN or infinite samples are dropped, not stored, so they leave the slot absent and
            // never poison a minute's sum.
            if (double.IsNaN(v) || double.IsInfinity(v)) return;
            // Absolute slot index since tick zero: at 2 s per slot, ticks 20,000,000 to 39,999,999
            // all map to slot 1. Storing it in secKey lets a reader tell a slot written this
            // minute from one left over from an earlier lap of the ring.
            long abs = utc.Ticks / SlotTicks;
            int s = (int)(abs % MinuteSlots);
            sec[s] = v; secKey[s] = abs;
            // Same ring scheme for minutes: slot m holds minute abm only while minKey[m] == abm. A
            // new minute landing on a reused slot first zeroes its sum and count, so its mean
            // never mixes in a value from an hour earlier.
            long abm = utc.Ticks / TimeSpan.TicksPerMinute;
            int m = (int)(abm % HourSlots);
            if (minKey[m] != abm) { minKey[m] = abm; minSum[m] = 0; minCnt[m] = 0; }
            minSum[m] += v; minCnt[m]++;
        }

        // 30 two-second slots oldest → newest; NaN = nothing recorded for
        // that instant (no fake zero line across a gap).
        public double[] Minute(DateTime now)
        {
            var o = new double[MinuteSlots];
            long latest = now.Ticks / SlotTicks;
            for (int i = 0; i < MinuteSlots; i++)
            {
                // i = 0 is 29 slots before the latest one and i = 29 is the latest. A slot counts
                // only if its stored key equals this exact absolute index; otherwise it holds a
                // value from an earlier lap and reads as NaN.
                long abs = latest - (MinuteSlots - 1 - i);
                int s = (int)(abs % MinuteSlots);
                o[i] = secKey[s] == abs ? sec[s] : double.NaN;
            }
            return o;
        }

        public double[] Hour(DateTime now)
        {
            var o = new double[HourSlots];
            long latest = now.Ticks / TimeSpan.TicksPerMinute;
            for (int i = 0; i < HourSlots; i++)
            {
                long abm = latest - (HourSlots - 1 - i);
                int m = (int)(abm % HourSlots);
                // minCnt > 0 guards the division. A key can match with a zero count only if the
                // slot was never written, and that case also yields NaN.
                o[i] = minKey[m] == abm && minCnt[m] > 0 ? minSum[m] / minCnt[m] : double.NaN;
            }
            return o;
        }

        /// <summary>
        /// Ignores NaN entries. Returns NaN only when every entry is NaN or the array is empty, so
        /// callers must test for NaN before scaling by it.
        /// </summary>
        public static double Max(double[] v)
        {
            double mx = double.NaN;
            foreach (double x in v)
                if (!double.IsNaN(x) && (double.IsNaN(mx) || x > mx)) mx = x;
            return mx;
        }

        public static void Draw(Graphics g, RectangleF r, double[] v, double max, Color line, float width)
        {
            Draw(g, r, v, 0, max, line, width);
        }

        /// <summary>
        /// Autoscales the range around the data with a 10-unit floor so a
        /// flat line never collapses to the bottom edge, clamped to
        /// [floor, ceiling].
        /// </summary>
        public static void DrawAuto(Graphics g, RectangleF r, double[] v, double floor, double ceiling, Color line, float width)
        {
            double mn = double.NaN, mx = double.NaN;
            foreach (double x in v)
            {
                if (double.IsNaN(x)) continue;
                if (double.IsNaN(mn) || x < mn) mn = x;
                if (double.IsNaN(mx) || x > mx) mx = x;
            }
            if (double.IsNaN(mn)) return;                      // nothing to draw: no line at all
            // Example: a minimum of 40 and a maximum of 42 give span 10 and mid 41. The range
            // becomes 35..47, so a 2-unit wobble fills only a sixth of the height.
            double span = Math.Max(10.0, mx - mn);             // 10-unit floor → no false swings
            double mid = (mx + mn) / 2.0;
            // The low edge is clamped to floor first. The high edge is then measured from that
            // clamped low, so the window keeps its full 1.2 × span height unless ceiling cuts it.
            mn = Math.Max(floor, mid - span * 0.6);
            mx = Math.Min(ceiling, mn + span * 1.2);
            // Keeps max above lo when floor and ceiling pinch the window shut, so the divisor in
            // Draw never reaches zero.
            if (mx - mn < 1e-9) mx = mn + 1;
            Draw(g, r, v, mn, mx, line, width);
        }

        // NaN BREAKS the line instead of plunging to the bottom edge. A
        // segment's fill closes down only under its own run, so a break
        // reads as a break and not a dip. A lone sample becomes a dot.
        public static void Draw(Graphics g, RectangleF r, double[] v, double lo, double max, Color line, float width)
        {
            Draw(g, r, v, lo, max, line, width, true);
        }

        /// <summary>As above; <paramref name="fill"/> false draws the line
        /// without the translucent area beneath it.</summary>
        public static void Draw(Graphics g, RectangleF r, double[] v, double lo, double max, Color line, float width, bool fill)
        {
            // Fewer than two values cannot be spread across the width (the x step divides by
            // Length - 1). A rectangle under 4 px has no room once the pen width is inset.
            if (v == null || v.Length < 2 || r.Width < 4 || r.Height < 4) return;
            // A NaN or inverted max falls back to a one-unit range above lo, so the scale below
            // stays finite.
            if (double.IsNaN(max) || max <= lo) max = lo + 1;
            var seg = new List<PointF>();
            Action flush = delegate
            {
                if (seg.Count >= 2)
                {
                    var poly = new List<PointF>(seg);
                    // Tie only this run down to the bottom edge so a break is a
                    // break and not a dip.
                    poly.Add(new PointF(seg[seg.Count - 1].X, r.Bottom));
                    poly.Add(new PointF(seg[0].X, r.Bottom));
                    if (fill)
                        using (var fb = new SolidBrush(Color.FromArgb(40, line))) g.FillPolygon(fb, poly.ToArray());
                    using (var p = new Pen(line, width) { LineJoin = LineJoin.Round }) g.DrawLines(p, seg.ToArray());
                }
                else if (seg.Count == 1)
                    using (var fb = new SolidBrush(line)) g.FillEllipse(fb, seg[0].X - width, seg[0].Y - width, width * 2, width * 2);
                // Clearing after each flush starts the next run empty, so a NaN between two runs
                // never joins them.
                seg.Clear();
            };
            for (int i = 0; i < v.Length; i++)
            {
                if (double.IsNaN(v[i])) { flush(); continue; }
                // x spreads indices evenly over the width: with 30 values the last one lands
                // exactly on r.Right.
                float x = r.Left + r.Width * i / (v.Length - 1);
                // The value is clamped to 0..1 of the range, then inset by the pen width so a
                // full-scale or zero stroke stays inside the rectangle instead of being clipped.
                float y = r.Bottom - (float)(Math.Max(0.0, Math.Min(1.0, (v[i] - lo) / (max - lo))) * (r.Height - width)) - width / 2f;
                seg.Add(new PointF(x, y));
            }
            // Draws the trailing run, which no NaN after it would otherwise flush.
            flush();
        }
    }

    // ---------------------------------------------------------------
    // The one feed, on the UI thread, shared by the windows that show
    // live readings. Each registered user keeps it polling; the read
    // runs on a worker thread, the result is published on the UI thread
    // and the Updated event tells the windows to repaint.
    // ---------------------------------------------------------------
    internal sealed class MonitorFeed : IDisposable
    {
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Control ui;
        private SystemMonitor mon;
        private readonly Dictionary<object, bool> users = new Dictionary<object, bool>();
        private bool opening;
        private bool reading;
        private bool disposed;
        /// <summary>
        /// Reads capture the generation when they start. Complete drops any result whose captured
        /// value no longer matches, so a reading begun before a release or a new adoption is never
        /// published.
        /// </summary>
        private int generation;   // bumped on every adoption/release: orders in-flight readers

        public MonitorReading Data;
        // The dashboard model: built from each published reading.
        public readonly DSnapshotBuilder Builder = new DSnapshotBuilder();
        public DashboardSnapshot Snapshot;
        public readonly Sparks Sparks = new Sparks();
        public Func<Snapshot> Memory;
        public Config Cfg;
        /// <summary>
        /// Counters only; nothing in the feed resets them.
        /// </summary>
        public int Skipped, Failed;   // ticks skipped because a read was still running; reads that threw
        public MonitorFeed(System.Windows.Forms.Control ui)
        {
            this.ui = ui;
            timer.Tick += delegate { Tick(); };
        }

        public event Action Updated;
        public bool Polling { get { return timer.Enabled; } }
        public bool Reading { get { return reading; } }
        public bool Wanted(object who) { return users.ContainsKey(who); }
        /// <summary>
        /// full = true asks for a complete read. If every user registered false, Tick requests a
        /// light read.
        /// </summary>
        public void Want(object who, bool full)
        {
            users[who] = full;
            Ensure();
        }
        public void Drop(object who)
        {
            if (users.Remove(who)) Ensure();
        }
        // The monitor is created on a worker thread; the opening flag keeps
        // a second window arriving meanwhile from constructing a second
        // SystemMonitor.
        private void Ensure()
        {
            if (disposed) return;
            // With no users the timer stops and the monitor is released at once, even if a read is
            // still in flight; Release and Complete handle that case.
            if (users.Count == 0) { timer.Stop(); Release(); return; }
            if (mon != null)
            {
                if (!timer.Enabled)
                {
                    // Resume is told the restart time before the first fast tick, so the readings
                    // keep their own notion of freshness across the pause.
                    if (Data != null) Data.Fresh.Resume(DateTime.UtcNow);
                    // The first tick after starting comes after 800 ms; Tick then switches to the
                    // steady 2 s period.
                    timer.Interval = 800; timer.Start();
                }
                return;
            }
            if (opening) return;
            // With a Reader injected, the monitor is adopted synchronously on this thread. opening
            // is set first because Adopt clears it.
            if (Reader != null) { opening = true; Adopt(new SystemMonitor()); return; }   // test seam
            opening = true;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                var made = new SystemMonitor();
                // An Open failure is swallowed so the monitor is still adopted; the next read gets
                // another chance.
                try { made.Open(); }
                catch (Exception) { }   // the first read retries
                try { ui.BeginInvoke(new Action<SystemMonitor>(Adopt), (object)made); }
                catch (Exception) { made.Dispose(); opening = false; }
            });
        }

        private void Release()
        {
            if (mon == null) return;
            generation++;
            var dead = mon; mon = null;
            // While a read is running, the worker still holds the monitor. Complete sees that it
            // is no longer mon and disposes it there.
            if (!reading) dead.Dispose();   // else released when the read completes
        }

        /// <summary>
        /// Takes over a freshly opened monitor on the UI thread, unless
        /// every user left (or the feed was disposed) meanwhile, and
        /// starts polling.
        /// </summary>
        private void Adopt(SystemMonitor m)
        {
            opening = false;
            // Every user may have dropped, or the feed been disposed, while the worker was
            // opening. The monitor is thrown away so it never starts polling for no one.
            if (users.Count == 0 || disposed) { m.Dispose(); return; }
            mon = m;
            generation++;
            if (Data != null) Data.Fresh.Resume(DateTime.UtcNow);
            timer.Interval = 800; timer.Start();
        }

        private void Tick()
        {
            // Moves from the 800 ms first interval to the 2 s steady period.
            if (timer.Interval != 2000) timer.Interval = 2000;
            if (mon == null || users.Count == 0 || disposed) return;
            if (reading) { Skipped++; return; }   // a read is still running: skipping beats queueing up stale samples
            reading = true;
            // The monitor and generation are captured now, so Complete can compare them against
            // whatever is current when the result arrives.
            var m = mon; int gen = generation;
            bool light = !System.Linq.Enumerable.Any(users.Values, delegate (bool v) { return v; });
            var reader = Reader;
            // The read runs on a worker thread; the result goes back to
            // the UI thread, where Complete checks that it still belongs
            // to the current instance before publishing.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                bool posted;
                {
                    MonitorReading copy = null;
                    try
                    {
                        // Clone gives the UI thread its own copy, apart from the object the
                        // monitor keeps reading into.
                        copy = (reader != null ? reader(light) : m.Read(false, light)).Clone();
                    }
                    catch (Exception) { copy = null; }   // a failed sample must never kill the worker
                    posted = false;
                    try
                    {
                        if (!ui.IsDisposed && ui.IsHandleCreated)
                        {
                            ui.BeginInvoke(new Action(delegate { Complete(m, gen, copy); }));
                            posted = true;
                        }
                    }
                    catch (Exception) { posted = false; }   // UI gone: release below
                }
                // When no completion was posted, Complete will never run, so the worker clears
                // reading itself and disposes the monitor unless it is still the current one.
                if (!posted)
                {
                    reading = false;
                    if (!object.ReferenceEquals(m, mon)) m.Dispose();
                }
            });
        }

        internal Func<bool, MonitorReading> Reader;

        private void Complete(SystemMonitor m, int gen, MonitorReading copy)
        {
            // Cleared before the stale checks, so the next tick can start a read even when this
            // result is dropped.
            reading = false;
            if (disposed || !object.ReferenceEquals(m, mon) || gen != generation)
            {
                // Disposes only when the monitor was replaced or released. A merely stale
                // generation on the current monitor keeps it alive.
                if (!object.ReferenceEquals(m, mon)) m.Dispose();
                return;
            }
            if (copy == null) Failed++;
            else Publish(copy, DateTime.UtcNow);

            var up = Updated;
            if (up != null) up();
        }

        /// <summary>Publishes one reading: feeds the sparks, builds the
        /// dashboard snapshot and attaches the minute series to it.</summary>
        public void Publish(MonitorReading copy, DateTime now)
        {
            Data = copy;
            // The sparks are fed before Build, so the minute series attached below already include
            // this reading.
            Sparks.Feed(Data);
            var snap = Builder.Build(Cfg, Data,
                Memory != null ? Memory() : null,
                now, generation);
            // The minute curves ride inside the same snapshot the cards
            // are built from.
            snap.Series["cpu"] = Sparks.Cpu.Minute(now);
            snap.Series["ram"] = Sparks.Ram.Minute(now);
            snap.Series["disk"] = Sparks.Disk.Minute(now);
            // Each GPU slot's series comes from the spark of the reading
            // whose adapter matches the slot, not from an array position.
            if (Data != null)
            {
                var slots = new[] { snap.Gpu1, snap.Gpu2 };
                for (int k = 0; k < slots.Length; k++)
                {
                    var slot = slots[k];
                    if (slot == null) continue;
                    var reading = System.Linq.Enumerable.FirstOrDefault(Data.Gpus,
                        delegate (GpuReading x) { return x.Luid == slot.AdapterKey && !string.IsNullOrEmpty(x.Luid); });
                    Spark sp;
                    if (reading != null && Sparks.Gpu.TryGetValue(reading.Key, out sp))
                        snap.Series[k == 0 ? "gpu1" : "gpu2"] = sp.Minute(now);
                }
            }
            Snapshot = snap;
        }

        public void Refresh()
        {
            if (mon != null) Tick();
        }

        public void Dispose()
        {
            disposed = true;
            users.Clear();
            timer.Stop(); timer.Dispose();
            if (mon != null)
            {
                var dead = mon; mon = null;
                // While a read is running, Complete finds disposed set and mon no longer equal to
                // m, and disposes the monitor itself.
                if (!reading) dead.Dispose();   // a completing call sees disposed and releases
            }
        }
    }

    // One Spark per GPU sensor key, created on first sight, so a missing
    // sensor leaves its own history intact. The host-level series are
    // fixed fields.
    internal sealed class Sparks
    {
        public readonly Spark Cpu = new Spark();
        public readonly Spark Commit = new Spark();
        public readonly Spark Ram = new Spark();
        public readonly Spark Disk = new Spark();
        public readonly Spark NetRx = new Spark();
        /// <summary>
        /// Ordinal keys: two sensor keys differing only in case keep separate histories.
        /// </summary>
        public readonly Dictionary<string, Spark> Gpu = new Dictionary<string, Spark>(StringComparer.Ordinal);
        public readonly Spark NetTx = new Spark();

        public Spark GpuOf(string key)
        {
            Spark sp;
            if (!Gpu.TryGetValue(key, out sp)) Gpu[key] = sp = new Spark();
            return sp;
        }

        public void Feed(MonitorReading m)
        {
            if (m == null) return;
            var now = m.Utc;
            // One predicate per class: record only what was read fresh
            // this round.
            if (m.Fresh.ReadAt("cpu", now)) Cpu.Add(m.CpuPct, now);
            // TotalGiB > 0 guards the RAM percentage division. Example: total 16 and available 4
            // give 75.
            if (m.MemOk && m.Mem.TotalGiB > 0 && m.Fresh.ReadAt("mem", now))
            {
                Commit.Add(m.Mem.Pct, now);
                Ram.Add(100.0 * (m.Mem.TotalGiB - m.Mem.AvailGiB) / m.Mem.TotalGiB, now);
            }
            foreach (var g in m.Gpus)
                if (!double.IsNaN(g.LoadPct) && m.Fresh.ReadAt("gpu:" + g.Key, now)) GpuOf(g.Key).Add(g.LoadPct, now);
            if (!double.IsNaN(m.DiskBusyMax) && m.Fresh.ReadAt("diskact", now)) Disk.Add(m.DiskBusyMax, now);
            // RX and TX share the single "net" freshness check and the RxBps NaN test; TX is added
            // without its own NaN test, but Add drops NaN anyway.
            if (!double.IsNaN(m.NetRxBps) && m.Fresh.ReadAt("net", now)) { NetRx.Add(m.NetRxBps, now); NetTx.Add(m.NetTxBps, now); }
        }

        // The background sampler keeps the CPU and memory history alive
        // without reading the GPUs; an unfed Spark just contributes nothing.
        public void FeedBackground(double cpuPct, Sample s)
        {
            Cpu.Add(cpuPct, s.Utc);
            if (s.TotalGiB > 0) { Commit.Add(s.Pct, s.Utc); Ram.Add(100.0 * (s.TotalGiB - s.AvailGiB) / s.TotalGiB, s.Utc); }
        }
    }

    // ---------------------------------------------------------------
    // Samples the thermal-zone and processor performance counters plus
    // the per-family CPU share into one temperature history line.
    // ---------------------------------------------------------------
    internal sealed class TempProbe : IDisposable
    {
        public void Dispose() { if (pdh != null) { pdh.Dispose(); pdh = null; } }
        private Pdh pdh;
        private readonly Dictionary<uint, long[]> prevCpu = new Dictionary<uint, long[]>();
        private DateTime prevAt = DateTime.MinValue;

        public string Record(FamilyReport r, DateTime nowUtc, double gpuTempC)
        {
            if (pdh == null)
            {
                pdh = new Pdh();
                pdh.Add("thermalHp", @"\Thermal Zone Information(*)\High Precision Temperature");
                pdh.Add("thermalK", @"\Thermal Zone Information(*)\Temperature");
                pdh.Add("perf", @"\Processor Information(_Total)\% Processor Performance");
                pdh.Add("limit", @"\Processor Information(_Total)\% Performance Limit");
                pdh.Add("passive", @"\Thermal Zone Information(*)\% Passive Limit");
                pdh.Add("reasons", @"\Thermal Zone Information(*)\Throttle Reasons");
            }
            pdh.Collect();

            double cpu = double.NaN;
            foreach (var v in pdh.Values("thermalHp").Values)
            {
                double c = SystemMonitor.TenthsKelvinToC(v);
                if (!double.IsNaN(c) && (double.IsNaN(cpu) || c > cpu)) cpu = c;
            }
            if (double.IsNaN(cpu))
                foreach (var v in pdh.Values("thermalK").Values)
                {
                    // The plain counter reads in whole kelvin, so it is scaled by 10 into the
                    // tenths-of-kelvin form the shared converter expects. It is tried only when no
                    // high-precision zone gave a value.
                    double c = SystemMonitor.TenthsKelvinToC(v * 10.0);
                    if (!double.IsNaN(c) && (double.IsNaN(cpu) || c > cpu)) cpu = c;
                }

            var p = new PlatformReading { CpuCounters = true, ZoneCounters = true };
            foreach (var v in pdh.Values("perf").Values) { p.PerfPct = v; break; }
            foreach (var v in pdh.Values("limit").Values) { p.LimitPct = v; break; }
            var pass = pdh.Values("passive");
            // Takes the lowest passive limit across zones, the most restricted one; several
            // reasons codes are OR-ed into one bit set.
            if (pass.Count > 0) p.PassivePct = System.Linq.Enumerable.Min(pass.Values);
            var rs = pdh.Values("reasons");
            if (rs.Count > 0) p.ThrottleReasons = System.Linq.Enumerable.Aggregate(rs.Values, 0, delegate (int acc, double x) { return acc | (int)x; });

            // Top consumers: PER-PID CPU delta since the previous round,
            // aggregated by family and normalised to all cores. The first
            // round (or one less than 5 s after the last) records no shares.
            var fams = new Dictionary<string, double>();
            var cur = new Dictionary<uint, long[]>();
            int nproc = Math.Max(1, Environment.ProcessorCount);
            double elapsedS = prevAt == DateTime.MinValue ? 0.0 : (nowUtc - prevAt).TotalSeconds;
            foreach (ProcInfo proc in r.All)
            {
                long[] prev;
                // A share is computed only when all of these hold: more than 5 s have passed, the
                // PID was seen last round, its creation time is unchanged (so a reused PID is not
                // mistaken for the old process), and its CPU counter did not go backwards.
                if (elapsedS > 5.0 && prevCpu.TryGetValue(proc.Pid, out prev) && prev[0] == proc.Created && proc.Cpu >= prev[1])
                {
                    // Example: 20,000,000 ticks (2 s of CPU) over 10 s on 4 cores gives 2 / 10 / 4
                    // × 100 = 5 %.
                    double s = (proc.Cpu - prev[1]) / 10000000.0 / elapsedS / (double)nproc * 100.0;   // 100-ns ticks → core-normalised percent
                    double fs; fams[proc.Family] = fams.TryGetValue(proc.Family, out fs) ? fs + s : s;
                }
                cur[proc.Pid] = new long[] { proc.Created, proc.Cpu };
            }
            // Only processes seen this round are kept, so exited PIDs drop out of the baseline.
            prevCpu.Clear();
            foreach (var kv in cur) prevCpu[kv.Key] = kv.Value;
            prevAt = nowUtc;
            // The three largest families at or above 0.5 %.
            var top = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(
                System.Linq.Enumerable.OrderByDescending(
                    System.Linq.Enumerable.Where(fams, delegate (KeyValuePair<string, double> kv) { return kv.Value >= 0.5; }),
                    delegate (KeyValuePair<string, double> kv) { return kv.Value; }),
                3));
            return TempHistoryStore.Line(nowUtc, cpu, gpuTempC, p, top);
        }
    }

    // ---------------------------------------------------------------
    // Temperature history read back from the daily log files and
    // bucketed into chart slots.
    // ---------------------------------------------------------------
    internal sealed class TempHistoryResult
    {
        public int Period;                 // HistoryStore.Spans index
        public DateTime FromUtc, ToUtc, ComputedUtc;
        public DateTime FirstUtc = DateTime.MaxValue;   // earliest sample; MaxValue = no data
        public double CpuPeak = double.NaN, GpuPeak = double.NaN;
        public double CpuAvg = double.NaN;
        public double[] Cpu, Gpu;          // one slot per bucket; NaN = no sample
        public DateTime[] CpuUtc, GpuUtc;  // WHEN each peak happened — the label
                                           // must name the real spike, not the bucket
        public DateTime CpuPeakUtc, GpuPeakUtc;
        public int Samples;
        public int ThermalMinutes, PowerMinutes;
        public bool ReadError;
        public List<KeyValuePair<string, double>> PeakTop =
            new List<KeyValuePair<string, double>>();
    }

    internal static class TempHistoryStore
    {
        // Chart slot counts per period.
        public static readonly int[] Buckets = { 60, 120, 144, 168 };

        // One "tmp" JSON line: timestamp, temperatures, throttling
        // counters, the thermal/power flags and the top CPU families.
        public static string Line(DateTime utc, double cpuC, double gpuC, PlatformReading p,
                                   List<KeyValuePair<string, double>> top)
        {
            Func<double, string> N = delegate (double v) { return double.IsNaN(v) ? "null" : Json.N(v); };
            return "{\"t\":" + Json.T(utc)
                + ",\"k\":\"tmp\""
                + ",\"cpu_c\":" + N(cpuC) + ",\"gpu_c\":" + N(gpuC)
                + ",\"perf\":" + N(p.PerfPct) + ",\"lim\":" + N(p.LimitPct)
                + ",\"pas\":" + N(p.PassivePct) + ",\"thr\":" + p.ThrottleReasons
                + ",\"thermal\":" + (PlatformText.Thermal(p) ? "1" : "0")
                + ",\"power\":" + (PlatformText.Power(p) ? "1" : "0")
                + ",\"cpu\":[" + string.Join(",", top.Select(delegate (KeyValuePair<string, double> kv)
                    { return "[" + Json.S(kv.Key) + "," + Json.N(kv.Value) + "]"; })) + "]}";
        }

        // Cheap substring scrape for the scalars the chart needs; the
        // "cpu":[...] tail holds quote-bearing strings, which is why this
        // never parses whole JSON lines over a whole day.
        private static bool Num(string line, string key, out double v)
        {
            v = double.NaN;
            int i = line.IndexOf("\"" + key + "\":", StringComparison.Ordinal);
            if (i < 0) return false;
            // Value starts right after the quote, the key, the quote and the colon: 3 characters
            // beyond the key. Only digits, '.' and '-' are taken, so "null" or an exponent parses
            // as absent.
            int s = i + key.Length + 3, e = s;
            while (e < line.Length && (char.IsDigit(line[e]) || line[e] == '.' || line[e] == '-')) e++;
            return e > s && double.TryParse(line.Substring(s, e - s), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Reads the period's span split into [buckets] equal slots,
        /// keeping the SINGLE highest CPU and GPU reading per slot (peaks,
        /// not averages: a hot spike an hour ago must still be visible),
        /// plus the top CPU families recorded with the overall CPU peak.
        /// Walks the daily files directly and skips out-of-range lines.
        /// </summary>
        public static TempHistoryResult Load(string logDir, int period, DateTime nowUtc, int buckets)
        {
            // Out-of-range periods are clamped to the nearest valid span index; Period still
            // records the value as passed in.
            TimeSpan span = HistoryStore.Spans[Math.Max(0, Math.Min(HistoryStore.Spans.Length - 1, period))];
            var r = new TempHistoryResult
            {
                Period = period,
                FromUtc = nowUtc - span, ToUtc = nowUtc, ComputedUtc = DateTime.UtcNow,
                Cpu = new double[buckets], Gpu = new double[buckets],
            };
            for (int i = 0; i < buckets; i++) { r.Cpu[i] = double.NaN; r.Gpu[i] = double.NaN; }
            r.CpuUtc = new DateTime[buckets]; r.GpuUtc = new DateTime[buckets];
            // Example: a 24 h span in 144 buckets makes 10-minute slots. The floor of 1 tick
            // avoids division by zero when buckets exceed span ticks.
            long bucketTicks = Math.Max(1L, span.Ticks / buckets);
            double cpuSum = 0; int cpuN = 0;
            string peakLine = null;   // the full "tmp" line of the record holding CpuPeak
            // Iterates by the UTC date of each file name, covering both end days when the span
            // crosses midnight.
            for (DateTime day = r.FromUtc.Date; day <= r.ToUtc.Date; day = day.AddDays(1))
            {
                string path = Path.Combine(logDir, "memguard-" + day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".jsonl");
                if (!File.Exists(path)) continue;
                try
                {
                    // Shared delete access, so reading never pins a file
                    // against the log retention.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                    using (var sr = new StreamReader(fs, System.Text.Encoding.UTF8))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            if (line.IndexOf("\"k\":\"tmp\"", StringComparison.Ordinal) < 0) continue;
                            // 34 characters covers the {"t":" prefix and the 20-character
                            // timestamp after it, so the fixed Substring(6, 20) cannot run off the
                            // end.
                            if (line.Length < 34) continue;
                            DateTime pt;
                            if (!DateTime.TryParseExact(line.Substring(6, 20), "yyyy-MM-dd'T'HH:mm:ss'Z'",
                                System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                                out pt)) continue;
                            if (pt < r.FromUtc || pt > r.ToUtc) continue;
                            // A sample exactly at ToUtc would index one past the end, so it is
                            // clamped into the last bucket.
                            int b = (int)Math.Min(buckets - 1, (pt - r.FromUtc).Ticks / bucketTicks);
                            r.Samples++;
                            if (pt < r.FirstUtc) r.FirstUtc = pt;
                            double v;
                            if (Num(line, "cpu_c", out v))
                            {
                                // Local maxima for the chart; the one GLOBAL
                                // peak (value, instant and line) for the labels.
                                if (double.IsNaN(r.Cpu[b]) || v > r.Cpu[b]) { r.Cpu[b] = v; r.CpuUtc[b] = pt; }
                                if (double.IsNaN(r.CpuPeak) || v > r.CpuPeak)
                                { r.CpuPeak = v; r.CpuPeakUtc = pt; peakLine = line; }
                                cpuSum += v; cpuN++;
                            }
                            if (Num(line, "gpu_c", out v))
                            {
                                if (double.IsNaN(r.Gpu[b]) || v > r.Gpu[b]) { r.Gpu[b] = v; r.GpuUtc[b] = pt; }
                                if (double.IsNaN(r.GpuPeak) || v > r.GpuPeak) { r.GpuPeak = v; r.GpuPeakUtc = pt; }
                            }
                            if (Num(line, "thermal", out v) && v >= 1) r.ThermalMinutes++;
                            if (Num(line, "power", out v) && v >= 1) r.PowerMinutes++;
                        }
                    }
                }
                catch (IOException) { r.ReadError = true; }
            }
            if (cpuN > 0) r.CpuAvg = cpuSum / cpuN;
            if (peakLine != null)   // the family-attribution tail, once, from the winning line
            {
                // Family pairs are parsed only from the single line holding the CPU peak, so a day
                // of lines never goes through the regex.
                int ft = peakLine.IndexOf("\"cpu\":[", StringComparison.Ordinal);
                if (ft >= 0) foreach (Match m in Fam.Matches(peakLine.Substring(ft)))
                    r.PeakTop.Add(new KeyValuePair<string, double>(
                        Regex.Unescape(m.Groups[1].Value), double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)));
            }
            return r;
        }
        private static readonly Regex Fam = new Regex("\\[\"((?:[^\"\\\\]|\\\\.)*)\",([0-9.]+)\\]",
            RegexOptions.Compiled);
    }
}
