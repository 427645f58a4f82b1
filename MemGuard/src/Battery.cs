using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CynoRen.MemGuard
{
    /// <summary>
    /// One battery value: known, not provided (Reason says why: "vendor", "unknown", "estimating"),
    /// or failed to read (Reason names the call).
    /// </summary>
    internal sealed class BatteryField<T>
    {
        public bool Known { get; private set; }
        public bool Failed { get; private set; }
        public T Value { get; private set; }
        public string Reason { get; private set; }

        public static BatteryField<T> Of(T v) { return new BatteryField<T> { Known = true, Value = v, Reason = "" }; }
        public static BatteryField<T> NotProvided(string why) { return new BatteryField<T> { Reason = why ?? "" }; }
        public static BatteryField<T> Error(string what) { return new BatteryField<T> { Failed = true, Reason = what ?? "" }; }
    }

    internal enum BatteryTone { Normal, Muted, Warn }

    internal enum BatteryPowerState { Unknown, Charging, Discharging, OnAcFull, OnAcIdle }

    internal sealed class BatteryLine
    {
        public string Text = "";
        public BatteryTone Tone;
    }

    internal sealed class BatteryNotice
    {
        public string Title = "";
        public string Text = "";
    }

    /// <summary>One line of the battery history file.</summary>
    internal sealed class BatteryPoint
    {
        public DateTime Utc;
        public int Pct;
        public int? FullMwh;
        public int? DesignMwh;
    }

    /// <summary>One physical battery. RateMw is negative while discharging.</summary>
    internal sealed class BatteryUnit
    {
        public BatteryField<int> DesignedCapacityMwh = BatteryField<int>.NotProvided("");
        public BatteryField<int> FullChargedCapacityMwh = BatteryField<int>.NotProvided("");
        public BatteryField<int> RemainingCapacityMwh = BatteryField<int>.NotProvided("");
        public BatteryField<int> CycleCount = BatteryField<int>.NotProvided("");
        public BatteryField<int> VoltageMv = BatteryField<int>.NotProvided("");
        public BatteryField<int> RateMw = BatteryField<int>.NotProvided("");
        public BatteryField<string> Chemistry = BatteryField<string>.NotProvided("");
        public BatteryField<string> Manufacturer = BatteryField<string>.NotProvided("");
        public BatteryField<string> DeviceName = BatteryField<string>.NotProvided("");
        public BatteryField<bool> Relative = BatteryField<bool>.NotProvided("");
        public BatteryPowerState Power;

        /// <summary>
        /// Lost capacity in percent of the design capacity; null for relative units or when either
        /// capacity is unknown. Computed as (design - full) * 100 / design so that 80000 of 100000
        /// gives exactly 20.
        /// </summary>
        public double? WearPct
        {
            get
            {
                if (Relative.Known && Relative.Value) return null;
                if (!DesignedCapacityMwh.Known || !FullChargedCapacityMwh.Known || DesignedCapacityMwh.Value <= 0) return null;
                double design = DesignedCapacityMwh.Value;
                return Math.Max(0, (design - FullChargedCapacityMwh.Value) * 100.0 / design);
            }
        }
    }

    internal sealed class BatterySnapshot
    {
        public bool SystemHasBattery;
        public bool OnAc;
        public BatteryField<int> ChargePct = BatteryField<int>.NotProvided("unknown");
        public BatteryField<int> SecondsLeft = BatteryField<int>.NotProvided("estimating");
        public BatteryField<int> SecondsToFull = BatteryField<int>.NotProvided("estimating");
        public DateTime TakenUtc;
        public readonly List<BatteryUnit> Units = new List<BatteryUnit>();
        /// <summary>Type name of the exception that stopped the unit read; "" when it went through.</summary>
        public string UnitsError = "";
        /// <summary>Windows' critical flag (BatteryFlag 4).</summary>
        public bool Critical;
        /// <summary>Windows could not tell whether a battery is there (flag 255, or the call failed).</summary>
        public bool PresenceUnknown;
        /// <summary>Windows' charging flag (BatteryFlag 8).</summary>
        public bool ChargingFlag;
        /// <summary>Wear carried over from the last full read through light polls.</summary>
        public double? CarriedWearPct;
    }

    /// <summary>
    /// The fixture form of a battery snapshot. An empty object is a valid "no battery" reading.
    /// Keys: hasBattery, onAc, pct, secondsLeft, secondsToFull, critical, charging, presenceUnknown,
    /// unitsError, units[{designMwh, fullMwh, remainingMwh, cycles, rateMw, voltageMv,
    /// chemistry, manufacturer, device, relative, power: charging|discharging|full|idle}].
    /// </summary>
    internal static class BatteryFixture
    {
        public static BatterySnapshot Parse(Dictionary<string, object> d, DateTime at)
        {
            var s = new BatterySnapshot
            {
                SystemHasBattery = Flag(d, "hasBattery"),
                OnAc = Flag(d, "onAc"),
                ChargePct = Number(d, "pct", "unknown"),
                SecondsLeft = Number(d, "secondsLeft", "estimating"),
                SecondsToFull = Number(d, "secondsToFull", "estimating"),
                Critical = Flag(d, "critical"),
                ChargingFlag = Flag(d, "charging"),
                PresenceUnknown = Flag(d, "presenceUnknown"),
                TakenUtc = at,
                UnitsError = d.ContainsKey("unitsError") ? d["unitsError"] as string ?? "" : "",
            };
            object units;
            if (d.TryGetValue("units", out units) && units is object[])
                foreach (var u in ((object[])units).OfType<Dictionary<string, object>>())
                {
                    string power = u.ContainsKey("power") ? u["power"] as string : null;
                    s.Units.Add(new BatteryUnit
                    {
                        DesignedCapacityMwh = Number(u, "designMwh", "vendor"),
                        FullChargedCapacityMwh = Number(u, "fullMwh", "vendor"),
                        RemainingCapacityMwh = Number(u, "remainingMwh", "vendor"),
                        CycleCount = Number(u, "cycles", "vendor"),
                        RateMw = Number(u, "rateMw", "vendor"),
                        VoltageMv = Number(u, "voltageMv", "vendor"),
                        Chemistry = Text(u, "chemistry"),
                        Manufacturer = Text(u, "manufacturer"),
                        DeviceName = Text(u, "device"),
                        Relative = BatteryField<bool>.Of(Flag(u, "relative")),
                        Power = power == "charging" ? BatteryPowerState.Charging : power == "discharging" ? BatteryPowerState.Discharging :
                            power == "full" ? BatteryPowerState.OnAcFull : power == "idle" ? BatteryPowerState.OnAcIdle : BatteryPowerState.Unknown,
                    });
                }
            return s;
        }

        private static bool Flag(Dictionary<string, object> d, string k)
        {
            object v; return d.TryGetValue(k, out v) && v is bool && (bool)v;
        }

        private static BatteryField<int> Number(Dictionary<string, object> d, string k, string why)
        {
            object v;
            return d.TryGetValue(k, out v) && v != null && !(v is string) && !(v is bool) && !(v is Dictionary<string, object>) && !(v is object[])
                ? BatteryField<int>.Of(Convert.ToInt32(v, CultureInfo.InvariantCulture)) : BatteryField<int>.NotProvided(why);
        }

        private static BatteryField<string> Text(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v is string && ((string)v).Length > 0
                ? BatteryField<string>.Of((string)v) : BatteryField<string>.NotProvided("vendor");
        }
    }
}
