/*
 * Plain data holders for diagnostic details: DHostDetails gathers the host's status, temperature,
 * timeline, usage, purge, battery and drain fields plus a list of DFamily entries, each of which
 * carries a name, a byte total, a count and protection flags. The classes have no logic beyond
 * their field defaults.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    internal sealed class DFamily
    {
        public double Bytes;
        public int Count;
        public bool Protected;
        public bool CanSoftClose;
        public string Name = "";
        public string ProtectedWhy = "";
    }

    internal sealed class DHostDetails
    {
        public bool WhyKnown;
        /// <summary>
        /// A fresh instance starts as pending, while the other Why flags start false.
        /// </summary>
        public bool WhyPending = true;
        public bool WhyCalm;
        public bool WhyError;
        public string WhySummary = "";
        public string WhyReason = "";
        public string WhyEvidence = "";
        public string WhyTime = "";
        public MetricTemperatureHistory TemperatureHistory;
        public string HealthText = "";
        public CoolingView Cooling = CoolingView.None;
        public string ReceiptLine = "";
        public List<string> Timeline;
        public bool TimelineError;
        public string Version = "";
        public string UpdateLine = "";
        public bool UsageKnown;
        public PurgeStatus Purge = new PurgeStatus();
        /// <summary>
        /// Starts at -1, not 0, so a fresh instance is distinct from any real non-negative day
        /// count.
        /// </summary>
        public int UsageDays = -1;
        public UsageDays.Health UsageHealth = CynoRen.MemGuard.UsageDays.Health.Unread;
        // Батарейная сводка.
        public BatteryHistorySummary BatteryHistory;
        public DrainReport Drain;
        public DateTime At = DateTime.MinValue;
        public List<DFamily> Families = new List<DFamily>();
    }
}
