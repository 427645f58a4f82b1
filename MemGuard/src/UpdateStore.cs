/*
 * Keeps a local, signature-checked record of which app release is installed, pending or on trial,
 * and moves releases through that record under named mutexes. Entry points take the "state" lock,
 * or "launch" then "state" for launcher delivery, read the journal, and check the confirmed base
 * version and its executable against its signed manifest before acting. A new release is copied
 * into an incoming folder under versions, checked by size and hash, moved into place, and recorded
 * as pending with a fresh token. A trial run is admitted only for that token and executable; it is
 * then either confirmed, which promotes pending to current, or rolled back.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Threading;
using System.Text;
using System.Security.Cryptography;
using System.Reflection;
using System.Media;
using System.Windows.Forms;
namespace CynoRen.MemGuard {
    /// <summary>
    /// Root, Source and InstallationId are fixed at construction, so every lock name and path below
    /// derives from them.
    /// </summary>
    sealed class UpdateStore {
        internal readonly string Root; internal readonly string Source; internal readonly string PublicKey; internal readonly string InstallationId; internal readonly Version RunningVersion;
        /// <summary>
        /// Source may be empty, which makes Check refuse with an InvalidOperationException. Bucket
        /// is called on the id only so that an exception it raises aborts construction; its result
        /// is discarded.
        /// </summary>
        internal UpdateStore(string root, string source, string key, string id, string currentVersion) {
            RunningVersion = Version.Parse(ReleaseVersion.Normalize(currentVersion)); Root=UpdateFiles.PathOf(root); Source=String.IsNullOrEmpty(source)?"":UpdateFiles.PathOf(source);
            PublicKey=key; InstallationId=id; UpdateFiles.Bucket(id);
        }
        /// <summary>
        /// Builds a per-root mutex name from kind and a hash of the upper-cased Root, so
        /// differently cased spellings of one root share a lock. "state" waits up to 3000 ms and
        /// any other kind fails at once if the lock is busy. An abandoned mutex counts as acquired.
        /// The caller owns the returned mutex and must release and dispose it; on failure it is
        /// disposed here before the exception is rethrown.
        /// </summary>
        internal Mutex Lock(string kind) {
            Mutex mutex=new Mutex(false, @"Local\MemGuard.Update."+kind+"."+UpdateFiles.Hash(Encoding.UTF8.GetBytes(Root.ToUpperInvariant())));
            bool held=false; try { try { held=mutex.WaitOne(kind=="state"?3000:0); } catch (AbandonedMutexException) { held=true; } if(!held) throw new IOException("Обновление уже занято / Update busy"); return mutex; }
            catch { mutex.Dispose(); throw; }
        }
        internal void Save(UpdateJournal j) { Directory.CreateDirectory(Root); UpdateFiles.PathOf(Root); UpdateFiles.Atomic(Path.Combine(Root,"update-state.txt"), j.Encode()); }
        internal string DirectoryFor(string version) { return UpdateFiles.PathOf(Path.Combine(Root,"versions",version)); }
        /// <summary>
        /// A version directory is accepted only if its signed manifest names the same version and
        /// digest the journal recorded and its MemGuard.exe matches that manifest.
        /// </summary>
        internal UpdateManifest Installed(string version, string digest) {
            UpdateManifest m=UpdateManifest.Read(DirectoryFor(version), PublicKey);
            if(m.Version!=version||m.Digest!=digest) throw new InvalidDataException("Подмена версии / Installed manifest mismatch");
            VerifyExe(Path.Combine(DirectoryFor(version), "MemGuard.exe"), m);
            return m;
        }
        /// <summary>
        /// FileShare.Read lets others read but not write while the file is hashed. A length
        /// mismatch short-circuits, so the hash is skipped for a file of the wrong size.
        /// </summary>
        internal static void VerifyExe(string p, UpdateManifest m) {
            using (FileStream s=new FileStream(UpdateFiles.PathOf(p), FileMode.Open, FileAccess.Read, FileShare.Read))
                if(s.Length!=m.Bytes||UpdateFiles.HashStream(s)!=m.Hash) throw new InvalidDataException("Хеш программы / Executable hash mismatch");
        }
        /// <summary>
        /// Refuses while the last startup outcome is open: phase unknown or trial, or reason
        /// startup_unknown. Otherwise returns the Source manifest only after its executable
        /// verifies and the release is newer.
        /// </summary>
        internal UpdateManifest Check() {
            UpdateJournal j=UpdateJournal.Read(Root); RequireBase(j);
            if(j.Phase=="unknown"||j.Phase=="trial"||j.Reason=="startup_unknown") throw new InvalidDataException("Исход запуска ещё не известен / Startup outcome unknown");
            if(Source=="") throw new InvalidOperationException("Локальный источник не задан / Local update source not configured");
            UpdateManifest m=UpdateManifest.Read(Source, PublicKey); VerifyExe(Path.Combine(Source,"MemGuard.exe"),m);
            if(!IsNewer(m,j)) throw new InvalidOperationException("Нового выпуска нет / No newer release");
            return m;
        }
        bool IsNewer(UpdateManifest m, UpdateJournal j) {
            if(m.Rollout==5 && UpdateFiles.Bucket(InstallationId)>=500) throw new InvalidOperationException("Следующая волна обновления / Waiting for rollout cohort");
            return Version.Parse(m.Version)>RunningVersion && m.Sequence>j.MaxSequence;
        }
        /// <summary>
        /// Takes no lock itself; callers hold "state". Only confirmed, rolled_back or ready phases
        /// are accepted, and the journal's current version must equal the running version written
        /// with four parts. Any failure, including a pending version that no longer verifies, is
        /// wrapped in UpdateContextUnavailableException.
        /// </summary>
        UpdateJournal AutomaticBase() {
            try {
                UpdateJournal j=UpdateJournal.Read(Root); RequireBase(j);
                if(j.Reason=="startup_unknown"||(j.Phase!="confirmed"&&j.Phase!="rolled_back"&&j.Phase!="ready")) throw new InvalidDataException("Исход запуска ещё не известен / Startup outcome unknown");
                if(j.Current!=RunningVersion.ToString(4)) throw new InvalidDataException("Работающая версия не подтверждена / Running version is not confirmed");
                if(j.Pending!="") Installed(j.Pending,j.PendingDigest);
                return j;
            } catch(Exception exception){ throw new UpdateContextUnavailableException(exception); }
        }
        internal UpdateJournal AutomaticBaseSnapshot() {
            using (Mutex mutex=Lock("state")) {
                try { return AutomaticBase(); }
                finally { mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Returns false while anything is pending. Otherwise the candidate's raw text and
        /// signature are parsed again, and every compared field must match that fresh parse, so a
        /// manifest object altered after parsing is rejected.
        /// </summary>
        internal bool IsNewCandidate(UpdateManifest candidate) {
            using (Mutex mutex=Lock("state")) { try {
                UpdateJournal j=AutomaticBase();
                if(j.Pending!="") return false;
                if(candidate==null) throw new InvalidDataException("Нет кандидата / Missing candidate");
                UpdateManifest parsed=UpdateManifest.Parse(candidate.Raw, candidate.Signature, PublicKey);
                if(candidate.Version!=parsed.Version||candidate.Hash!=parsed.Hash||candidate.Digest!=parsed.Digest||candidate.Bytes!=parsed.Bytes||candidate.Sequence!=parsed.Sequence||candidate.Rollout!=parsed.Rollout) throw new InvalidDataException("Поля кандидата изменены / Candidate fields changed");
                return IsNewer(parsed,j);
            } finally { mutex.ReleaseMutex(); } }
        }
        internal UpdateManifest Stage() { return Stage(CancellationToken.None); }
        /// <summary>
        /// Repeat calls return the already pending release instead of staging another. Cancellation
        /// is honoured before the source is checked and after the files are prepared, but not once
        /// the journal has been saved.
        /// </summary>
        internal UpdateManifest Stage(CancellationToken cancellation) {
            using (Mutex mutex=Lock("state")) {
            try {
            UpdateJournal j=UpdateJournal.Read(Root); RequireBase(j);
            if(j.Phase=="unknown"||j.Phase=="trial"||j.Reason=="startup_unknown") throw new InvalidOperationException("Исход запуска ещё не известен / Startup outcome unknown");
            // Installed re-verifies the pending files, so a damaged pending version throws here
            // rather than being staged again.
            if(j.Pending!="") return Installed(j.Pending, j.PendingDigest);
            cancellation.ThrowIfCancellationRequested();
            UpdateManifest m=Check(); PrepareVersion(Source, m); cancellation.ThrowIfCancellationRequested();
            // The new token is what AdmitTrial, Confirm and ResolveUnconfirmedTrial must later
            // present. Raising MaxSequence here means the same sequence can never count as newer
            // again.
            j.Pending=m.Version; j.PendingDigest=m.Digest; j.Token=Guid.NewGuid().ToString("N"); j.Phase="ready"; j.Reason=""; j.MaxSequence=m.Sequence; Save(j);
            return m;
            } finally { mutex.ReleaseMutex(); } }
        }
        /// <summary>
        /// An empty Current means InstallBase has not run. A recorded base that no longer verifies
        /// also blocks every caller.
        /// </summary>
        void RequireBase(UpdateJournal j) {
            if(j.Current=="") throw new InvalidOperationException("Нет подтверждённой базовой версии / No confirmed base version");
            Installed(j.Current, j.CurrentDigest);
        }
        /// <summary>
        /// An existing final directory is trusted only after full verification and is left
        /// untouched. New files are assembled in an incoming folder named from the digest and moved
        /// into place last, so the final directory only ever appears complete.
        /// </summary>
        void PrepareVersion(string source, UpdateManifest m) {
            Directory.CreateDirectory(Path.Combine(Root,"versions")); UpdateFiles.PathOf(Root); string final=DirectoryFor(m.Version);
            if(Directory.Exists(final)) { UpdateManifest old=Installed(m.Version,m.Digest); if(old.Hash!=m.Hash) throw new InvalidDataException("Конфликт выпуска"); return; }
            string work=UpdateFiles.PathOf(Path.Combine(Root,"versions",".incoming-"+UpdateFiles.EvidenceId(m.Digest)));
            Directory.CreateDirectory(work); UpdateFiles.PathOf(work);
            // The incoming folder may survive an interrupted attempt and is reused. Only the three
            // expected files, optionally with a .partial suffix (8 characters, stripped before the
            // check), may be in it; any subdirectory or other name stops the update.
            foreach(string entry in Directory.EnumerateFileSystemEntries(work)) { UpdateFiles.PathOf(entry); string name=Path.GetFileName(entry); if(name.EndsWith(".partial", StringComparison.Ordinal)) name=name.Substring(0,name.Length-8); if(Directory.Exists(entry) || (name!="MemGuard.exe"&&name!="manifest.txt"&&name!="manifest.sig")) throw new UpdateContextUnavailableException(new InvalidDataException("Foreign incoming entry")); }
            UpdateFiles.WriteSame(Path.Combine(work,"manifest.txt"), m.Raw); UpdateFiles.WriteSame(Path.Combine(work,"manifest.sig"), m.Signature);
            UpdateFiles.CopyVerified(Path.Combine(source,"MemGuard.exe"), Path.Combine(work,"MemGuard.exe"), m, true); VerifyExe(Path.Combine(work,"MemGuard.exe"), m);
            Directory.Move(work, final);
        }
        /// <summary>
        /// Reads the journal without locking; both callers hold "launch" and then "state".
        /// </summary>
        LauncherDelivery ValidateLauncherDelivery(LauncherWitness witness, LauncherWitness rootWitness) {
            UpdateJournal j=UpdateJournal.Read(Root); try { RequireBase(j); if(j.Reason=="startup_unknown"||j.Current!=RunningVersion.ToString(4)||(j.Phase!="confirmed"&&j.Phase!="rolled_back"&&j.Phase!="ready")) throw new InvalidOperationException("Launcher delivery context is not confirmed"); }
            catch(Exception exception){ throw new UpdateContextUnavailableException(exception); }
            UpdateManifest app=UpdateManifest.Read(Source, PublicKey); VerifyExe(Path.Combine(Source,"MemGuard.exe"), app);
            LauncherManifest next=LauncherManifest.Read(Source, PublicKey, app.Digest);
            if(app.Rollout!=100) throw new InvalidDataException("First channel delivery requires rollout 100");
            // Launcher delivery is accepted only from the .self- drop that RetainReleaseEvidence
            // creates for this exact app digest, compared case-insensitively.
            if(!String.Equals(Source, UpdateFiles.PathOf(Path.Combine(Root, ".self-"+UpdateFiles.EvidenceId(app.Digest))), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Launcher evidence must remain in its existing self-package drop");
            // A pending update is acceptable only if it is this same release in the ready phase;
            // otherwise the release must pass IsNewer.
            if(j.Pending!="") { if(j.Phase!="ready"||j.Pending!=app.Version||j.PendingDigest!=app.Digest) throw new UpdateContextUnavailableException(new InvalidOperationException("Another pending update exists")); Installed(j.Pending,j.PendingDigest); } else if(!IsNewer(app,j)) throw new InvalidOperationException("No newer release");
            LauncherDelivery result=new LauncherDelivery { Journal=j, App=app, Next=next };
            string current=Path.Combine(Root,"MemGuardLauncher.exe");
            try {
                if(witness!=null) witness.Manifest(PublicKey,j.CurrentDigest);
                // rootWitness falls back to witness. Its manifest describes the launcher expected
                // on disk before delivery, and a delivery that would leave that same launcher hash
                // in place is refused.
                rootWitness=rootWitness??witness; result.RetainedWitness=rootWitness;
                if(rootWitness!=null) { result.Previous=rootWitness.Manifest(PublicKey,rootWitness.DescriptorDigest); if(result.Previous.Hash==next.Hash) throw new InvalidDataException("The incoming launcher is still L0"); }
                // If the installed launcher already matches the incoming one, no replacement is
                // needed. Otherwise both witnesses are required and the file on disk must verify
                // against the root witness, which also fills Previous.
                try { VerifyExe(current,new UpdateManifest { Bytes=next.Bytes, Hash=next.Hash }); result.AlreadyInstalled=true; }
                catch(InvalidDataException) { if(witness==null||rootWitness==null) throw new InvalidDataException("Unknown current app or launcher"); result.Previous=rootWitness.Verify(PublicKey,rootWitness.DescriptorDigest,current); }
            } catch(Exception exception){ throw new UpdateContextUnavailableException(exception); }
            return result;
        }
        internal UpdateManifest CheckLauncherDelivery(LauncherWitness witness, LauncherWitness rootWitness=null) {
            // Locks are taken launch first, then state, the same order as DeliverLauncherAndStage,
            // so neither can hold one while waiting on the other.
            using (Mutex launchLock=Lock("launch")) { try { using (Mutex stateLock=Lock("state")) { try { return ValidateLauncherDelivery(witness,rootWitness).App; } finally { stateLock.ReleaseMutex(); } } } finally { launchLock.ReleaseMutex(); } }
        }
        /// <summary>
        /// Stage at the end takes the "state" lock again on this thread. A named Windows mutex is
        /// re-entrant for its owning thread, so that succeeds.
        /// </summary>
        internal UpdateManifest DeliverLauncherAndStage(LauncherWitness witness, Action afterLauncherReadback=null, LauncherWitness rootWitness=null) {
            using (Mutex launchLock=Lock("launch")) { try { using (Mutex stateLock=Lock("state")) { try {
            LauncherDelivery d=ValidateLauncherDelivery(witness,rootWitness); string current=UpdateFiles.PathOf(Path.Combine(Root,"MemGuardLauncher.exe"));
            if(!d.AlreadyInstalled) {
                // The launcher being replaced is read (up to 1048576 bytes) and must still match
                // Previous before it is backed up into Source under a previous-<evidence id of the
                // current digest>- prefix.
                byte[] oldBytes=UpdateFiles.Read(current, 1048576);
                if(oldBytes.LongLength!=d.Previous.Bytes||UpdateFiles.Hash(oldBytes)!=d.Previous.Hash) throw new UpdateContextUnavailableException(new InvalidDataException("Launcher changed before backup"));
                string prefix=Path.Combine(Source,"previous-"+UpdateFiles.EvidenceId(d.Journal.CurrentDigest)+"-");
                try { UpdateFiles.WriteSame(prefix+"MemGuardLauncher.exe",oldBytes); UpdateFiles.WriteSame(prefix+"launcher.manifest",d.RetainedWitness.CopyRaw()); UpdateFiles.WriteSame(prefix+"launcher.sig",d.RetainedWitness.CopySignature()); }
                catch(InvalidDataException exception){ throw new UpdateContextUnavailableException(exception); }
                string work=UpdateFiles.PathOf(Path.Combine(Root,".launcher-"+d.Next.Hash+".bin"));
                UpdateFiles.CopyVerified(Path.Combine(Source,"MemGuardLauncher.exe"), work, new UpdateManifest { Bytes=d.Next.Bytes, Hash=d.Next.Hash }, false);
                // The current launcher is checked once more just before File.Replace, which swaps
                // in the verified copy without keeping a backup of its own.
                d.RetainedWitness.Verify(PublicKey, d.RetainedWitness.DescriptorDigest, current);
                File.Replace(work,current,null);
            }
            VerifyExe(current,new UpdateManifest { Bytes=d.Next.Bytes, Hash=d.Next.Hash });
            // The callback runs only after the installed launcher has been read back and verified,
            // and before staging.
            if(afterLauncherReadback!=null) afterLauncherReadback();
            return Stage();
            } finally { stateLock.ReleaseMutex(); } } } finally { launchLock.ReleaseMutex(); } }
        }
        /// <summary>
        /// Fills the .self- drop that ValidateLauncherDelivery later requires as Source. Signature
        /// files are read with a 64-byte limit and manifests with a 2048-byte limit; both
        /// executables are copied with verification.
        /// </summary>
        internal string RetainReleaseEvidence(string releaseDir, UpdateManifest app) {
            LauncherManifest launcher=LauncherManifest.Read(releaseDir,PublicKey,app.Digest);
            string drop=UpdateFiles.PathOf(Path.Combine(Root,".self-"+UpdateFiles.EvidenceId(app.Digest)));
            Directory.CreateDirectory(drop); UpdateFiles.PathOf(drop);
            UpdateFiles.CopyVerified(Path.Combine(releaseDir,"MemGuard.exe"),Path.Combine(drop,"MemGuard.exe"),app,false);
            foreach(string name in new[] { "manifest.txt", "manifest.sig", "launcher.manifest", "launcher.sig" }) UpdateFiles.WriteSame(Path.Combine(drop,name),UpdateFiles.Read(Path.Combine(releaseDir,name),name.EndsWith(".sig", StringComparison.Ordinal)?64:2048));
            UpdateFiles.CopyVerified(Path.Combine(releaseDir,"MemGuardLauncher.exe"),Path.Combine(drop,"MemGuardLauncher.exe"),new UpdateManifest { Bytes=launcher.Bytes, Hash=launcher.Hash },false);
            return drop;
        }
        /// <summary>
        /// Runs once per root: it refuses if a current or pending version exists. A sequence equal
        /// to the saved watermark is allowed; only a lower one is rejected.
        /// </summary>
        internal UpdateManifest InstallBase(string releaseDir) {
            releaseDir=UpdateFiles.PathOf(releaseDir);
            using (Mutex mutex=Lock("state")) { try {
            UpdateJournal j=UpdateJournal.Read(Root);
            if(j.Current!="") throw new InvalidOperationException("Базовая версия уже установлена / Base version already installed");
            if(j.Pending!="") throw new InvalidOperationException("Исход прежней установки не разрешён / Previous installation unresolved");
            UpdateManifest m=UpdateManifest.Read(releaseDir,PublicKey); VerifyExe(Path.Combine(releaseDir,"MemGuard.exe"),m);
            LauncherManifest launcher=LauncherManifest.Read(releaseDir,PublicKey,m.Digest);
            if(m.Sequence<j.MaxSequence) throw new InvalidOperationException("Номер выпуска ниже сохранённой границы / Release sequence below saved watermark");
            string current=UpdateFiles.PathOf(Path.Combine(Root,"MemGuardLauncher.exe"));
            // An existing launcher must already be the one this release names; it is never
            // overwritten here.
            if(File.Exists(current)) VerifyExe(current,new UpdateManifest { Bytes=launcher.Bytes, Hash=launcher.Hash });
            RetainReleaseEvidence(releaseDir,m);
            PrepareVersion(releaseDir,m);
            // A missing launcher is written under a unique temporary name, verified, then moved to
            // its final name.
            if(!File.Exists(current)) { string launcherWork=UpdateFiles.PathOf(current+".new-"+Guid.NewGuid().ToString("N")); byte[] launcherBytes=UpdateFiles.Read(Path.Combine(releaseDir,"MemGuardLauncher.exe"), 1048576); if(launcherBytes.LongLength!=launcher.Bytes||UpdateFiles.Hash(launcherBytes)!=launcher.Hash) throw new InvalidDataException("Запускатель изменён / Launcher changed"); UpdateFiles.WriteNew(launcherWork,launcherBytes); VerifyExe(launcherWork,new UpdateManifest { Bytes=launcher.Bytes, Hash=launcher.Hash }); File.Move(launcherWork,current); }
            VerifyExe(current,new UpdateManifest { Bytes=launcher.Bytes, Hash=launcher.Hash });
            // Phase becomes confirmed straight away; there is no trial for the base install.
            j.Current=m.Version; j.CurrentDigest=m.Digest; j.MaxSequence=m.Sequence; j.Phase="confirmed"; j.Reason=""; j.Token=""; Save(j);
            return m;
            } finally { mutex.ReleaseMutex(); } }
        }
        /// <summary>
        /// The token must be a 32-digit GUID in "N" format. The trial is admitted only for the
        /// journal's token, a pending version different from current, and the exact versions-folder
        /// executable. The singleton mutex is tried without waiting and returned owned; the caller
        /// must release it.
        /// </summary>
        internal Mutex AdmitTrial(string token, string runningExe, string singletonName) {
            Guid parsed;
            if(String.IsNullOrEmpty(token)||!Guid.TryParseExact(token, "N", out parsed)||String.IsNullOrEmpty(singletonName)) throw new InvalidDataException("Неверная проба / Invalid trial");
            using (Mutex mutex=Lock("state")) { try {
                UpdateJournal j=UpdateJournal.Read(Root); RequireBase(j);
                if(j.Phase!="trial"||j.Token!=token||j.Pending==j.Current) throw new InvalidDataException("Проба уже не действует / Trial no longer admitted");
                UpdateManifest m=Installed(j.Pending,j.PendingDigest);
                if(Version.Parse(m.Version)!=RunningVersion||!String.Equals(UpdateFiles.PathOf(runningExe),Path.Combine(DirectoryFor(m.Version),"MemGuard.exe"),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Не та программа пробы / Trial executable mismatch");
                Mutex singleton=new Mutex(false,singletonName); bool held=false;
                try { try { held=singleton.WaitOne(0); } catch(AbandonedMutexException) { held=true; } if(!held) throw new IOException("Программа уже работает / Application already running"); return singleton; }
                catch { if(held) singleton.ReleaseMutex(); singleton.Dispose(); throw; }
            } finally { mutex.ReleaseMutex(); } }
        }
        /// <summary>
        /// Already promoted, this version reports Confirmed. A matching trial or unknown record is
        /// rolled back, restoring the current version as base. Every other case also returns
        /// StopUnconfirmed, without writing the journal.
        /// </summary>
        internal TrialDisposition ResolveUnconfirmedTrial(string token, string version, string digest) {
            using (Mutex mutex=Lock("state")) { try {
                UpdateJournal j=UpdateJournal.Read(Root);
                if(j.Current==version && j.CurrentDigest==digest) { Installed(j.Current,j.CurrentDigest); return TrialDisposition.Confirmed; }
                if((j.Phase=="trial"||j.Phase=="unknown") && j.Token==token && j.Pending==version && j.PendingDigest==digest) { RequireBase(j); j.Phase="rolled_back"; j.Reason="startup_unconfirmed"; j.Pending=""; j.PendingDigest=""; j.Token=""; Save(j); }
                return TrialDisposition.StopUnconfirmed;
            } finally { mutex.ReleaseMutex(); } }
        }
        /// <summary>
        /// Mismatches return false rather than throwing, but Installed still throws if the pending
        /// files fail verification.
        /// </summary>
        internal bool Confirm(string token, string runningExe) {
            using (Mutex mutex=Lock("state")) { try {
                UpdateJournal j=UpdateJournal.Read(Root);
                if((j.Phase!="trial"&&j.Phase!="unknown")||j.Token!=token||String.IsNullOrEmpty(token)) return false;
                UpdateManifest m=Installed(j.Pending,j.PendingDigest);
                if(Version.Parse(m.Version)!=RunningVersion) return false;
                string expected=Path.Combine(DirectoryFor(m.Version),"MemGuard.exe");
                if(!String.Equals(UpdateFiles.PathOf(runningExe),expected,StringComparison.OrdinalIgnoreCase)) return false;
                // The old current moves into Previous before pending is promoted, so one earlier
                // version stays recorded.
                j.Previous=j.Current; j.PreviousDigest=j.CurrentDigest; j.Current=j.Pending; j.CurrentDigest=j.PendingDigest; j.Pending=""; j.PendingDigest=""; j.Token=""; j.Phase="confirmed"; j.Reason=""; Save(j); return true;
            } finally { mutex.ReleaseMutex(); } }
        }
        /// <summary>
        /// Only reads an existing id, 36 bytes being the length of a GUID in "D" format, and never
        /// creates one.
        /// </summary>
        internal static string ExistingInstallationId(string root) {
            root=UpdateFiles.PathOf(root);
            string id=Encoding.ASCII.GetString(UpdateFiles.Read(Path.Combine(root,"installation-id.txt"),36));
            UpdateFiles.Bucket(id); return id;
        }
        /// <summary>
        /// Creates the id file once under a per-root mutex with a 1000 ms wait, then always
        /// re-reads and checks what is on disk. The mutex is released only when it was acquired.
        /// </summary>
        internal static string StableInstallationId(string root) {
            root=UpdateFiles.PathOf(root); Directory.CreateDirectory(root); UpdateFiles.PathOf(root);
            string path=Path.Combine(root,"installation-id.txt");
            using (Mutex mutex=new Mutex(false, @"Local\MemGuard.InstallId."+UpdateFiles.Hash(Encoding.UTF8.GetBytes(root.ToUpperInvariant())))) {
                bool held=false; try { try { held=mutex.WaitOne(1000); } catch(AbandonedMutexException) { held=true; } if(!held) throw new IOException("Номер установки занят");
                    if(!File.Exists(UpdateFiles.PathOf(path))) UpdateFiles.WriteNew(path,Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("D")));
                    string value=Encoding.ASCII.GetString(UpdateFiles.Read(path,36)); UpdateFiles.Bucket(value); return value;
                } finally { if(held) mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Holds what ValidateLauncherDelivery found for DeliverLauncherAndStage. AlreadyInstalled
        /// set means the launcher already matches Next, so no replacement is done.
        /// </summary>
        sealed class LauncherDelivery { internal UpdateJournal Journal; internal UpdateManifest App; internal LauncherManifest Next; internal LauncherManifest Previous; internal LauncherWitness RetainedWitness; internal bool AlreadyInstalled; }
    }
}
