/*
 * Runs manual soft-close, force-end and memory-trim actions over process keys and records each run
 * through the batch journal of IManualBatchProcs. Restore must report a complete recovery before
 * plans list any targets or Run starts anything. Plans carry this receiver's private owner token.
 * Run checks the plan, stores an "unknown" placeholder under its intent id, executes on the run
 * callback, then stores the final result and publishes a copy through post. The results, blocked
 * keys, recovered list and busy flag are shared across threads and touched only under gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    internal sealed class ManualBatchReceiver {
        readonly IManualProcs procs; readonly IManualBatchProcs batch; readonly Action<Action> run, post;
        readonly object owner = new object(), gate = new object(); readonly Dictionary<string, ManualResult> results = new Dictionary<string, ManualResult>(StringComparer.Ordinal);
        readonly HashSet<ProcessKey> blocked = new HashSet<ProcessKey>(); readonly List<ManualResult> recovered = new List<ManualResult>();
        /// <summary>
        /// Until a restore reports complete, IsUnknownBlocked is true for every key, so PlanClose,
        /// PlanEnd and PlanFree return no targets.
        /// </summary>
        bool busy, restoreStarted, recoveryReady, recoveryComplete, restoreReadOnly; public bool RecoveryReady { get { lock (gate) return recoveryReady; } }
        public bool IsUnknownBlocked(ProcessKey key){lock(gate) return !recoveryReady||!recoveryComplete||blocked.Contains(key);} public IReadOnlyList<ManualResult> TakeRecoveredResults(){lock(gate){var r=Array.AsReadOnly(recovered.Select(Copy).ToArray());recovered.Clear();return r;}}
        /// <summary>
        /// A second Restore is ignored unless the earlier one ran while writes were barred and
        /// writes are now allowed. A blocked key is dropped only when IsSameAlive says false; a
        /// true, a null or an exception keeps it. ready is posted whether recovery succeeds or
        /// throws.
        /// </summary>
        public void Restore(Action ready=null){lock(gate){if(restoreStarted){if(!restoreReadOnly||!UpdateEffects.MayWrite)return;}restoreStarted=true;restoreReadOnly=!UpdateEffects.MayWrite;recoveryReady=false;recoveryComplete=false;blocked.Clear();} try{run(()=>{ManualRecovery r;try{r=batch.RestoreBatches();}catch{r=new ManualRecovery(false,null,null);}var identifiable=new List<ProcessKey>();foreach(var b in r.Blocked){bool? same=null;try{same=batch.IsSameAlive(new KillItem{Pid=b.Pid,Created=b.CreationFileTimeUtc??0});}catch{}if(same.GetValueOrDefault()||same==null)identifiable.Add(b);}lock(gate){blocked.UnionWith(identifiable);recoveryComplete=r.Complete;recoveryReady=r.Complete;foreach(var x in r.Results){results[x.IntentId]=Copy(x);recovered.Add(Copy(x));}}post(()=>{if(ready!=null)ready();}); });}catch{lock(gate){recoveryReady=false;recoveryComplete=false;}post(()=>{if(ready!=null)ready();});}}
        public event Action<ManualResult> Completed;
        /// <summary>
        /// The procs object must also implement IManualBatchProcs, or construction throws
        /// ArgumentException.
        /// </summary>
        public ManualBatchReceiver(IManualProcs procs,Action<Action>run,Action<Action>post){this.procs=procs;batch=procs as IManualBatchProcs;if(batch==null)throw new ArgumentException("Batch planning is required","procs");this.run=run;this.post=post;}
        public ManualPlan PlanClose(CloseRequest request){if(request==null)throw new ArgumentNullException("request");var plan=batch.PlanKeys(request.FrozenKeys.Where(k=>!IsUnknownBlocked(k)),false);return new ManualPlan(owner,request.From,ManualKind.Soft,plan.Items);}
        /// <summary>
        /// Blocked keys are passed to batch.PlanFree as a filter and are filtered out of its items
        /// again.
        /// </summary>
        public ManualPlan PlanFree(){return new ManualPlan(owner,ResourceKey.Memory,ManualKind.Trim,!RecoveryReady?Enumerable.Empty<KillItem>():batch.PlanFree(IsUnknownBlocked).Items.Where(x=>!IsUnknownBlocked(new ProcessKey(x.Pid,x.Created))));}
        public ManualPlan PlanEnd(CloseRequest request){if(request==null)throw new ArgumentNullException("request");var plan=batch.PlanKeys(request.FrozenKeys.Where(k=>!IsUnknownBlocked(k)),true);return new ManualPlan(owner,request.From,ManualKind.Force,plan.Items);}
        public void RunEnd(ManualPlan plan){Run(plan,ManualKind.Force);} public void RunClose(ManualPlan plan){Run(plan,ManualKind.Soft);} public void RunFree(ManualPlan plan){Run(plan,ManualKind.Trim);}
        static ManualResult Copy(ManualResult r){return new ManualResult{Kind=r.Kind,Code=r.Code,Done=r.Done,Of=r.Of,Freed=r.Freed,IntentId=r.IntentId,Targets=Array.AsReadOnly(r.Targets.ToArray())};}
        void Publish(ManualResult r){var h=Completed;if(h!=null)h(Copy(r));}
        /// <summary>
        /// A null intent id is looked up as "" in the cache, but batch.ReadBatch receives the
        /// original value.
        /// </summary>
        public ManualResult Read(string intentId){lock(gate){ManualResult r;return results.TryGetValue(intentId??"",out r)?Copy(r):batch.ReadBatch(intentId);}}
        /// <summary>
        /// A repeated intent id republishes the stored result, which may still be the "unknown"
        /// placeholder. Only one run proceeds at a time: a call made while busy returns without any
        /// result. The placeholder makes Read report "unknown" while the run is in flight.
        /// </summary>
        void Run(ManualPlan plan,ManualKind kind){if(!UpdateEffects.MayWrite)return;if(plan==null||!ReferenceEquals(plan.Owner,owner)||plan.Kind!=kind||!plan.CanRun||String.IsNullOrEmpty(plan.IntentId)||!RecoveryReady)return;bool start=false;lock(gate){ManualResult r;if(results.TryGetValue(plan.IntentId,out r)){post(()=>Publish(r));return;}if(busy)return;busy=true;results.Add(plan.IntentId,new ManualResult{IntentId=plan.IntentId,Kind=kind,Code="unknown"});start=true;}
            // If Execute throws, every planned target is reported as "unknown".
            if(start){try{run(()=>{ManualResult r;try{r=Execute(plan);}catch{r=new ManualResult{IntentId=plan.IntentId,Kind=kind,Code="unknown",Targets=Array.AsReadOnly(plan.Targets.Select(x=>new ManualTargetOutcome(x.Key,x.Name,"unknown")).ToArray())};}
                // Keys from an "unknown" result are blocked from later plans, and EndBatch is
                // called here because FinishResult skips it for "unknown" results.
                if(r.Code=="unknown"){lock(gate)blocked.UnionWith(ManualRecovery.UnknownKeys(r));try{batch.EndBatch(plan,r);}catch{}}
                // If run itself throws, busy is reset but the placeholder stays, so a retry with
                // the same intent id only republishes "unknown".
                lock(gate){results[plan.IntentId]=Copy(r);busy=false;}post(()=>Publish(r));});}catch{lock(gate){busy=false;}}}
        }
        /// <summary>
        /// Re-plans the requested keys against current process state and matches items by both pid
        /// and creation time.
        /// </summary>
        ManualResult Execute(ManualPlan plan){var requested=plan.CopyItems();
            var current=batch.PlanKeys(requested.Select(x=>new ProcessKey(x.Pid,x.Created)),plan.Kind!=ManualKind.Soft);
            var allowed=new List<KillItem>();var outcomes=new List<ManualTargetOutcome>();foreach(var old in requested){
                var fresh=current.Items.FirstOrDefault(x=>x.Pid==old.Pid&&x.Created==old.Created);
                // Order of skip reasons: the plan's own Skip, then a blocked key ("unknown"), then
                // a missing item ("gone"), then the fresh item's Skip.
                var skipped=old.Skip??(IsUnknownBlocked(new ProcessKey(old.Pid,old.Created))?"unknown":fresh==null?"gone":fresh.Skip);
                if(skipped!=null)outcomes.Add(new ManualTargetOutcome(new ProcessKey(old.Pid,old.Created),old.Name,skipped));else allowed.Add(fresh);}
            // Of counts items the plan did not skip, and for Soft only those with windows. For
            // example, three Soft items, one windowless, give Of=2.
            var result=new ManualResult{IntentId=plan.IntentId,Kind=plan.Kind,Of=requested.Count(x=>x.Skip==null&&(plan.Kind!=ManualKind.Soft||x.Windows>0))};
            // If the journal cannot begin, nothing is acted on, every target is marked
            // "journal_failed" and the code is "failed".
            if(!batch.BeginBatch(plan)){result.Code="failed";result.Targets=Array.AsReadOnly(requested.Select(x=>new ManualTargetOutcome(new ProcessKey(x.Pid,x.Created),x.Name,"journal_failed")).ToArray());return result;}
            if(plan.Kind==ManualKind.Force){ExecuteEnd(allowed,outcomes);return FinishResult(plan,result,outcomes,allowed);}
            // A Close return of 0 only sends the request. Such items wait in pending, and their
            // outcome is decided after polling.
            var pending=new List<KillItem>();foreach(var item in allowed){string code;ulong freed=0;
                if(plan.Kind==ManualKind.Trim){switch(procs.Trim(item,out freed)){case 0:code="completed";break;case 1:code="denied";break;default:code="changed";break;}}
                else{string error;switch(procs.Close(item,out error)){case 0:pending.Add(item);continue;case 2:code="gone";break;case 1:code="denied";break;case 5:code="protected";break;default:code="failed";break;}}
                outcomes.Add(new ManualTargetOutcome(new ProcessKey(item.Pid,item.Created),item.Name,code));}
            // Polls every 250 ms for up to 3000 ms, at most 12 sleeps. A null liveness answer
            // counts as still alive.
            for(int slept=0;slept<3000&&pending.Any(x=>{var s=batch.IsSameAlive(x);return s.GetValueOrDefault()||s==null;});slept+=250)procs.Sleep(250);
            foreach(var item in pending){var still=batch.IsSameAlive(item);outcomes.Add(new ManualTargetOutcome(new ProcessKey(item.Pid,item.Created),item.Name,still==null?"unknown":still.Value?"softTimeout":"completed"));}
            return FinishResult(plan,result,outcomes,allowed);}
        /// <summary>
        /// Windowed items get a polite close first, with up to 10000 ms (40 sleeps) for them to
        /// exit. Anything still alive is then forced.
        /// </summary>
        void ExecuteEnd(List<KillItem> allowed,List<ManualTargetOutcome> outcomes){var initial=new List<KillItem>();foreach(var item in allowed.Where(x=>x.Windows>0)){string error;if(procs.Close(item,out error)==0)initial.Add(item);}
            for(int slept=0;slept<10000&&initial.Any(x=>{var s=batch.IsSameAlive(x);return s.GetValueOrDefault()||s==null;});slept+=250)procs.Sleep(250);
            var pids=new HashSet<uint>(allowed.Select(x=>x.Pid));
            // Items whose parent is outside this set come first, then larger Private values first.
            // A child of another listed item is forced after that item.
            foreach(var item in allowed.OrderBy(x=>pids.Contains(x.Parent)?1:0).ThenByDescending(x=>x.Private)){var key=new ProcessKey(item.Pid,item.Created);var still=batch.IsSameAlive(item);
                if(!still.GetValueOrDefault()){outcomes.Add(new ManualTargetOutcome(key,item.Name,still==null?"unknown":"completed"));continue;}
                // Each item is forced alone. Ended wins over Pending, then Denied, then Refused,
                // and anything else is "failed".
                var single=new KillPlan{Family=item.Family??""};single.Items.Add(item);var o=procs.Force(single);outcomes.Add(new ManualTargetOutcome(key,item.Name,o.Ended>0?"completed":o.Pending>0?"unknown":o.Denied>0?"denied":o.Refused>0?"protected":"failed"));}}
        ManualResult FinishResult(ManualPlan plan,ManualResult result,List<ManualTargetOutcome> outcomes,List<KillItem> allowed){
            result.Targets=Array.AsReadOnly(outcomes.ToArray());result.Done=outcomes.Count(x=>x.Code=="completed");
            // Checked in order: any "unknown", then all done (Of>0), partial, softTimeout, denied,
            // all "gone" ("nothing"), no allowed items ("changed"), else "failed". For example,
            // Of=3 with Done=1 gives "partial".
            result.Code=outcomes.Any(x=>x.Code=="unknown")?"unknown":result.Done==result.Of&&result.Of>0?"completed":result.Done>0?"partial":outcomes.Any(x=>x.Code=="softTimeout")?"softTimeout":outcomes.Any(x=>x.Code=="denied")?"denied":outcomes.Count>0&&outcomes.All(x=>x.Code=="gone")?"nothing":allowed.Count==0?"changed":"failed";
            // If EndBatch fails, the result becomes "unknown".
            if(result.Code!="unknown"){if(!batch.EndBatch(plan,result))result.Code="unknown";}
            return result;}
    }
}
