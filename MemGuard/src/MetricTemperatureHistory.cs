/*
 * Wraps a TempHistoryResult in an unchangeable snapshot of CPU and GPU temperature history for a
 * chart. The constructor copies each series array, using an empty array when the source holds
 * null, and exposes the copies only through read-only collections. Unavailable builds a
 * placeholder with a zero-length window at the given instant and ReadError set.
 */
using System;
using System.Collections.ObjectModel;

namespace CynoRen.MemGuard {

/// <summary>Неизменяемый снимок истории температур ЦП и ГП для графика.</summary>
internal sealed class MetricTemperatureHistory {
    public readonly System.DateTime FromUtc, ToUtc, ComputedUtc;
    public readonly ReadOnlyCollection<double> Cpu, Gpu;
    public readonly ReadOnlyCollection<System.DateTime> CpuUtc, GpuUtc;
    public readonly double CpuPeak, GpuPeak;
    public readonly int Samples;
    public readonly bool ReadError;

    public MetricTemperatureHistory(TempHistoryResult source) {
        if (source == null) throw new System.ArgumentNullException("source");
        FromUtc = source.FromUtc;
        ToUtc = source.ToUtc;
        ComputedUtc = source.ComputedUtc;
        // Clone runs before AsReadOnly, so later writes to the source arrays do not show up in
        // this snapshot.
        Cpu = System.Array.AsReadOnly((double[])(source.Cpu ?? new double[0]).Clone());
        Gpu = System.Array.AsReadOnly((double[])(source.Gpu ?? new double[0]).Clone());
        CpuUtc = System.Array.AsReadOnly((System.DateTime[])(source.CpuUtc ?? new System.DateTime[0]).Clone());
        GpuUtc = System.Array.AsReadOnly((System.DateTime[])(source.GpuUtc ?? new System.DateTime[0]).Clone());
        CpuPeak = source.CpuPeak;
        GpuPeak = source.GpuPeak;
        Samples = source.Samples;
        ReadError = source.ReadError;
    }

    /// <summary>
    /// The placeholder's series are all empty because the TempHistoryResult it builds sets none of
    /// them.
    /// </summary>
    public static MetricTemperatureHistory Unavailable(System.DateTime now) {
        return new MetricTemperatureHistory(new TempHistoryResult { FromUtc = now, ToUtc = now, ComputedUtc = now, ReadError = true });
    }
}

}
