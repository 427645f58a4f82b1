using System;
using System.IO;
using System.Threading;

namespace CynoRen.MemGuard
{
    /// <summary>
    /// A trial copy writes nothing (logs, state, install id, data folder) until its start is
    /// confirmed; outside a trial every write is allowed.
    /// </summary>
    internal static class UpdateEffects
    {
        private static volatile UpdateTrial trial;

        /// <summary>The trial admitted in Main; null outside a trial.</summary>
        internal static UpdateTrial Trial { get { return trial; } }

        internal static void Attach(UpdateTrial value) { trial = value; }

        internal static bool MayWrite
        {
            get { UpdateTrial t = trial; return t == null || t.MayWrite; }
        }

        internal static void RequireWrite()
        {
            if (!MayWrite) throw new InvalidOperationException("Запись до подтверждения пробы запрещена / Writes are not permitted before the trial is confirmed");
        }

        /// <summary>True when memguard.ini in baseDir loads; a missing file is fine.</summary>
        internal static bool ReadableConfig(string baseDir)
        {
            try { Config.Load(baseDir, Path.Combine(baseDir, "memguard.ini")); return true; }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// Holds the singleton mutex the store admitted the trial with. ConfirmHealthy records the
    /// healthy start in the journal; if that has not happened when the timeout passes, the store
    /// resolves the trial and an unconfirmed one stops through onTimeout.
    /// </summary>
    internal sealed class UpdateTrial : IDisposable
    {
        private readonly object gate = new object();
        private readonly UpdateStore footing;
        private readonly string token, exePath, pending, pendingDigest;
        private readonly Action onTimeout;
        private Mutex singleton;
        private Timer timer;
        private bool confirmed, disposed;

        private UpdateTrial(UpdateStore footing, string token, string exePath, Mutex singleton,
            UpdateJournal journal, Action onTimeout)
        {
            this.footing = footing; this.token = token; this.exePath = exePath;
            this.singleton = singleton; this.onTimeout = onTimeout;
            pending = journal.Pending; pendingDigest = journal.PendingDigest;
        }

        /// <summary>
        /// Throws when the store refuses the trial or the singleton is taken; the mutex is then
        /// already released.
        /// </summary>
        internal static UpdateTrial Enter(UpdateStore footing, string token, string exePath,
            string singletonName, int timeoutMs, Action onTimeout)
        {
            Mutex singleton = footing.AdmitTrial(token, exePath, singletonName);
            UpdateTrial trial;
            try { trial = new UpdateTrial(footing, token, exePath, singleton, UpdateJournal.Read(footing.Root), onTimeout); }
            catch { singleton.ReleaseMutex(); singleton.Dispose(); throw; }
            trial.timer = new Timer(delegate { trial.Expire(); }, null, timeoutMs, Timeout.Infinite);
            return trial;
        }

        /// <summary>AdmitTrial returns the singleton held, so an admitted trial owns it.</summary>
        internal bool OwnsSingleton { get { return singleton != null; } }

        internal bool MayWrite { get { lock (gate) return confirmed; } }

        /// <summary>
        /// True once the journal holds this version as confirmed; later calls keep answering
        /// true. A refused or failed confirmation gives false.
        /// </summary>
        internal bool ConfirmHealthy()
        {
            lock (gate) { if (confirmed) return true; if (disposed) return false; }
            try { if (!footing.Confirm(token, exePath)) return false; }
            catch (Exception) { return false; }
            lock (gate)
            {
                confirmed = true;
                if (timer != null) timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            return true;
        }

        // Runs on a timer thread. The store decides under its state lock: a trial confirmed in
        // the meantime keeps running, any other one is rolled back and stopped.
        private void Expire()
        {
            lock (gate) { if (confirmed || disposed) return; }
            TrialDisposition outcome;
            try { outcome = footing.ResolveUnconfirmedTrial(token, pending, pendingDigest); }
            catch (Exception) { outcome = TrialDisposition.StopUnconfirmed; }
            if (outcome == TrialDisposition.StopUnconfirmed) onTimeout();
        }

        /// <summary>Called on the thread that entered the trial, which owns the mutex.</summary>
        public void Dispose()
        {
            Mutex held;
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                if (timer != null) timer.Dispose();
                held = singleton;
                singleton = null;
            }
            held.ReleaseMutex();
            held.Dispose();
        }
    }
}
