/*
 * Reads a fixed set of groups through a caller-supplied read function on background threads, and
 * keeps a per-group result list that callers can copy. Start rebuilds the list under a lock and
 * hands the ids to a dispatcher thread. The dispatcher starts up to MaxParallel workers, waits
 * until one finishes or the nearest deadline passes, then records each finished, failed or overdue
 * group. Workers drop results into single-slot arrays guarded by the same lock. The alive map
 * keeps each group's latest worker so later passes can spot one that never returned, and every
 * change is reported through post, which raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace CynoRen.MemGuard
{
    // Runs the "Run safely" button: every group, at most three at a time. A group whose
    // read does not return within the time limit is reported as timed out, and while
    // that read is still alive the group is marked stuck instead of being read again.
    internal sealed class PcRunner
    {
        public const int MaxParallel = 3;
        public const int GroupTimeoutMs = 15000;

        readonly Func<string, PcGroup> read;
        readonly Action<Action> post;
        readonly int timeoutMs;

        readonly object gate = new object();
        /// <summary>
        /// Holds the latest worker and result slot per group id; entries are overwritten, never
        /// removed, so a timed-out worker stays here for the next pass to check.
        /// </summary>
        readonly Dictionary<string, Tuple<Thread, PcGroup[]>> alive = new Dictionary<string, Tuple<Thread, PcGroup[]>>();
        /// <summary>
        /// Auto-reset, so several worker signals can merge into one wake; that is harmless because
        /// the dispatcher rescans every in-flight group each time.
        /// </summary>
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        readonly List<PcGroup> groups = new List<PcGroup>();

        int generation;
        int running;
        /// <summary>
        /// running counts groups of the current pass still without a recorded result; active counts
        /// workers the dispatcher still tracks and feeds PeakParallel.
        /// </summary>
        int active;

        public event Action Changed;

        public int Started { get; private set; }     // how many passes were actually run
        public int PeakParallel { get; private set; }// most groups in flight at once
        public int Spawned { get; private set; }     // how many reads were attempted at all

        public PcRunner(Func<string, PcGroup> read, Action<Action> post, int timeoutMs = GroupTimeoutMs)
        {
            this.read = read; this.post = post; this.timeoutMs = timeoutMs;
            foreach (string id in PcGroups.Ids) groups.Add(new PcGroup { Id = id, Title = PcGroups.Title(id) });
        }

        public bool Busy { get { lock (gate) return running > 0; } }

        /// <summary>
        /// A copy, so callers can enumerate while the dispatcher replaces entries.
        /// </summary>
        public List<PcGroup> Groups { get { lock (gate) return new List<PcGroup>(groups); } }

        // False while a pass is already under way: a second one is never started.
        public bool Start()
        {
            // Copied onto each worker so reads format text as the starting thread would, not with
            // a new thread's default culture.
            var ui = Thread.CurrentThread.CurrentUICulture;
            var fmt = Thread.CurrentThread.CurrentCulture;

            int gen;
            var todo = new List<string>();
            lock (gate)
            {
                if (running > 0) return false;
                gen = ++generation;
                ++Started;
                groups.Clear();
                foreach (string id in PcGroups.Ids)
                {
                    Tuple<Thread, PcGroup[]> prev;
                    // Stuck only if the last worker's slot is still empty and it is alive; a
                    // worker that finished after its timeout is read again normally.
                    if (alive.TryGetValue(id, out prev) && prev.Item2[0] == null && prev.Item1.IsAlive)
                    {
                        // The previous read for this group has still not returned, so the
                        // group is marked stuck rather than read again.
                        groups.Add(new PcGroup { Id = id, Title = PcGroups.Title(id), State = PcGroupState.Stuck });
                        continue;
                    }
                    groups.Add(new PcGroup { Id = id, Title = PcGroups.Title(id) });
                    todo.Add(id);
                }
                // New passes are refused until this reaches zero, when every group of this pass is
                // recorded or timed out.
                running = todo.Count;
            }

            // No dispatcher is started and running is already zero, so listeners just get the
            // list.
            if (todo.Count == 0) { Notify(); return true; }   // every group is stuck already

            var dispatcher = new Thread(delegate() { Dispatch(gen, todo, ui, fmt); });
            dispatcher.IsBackground = true;
            dispatcher.Name = "memguard-pc-dispatch";
            dispatcher.Start();
            return true;
        }

        void Dispatch(int gen, List<string> todo, CultureInfo ui, CultureInfo fmt)
        {
            var queue = new Queue<string>(todo);
            var flying = new List<Tuple<string, Thread, DateTime, PcGroup[]>>();

            while (queue.Count > 0 || flying.Count > 0)
            {
                while (queue.Count > 0 && flying.Count < MaxParallel)
                {
                    string gid = queue.Dequeue();
                    var box = new PcGroup[1];       // written by the producing thread under `gate`
                    var worker = new Thread(delegate()
                    {
                        Thread.CurrentThread.CurrentUICulture = ui;
                        Thread.CurrentThread.CurrentCulture = fmt;
                        PcGroup r;
                        try { r = read(gid); }
                        catch (Exception) { r = new PcGroup { Id = gid, Title = PcGroups.Title(gid), State = PcGroupState.Failed }; }
                        lock (gate) box[0] = r;
                        wake.Set();
                    });
                    worker.IsBackground = true;
                    worker.Name = "memguard-pc-" + gid;
                    lock (gate)
                    {
                        alive[gid] = Tuple.Create(worker, box);
                        ++Spawned;
                        ++active;
                        if (active > PeakParallel) PeakParallel = active;
                    }
                    worker.Start();
                    flying.Add(Tuple.Create(gid, worker, DateTime.UtcNow, box));
                }

                // Shortest time left before any in-flight deadline: with a 15000 ms limit and
                // groups started 4000 and 9000 ms ago it is 6000 ms. Zero or less means one is
                // overdue, so the scan runs at once.
                double wait = flying.Count > 0
                    ? flying.Min(delegate(Tuple<string, Thread, DateTime, PcGroup[]> f) { return timeoutMs - (DateTime.UtcNow - f.Item3).TotalMilliseconds; })
                    : 0;
                if (wait > 0) wake.WaitOne((int)Math.Min(int.MaxValue, Math.Ceiling(wait)));

                // Walking backwards lets RemoveAt drop entries without skipping the next one.
                for (int k = flying.Count - 1; k >= 0; --k)
                {
                    var f = flying[k];
                    PcGroup result;
                    lock (gate) result = f.Item4[0];
                    bool overdue = result == null && (DateTime.UtcNow - f.Item3).TotalMilliseconds >= timeoutMs;
                    if (result == null && !overdue) continue;
                    // The worker is not stopped; it keeps running and stays in alive, which lets
                    // the next pass mark its group stuck.
                    if (overdue) result = new PcGroup { Id = f.Item1, Title = PcGroups.Title(f.Item1), State = PcGroupState.TimedOut };

                    flying.RemoveAt(k);
                    lock (gate)
                    {
                        --active;
                        // Only results from the pass that started this dispatcher replace entries
                        // in groups or count down running.
                        if (gen == generation)
                        {
                            int i = groups.FindIndex(delegate(PcGroup x) { return x.Id == f.Item1; });
                            if (i >= 0) groups[i] = result;
                            --running;
                        }
                    }
                    Notify();
                }
            }
        }

        void Notify()
        {
            // Any exception from post is swallowed so the dispatcher keeps processing the
            // remaining groups.
            try { post(delegate() { var h = Changed; if (h != null) h(); }); }
            catch (Exception) { }
        }
    }
}
