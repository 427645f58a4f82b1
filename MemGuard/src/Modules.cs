/*
 * Holds the optional modules as static references that can be swapped at run time, and declares
 * what each module offers: memory insight and health scores, a log timeline, action receipts, and
 * update state. A setter publishes a new instance, and a getter returns whichever instance was
 * written last.
 */
using System;
using System.Collections.Generic;

namespace CynoRen.MemGuard
{
    /// <summary>
    /// Installed by Program.InstallModules; null means the module is absent and the UI hides its
    /// parts. The timer thread may replace an instance, so callers read each one once.
    /// </summary>
    internal static class Modules
    {
        /// <summary>
        /// Volatile makes an instance written by the timer thread visible to another thread's next
        /// read without a lock, but two separate reads can still return different instances.
        /// </summary>
        private static volatile IInsight insight;
        private static volatile ITimeline timeline;
        private static volatile IReceipts receipts;
        private static volatile IUpdater updater;

        public static IInsight Insight { get { return insight; } set { insight = value; } }
        public static ITimeline Timeline { get { return timeline; } set { timeline = value; } }
        public static IReceipts Receipts { get { return receipts; } set { receipts = value; } }
        public static IUpdater Updater { get { return updater; } set { updater = value; } }
    }

    internal interface IInsight
    {
        void Observe(Snapshot mem, MonitorReading live, DateTime nowUtc);
        InsightReport Why(Snapshot mem, MonitorReading live, string logDir, DateTime nowUtc);
        HealthScore Health(Snapshot mem, MonitorReading live, string logDir, DateTime nowUtc);
    }

    internal interface ITimeline
    {
        List<TimelineEvent> Load(string logDir, DateTime fromUtc, DateTime toUtc, int max);
        TimelineMoment MomentAt(string logDir, DateTime atUtc);
    }

    internal interface IReceipts
    {
        void Begin(string actionId, string target, Snapshot before);
        void End(string actionId, DateTime finishedUtc, string result);
        void Observe(Snapshot now);
        List<ReceiptView> Recent(int max);
    }

    internal interface IUpdater
    {
        UpdateState State { get; }
        void ConfirmHealthy();
    }
}
