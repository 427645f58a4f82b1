using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CynoRen.MemGuard {
    internal sealed class LiveProcs : IManualProcs, IManualBatchProcs {
        /// <summary>
        /// Both dependencies are factories read on every access, so the log and data directory can
        /// change between calls; either may be null.
        /// </summary>
        private readonly Func<JsonlLog> logOf;
        private readonly Func<string> dataDirOf;
        public LiveProcs(Func<JsonlLog> log, Func<string> dataDirOf = null) { logOf = log; this.dataDirOf = dataDirOf; }
        /// <summary>
        /// Every batch method reads this, so each one throws when no data directory is configured
        /// and repeats the journal check each time.
        /// </summary>
        private string StateDirectory {
            get {
                var d = dataDirOf == null ? null : dataDirOf();
                if (string.IsNullOrWhiteSpace(d)) throw new InvalidOperationException("Manual index requires the profile data directory");
                LiveProcsSafety.DemandJournal(d);
                return d;
            }
        }
        /// <summary>
        /// May return null; callers must tolerate a missing log. A non-null log must still pass the
        /// journal check on its directory.
        /// </summary>
        private JsonlLog log {
            get {
                var j = logOf == null ? null : logOf();
                if (j != null) LiveProcsSafety.DemandJournal(j.Dir);
                return j;
            }
        }
        /// <summary>
        /// Passes zero for pid and creation time, unlike PlanKeys, which passes an empty family and
        /// one specific process.
        /// </summary>
        public KillPlan Plan(string family) {
            var s = Probe.Take();
            var rep = Probe.Families(s);
            return KillPlanner.Build(rep, family, 0, 0, (uint)Process.GetCurrentProcess().Id, ProcFacts.Real());
        }
        /// <summary>
        /// The effects check runs before any window is touched; the window count from CloseWindows
        /// is dropped and only its status code returned.
        /// </summary>
        public int Close(KillItem item, out string error) { LiveProcsSafety.DemandEffects(); int n; return TaskActions.CloseWindows(ProcApi.Real, item.Pid, item.Created, out n, out error); }
        public bool Alive(KillItem item) { return ManualChecks.Alive(ProcApi.Real, item.Pid, item.Created); }
        /// <summary>
        /// Returns 2 with nothing freed when the creation time fails verification, so the unloader
        /// never sees such an item.
        /// </summary>
        public int Trim(KillItem item, out ulong freed) { LiveProcsSafety.DemandEffects(); freed = 0; if (TaskGuard.Unverified(item.Created) != null) return 2; return Unloader.TrimInstance(item.Pid, item.Created, out freed); }
        public KillOutcome Force(KillPlan plan) { LiveProcsSafety.DemandEffects(); return FamilyKill.Execute(ProcApi.Real, plan, 0, System.Threading.Thread.Sleep); }
        public string Begin(string kind, KillPlan plan) { return ActionJournal.Begin(log, kind, plan.Doable.Select(i => Tuple.Create(i.Pid, i.Created, i.Name))); }
        /// <summary>
        /// The log is read once, so the closure writes to the log present at End even if the
        /// factory later changes. When ActionJournal reports the end as late, the record gains a
        /// late flag.
        /// </summary>
        public void End(string op, string kind, string result, KillPlan plan) { var lg = log; ActionJournal.End(op, result, late => { if (lg != null) lg.Write("{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":" + Json.S(kind) + ",\"op\":" + Json.S(op) + (late ? ",\"late\":true" : "") + ",\"fam\":" + Json.S(plan.Family) + ",\"result\":" + Json.S(result) + ",\"planned\":" + plan.DoableCount + "}"); }); }
        public void Sleep(int ms) { System.Threading.Thread.Sleep(ms); }
        /// <summary>
        /// Output keeps the order of the distinct keys. Unverified keys are never planned; a
        /// verified key that the planner no longer finds becomes a "gone" skip.
        /// </summary>
        public KillPlan PlanKeys(IEnumerable<ProcessKey> keys, bool trim) {
            var rep = Probe.Families(Probe.Take());
            var facts = ProcFacts.Real();
            var self = (uint)Process.GetCurrentProcess().Id;
            var plan = new KillPlan { Family = "" };
            foreach (var k in keys.Distinct()) {
                KillItem item;
                if (!k.IsVerified) item = new KillItem { Pid = k.Pid, Created = k.CreationFileTimeUtc ?? 0, Skip = "unverified" };
                else {
                    var p = KillPlanner.Build(rep, "", k.Pid, k.CreationFileTimeUtc.Value, self, facts);
                    item = p.Items.FirstOrDefault() ?? new KillItem { Pid = k.Pid, Created = k.CreationFileTimeUtc.Value, Skip = "gone" };
                    // A close needs a window, so without trim a windowless process is skipped
                    // rather than counted as doable.
                    if (!trim && item.Skip == null && item.Windows == 0) item.Skip = "no-windows";
                }
                plan.Items.Add(item);
            }
            return plan;
        }
        /// <summary>
        /// Tries families from largest to smallest byte total and returns the first with anything
        /// left after removing blocked processes. For example, with families of 900 and 400 bytes
        /// where every 900 process is blocked, the 400 family is returned. If none qualifies, an
        /// empty plan comes back.
        /// </summary>
        public KillPlan PlanFree(Func<ProcessKey, bool> blocked) {
            var rep = Probe.Families(Probe.Take());
            var facts = ProcFacts.Real();
            var self = (uint)Process.GetCurrentProcess().Id;
            foreach (var fam in rep.Rows.OrderByDescending(x => x.Bytes)) {
                var p = KillPlanner.Build(rep, fam.Name, 0, 0, self, facts);
                p.Items.RemoveAll(x => blocked != null && blocked(new ProcessKey(x.Pid, x.Created)));
                if (p.DoableCount > 0) return p;
            }
            return new KillPlan();
        }
        /// <summary>
        /// Three-way answer: true when the same process instance still runs, false when it is gone
        /// or the pid was reused, null when that cannot be determined.
        /// </summary>
        public bool? IsSameAlive(KillItem item) {
            var api = ProcApi.Real; int err;
            var h = api.Open(1052672, item.Pid, out err);
            // Error 87 on open is read as the process being gone; any other open failure is
            // unknown.
            if (h == IntPtr.Zero) return err == 87 ? false : (bool?)null;
            try {
                long c; if (!api.Created(h, out c)) return null;
                // A different creation time means the pid now belongs to another process.
                if (c != item.Created) return false;
                // A zero-timeout wait only probes state: 258 means still running, 0 means exited,
                // anything else is unknown.
                switch (api.Wait(h, 0, out err)) {
                    case 258: return true;
                    case 0: return false;
                    default: return null;
                }
            } finally { api.Close(h); }
        }
        public ManualRecovery RestoreBatches() { return ActionJournal.RestoreBatches(log, StateDirectory, IsSameAlive); }
        public bool BeginBatch(ManualPlan plan) { return ActionJournal.BeginBatch(log, plan, StateDirectory); }
        public bool EndBatch(ManualPlan plan, ManualResult result) { return ActionJournal.EndBatch(log, plan, result, StateDirectory); }
        public ManualResult ReadBatch(string intentId) { return ActionJournal.ReadBatch(log, intentId, StateDirectory); }
    }
    internal static class ManualChecks {
        /// <summary>
        /// Unlike IsSameAlive, doubt resolves to alive: an open failure other than 87 or an
        /// unreadable creation time returns true, so callers keep waiting rather than assume
        /// success.
        /// </summary>
        public static bool Alive(ProcApi api, uint pid, long created) {
            int err; var h = api.Open(1052672, pid, out err);
            if (h == IntPtr.Zero) return err != 87;
            try { long c; if (!api.Created(h, out c)) return true; if (c != created) return false; int e; return api.Wait(h, 0, out e) != 0; } finally { api.Close(h); }
        }
    }
    /// <summary>
    /// Refuses every effect and records each call in Attempts, e.g. "close:10000:blocked"; only
    /// Plan produces data.
    /// </summary>
    internal sealed class BlockedProcs : IManualProcs {
        public Func<List<DFamily>> Families = () => new List<DFamily>();
        public readonly List<string> Attempts = new List<string>();
        public KillPlan Plan(string family) {
            var f = Families().FirstOrDefault(x => x.Name == family);
            var p = new KillPlan { Family = family };
            if (f == null) return p;
            // Uses synthetic pids from 10000 and at least one item even when Count is zero. Only
            // the first item gets a window, and bytes are split by integer division: Bytes 1000
            // over Count 3 gives 333 each.
            for (int i = 0; i < Math.Max(1, f.Count); i++) p.Items.Add(new KillItem { Pid = (uint)(10000 + i), Created = 1, Name = family, Family = family, Windows = f.CanSoftClose && i == 0 ? 1 : 0, Private = (ulong)(f.Bytes / Math.Max(1, f.Count)), Skip = f.Protected ? (f.ProtectedWhy.Length > 0 ? f.ProtectedWhy : "protected") : null });
            return p;
        }
        public int Close(KillItem item, out string error) { Attempts.Add("close:" + item.Pid + ":blocked"); error = "fixture"; return 5; }
        public bool Alive(KillItem item) { return true; }
        public int Trim(KillItem item, out ulong freed) { Attempts.Add("trim:" + item.Pid + ":blocked"); freed = 0; return 2; }
        /// <summary>
        /// Every doable item is reported refused, none done.
        /// </summary>
        public KillOutcome Force(KillPlan plan) { Attempts.Add("force:" + plan.Family + ":blocked"); return new KillOutcome { Doable = plan.DoableCount, Refused = plan.DoableCount }; }
        public string Begin(string kind, KillPlan plan) { Attempts.Add("begin:" + kind); return "fixture"; }
        public void End(string op, string kind, string result, KillPlan plan) { Attempts.Add("end:" + kind + ":" + result); }
        public void Sleep(int ms) { }
    }
    /// <summary>
    /// Row keys are deduplicated with ordinal comparison.
    /// </summary>
    internal sealed class CloseRequest {
        public ResourceKey From { get; private set; }
        public IReadOnlyList<string> RowKeys { get; private set; }
        public IReadOnlyList<ProcessKey> FrozenKeys { get; private set; }
        public CloseRequest(ResourceKey from, IEnumerable<string> rowKeys, IEnumerable<ProcessKey> frozenKeys) {
            From = from;
            RowKeys = Array.AsReadOnly((rowKeys ?? Enumerable.Empty<string>()).Distinct(StringComparer.Ordinal).ToArray());
            // When one pid appears with several different creation times, those entries collapse
            // into one key with no creation time; a pid seen once keeps its key.
            FrozenKeys = Array.AsReadOnly((frozenKeys ?? Enumerable.Empty<ProcessKey>()).Distinct().GroupBy(x => x.Pid).Select(x => x.Count() == 1 ? x.First() : new ProcessKey(x.Key, null)).ToArray());
        }
    }
    internal sealed class ManualPlanTarget {
        public ProcessKey Key { get; private set; }
        public string Name { get; private set; }
        public string Family { get; private set; }
        public string SkipReason { get; private set; }
        internal ManualPlanTarget(KillItem i) { Key = new ProcessKey(i.Pid, i.Created); Name = i.Name ?? ""; Family = i.Family ?? ""; SkipReason = i.Skip ?? ""; }
    }
    /// <summary>
    /// Holds copies of its items, so later changes to the source KillItems do not reach it.
    /// </summary>
    internal sealed class ManualPlan {
        internal readonly object Owner;
        private readonly KillItem[] items;
        public string IntentId { get; private set; }
        public ManualKind Kind { get; private set; }
        public ResourceKey From { get; private set; }
        public IReadOnlyList<ManualPlanTarget> Targets { get; private set; }
        /// <summary>
        /// A soft plan needs at least one unskipped item with a window; other kinds need only an
        /// unskipped item.
        /// </summary>
        public bool CanRun { get { return items.Any(x => x.Skip == null && (Kind != ManualKind.Soft || x.Windows > 0)); } }
        internal ManualPlan(object owner, ResourceKey from, ManualKind kind, IEnumerable<KillItem> source, string reservedIntentId = null) {
            Owner = owner; From = from; Kind = kind; items = source.Select(CopyItem).ToArray();
            // A reserved id is kept as given; otherwise a new id is made only when the plan can
            // run, and a plan that cannot run gets an empty id.
            IntentId = reservedIntentId ?? (CanRun ? Guid.NewGuid().ToString("N") : "");
            Targets = Array.AsReadOnly(items.Select(x => new ManualPlanTarget(x)).ToArray());
        }
        internal static KillItem CopyItem(KillItem x) { return new KillItem { Pid = x.Pid, Created = x.Created, Parent = x.Parent, Name = x.Name, Family = x.Family, Owner = x.Owner, Skip = x.Skip, Private = x.Private, Windows = x.Windows, Admin = x.Admin, AutoStart = x.AutoStart, Service = x.Service }; }
        /// <summary>
        /// Hands out fresh copies so callers cannot alter the plan's own items.
        /// </summary>
        internal KillItem[] CopyItems() { return items.Select(CopyItem).ToArray(); }
    }
    internal sealed class ManualTargetOutcome {
        public ProcessKey Key { get; private set; }
        public string Name { get; private set; }
        public string Code { get; private set; }
        public ulong? FreedBytes { get; private set; }
        /// <summary>
        /// A null code becomes "unknown", which UnknownKeys later treats as an unresolved outcome.
        /// </summary>
        internal ManualTargetOutcome(ProcessKey key, string name, string code, ulong? freed = null) { Key = key; Name = name ?? ""; Code = code ?? "unknown"; FreedBytes = freed; }
    }
    internal sealed class ManualRecovery {
        public bool Complete { get; private set; }
        public IReadOnlyList<ManualResult> Results { get; private set; }
        public IReadOnlyList<ProcessKey> Blocked { get; private set; }
        public ManualRecovery(bool complete, IEnumerable<ManualResult> results, IEnumerable<ProcessKey> blocked) { Complete = complete; Results = Array.AsReadOnly((results ?? Enumerable.Empty<ManualResult>()).ToArray()); Blocked = Array.AsReadOnly((blocked ?? Enumerable.Empty<ProcessKey>()).Distinct().ToArray()); }
        /// <summary>
        /// Returns a new, complete instance on each access with no results and no blocked keys.
        /// </summary>
        internal static ManualRecovery Empty { get { return new ManualRecovery(true, null, null); } }
        /// <summary>
        /// Only an overall "unknown" result yields keys. Targets individually marked unknown are
        /// preferred; if none is, all targets count. Only verified keys come back, so a result with
        /// two unknown targets, one unverified, yields one key.
        /// </summary>
        internal static IEnumerable<ProcessKey> UnknownKeys(ManualResult r) {
            if (r.Code != "unknown") return Enumerable.Empty<ProcessKey>();
            var unknown = r.Targets.Where(x => x.Code == "unknown").ToArray();
            return (unknown.Length > 0 ? unknown : r.Targets.ToArray()).Where(x => x.Key.IsVerified).Select(x => x.Key);
        }
    }
}
