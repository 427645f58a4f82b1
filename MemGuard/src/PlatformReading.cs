namespace CynoRen.MemGuard {
  // «Частота и ограничение» отдельно от загрузки: F = BaseSpeed × (% производительности / 100).
  internal sealed class PlatformReading {
    public double PerfPct = double.NaN;   // % производительности процессора (счётчик процессора)
    public double BaseMHz = double.NaN;   // базовая скорость процессора
    public bool CpuCounters;
    public bool ZoneCounters;
    /// <summary>
    /// Example: base 3000 MHz at 120 % gives 3000 × 120 / 100 / 1000 = 3.6 GHz; NaN if either input
    /// is missing.
    /// </summary>
    public double CurrentGHz => !double.IsNaN(PerfPct) && !double.IsNaN(BaseMHz) ? BaseMHz * PerfPct / 100.0 / 1000.0 : double.NaN;
    public double LimitPct = double.NaN;
    public int LimitFlags = -1;           // -1 — нет данных
    public double PassivePct = double.NaN;
    public int ThrottleReasons = -1;      // -1 — нет данных
    /// <summary>
    /// A value equal to itself is true only for a value that is not NaN, so this reads as «the
    /// frequency is known».
    /// </summary>
    public bool HasFrequency => CurrentGHz == CurrentGHz;
    public bool HasLimit => LimitPct == LimitPct || PassivePct == PassivePct || ThrottleReasons >= 0;
  }
}
