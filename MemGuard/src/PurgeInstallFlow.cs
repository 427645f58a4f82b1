/*
 * Tracks one scheduled-cleanup install attempt from its stored intent through admission, launch
 * and the task reads that settle its state. The host passes reads to Observe and calls PollDue and
 * CheckDeadline on a timer. To launch, it calls TryBegin and then TakeLaunchPermit, and it reports
 * a failed launch through LaunchWasNotStarted or LaunchOutcomeUnknown. Persist replaces Intent
 * only after the save callback reports success. A pending intent has 120 seconds from IssuedUtc to
 * be confirmed before it is moved to unknown.
 */
using System;
using System.Threading;

namespace CynoRen.MemGuard
{
    internal sealed class PurgeInstallFlow
    {
        private readonly Func<string,bool> save;
        private readonly Func<PurgeInstallIntent,PurgeInstallIntent> persistNotStarted;
        private readonly Func<PurgeInstallIntent> readStoredIntent;
        /// <summary>
        /// candidate is the unsaved intent held across failed saves, so a retry reuses its id and
        /// issue time. launchPermit holds the id of the intent admitted by TryBegin until
        /// TakeLaunchPermit takes it. notStartedChecked unlocks CanBegin for a not_started intent.
        /// </summary>
        private PurgeInstallIntent candidate;private bool malformed,stopPolling,candidateExpired,readObserved,notStartedChecked,notStartedCheckRequested;private string launchPermit;
        // last poll time; polls are spaced at least 5 seconds apart
        private DateTime lastPollUtc=DateTime.MinValue;
        private readonly string version;
        public PurgeInstallIntent Intent{get;private set;}public PurgeInstallRead Read{get;private set;}
        public bool SaveFailed{get;private set;}public bool LaunchFailed{get;private set;}public bool LaunchNotStarted{get;private set;}
        public bool HasCurrentRead{get{return readObserved&&Read!=null&&Read.ReadUtc>=lastPollUtc;}}
        public DateTime? CandidateExpiryUtc{get{return candidate==null||candidateExpired?null:(DateTime?)candidate.IssuedUtc.AddSeconds(120);}}
        public bool IsNotStarted{get{return Intent!=null&&Intent.State=="not_started";}}
        public bool ShowNotStartedOutcome{get{return IsNotStarted&&!notStartedCheckRequested;}}
        public bool Malformed{get{return malformed;}}
        public bool InitialSaveFailed{get{return SaveFailed&&candidate!=null;}}
        public bool AutoPolling{get{return !malformed&&!stopPolling&&Intent!=null&&Intent.State=="pending";}}
        public bool IsUnresolved{get{return malformed||(Intent!=null&&Intent.Unresolved);}}
        public string CurrentVersion{get{return version;}}
        /// <summary>
        /// A null raw means no stored intent. Unparsable raw leaves Intent null and sets malformed,
        /// which nothing here resets, so begin and polling stay blocked for this object.
        /// </summary>
        public PurgeInstallFlow(string raw,string version,Func<string,bool> save,Func<PurgeInstallIntent,PurgeInstallIntent> persistNotStarted=null,Func<PurgeInstallIntent> readStoredIntent=null)
        {
            this.version=version;
            this.save=save;
            this.persistNotStarted=persistNotStarted;
            this.readStoredIntent=readStoredIntent;
            if(raw!=null){
                Intent=PurgeInstallIntent.Parse(raw);
                malformed=Intent==null;
            }
        }
        private bool Persist(PurgeInstallIntent next)
        {
            bool saved;
            // A missing or throwing save callback counts as a failed save, so Intent keeps its
            // last stored value.
            try{saved=save!=null&&save(next.Json());}catch(Exception){saved=false;}
            SaveFailed=!saved;if(saved)Intent=next;return saved;
        }
        public bool CurrentMatches
        {
            get
            {return Read!=null&&Read.Source.ReadQuality==PurgeCopyQuality.Match&&Read.Source.Version==PurgeInstallIntent.VersionOf(version)&&
                Read.Copy.For(Read.Source.Sha256,version)==PurgeCopyQuality.Match&&
                Read.Task==PurgeTaskQuality.Readable&&Read.TaskMatches;}
        }
        public bool CanBegin(bool settingsWritable)
        {
            // Admission needs writable settings, no pending, unknown or malformed intent, a
            // user-checked not_started intent if there is one, an unexpired candidate and a fresh
            // read whose guard, script, chain and installer checks all pass. A failed save can be
            // retried only while its candidate is held, and nothing is admitted once the install
            // already matches.
            return settingsWritable&&!IsUnresolved&&(Intent==null||Intent.State!="not_started"||notStartedChecked)&&!candidateExpired&&
                (!SaveFailed||candidate!=null)&&HasCurrentRead&&Read.HasQualifiedTarget(Read.Source.Sha256,version)&&
                !Read.LegacyTask&&!Read.ChainUntrusted&&!Read.ChainUnknown&&
                Read.Guard==PurgeGuardQuality.Absent&&Read.Script==PurgeScriptQuality.Readable&&Read.InstallerSourceMatches&&
                Read.Source.ReadQuality==PurgeCopyQuality.Match&&Read.Source.Version==PurgeInstallIntent.VersionOf(version)&&PurgeInstallIntent.Hash(Read.Source.Sha256)&&
                !CurrentMatches;
        }
        public bool TryBegin(bool settingsWritable,DateTime nowUtc,out PurgeInstallIntent admitted)
        {
            admitted=null;
            // Runs first so that a candidate past its 120 seconds is flagged before CanBegin reads
            // candidateExpired.
            CheckDeadline(nowUtc);
            if(!CanBegin(settingsWritable)||nowUtc.Kind!=DateTimeKind.Utc||Read==null||Read.Script!=PurgeScriptQuality.Readable||
                Read.Source.ReadQuality!=PurgeCopyQuality.Match||!PurgeInstallIntent.Hash(Read.Source.Sha256)||
                Read.Source.Version!=PurgeInstallIntent.VersionOf(version))return false;
            // A candidate kept from a failed save is reused, so every retry stores the same id and
            // IssuedUtc; it must still target this version and the hash just read.
            if(candidate==null)candidate=PurgeInstallIntent.Create(version,Read.Source.Sha256,nowUtc);
            if(candidate.TargetVersion!=version||candidate.ExeSha256!=Read.Source.Sha256)return false;
            // For example, a candidate issued at 10:00:00 is admitted up to 10:01:59.999 and
            // refused from 10:02:00 on, and also when the clock reads earlier than its issue time.
            if(nowUtc<candidate.IssuedUtc||nowUtc-candidate.IssuedUtc>=TimeSpan.FromSeconds(120))return false;
            if(!Persist(candidate))return false;
            admitted=Intent;
            launchPermit=Intent.Id;
            candidate=null;
            stopPolling=false;
            LaunchFailed=false;LaunchNotStarted=false;
            // This delays the first poll by 5 seconds and makes HasCurrentRead false until a read
            // stamped at or after now arrives, so CanBegin cannot pass again on the old read.
            lastPollUtc=nowUtc;
            return true;
        }
        public bool TakeLaunchPermit(out PurgeInstallPermit admitted)
        {
            // The permit is cleared before the checks, so a refused call spends it too.
            admitted=null;string id=launchPermit;launchPermit=null;
            if(id==null||Intent==null||Intent.Id!=id||Intent.State!="pending")return false;
            admitted=new PurgeInstallPermit(Intent);return true;
        }
        public void LaunchWasNotStarted(PurgeInstallIntent expected,PurgeInstallRead lateRead)
        {
            // Ignored unless expected is this same attempt and is still pending or unknown, so a
            // late report cannot overwrite a confirmed or interrupted outcome.
            if(Intent==null||!Intent.SameIdentity(expected)||!Intent.Unresolved)return;
            launchPermit=null;stopPolling=true;LaunchNotStarted=true;notStartedChecked=false;notStartedCheckRequested=false;
            if(lateRead!=null){Read=lateRead;readObserved=false;}
            var saved=persistNotStarted==null?null:persistNotStarted(expected);
            // The callback must return a not_started intent with the same identity. A null result
            // or a missing callback leaves Intent unchanged and SaveFailed raised.
            SaveFailed=saved==null||saved.State!="not_started"||!saved.SameIdentity(expected);
            if(!SaveFailed)Intent=saved;
        }
        public void LaunchOutcomeUnknown()
        {
            if(Intent==null||!Intent.Unresolved)return;
            launchPermit=null;LaunchFailed=true;stopPolling=true;Persist(Intent.WithState("unknown"));
        }
        public void Observe(PurgeInstallRead read,DateTime nowUtc,bool userCheck=false)
        {
            readObserved=read!=null&&read.ReadUtc.Kind==DateTimeKind.Utc&&nowUtc.Kind==DateTimeKind.Utc&&read.ReadUtc<=nowUtc;
            if(read==null)read=new PurgeInstallRead{ReadUtc=nowUtc};
            Read=read;
            // When saving not_started failed, a user check re-reads the stored intent and adopts
            // it if not_started was stored for this attempt after all.
            if(userCheck&&LaunchNotStarted&&SaveFailed&&readStoredIntent!=null){
                PurgeInstallIntent stored=readStoredIntent();
                if(stored!=null&&stored.State=="not_started"&&stored.SameIdentity(Intent)){Intent=stored;SaveFailed=false;}
            }
            if(Intent!=null&&Intent.State=="not_started"){
                if(userCheck){
                    notStartedCheckRequested=true;
                    // A not_started intent can be begun again only after a user check whose fresh
                    // read has a qualified target; a later check with a poorer read withdraws
                    // this.
                    notStartedChecked=HasCurrentRead&&read.HasQualifiedTarget(read.Source.Sha256,version);
                }
                return;
            }
            // The launch was reported as not started but that save failed, so Intent is still
            // pending or unknown; stopping here keeps polls from confirming or expiring it.
            if(LaunchNotStarted)return;
            if(malformed||Intent==null||!Intent.Unresolved)return;
            if(read.ReadUtc.Kind!=DateTimeKind.Utc||nowUtc.Kind!=DateTimeKind.Utc||read.ReadUtc>nowUtc)return;
            if(read.ReadUtc>=Intent.IssuedUtc&&read.Matches(Intent)){
                stopPolling=true;Persist(Intent.WithState("confirmed"));
            }else if(read.BootKnown&&read.BootUtc.Kind==DateTimeKind.Utc&&
                read.BootUtc>Intent.IssuedUtc&&read.BootUtc<=read.ReadUtc&&read.BootUtc<=nowUtc){
                // A boot after the issue time and no later than both the read and now means the
                // installer run was cut off by a reboot.
                stopPolling=true;Persist(Intent.WithState("interrupted_after_reboot"));
            }else if(nowUtc<Intent.IssuedUtc||nowUtc-Intent.IssuedUtc>=TimeSpan.FromSeconds(120)){
                stopPolling=true;if(Intent.State=="pending")Persist(Intent.WithState("unknown"));
            }
        }
        public bool PollDue(DateTime nowUtc)
        {
            // For example, with an intent issued at 10:00:00 and a last poll at 10:00:07, the next
            // poll is due from 10:00:12, and no poll is due from 10:02:00 on.
            return !malformed&&!stopPolling&&Intent!=null&&Intent.State=="pending"&&
                nowUtc.Kind==DateTimeKind.Utc&&nowUtc>=Intent.IssuedUtc&&nowUtc-Intent.IssuedUtc<TimeSpan.FromSeconds(120)&&
                (lastPollUtc==DateTime.MinValue||nowUtc-lastPollUtc>=TimeSpan.FromSeconds(5));
        }
        public void PollStarted(DateTime nowUtc,bool userCheck=false){lastPollUtc=nowUtc;if(userCheck&&IsNotStarted)notStartedCheckRequested=true;}
        public void CheckDeadline(DateTime nowUtc)
        {
            if(candidate!=null&&(nowUtc.Kind!=DateTimeKind.Utc||nowUtc<candidate.IssuedUtc||
                nowUtc-candidate.IssuedUtc>=TimeSpan.FromSeconds(120)))candidateExpired=true;
            if(malformed||stopPolling||Intent==null||Intent.State!="pending")return;
            if(nowUtc.Kind!=DateTimeKind.Utc||nowUtc<Intent.IssuedUtc||
                nowUtc-Intent.IssuedUtc>=TimeSpan.FromSeconds(120)){stopPolling=true;Persist(Intent.WithState("unknown"));}
        }
    }
    internal sealed class PurgeInstallPermit
    {
        private readonly PurgeInstallIntent intent;
        private int consumed;
        internal PurgeInstallPermit(PurgeInstallIntent intent){this.intent=intent;}
        /// <summary>
        /// Interlocked.Exchange lets only the first Consume, even across threads, receive the
        /// intent; later calls get null.
        /// </summary>
        internal PurgeInstallIntent Consume(){return Interlocked.Exchange(ref consumed,1)==0?intent:null;}
    }
}
