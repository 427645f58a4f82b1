using System;
using System.Collections.Generic;

namespace CynoRen.MemGuard {

// The integer value indexes ResourceState tables and SnapshotValues.ResourceIds, so the order is fixed.
internal enum ResourceKey { Memory, Cpu, Graphics, Disk, Network, Temperature }

internal enum DataQuality { Unknown, Collecting, Known, Partial, Stale, Unavailable }

// The default is Collecting: a fresh MetricValue reads as "checking".
internal enum MetricState { Collecting, Valid, Stale, Unavailable }

internal enum DisplayLevel { Normal, Attention, Critical }

internal enum WhoListState { Collecting, Ready, Partial, Empty, Stale, Unavailable }

internal enum ActionEligibility { Unknown, AllowedSoft, NeedsAdmin, Protected, NoVisibleWindow }

internal enum OverallState { Collecting, Ok, Improve, Critical }

internal enum InventoryState { Collecting, Valid, Unavailable }

/// <summary>Уровень тревоги памяти (commit).</summary>
internal enum Level { Normal, Warn, Critical }

// Same order as DTiles.From and MetricRoutes.ids.
internal enum MetricPageId { None = -1, Cpu, Ram, Gpu1, Gpu2, Temp, Disk }

// The first six are the dashboard rows (Ctrl+1..6).
internal enum SectionId { None = -1, Memory, Why, Temperature, Timeline, Updates, Settings, Battery, Computer, Startup }

/// <summary>Один замер памяти (Probe.Take). Списки страниц: -1, пока ListsKnown не установлен.</summary>
internal struct Sample {
    public DateTime Utc;
    public double CommitGiB, LimitGiB, AvailGiB, TotalGiB, CacheGiB, StandbyGiB, ModifiedGiB, FreeGiB, Pct;
    public bool ListsKnown;
}

/// <summary>Опубликованное состояние памяти: замер, семьи, уровень тревоги.</summary>
internal sealed class Snapshot {
    public Sample S;
    public FamilyReport R;
    public Level Lv;
    public double Smooth;
    public DateTime At;
    public List<FamilyRow> Close = new List<FamilyRow>();
    public string AutoUnload = "", AutoPurge, PurgeCopy;
}

/// <summary>История памяти за период, прочитанная из журналов (HistoryStore.Load).</summary>
internal sealed class HistoryResult {
    public int Period;                 // HistoryStore.Spans index
    public DateTime FromUtc, ToUtc, ComputedUtc, PeakUtc;
    public DateTime FirstUtc = DateTime.MaxValue;   // earliest sample; MaxValue = no data
    public double[] Max, Avg;          // one slot per bucket; NaN = no sample
    public double PeakPct = double.NaN, AvgPct = double.NaN;
    public int Samples, Warn, Crit;
    public List<KeyValuePair<string, double>> PeakTop = new List<KeyValuePair<string, double>>();
}
}
