/*
 * Runs manual trim, soft-close and force-kill actions on one process family through a small state
 * machine, and adds self checks for snapshot building, the durable manual-action index and the
 * checking-mode guards. ManualFlow plans a family on the run callback and applies the result
 * through post. Tickets from the selection counter drop results that arrive after a newer
 * selection, and the busy flag lets only one action run at a time. Execute plans the family again
 * and compares identities, so a family that has changed is reported rather than acted on.
 * LiveProcsSafety detects checking modes from a tool root or command-line switches and refuses
 * live effects there, and both check classes report each outcome through a check callback.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CynoRen.MemGuard
{
    #region Manual trim/kill state machine

    /// <summary>
    /// Holds the state a UI reads: Stage, Target, Last and the soft-attempt flags. Select, Run and
    /// their posted callbacks change this state, and each change ends with Changed so listeners
    /// read it again.
    /// </summary>
    internal sealed class ManualFlow
    {
        /// <summary>
        /// The soft-close poll sleeps SoftStepMs between checks until SoftWaitMs has passed, so it
        /// makes at most 3000 / 250 = 12 sleeps.
        /// </summary>
        public const int SoftWaitMs = 3000, SoftStepMs = 250, EndWaitMs = 10000;
        public event Action Changed;
        readonly IManualProcs procs;
        /// <summary>
        /// run takes the slow planning and execution work, and post brings the outcome back. All
        /// result state is set inside the post callbacks.
        /// </summary>
        readonly Action<Action> run, post;
        public ManualTarget Target;
        public ManualStage Stage = ManualStage.Idle;
        public ManualResult Last;
        public bool SoftTried, SoftIncomplete;
        string family = "";
        /// <summary>
        /// busy is 0 or 1: Run claims it with CompareExchange and the posted callback clears it.
        /// selection goes up by one on each Select and serves as the ticket.
        /// </summary>
        int busy, selection;

        public ManualFlow(IManualProcs procs, Action<Action> run, Action<Action> post)
        { this.procs = procs; this.run = run; this.post = post; }

        public bool Busy { get { return busy != 0; } }
        /// <summary>
        /// No action is offered while an action runs, while planning is pending, with no target, or
        /// when the target is protected.
        /// </summary>
        public bool CanTrim { get { return !Busy && Stage != ManualStage.Planning && Target != null && !Target.Protected; } }
        public bool CanSoft { get { return CanTrim && Target.CanSoft; } }
        /// <summary>
        /// A target that supports soft close is offered force only after a soft attempt has run and
        /// did not end as completed.
        /// </summary>
        public bool CanForce { get { return CanTrim && (!Target.CanSoft || (SoftTried && SoftIncomplete)); } }
        void Raise() { Action h = Changed; if (h != null) h(); }

        public void Select(string name)
        {
            // Incrementing first makes any pending plan or run callback that holds an older ticket
            // return without touching state.
            int ticket = Interlocked.Increment(ref selection);
            family = name ?? "";
            Target = null; Last = null; SoftTried = SoftIncomplete = false;
            // A null or empty name clears the flow to Idle without planning anything.
            if (family.Length == 0) { Stage = ManualStage.Idle; Raise(); return; }
            Stage = ManualStage.Planning; Raise();
            // The closure captures this local copy, so planning uses the name from this call even
            // if family is changed later.
            string f = family;
            run(delegate
            {
                KillPlan plan = null;
                // A throwing planner is treated like a null plan, which ends the selection as Done
                // with code unknown.
                try { plan = procs.Plan(f); } catch (Exception) { plan = null; }
                post(delegate
                {
                    if (ticket != selection) return;               // superseded: nothing shows, nothing remembers
                    if (plan == null) { Stage = ManualStage.Done; Last = new ManualResult { Code = "unknown" }; Raise(); return; }
                    Target = new ManualTarget { Family = f, Plan = plan, Identity = ManualTarget.IdentityOf(plan) };
                    Stage = ManualStage.Ready;
                    // A protected target stays selected so it can be shown, but CanTrim is false.
                    // Last reports nothing when the plan has no items and protected otherwise.
                    if (Target.Protected) Last = new ManualResult { Code = plan.Items.Count == 0 ? "nothing" : "protected" };
                    Raise();
                });
            });
        }

        public bool Run(ManualKind kind)
        {
            // When writes are not allowed, Run returns false and changes no state.
            if (!UpdateEffects.MayWrite) return false;
            bool can = kind == ManualKind.Trim ? CanTrim : kind == ManualKind.Soft ? CanSoft : CanForce;
            // CompareExchange sets busy only if it is still 0, so a second Run that overlaps a
            // running one returns false.
            if (!can || Interlocked.CompareExchange(ref busy, 1, 0) != 0) return false;
            ManualTarget target = Target;
            // The target and ticket are captured now, so the action runs on what was shown, and
            // its result is discarded if Select runs again meanwhile.
            int ticket = selection;
            Stage = ManualStage.Running; Raise();
            run(delegate
            {
                ManualResult r;
                try { r = Execute(kind, target); }
                catch (Exception) { r = new ManualResult { Kind = kind, Code = "unknown" }; }
                post(delegate
                {
                    // busy is cleared before the ticket test, so a superseded action still frees
                    // the flow for the next Run.
                    Interlocked.Exchange(ref busy, 0);
                    if (ticket != selection) return;
                    Last = r; Stage = ManualStage.Done;
                    // Any soft outcome other than completed sets SoftIncomplete, which makes force
                    // available through CanForce.
                    if (kind == ManualKind.Soft) { SoftTried = true; SoftIncomplete = r.Code != "completed"; }
                    if (r.Code == "changed") Target = null;        // unverified: never plan re-using a snapshot
                    Raise();
                });
            });
            return true;
        }

        ManualResult Execute(ManualKind kind, ManualTarget target)
        {
            // Plans again at execution time because the shown plan may be old. If the identity no
            // longer matches, the result is changed and nothing is acted on.
            KillPlan plan = procs.Plan(target.Family);
            if (plan == null) return new ManualResult { Kind = kind, Code = "unknown" };
            if (ManualTarget.IdentityOf(plan) != target.Identity) return new ManualResult { Kind = kind, Code = "changed" };
            List<KillItem> items = plan.Doable.ToList();
            if (items.Count == 0) return new ManualResult { Kind = kind, Code = "nothing" };
            // Begin and End wrap every action path with the same action name. The intent returned
            // by Begin is passed to End together with the final result.
            string intent = procs.Begin(kind == ManualKind.Trim ? "manual_trim_family" : kind == ManualKind.Soft ? "manual_close_family" : "manual_kill_family", plan);
            var r = new ManualResult { Kind = kind, Of = items.Count };
            string result;

            if (kind == ManualKind.Trim)
            {
                int denied = 0, failed = 0;
                foreach (KillItem item in items)
                {
                    ulong freed;
                    // Trim codes: 0 counts the item and adds its freed bytes, 1 counts as denied,
                    // and any other code counts as failed.
                    int code = procs.Trim(item, out freed);
                    if (code == 0) { r.Done++; r.Freed += freed; }
                    else if (code == 1) denied++; else failed++;
                }
                // Example with 3 items: 3 done gives ok, 1 done gives partial, 0 done with one
                // denial gives denied, and 0 done with only failures gives error.
                result = r.Done == items.Count ? "ok" : r.Done > 0 ? "partial" : denied > 0 ? "denied" : "error";
            }
            else if (kind == ManualKind.Soft)
            {
                var wait = new List<KillItem>();
                int denied = 0;
                // Only items with windows are asked to close. Code 0 means the request was sent
                // and the item must be watched, code 2 means it already exited, code 1 means
                // denied, and other codes are ignored.
                foreach (KillItem item in items.Where(i => i.Windows > 0))
                {
                    string why;
                    int code = procs.Close(item, out why);
                    if (code == 0) wait.Add(item);
                    else if (code == 2) r.Done++;                  // already gone, nothing to do
                    else if (code == 1) denied++;
                }
                // The poll stops early once no watched item is alive. Otherwise it ends after
                // SoftWaitMs and counts any survivor as not done.
                for (int t = 0; t < SoftWaitMs && wait.Any(procs.Alive); t += SoftStepMs) procs.Sleep(SoftStepMs);
                r.Done += wait.Count(i => !procs.Alive(i));
                // Of is recounted over windowed items only. Example: 4 items, 2 with windows, one
                // closes and one stays alive gives Done 1 and Of 2, so the result is partial.
                r.Of = items.Count(i => i.Windows > 0);
                // The result is pending when nothing finished and some item was waited on or
                // nothing was denied. It is denied only when a denial occurred and nothing was
                // waited on.
                result = r.Done == r.Of && r.Of > 0 ? "ok" : r.Done > 0 ? "partial" : denied > 0 && wait.Count == 0 ? "denied" : "pending";
            }
            else
            {
                KillOutcome o = procs.Force(plan);
                // Force hands the whole plan to procs.Force and takes its counts and result string
                // as given.
                r.Done = o.Ended; r.Freed = o.FreedBytes; r.Of = o.Doable; result = o.Result;
            }

            procs.End(intent, kind == ManualKind.Trim ? "manual_trim_family" : kind == ManualKind.Soft ? "manual_close_family" : "manual_kill_family", result, plan);
            // Mapping: ok becomes completed, partial stays partial, denied stays denied, pending
            // becomes softTimeout for Soft and unknown otherwise, and any other result becomes
            // failed.
            r.Code = result == "ok" ? "completed" : result == "partial" ? "partial"
                   : result == "denied" ? "denied" : result == "pending" ? (kind == ManualKind.Soft ? "softTimeout" : "unknown") : "failed";
            // A soft run that closed only some windows is reported as softTimeout, the same code
            // as one that closed none.
            if (kind == ManualKind.Soft && (result == "partial")) r.Code = "softTimeout";
            return r;
        }
    }

    #endregion

    #region Data source self checks

    /// <summary>
    /// Builds fixed fixtures and checks the rules for temperature causes, Who membership, cached
    /// row projections under user marks, plan immutability and the manual-unknown index. Each
    /// outcome goes to check with a label.
    /// </summary>
    internal static class DataSourceSelfChecks
    {
        static ManualPlan Plan(long birth)
        {
            // The birth value becomes the creation part of the identity (42, birth), so plans
            // built with different births count as different processes.
            var item = new KillItem { Pid = 42, Created = birth, Name = "Тестовая.exe", Family = "Fixture", Windows = 1 };
            return new ManualPlan(new object(), ResourceKey.Memory, ManualKind.Soft,
                new[] { item }, null);
        }

        /// <summary>
        /// Builds a reading that has a platform temperature, one GPU at a given temperature, and
        /// mem, cpu, cputemp and gpu sources all marked fresh at the same instant.
        /// </summary>
        static MonitorReading Reading(DateTime at, double platform, double gpu)
        {
            var r = new MonitorReading { Utc = at, Threads = 4, CpuPct = 10, MemOk = true,
                CpuTempC = platform, InventoryKnown = true, InventoryOk = true,
                WhoObservedUtc = at, WhoMonotonic = 100 };
            r.Mem = new Sample { Utc = at, TotalGiB = 32, AvailGiB = 24, CommitGiB = 16, LimitGiB = 64, Pct = 25 };
            r.Fresh.Resume(at);
            foreach (string key in new[] { "mem", "cpu", "cputemp" }) r.Fresh.Ok(key, 2, at);
            r.Inventory.Add(new Dxgi.Adapter { Luid = "fixture-gpu", Name = "Fixture GPU", Vendor = 0x10DE, DedicatedGiB = 8 });
            r.Gpus.Add(new GpuReading { Key = "fixture-gpu", Luid = "fixture-gpu", Name = "Fixture GPU", Nvidia = true,
                LoadMeasured = true, LoadPct = 10, TempC = gpu, MemUsedGiB = 1, MemTotalGiB = 8 });
            r.Fresh.Ok("gpu:fixture-gpu", 2, at);
            return r;
        }

        internal static void Run(Action<string, bool> check, string directory)
        {
            DateTime now = new DateTime(2026, 11, 4, 12, 0, 0, DateTimeKind.Utc);
            // Each pair is a platform value and a GPU value. Primary must be the larger value, and
            // the cause must carry the GPU value in every pair, including 94/91, where the
            // platform value is higher.
            foreach (double[] pair in new[] { new[] { 60.0, 91.0 }, new[] { 86.0, 89.0 }, new[] { 94.0, 91.0 } })
            {
                DashboardSnapshot gs = new DSnapshotBuilder().Build(new Config(), Reading(now, pair[0], pair[1]), null, now, 7);
                check("1104: temperature primary is maximum known " + pair[0] + "/" + pair[1],
                    gs.Get(ResourceKey.Temperature).Primary.Value == Math.Max(pair[0], pair[1]));
                check("1104: temperature cause is worse state then value " + pair[0] + "/" + pair[1],
                    gs.Get(ResourceKey.Temperature).Cause != null && gs.Get(ResourceKey.Temperature).Cause.LiveValue.Value == pair[1]);
                check("1102: known GPU heat raises Graphics " + pair[1],
                    gs.Get(ResourceKey.Graphics).Level >= DisplayLevel.Attention && gs.Get(ResourceKey.Graphics).Cause.CauseKey == "gpu_hot");
            }

            // The row list holds pid 11 and the later report holds pid 12. Membership must contain
            // both: pid 12 under its family key and pid 11 under its row-name key.
            var rows = new List<TaskRow> { new TaskRow { Pid = 11, Created = 100, Name = "alpha.exe" } };
            var later = new FamilyReport();
            later.All.Add(new ProcInfo { Pid = 12, Created = 200, Name = "beta.exe", Family = "Beta", Private = 1024 });
            bool complete;
            ImmutableWhoMembers membership = SystemMonitor.BuildWhoMembers(rows, later, 999, out complete);
            check("1168: process born between K and R is present under its row key",
                complete && membership["family:Beta"].Contains(new ProcessKey(12, 200)));
            check("1168: process only in K remains in membership without a metric row",
                membership["family:alpha.exe"].Contains(new ProcessKey(11, 100)) && later.All.All(x => x.Pid != 11));

            var live = new List<ProcessKey> { new ProcessKey(10, 100) };
            var frozen = new ImmutableWhoMembers(new[] { new KeyValuePair<string, IEnumerable<ProcessKey>>("row", live) });
            // Clearing the caller's list after construction must leave the frozen entry with its
            // one key.
            live.Clear();
            check("1111: membership freezes its caller data", frozen["row"].Count == 1);

            MonitorReading full = Reading(now, 55, 60);
            full.WhoReport = new FamilyReport();
            full.WhoPlan = new KillPlan();
            // Twelve families with Private falling by 100 each, so F11 has the least (10900) and
            // falls outside the ten shown rows while staying in membership.
            for (int i = 0; i < 12; i++)
            {
                full.WhoReport.All.Add(new ProcInfo { Pid = (uint)(100 + i), Created = 1000 + i,
                    Name = "fixture.exe", Family = "F" + i.ToString("D2"), Private = (ulong)(12000 - i * 100), Cpu = 0 });
                full.WhoPlan.Items.Add(new KillItem { Pid = (uint)(100 + i), Created = 1000 + i,
                    Name = "fixture.exe", Family = "F" + i.ToString("D2"), Windows = 1 });
            }
            full.WhoMembers = ImmutableWhoMembers.FromReport(full.WhoReport);
            full.WhoIdentityQuality = DataQuality.Known;
            var builder = new DSnapshotBuilder();
            DashboardSnapshot full1 = builder.Build(new Config(), full, null, now, 7);
            // Two builds of the same reading two seconds apart must reuse the same membership and
            // row references.
            DashboardSnapshot full2 = builder.Build(new Config(), full, null, now.AddSeconds(2), 7);
            check("1111: full membership preserves the family outside top ten",
                full1.Get(ResourceKey.Memory).WhoRows.Count == 10 && full1.Get(ResourceKey.Memory).WhoRows.All(x => x.RowKey != "family:F11") && full1.WhoMembers.ContainsKey("family:F11"));
            check("1111: publications share one immutable membership reference",
                object.ReferenceEquals(full1.WhoMembers, full2.WhoMembers) && full2.WhoMembersQuality == DataQuality.Known && full2.WhoMembersGeneration == 7);
            check("1208: same Who sample reuses immutable row projections",
                object.ReferenceEquals(full1.Get(ResourceKey.Memory).WhoRows, full2.Get(ResourceKey.Memory).WhoRows));
            // The real FamilyMarks value is saved here and written back in finally, so the keep
            // mark added by the test does not remain.
            string originalMarks = UserState.Get("FamilyMarks", "");
            try
            {
                check("1208: scoped keep mark saved",
                    UserState.TrySet("FamilyMarks", originalMarks + (originalMarks.Length > 0 ? ";" : "") + "F00=keep"));
                DashboardSnapshot full3 = builder.Build(new Config(), full, null, now.AddSeconds(3), 7);
                WhoRow marked = full3.Get(ResourceKey.Memory).WhoRows.First(x => x.FamilyKey == "F00");
                check("1208: mark change invalidates cache in the same tick",
                    !object.ReferenceEquals(full2.Get(ResourceKey.Memory).WhoRows, full3.Get(ResourceKey.Memory).WhoRows)
                    && marked.UserProtected && !marked.CanSoft && marked.ProtectionReason == "помечено «Не трогать»");
                check("1208: old published rows remain unchanged after mark",
                    !full1.Get(ResourceKey.Memory).WhoRows.First(x => x.FamilyKey == "F00").UserProtected);
                check("1208: original marks restored", UserState.TrySet("FamilyMarks", originalMarks));
                DashboardSnapshot full4 = builder.Build(new Config(), full, null, now.AddSeconds(4), 7);
                check("1208: cleared current mark is visible without a new Who sample",
                    !full4.Get(ResourceKey.Memory).WhoRows.First(x => x.FamilyKey == "F00").UserProtected
                    && full4.Get(ResourceKey.Memory).WhoRows.First(x => x.FamilyKey == "F00").CanSoft);
                // Raising WhoMonotonic marks the data as a new Who observation, which must produce
                // a new row projection.
                full.WhoMonotonic++;
                DashboardSnapshot full5 = builder.Build(new Config(), full, null, now.AddSeconds(5), 7);
                check("1208: a new Who observation creates a new row projection",
                    !object.ReferenceEquals(full4.Get(ResourceKey.Memory).WhoRows, full5.Get(ResourceKey.Memory).WhoRows));
            }
            finally { UserState.TrySet("FamilyMarks", originalMarks); }

            check("1114: plan family is a read-only copy",
                Plan(100).Targets[0].Family == "Fixture" && typeof(ManualPlanTarget).GetProperty("Family").GetSetMethod() == null);

            // A unique directory name keeps this run's index and logs apart from earlier runs.
            string root = Path.Combine(directory, "index-proof-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            JsonlLog log = new JsonlLog(Path.Combine(root, "logs"));
            ManualPlan plan = Plan(100);
            // Begin must have written manual-unknown.json before it calls the audit callback, and
            // the nested check confirms this from inside the callback.
            check("1153: open index precedes the audit", ManualUnknownStore.Begin(root, plan,
                () => check("1153: durable open already exists inside Begin audit",
                    File.Exists(Path.Combine(root, "manual-unknown.json")))));
            // Backdating the index by fifteen days and adding a 65 MiB journal file check that
            // neither age nor log size releases an identity that is still alive.
            File.SetLastWriteTimeUtc(Path.Combine(root, "manual-unknown.json"),
                DateTime.UtcNow.AddDays(-15));
            using (var huge = new FileStream(Path.Combine(log.Dir, "memguard-huge.jsonl"), FileMode.CreateNew, FileAccess.Write)) huge.SetLength(65L * 1024 * 1024);
            // The predicate reports every item alive, so the identity stays blocked and one result
            // is delivered. A second Restore must deliver none.
            ManualRecovery r1 = ManualUnknownStore.Restore(root, item => true, (p, result) => { });
            check("1153: live identity after fifteen days remains blocked despite journal growth",
                r1.Complete && r1.Blocked.Contains(new ProcessKey(42, 100)) && r1.Results.Count == 1);
            check("1153: same recovered id delivered once",
                ManualUnknownStore.Restore(root, item => true, (p, result) => { }).Results.Count == 0);
            check("1153: different creation is not the blocked identity",
                !r1.Blocked.Contains(new ProcessKey(42, 200)));
            // The predicate now reports every item dead, so blocking must clear and the intent
            // entry must be gone.
            ManualRecovery r2 = ManualUnknownStore.Restore(root, item => false, (p, result) => { });
            check("1153: confirmed dead identities are removed atomically",
                r2.Complete && r2.Blocked.Count == 0 && ManualUnknownStore.Read(root, plan.IntentId) == null);
            string failedRoot = Path.Combine(root, "bad");
            Directory.CreateDirectory(failedRoot);
            // A directory in place of the index file makes the state write fail, and Begin must
            // throw before it calls the audit.
            Directory.CreateDirectory(Path.Combine(failedRoot, "manual-unknown.json"));
            int failedAudit = 0;
            bool failedThrew = false;
            try { ManualUnknownStore.Begin(failedRoot, Plan(300), () => failedAudit++); }
            catch { failedThrew = true; }
            check("1153: failed state write reaches neither Begin audit nor leaf", failedThrew && failedAudit == 0);
            var exceptionPlan = Plan(400);
            ManualUnknownStore.Begin(root, exceptionPlan, () => { });
            // The JSON is cut short and then loses its last byte, which splits a two-byte UTF-8
            // character. Restore must report incomplete and leave the file bytes as they were.
            byte[] original = Encoding.UTF8.GetBytes("{\"v\":1,\"entries\":[\"Ж");
            File.WriteAllBytes(Path.Combine(root, "manual-unknown.json"), original.Take(original.Length - 1).ToArray());
            ManualRecovery torn = ActionJournal.RestoreBatches(log, root, item => true);
            check("1153: torn index fails closed and is preserved",
                !torn.Complete && File.ReadAllBytes(Path.Combine(root, "manual-unknown.json")).SequenceEqual(original.Take(original.Length - 1)));
        }
    }

    #endregion

    /// <summary>
    /// Treats the process as checking when a tool root is set or a check switch is on the command
    /// line. In that mode live effects are refused and journals must stay inside the tool root.
    /// </summary>
    internal static class LiveProcsSafety
    {
        internal static bool Checking
        {
            get
            {
                // Either a set ToolProfile.Root or a non-blank MEMGUARD_TOOL_ROOT variable turns
                // on checking mode, whatever the arguments are.
                if (ToolProfile.Root != null || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("MEMGUARD_TOOL_ROOT"))) return true;
                string[] args = Environment.GetCommandLineArgs();
                // Skip(1) drops the program path. Any later argument that matches a switch,
                // ignoring case, turns on checking mode.
                return args.Skip(1).Any(a => new[] { "/selftest", "/render", "/render-series", "/once", "/scenario-hung", "/dummy-hang" }
                    .Contains((a ?? "").ToLowerInvariant()));
            }
        }

        internal static void DemandEffects()
        {
            if (Checking) throw new InvalidOperationException("Live process actions are disabled in checking modes");
        }

        internal static void DemandJournal(string directory)
        {
            if (!Checking) return;
            // In checking mode the directory must be given, and a probe path inside it must pass
            // ToolProfile.Allows.
            if (string.IsNullOrEmpty(directory) || !ToolProfile.Allows(Path.Combine(directory, ".manual-journal-boundary")))
                throw new InvalidOperationException("Checking journal is outside the qualified tool root");
        }

        internal static void Checks(Action<string, bool> check)
        {
            check("1060: checking mode is active before live leaf checks", Checking);
            if (!Checking) return;
            int logReads = 0;
            // The log reader counts its calls, and the check expects zero, meaning each effect
            // refuses before reading the journal.
            var procs = new LiveProcs(() => { logReads++; return null; }, null);
            var item = new KillItem { Pid = 0, Created = 0 };
            bool trimThrew = false, forceThrew = false, closeThrew = false;
            try { procs.Close(item, out _); } catch (InvalidOperationException) { closeThrew = true; }
            try { procs.Trim(item, out _); } catch (InvalidOperationException) { trimThrew = true; }
            try { procs.Force(new KillPlan()); } catch (InvalidOperationException) { forceThrew = true; }
            check("1060: all LiveProcs effect leaves throw before OS or journal access",
                closeThrew && trimThrew && forceThrew && logReads == 0);

            bool badJournal = false;
            // The system drive root stands for a location outside the tool root and must be
            // rejected.
            try { DemandJournal(Path.GetPathRoot(Environment.SystemDirectory)); }
            catch (InvalidOperationException) { badJournal = true; }
            check("1060: checking journal rejects a location outside its scope", badJournal);
            // The accepting case is checked only when a tool root exists, using its logs
            // subdirectory.
            if (ToolProfile.Root != null)
            {
                bool accepted = true;
                try { DemandJournal(Path.Combine(ToolProfile.Root, "logs")); } catch { accepted = false; }
                check("1060: journal inside qualified isolated root remains available", accepted);
            }
        }
    }
}
