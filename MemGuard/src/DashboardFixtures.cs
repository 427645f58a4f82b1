using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoRen.MemGuard
{
    internal static class DashboardFixtures
    {
        private static readonly DateTime At = new DateTime(2026, 11, 4, 10, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// A fresh snapshot on every call (callers set Battery and BatteryExpected on it, and a
        /// projection can be published only once): all six resources Normal and Known, in ResourceKey
        /// order, each with three Ready rows. Battery and BatteryExpected stay null.
        /// </summary>
        internal static DashboardSnapshot RenderListFixture()
        {
            // Indexed by the resource key's value, as in ResourceState.Collecting.
            string[] primary = { "physical_used_pct", "cpu_load_pct", "gpu_load_pct", "disk_busy_pct", "net_rx_bits_ps", "platform_temp_c" };
            string[] metric = { "private_commit_bytes", "process_cpu_pct", "process_gpu_pct", "process_file_rw_bps", "established_tcp_count", "process_cpu_pct" };
            double[] value = { 48, 17, 9, 6, 2400000, 54 };
            double[][] rows =
            {
                new[] { 2.4e9, 1.1e9, 0.6e9 }, new[] { 8.0, 4.5, 1.2 }, new[] { 6.0, 2.0, 0.5 },
                new[] { 3.2e6, 1.4e6, 0.3e6 }, new[] { 24.0, 11.0, 3.0 }, new[] { 8.0, 4.5, 1.2 },
            };
            string[] families = { "Chrome", "Telegram", "Explorer" };
            var states = Enum.GetValues(typeof(ResourceKey)).Cast<ResourceKey>().Select(key =>
            {
                int i = (int)key;
                var who = families.Select((f, n) => new WhoRow("family:" + f, f, f,
                    new[] { new ProcessKey((uint)(1000 + 10 * i + n), 133000000000000000L + n) },
                    new[] { new MetricReading(metric[i], rows[i][n], DataQuality.Known, At, 1, "fixture", f, "") },
                    DataQuality.Known, At, 1, ActionEligibility.AllowedSoft, false, false, false, true, null));
                return new ResourceState(key, DataQuality.Known, DisplayLevel.Normal,
                    new MetricReading(primary[i], value[i], DataQuality.Known, At, 1, "fixture", "fixture", ""), null, null,
                    WhoListState.Ready, metric[i], who, true, "", null);
            }).ToList();
            var snapshot = new DashboardSnapshot(1, 1, At, 1);
            snapshot.SetResourceProjection(states, new Overall(DisplayLevel.Normal, DataQuality.Known, null));
            return snapshot;
        }
    }
}
