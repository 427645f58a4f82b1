/*
 * Runs a self-check suite for the monitoring domain types and writes one PASS or FAIL line per
 * check, then a summary line, returning 0 only when no check failed. Run owns the counting
 * delegate and passes it to Publication, so every check in the document lands in the same total
 * and failure count. The first half builds metric readings, resource states, who rows, graph
 * series, snapshots and launch intents directly and checks their rules on unknown, NaN, duplicate
 * and copied input. Publication then feeds fixture monitor readings through a real
 * DSnapshotBuilder. Reusing one builder there carries CPU deltas and graph history from one build
 * to the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CynoRen.MemGuard;

namespace CynoRen.MemGuard {
    internal static class DomainSelfChecks {
        /// <summary>
        /// Fixed UTC base time, so that every fixture timestamp and every expected boundary is the
        /// same on each run.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(2026, 11, 4, 0,
            0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Wraps a value in a reading with fixed metric key, time and labels, so that only the
        /// value and quality vary between checks.
        /// </summary>
        private static MetricReading Value(double? value,
            DataQuality quality) {
            return new MetricReading("cpu_load_pct", value, quality, Epoch, 1,
                "fixture", "fixture", "");
        }

        /// <summary>
        /// Builds a resource state whose primary is always Value(25, quality), with no counters,
        /// and at most one graph series; a null graph gives a null series collection.
        /// </summary>
        private static ResourceState State(ResourceKey key,
            GraphSeries graph, DisplayLevel? level, DataQuality quality,
            CauseReading cause) {
            return new ResourceState(key, quality, level,
                Value(25, quality), null,
                graph == null ? null : new[] { graph }, WhoListState.Ready,
                "process_cpu_pct", null, true, "", cause);
        }

        /// <summary>
        /// Builds a series of count points two seconds apart with value i % 100, and only the first
        /// point has the final constructor flag set. For count 130 the last point is at 258 seconds
        /// with value 29, and for 1800 the last value is 99.
        /// </summary>
        private static GraphSeries Seed(int count) {
            return new GraphSeries("cpu_load_pct", "fixture", "fixture", 1,
                DataQuality.Known, Enumerable.Range(0, count).Select(i =>
                    new GraphPoint(Epoch.AddSeconds(2 * i), 1,
                        i % 100, DataQuality.Known, i == 0)));
        }

        private static DashboardSnapshot Publish(GraphSeries[] series,
            int tick) {
            IEnumerable<ResourceState> states = series.Select((s, i) =>
                State((ResourceKey)i, s, DisplayLevel.Normal,
                    DataQuality.Known, null));
            var result = new DashboardSnapshot(tick, 1,
                Epoch.AddSeconds(tick * 2), tick);
            result.SetResourceProjection(states, new Overall(
                DisplayLevel.Normal, DataQuality.Known, null));
            return result;
        }

        /// <summary>
        /// Builds a fixed monitor reading. Only the time, the monotonic stamp and the single
        /// process's Cpu counter vary, so two consecutive readings differ by a controlled CPU
        /// delta.
        /// </summary>
        private static MonitorReading FlowReading(DateTime at, long stamp,
            long cpu) {
            var reading = new MonitorReading {
                Utc = at, Threads = 4, CpuPct = 10, MemOk = true,
                SystemRoot = "C:\\",
                SystemTotalBytes = 500.0 * 1024 * 1024 * 1024,
                SystemFreeBytes = 100.0 * 1024 * 1024 * 1024,
                NetRxBps = 125000, NetTxBps = 25000,
                WhoObservedUtc = at, WhoMonotonic = stamp,
                Mem = new Sample {
                    Utc = at, TotalGiB = 100, AvailGiB = 15,
                    LimitGiB = 150, CommitGiB = 30, Pct = 20
                }
            };
            // The freshness tracker is resumed at the reading time and then each of the five core
            // sources is marked as just refreshed, so the builder treats their values as current.
            reading.Fresh.Resume(at);
            foreach (string key in new[] { "cpu", "mem", "sysdisk", "diskact",
                "net" })
                reading.Fresh.Ok(key, 2, at);
            // The busy value is keyed by "C:", which matches the SystemRoot "C:\\" above, so the
            // disk check can tell whether the root volume was selected.
            reading.DiskBusy["C:"] = 37;
            reading.WhoReport = new FamilyReport();
            // One process with 512 MiB of private bytes. The memory who check expects exactly this
            // number back.
            reading.WhoReport.All.Add(new ProcInfo {
                Pid = 42U, Created = 100, Name = "fixture.exe",
                Family = "fixture-browser",
                Private = 512UL * 1024 * 1024, Cpu = cpu
            });
            // A plan item for the same Pid and Created as the process above.
            reading.WhoPlan = new KillPlan();
            reading.WhoPlan.Items.Add(new KillItem {
                Pid = 42U, Created = 100, Name = "fixture.exe",
                Family = "fixture-browser", Windows = 1
            });
            return reading;
        }

        /// <summary>
        /// Drives the real builder through a sequence of readings. builder is shared by first,
        /// second and restarted, so that it carries the earlier CPU counter and graph points
        /// forward. Each isolated case gets a new DSnapshotBuilder so that it starts with no
        /// history.
        /// </summary>
        private static void Publication(Action<string, bool> check) {
            DateTime now = Epoch.AddHours(10);
            long frequency = System.Diagnostics.Stopwatch.Frequency;
            var builder = new DSnapshotBuilder();
            var config = new Config();
            // The monotonic stamp is 100 seconds in Stopwatch ticks. Later readings use 102 and
            // 104 seconds, so the stamp deltas are exact two-second intervals whatever the tick
            // frequency.
            MonitorReading reading = FlowReading(now, 100 * frequency,
                10000000);
            DashboardSnapshot first = builder.Build(config, reading, null,
                now, 7);
            check("real builder publishes all six canonical resources",
                first.Resources.Select(x => x.Key).SequenceEqual(
                    Enum.GetValues(typeof(ResourceKey)).Cast<ResourceKey>()));
            // The reading's Pct is 20, but the check expects 85, which equals (TotalGiB 100 −
            // AvailGiB 15) / TotalGiB 100.
            check("physical RAM85 attention cannot coexist with normal overall",
                first.Get(ResourceKey.Memory).Primary.Value == 85
                && first.Get(ResourceKey.Memory).Level ==
                    DisplayLevel.Attention
                && first.OverallResult.Level >= DisplayLevel.Attention);
            // NetRxBps 125000 × 8 gives 1,000,000 and NetTxBps 25000 × 8 gives 200,000. A second
            // multiplication would miss both expected values.
            check("network946 converts existing bytes to bits once",
                first.Get(ResourceKey.Network).Primary.Value == 1000000
                && first.Get(ResourceKey.Network).Counters.Single(
                    x => x.MetricKey == "net_tx_bits_ps").Value == 200000
                && first.Get(ResourceKey.Network).Series.Count == 2);
            check("disk activity selects exact Windows root",
                first.Get(ResourceKey.Disk).Primary.Value == 37);
            // LimitGiB 150 − CommitGiB 30 gives 120 GiB. Subtracting TotalGiB 100 instead would
            // give 50 GiB.
            check("commit reserve subtracts current commit, not physical RAM",
                first.Get(ResourceKey.Memory).Counters.Single(
                    x => x.MetricKey == "commit_reserve_bytes").Value
                        == 120.0 * 1024 * 1024 * 1024);
            // Only TotalGiB changes between the two passes. LimitGiB 32 − CommitGiB 24 must give 8
            // GiB both times, which shows physical RAM plays no part in the reserve.
            foreach (double total in new[] { 16.0, 64.0 }) {
                MonitorReading memory = FlowReading(now, 100 * frequency,
                    10000000);
                memory.Mem.TotalGiB = total;
                memory.Mem.AvailGiB = 8;
                memory.Mem.CommitGiB = 24;
                memory.Mem.LimitGiB = 32;
                memory.Mem.Pct = 75;
                DashboardSnapshot shared = new DSnapshotBuilder().Build(
                    config, memory, null, now, 1);
                check("reserve remains8GB with physical RAM" + total,
                    shared.Get(ResourceKey.Memory).Counters.Single(
                        x => x.MetricKey == "commit_reserve_bytes").Value
                        == 8.0 * 1024 * 1024 * 1024);
            }
            check("memory who uses private commit bytes",
                first.Get(ResourceKey.Memory).WhoRows.Single().Metrics[0]
                    .Value == (double)512 * 1024 * 1024);
            // The first build has no earlier CPU counter to take a delta from, so the list must be
            // marked Collecting and left empty rather than showing a zero row.
            check("initial CPU delta is collecting and not fake zero",
                first.Get(ResourceKey.Cpu).WhoRows.Count == 0
                && first.Get(ResourceKey.Cpu).WhoState ==
                    WhoListState.Collecting);
            // Same builder, two seconds later: the Cpu counter rises from 10,000,000 to
            // 20,000,000, and the stamp rises by 2 × frequency.
            DashboardSnapshot second = builder.Build(config,
                FlowReading(now.AddSeconds(2), 102 * frequency, 20000000),
                null, now.AddSeconds(2), 7);
            // 12.5 is the expected share computed from that counter delta over the two-second
            // monotonic interval, compared with a tolerance because the result is a double.
            check("process CPU delta uses monotonic interval and logical cores",
                Math.Abs(second.Get(ResourceKey.Cpu).WhoRows.Single()
                    .Metrics[0].Value.Value - 12.5) < 0.0001);
            // The first snapshot's memory series must still have its single point after the second
            // build has appended a point to its own copy.
            check("old frame graph stays immutable after next sample",
                first.Get(ResourceKey.Memory).Series[0].Points.Count == 1
                && second.Get(ResourceKey.Memory).Series[0].Points.Count == 2);
            check("unimplemented C1/C2 who is unavailable rather than empty",
                second.Get(ResourceKey.Disk).WhoState ==
                    WhoListState.Unavailable
                && second.Get(ResourceKey.Network).WhoState ==
                    WhoListState.Unavailable
                && !second.Get(ResourceKey.Network).CoverageComplete);
            // No GPU counter is set anywhere in FlowReading, so the Graphics primary must stay
            // without a value.
            check("missing GPU counter never turns into idle zero",
                !second.Get(ResourceKey.Graphics).Primary.Value.HasValue);
            // The generation argument changes from 7 to 8 on the same builder, so the CPU delta
            // must be dropped and the next memory point must carry the break flag.
            DashboardSnapshot restarted = builder.Build(config,
                FlowReading(now.AddSeconds(4), 104 * frequency, 30000000),
                null, now.AddSeconds(4), 8);
            check("new collector generation invalidates CPU delta",
                restarted.CollectorGeneration == 8
                && restarted.Get(ResourceKey.Cpu).WhoRows.Count == 0);
            check("producer marks graph generation boundary",
                restarted.Get(ResourceKey.Memory).Series[0].Points.Last()
                    .BreakBefore);
            // Both network rates are set to zero while the net freshness mark from FlowReading
            // stays, so zero must come out as a known value rather than a missing one.
            MonitorReading zero = FlowReading(now, 100 * frequency,
                10000000);
            zero.NetRxBps = 0;
            zero.NetTxBps = 0;
            check("known zero network remains known zero",
                new DSnapshotBuilder().Build(config, zero, null,
                    now, 1).Get(ResourceKey.Network).Primary.Value == 0);
            MonitorReading thermal = FlowReading(now, 100 * frequency,
                10000000);
            // PassivePct 99 with zone counters present, and the platform source marked fresh. The
            // builder must treat this as thermal limiting on the CPU.
            thermal.Platform = new PlatformReading {
                ZoneCounters = true, PassivePct = 99
            };
            thermal.Fresh.Ok("platform", 10, now);
            DashboardSnapshot cpuAlert = new DSnapshotBuilder().Build(
                config, thermal, null, now, 1);
            check("known thermal frequency limitation raises CPU resource",
                cpuAlert.Get(ResourceKey.Cpu).Level ==
                    DisplayLevel.Attention
                && cpuAlert.Get(ResourceKey.Cpu).Cause.CauseKey ==
                    "cpu_thermal_limit");
            // The same reading object is changed to PassivePct 100 with a throttle reason set. The
            // check expects the CPU level to stay Normal.
            thermal.Platform = new PlatformReading {
                ZoneCounters = true, PassivePct = 100, ThrottleReasons = 2
            };
            check("power limitation alone is not thermal attention",
                new DSnapshotBuilder().Build(config, thermal, null,
                    now, 1).Get(ResourceKey.Cpu).Level == DisplayLevel.Normal);
            MonitorReading healthReading = FlowReading(now, 100 * frequency,
                10000000);
            // One NVMe disk with a critical warning, marked fresh under a "health:" key that
            // matches its Key. The builder must raise both the disk and the overall result to
            // Critical and give a non-empty reason.
            healthReading.Health = new DiskHealthReport { Utc = now };
            healthReading.Health.Disks.Add(new PhysicalDiskHealth { Number = 0,
                Key = "fixture-health",
                Health = new NvmeHealth { CriticalWarning = 1 } });
            healthReading.Fresh.Ok("health:fixture-health", 60, now);
            DashboardSnapshot healthAlert = new DSnapshotBuilder().Build(
                config, healthReading, null, now, 1);
            check("known disk health alert raises disk and same overall",
                healthAlert.Get(ResourceKey.Disk).Level ==
                    DisplayLevel.Critical
                && healthAlert.OverallResult.Level == DisplayLevel.Critical
                && healthAlert.OverallResult.Cause.CauseKey ==
                    "disk_health"
                && healthAlert.Reason.Length > 0);
        }

        /// <summary>
        /// Counts and prints each check as it runs, with no early exit, so one failure does not
        /// hide later results. The return value is usable as a process exit code.
        /// </summary>
        internal static int Run(TextWriter output) {
            int total = 0;
            int fail = 0;
            Action<string, bool> check =
                delegate (string name, bool ok) {
                    total++;
                    if (!ok) fail++;
                    output.WriteLine((ok ? "PASS " : "FAIL ") + name);
                };
            check("unknown does not become numeric zero",
                !Value(0, DataQuality.Unknown).Value.HasValue);
            check("known zero remains available",
                Value(0, DataQuality.Known).Value == 0);
            // The list passed as counters is cleared after construction. The state must still
            // report one counter, which requires it to have taken its own copy.
            var mutable = new List<MetricReading> {
                Value(25, DataQuality.Known)
            };
            var resource = new ResourceState(ResourceKey.Cpu,
                DataQuality.Known, DisplayLevel.Normal, mutable[0], mutable,
                null, WhoListState.Empty, "process_cpu_pct", null, true, "",
                null);
            mutable.Clear();
            check("producer mutable list cannot change published counters",
                resource.Counters.Count == 1);
            var key = new ProcessKey(100, 1234);
            // The same ProcessKey appears twice. The row must collapse the duplicates to one
            // member and, with the first flag after the eligibility set to true, refuse a soft
            // action even though AllowedSoft was requested.
            var duplicate = new[] { key, key };
            var row = new WhoRow("row", "family", "name", duplicate,
                null, DataQuality.Known, Epoch, 1,
                ActionEligibility.AllowedSoft, true, false, false, true,
                "existing-reason", null);
            check("reading data cannot override user protection",
                !row.CanSoft && row.Members.Count == 1);
            // A null creation value is passed, so the row must downgrade its AllowedSoft
            // eligibility.
            var uncertain = new WhoRow("unknown", "family", "name",
                new[] { new ProcessKey(100, null) }, null, DataQuality.Known,
                Epoch, 1, ActionEligibility.AllowedSoft, false, false,
                false, true, "", null);
            check("unknown creation cannot authorize a soft action",
                !uncertain.CanSoft
                && uncertain.Eligibility != ActionEligibility.AllowedSoft);
            var cause = new CauseReading("cpu_load", ResourceKey.Cpu,
                DisplayLevel.Attention, Value(96, DataQuality.Known), "cpu");
            // Six states, with only index 1 given the attention level and the CPU cause. The check
            // reads that state back under ResourceKey.Cpu.
            var states = Enumerable.Range(0, 6).Select(i =>
                State((ResourceKey)i, null,
                    i == 1 ? DisplayLevel.Attention : DisplayLevel.Normal,
                    DataQuality.Known, i == 1 ? cause : null)).ToList();
            var frame = new DashboardSnapshot();
            frame.SetResourceProjection(states,
                new Overall(DisplayLevel.Attention, DataQuality.Known,
                    cause));
            // Clearing the source list after publication must not affect the snapshot's six
            // resources. The legacy Overall property must map Attention to Improve.
            states.Clear();
            check("snapshot and legacy overall share the same publication",
                frame.Resources.Count == 6
                && frame.Get(ResourceKey.Cpu).Level ==
                    DisplayLevel.Attention
                && frame.Overall == OverallState.Improve);
            // A second SetResourceProjection on an already published snapshot must throw
            // InvalidOperationException, even with the snapshot's own data.
            bool duplicatePublication = false;
            try {
                frame.SetResourceProjection(frame.Resources, frame.OverallResult);
            } catch (InvalidOperationException) {
                duplicatePublication = true;
            }
            check("the same snapshot cannot be republished with another projection",
                duplicatePublication);
            GraphSeries old = Seed(1800);
            DateTime now = Epoch.AddSeconds(3600);
            // The cutoff is one hour before the new point, which is Epoch itself. All 1800 seeded
            // points are at or after Epoch, so none are pruned and the result has 1801 points
            // while the old series keeps 1800.
            GraphSeries appended = old.Append(new GraphPoint(now, 1, 99,
                DataQuality.Known, true), now.AddHours(-1),
                DataQuality.Known);
            check("append does not change the reader old snapshot",
                old.Points.Count == 1800 && old.Points[1799].Value == 99
                && appended.Points.Count == 1801);
            // Both point lists are cast to the concrete type, and at least 20 storage segments
            // must be shared between the old and the appended list.
            check("closed point segments are structurally shared",
                ((ImmutableGraphPoints)old.Points)
                    .SharedSegments((ImmutableGraphPoints)appended.Points)
                    >= 20);
            check("producer break marker survives publication",
                appended.Points[appended.Points.Count - 1].BreakBefore);
            // Same pattern as the counters check: the caller's list is cleared after the series is
            // built, and the series must keep its imported point.
            var ownedPoints = new List<GraphPoint> { new GraphPoint(Epoch,
                1, 0, DataQuality.Known, true) };
            var owned = new GraphSeries("cpu_load_pct", "fixture", "fixture",
                1, DataQuality.Known, ownedPoints);
            ownedPoints.Clear();
            check("unowned point list is frozen at initial import",
                owned.Points.Count == 1
                && owned.Points[0].Value == 0);
            // The fourth argument marks the intent valid. The invalid intent passes false with an
            // error text and must never ask for the main window.
            var userOpen = new LaunchIntent(LaunchKind.UserOpen, "", "", true,
                null);
            var startup = new LaunchIntent(LaunchKind.WindowsStartup, "", "",
                true, null);
            var invalid = new LaunchIntent(LaunchKind.UserOpen, "", "", false,
                "existing-error");
            check("typed user open requests a single UI show",
                userOpen.RequestsMainWindow && userOpen.RequestsActivation);
            check("startup and invalid args do not request activation",
                !startup.RequestsMainWindow && !startup.RequestsActivation
                && !invalid.RequestsMainWindow);
            // An update resume with ResumeSurface.Full may show the window but must not request
            // activation. Without a surface, as two checks below, it must not show at all.
            LaunchIntent resume = new LaunchIntent(
                LaunchKind.UpdateResume, "", "", true, null,
                ResumeSurface.Full);
            check("qualified update resume preserves visibility without user activation",
                resume.RequestsMainWindow && !resume.RequestsActivation);
            check("ServiceGuard never shows a window",
                !new LaunchIntent(LaunchKind.ServiceGuard, "/guard", "",
                    true, null).RequestsMainWindow);
            check("UpdateResume without saved context never shows",
                !new LaunchIntent(LaunchKind.UpdateResume, "", "", true, null)
                    .RequestsMainWindow);
            // The older route arguments must still parse to an intent that shows the main window.
            foreach (string route in new[] { "/monitor", "/tasks" })
                check("legacy route " + route,
                    LaunchArgs.ParseIntent(new[] { route })
                        .RequestsMainWindow);
            check("explicit startup remains quiet",
                !LaunchArgs.ParseIntent(new[] { "/startup" })
                    .RequestsMainWindow);
            // An unknown argument after "/startup" must make the whole parse invalid, not just be
            // ignored.
            check("unknown startup argument is invalid",
                !LaunchArgs.ParseIntent(new[] { "/startup", "--unknown" })
                    .IsValid);
            // A fresh snapshot must already hold a primary and a non-empty who metric key for
            // every resource, so readers never see null before the first build.
            check("all initial resource keys have a typed primary",
                new DashboardSnapshot().Resources.All(x =>
                    x.Primary != null && x.WhoMetricKey.Length > 0));
            // Two keys share PID 10 but have different creation values. The row must keep one
            // unverified member and refuse a soft action.
            var conflict = new WhoRow("conflict", "f", "f",
                new[] { new ProcessKey(10, 100), new ProcessKey(10, 200) },
                null, DataQuality.Known, Epoch, 1,
                ActionEligibility.AllowedSoft, false, false, false, true,
                "", null);
            check("conflicting creation for one PID cannot be selected",
                conflict.Members.Count == 1 && !conflict.CanSoft
                && !conflict.Members[0].IsVerified);
            // NaN with Unknown quality gives no value. NaN with Known quality is downgraded to
            // Unavailable.
            check("unknown NaN is safely null",
                !Value(double.NaN, DataQuality.Unknown).Value.HasValue);
            check("known NaN becomes unavailable",
                Value(double.NaN, DataQuality.Known).Quality ==
                    DataQuality.Unavailable);
            GraphSeries capped = Seed(130);
            // With a cutoff at 200 seconds, seeded points 100 to 129 (30 points at 200 to 258
            // seconds) survive, plus the new point, giving 31. The first kept point sits exactly
            // on the boundary.
            GraphSeries trimmed = capped.Append(new GraphPoint(
                Epoch.AddSeconds(300), 1, 7, DataQuality.Known, false),
                Epoch.AddSeconds(200), DataQuality.Known);
            check("history prunes timestamps while retaining the correct boundary",
                trimmed.Points.Count == 31
                && trimmed.Points[0].ObservedUtc ==
                    Epoch.AddSeconds(200));
            // The new tail value is 7, while the original series must still end with value 29 at
            // index 129.
            check("new tail value cannot overwrite an old frame",
                trimmed.Points[trimmed.Points.Count - 1].Value == 7
                && capped.Points[129].Value == 29);
            // Reversing the six resources must make publication throw ArgumentException, so
            // consumers can rely on the fixed key order.
            bool reordered = false;
            try {
                new DashboardSnapshot().SetResourceProjection(
                    frame.Resources.Reverse(), frame.OverallResult);
            } catch (ArgumentException) {
                reordered = true;
            }
            check("publication rejects resource reorder", reordered);
            // GetSetMethod() finds only public setters, so those four properties may still have
            // private ones. For Overall, GetSetMethod(true) also finds non-public setters, so that
            // property must have none at all.
            Type frameType = typeof(DashboardSnapshot);
            check("frame identity has no public setters",
                new[] { "Sequence", "CollectorGeneration", "ObservedUtc",
                    "MonotonicStamp" }.All(delegate(string x) {
                        return frameType.GetProperty(x)
                            .GetSetMethod() == null;
                    }));
            check("legacy overall has no setter",
                frameType.GetProperty("Overall").GetSetMethod(true) == null);
            // The resources include a CPU attention state, so pairing them with a Normal overall
            // must be rejected with ArgumentException.
            bool forged = false;
            try {
                new DashboardSnapshot().SetResourceProjection(frame.Resources,
                    new Overall(DisplayLevel.Normal, DataQuality.Known,
                        null));
            } catch (ArgumentException) {
                forged = true;
            }
            check("a resource alert cannot be published as overall normal",
                forged);
            // All 130 seeded points end by 258 seconds, so trimming at two hours must leave none,
            // while the source series keeps all 130.
            var expiredList = (ImmutableGraphPoints)capped.Points;
            var expired = expiredList.TrimBefore(
                Epoch.AddHours(2));
            check("history also expires without a new observation",
                expired.Count == 0 && capped.Points.Count == 130);
            // The end-to-end builder checks run last and add to the same counters.
            Publication(check);
            // The summary line always carries the same two fixed tags after the counts.
            output.WriteLine("CONTRACT_CHECKS=" + total + " FAIL=" + fail +
                " PRODUCT_MAIN_NOT_RUN FULL_SELFTEST_NOT_RUN");
            return fail == 0 ? 0 : 1;
        }
    }
}
