/*
 * Runs a self-test of the update pipeline in a fresh scratch directory and returns the number of
 * failed checks, printing PASS or FAIL for each check and then a passed/total line. Run builds
 * signed synthetic releases with TestRelease and TestBaseRelease using a throwaway ECDSA P-256
 * key, whose exported public blob is the pin handed to UpdateStore, LocalUpdater and
 * UpdateManifest.Read. The main scenario shares one install root in a fixed order: base install,
 * Check, Stage, a forced trial, confirmation, a second stage and an unknown phase. Reordering
 * these changes the journal state that later checks read. Other checks use their own roots to
 * probe tampered, malformed, partial or foreign inputs, asserting both the refusal and that no
 * state or version folder was written.
 */
using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CynoRen.MemGuard {
    internal static class UpdaterSelfChecks {
        /// <summary>
        /// Returns the failure count, so 0 means every check passed. The scratch path is normalized
        /// by UpdateFiles.PathOf first, so a path it rejects throws before anything is created.
        /// </summary>
        internal static int Run(TextWriter output, string scratch) {
            scratch=UpdateFiles.PathOf(scratch);
            // Leftover folders from an earlier run could satisfy or break checks such as the
            // !Directory.Exists assertions. Callers must therefore pass a path that does not exist
            // yet.
            if(Directory.Exists(scratch)||File.Exists(scratch)){
                throw new IOException("Нужен новый scratch для самопроверки");
            }
            Directory.CreateDirectory(scratch);
            int failures=0,count=0;
            // A failing check does not stop the run, so later checks still execute against
            // whatever state the earlier steps left behind.
            Action<bool,string> check=(ok,name)=>{
                count++; if(!ok){ failures++; }
                output.WriteLine((ok?"PASS ":"FAIL ")+name);
            };
            // True only when the action throws one of these four exception types. A normal return
            // counts as not refused, and any other exception escapes and aborts Run.
            Func<Action,bool> refused=act=>{
                try { act(); return false; }
                catch(InvalidDataException) { return true; }
                catch(CryptographicException) { return true; }
                catch(InvalidOperationException) { return true; }
                catch(IOException) { return true; }
            };
            // This one key signs every manifest below. Its private part exists only inside this
            // using block.
            using(var signer=new ECDsaCng(256)){
                signer.HashAlgorithm=CngAlgorithm.Sha256;
                string key=Convert.ToBase64String(signer.Key.Export(CngKeyBlobFormat.EccPublicBlob));
                // Random install identifier, used later only to check that the rollout bucket is
                // stable for the same value.
                string id=Guid.NewGuid().ToString("D");
                byte[] payload=Encoding.ASCII.GetBytes("synthetic payload, never executed");
                check(ReleaseVersion.Normalize("0.10.0")=="0.10.0.0","F4_three_parts_normalize_to_four");
                check(ReleaseVersion.Normalize("0.10.0.1")=="0.10.0.1","F4_four_parts_remain_four");
                check(refused(()=>{ ReleaseVersion.Normalize("0.10.0.1.0"); }),"F4_five_parts_refused");
                check(refused(()=>{ ReleaseVersion.Normalize("00.10.0.1"); })&&refused(()=>{ ReleaseVersion.Normalize("-1.10.0.1"); })&&refused(()=>{ ReleaseVersion.Normalize("0.10.0.65536"); }),"F4_noncanonical_negative_and_out_of_range_refused");
                string f4root=Path.Combine(scratch,"f4-four-root");
                // The same release folder feeds both the LocalUpdater and the UpdateStore for
                // 0.10.0.1.
                string f4source=TestBaseRelease(scratch,"f4-four-source",signer,"0.10.0.1",1,payload);
                var f4updater=new LocalUpdater(f4root,f4source,key,id,"0.10.0.1");
                // Construction alone must not create the root: State.Current is read straight
                // after the constructor, and f4root must still be absent.
                check(f4updater.State.Current=="0.10.0.1"&&!Directory.Exists(f4root),"F4_real_LocalUpdater_constructs_four_parts_without_state_write");
                var f4store=new UpdateStore(f4root,f4source,key,id,"0.10.0.1");
                f4store.InstallBase(f4source);
                check(f4store.RunningVersion.ToString(4)=="0.10.0.1"&&UpdateJournal.Read(f4root).Current=="0.10.0.1","F4_four_part_install_base_and_manifest_match");
                string f3root=Path.Combine(scratch,"f4-three-root");
                // The release and the store both receive the raw three-part 0.10.0. The check
                // expects the manifest, the running version and the journal all to read back as
                // 0.10.0.0.
                string f3source=TestBaseRelease(scratch,"f4-three-source",signer,"0.10.0",1,payload);
                var f3store=new UpdateStore(f3root,f3source,key,id,"0.10.0");
                f3store.InstallBase(f3source);
                check(f3store.RunningVersion.ToString(4)=="0.10.0.0"&&UpdateManifest.Read(f3source,key).Version=="0.10.0.0"&&UpdateJournal.Read(f3root).Current=="0.10.0.0","F4_three_part_product_round_trips_canonical_manifest_and_base");
                string f5root=Path.Combine(scratch,"f4-five-root");
                // f5root is never created here; the constructor must throw for the five-part
                // version and leave it absent.
                check(refused(()=>{ new LocalUpdater(f5root,"",key,id,"0.10.0.1.0"); })&&!Directory.Exists(f5root),"F4_invalid_updater_refused_before_root_write");
                byte[] rawThree=UpdateManifest.Encode("0.10.0.0",1,100,payload.Length,UpdateFiles.Hash(payload));
                rawThree=Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(rawThree).Replace("version=0.10.0.0","version=0.10.0"));
                File.WriteAllBytes(Path.Combine(f3source,"manifest.txt"),rawThree);
                File.WriteAllBytes(Path.Combine(f3source,"manifest.sig"),signer.SignData(rawThree));
                check(refused(()=>{ UpdateManifest.Read(f3source,key); }),"F4_signed_raw_three_part_manifest_still_refused");
                string commandRoot=Path.Combine(scratch,"f4-command-root");
                string baseVersion=ReleaseVersion.Normalize("0.26.0");
                string commandSource=TestBaseRelease(scratch,"f4-command-source",signer,baseVersion,1,payload);
                UpdateStore commandStore;
                // InstallBaseRelease returns the installed manifest and hands back its store
                // through the out parameter. The check ties that manifest, the store's running
                // version, the journal and the version folder's MemGuard.exe to the normalized
                // base version.
                var installedBase=Program.InstallBaseRelease(commandRoot,commandSource,key,out commandStore);
                check(installedBase.Version==baseVersion&&commandStore.RunningVersion.ToString(4)==baseVersion&&UpdateJournal.Read(commandRoot).Current==baseVersion&&File.Exists(Path.Combine(commandStore.DirectoryFor(baseVersion),"MemGuard.exe")),"F4_install_base_command_route_uses_actual_Program_version");
                string source=TestRelease(scratch,"good",signer,"0.9.0.0",2,100,payload);
                string baseSource=TestBaseRelease(scratch,"base",signer,"0.8.0.0",1,payload);
                string root=Path.Combine(scratch,"install");
                var store=new UpdateStore(root,source,key,id,"0.8.0.0");
                // Before any base install, Check and Stage must both throw, and root must still
                // not exist.
                check(refused(()=>{ store.Check(); })&&refused(()=>{ store.Stage(); })&&!Directory.Exists(root),"no_base_Check_and_Stage_refuse_without_pending_or_root");
                store.InstallBase(baseSource);
                // Snapshot of the journal bytes right after the base install. Later checks compare
                // against it to prove that a refused or read-only call changed nothing.
                byte[] baseJournal=File.ReadAllBytes(Path.Combine(root,"update-state.txt"));
                check(UpdateJournal.Read(root).Current=="0.8.0.0"&&UpdateJournal.Read(root).Phase=="confirmed"&&File.Exists(Path.Combine(root,"MemGuardLauncher.exe")),"signed_first_install_has_base_and_authenticated_launcher");
                check(refused(()=>{ store.InstallBase(baseSource); })&&UpdateFiles.Equal(baseJournal,File.ReadAllBytes(Path.Combine(root,"update-state.txt"))),"repeat_InstallBase_refused_journal_byte_equal");
                // The verified manifest is kept. Its Raw and Signature bytes are reused below to
                // forge edited manifests and to seed a version folder by hand.
                var manifest=store.Check();
                check(manifest.Version=="0.9.0.0"&&manifest.Hash==UpdateFiles.Hash(payload),"signed_canonical_manifest_and_payload");
                check(UpdateFiles.Equal(baseJournal,File.ReadAllBytes(Path.Combine(root,"update-state.txt"))),"Check_does_not_stage_or_mutate_base");
                store.Stage();
                var staged=UpdateJournal.Read(root);
                string token=staged.Token;
                check(staged.Phase=="ready"&&staged.Pending=="0.9.0.0"&&staged.Current=="0.8.0.0","stage_waits_for_next_launch");
                store.Stage();
                check(UpdateJournal.Read(root).Token==token,"stage_same_pending_is_idempotent");
                // In phase ready, even the right token and path must not confirm.
                check(!store.Confirm(token,Path.Combine(store.DirectoryFor(staged.Pending),"MemGuard.exe")),"staged_but_not_launched_cannot_confirm");
                // Forcing phase trial and saving it through the store simulates a launch of the
                // pending version without running anything.
                staged.Phase="trial";
                store.Save(staged);
                string trialExe=Path.Combine(store.DirectoryFor(staged.Pending),"MemGuard.exe");
                // Each refusal here varies one input: a random token, a path outside the version
                // folder, and then the correct token and path from a store still reporting
                // 0.8.0.0.
                check(!store.Confirm(Guid.NewGuid().ToString("N"),trialExe),"wrong_trial_token_refused");
                check(!store.Confirm(token,Path.Combine(scratch,"wrong.exe")),"different_running_path_refused");
                check(!store.Confirm(token,trialExe),"different_actual_program_version_cannot_confirm");
                var trial=new UpdateStore(root,source,key,id,"0.9.0.0");
                check(trial.Confirm(token,trialExe),"correct_trial_commits_current");
                var confirmed=UpdateJournal.Read(root);
                check(confirmed.Current=="0.9.0.0"&&confirmed.Pending=="","confirmed_state_survives_new_reader");
                check(!store.Confirm(token,trialExe),"confirmation_cannot_replay_new_transition");
                // This source still offers sequence 2, which has just been confirmed, so Check
                // must now throw.
                check(refused(()=>{ store.Check(); }),"old_release_sequence_rejected");
                string source2=TestRelease(scratch,"second",signer,"0.10.0.0",3,100,payload);
                var next=new UpdateStore(root,source2,key,id,"0.9.0.0");
                next.Stage();
                var unknown=UpdateJournal.Read(root);
                // Saving phase unknown models an interrupted trial; while it stands, any further
                // Stage must be refused.
                unknown.Phase="unknown";
                next.Save(unknown);
                check(refused(()=>{ next.Stage(); }),"unknown_trial_blocks_new_stage");
                check(new UpdateStore(root,source2,key,id,"0.10.0.0").Confirm(unknown.Token,Path.Combine(next.DirectoryFor(unknown.Pending),"MemGuard.exe")),"same_late_healthy_trial_can_resolve_unknown");
                unknown=UpdateJournal.Read(root);
                check(unknown.Current=="0.10.0.0"&&unknown.Previous=="0.9.0.0"&&File.Exists(Path.Combine(next.DirectoryFor(unknown.Previous),"MemGuard.exe")),"previous_version_retained_after_confirmation");
                string tamper=TestRelease(scratch,"tamper",signer,"0.9.0.0",1,100,payload);
                // The manifest and its signature stay as signed, while the payload bytes no longer
                // match the signed hash.
                File.WriteAllBytes(Path.Combine(tamper,"MemGuard.exe"),Encoding.ASCII.GetBytes("changed"));
                check(refused(()=>{ new UpdateStore(root,tamper,key,id,"0.10.0.0").Check(); }),"payload_tamper_refused");
                string badSig=TestRelease(scratch,"bad-sig",signer,"0.9.0.0",1,100,payload);
                byte[] sig=File.ReadAllBytes(Path.Combine(badSig,"manifest.sig"));
                // Flipping the lowest bit of the first byte leaves a signature that is one bit
                // away from the valid one.
                sig[0]^=1;
                File.WriteAllBytes(Path.Combine(badSig,"manifest.sig"),sig);
                check(refused(()=>{ UpdateManifest.Read(badSig,key); }),"signature_tamper_refused");
                // Reads the good release against the public blob of a freshly generated key that
                // never signed it.
                Action wrongKey=()=>{
                    using(var wrong=new ECDsaCng(256)){
                        UpdateManifest.Read(source,Convert.ToBase64String(wrong.Key.Export(CngKeyBlobFormat.EccPublicBlob)));
                    }
                };
                check(refused(wrongKey),"untrusted_signing_key_refused");
                string fields=TestRelease(scratch,"fields",signer,"0.9.0.0",1,100,payload);
                // Each forged manifest starts from the verified Raw text, is edited as a string
                // and is re-signed with the trusted key. The signature stays valid, so the edited
                // field is what the read must reject.
                byte[] raw=Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(manifest.Raw).Replace("file=MemGuard.exe","file=../Other.exe"));
                File.WriteAllBytes(Path.Combine(fields,"manifest.txt"),raw);
                File.WriteAllBytes(Path.Combine(fields,"manifest.sig"),signer.SignData(raw));
                check(refused(()=>{ UpdateManifest.Read(fields,key); }),"even_signed_arbitrary_file_path_refused");
                raw=Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(manifest.Raw).Replace("version=0.9.0.0","version=00.9.0.0"));
                File.WriteAllBytes(Path.Combine(fields,"manifest.txt"),raw);
                File.WriteAllBytes(Path.Combine(fields,"manifest.sig"),signer.SignData(raw));
                check(refused(()=>{ UpdateManifest.Read(fields,key); }),"signed_noncanonical_version_refused");
                // Appending a second file line checks that extra fields are refused even when
                // signed.
                raw=Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(manifest.Raw)+"file=Other.exe\n");
                File.WriteAllBytes(Path.Combine(fields,"manifest.txt"),raw);
                File.WriteAllBytes(Path.Combine(fields,"manifest.sig"),signer.SignData(raw));
                check(refused(()=>{ UpdateManifest.Read(fields,key); }),"signed_extra_fields_refused");
                // Declares a payload length of 64 MiB plus one byte (67,108,865) in a validly
                // signed manifest.
                raw=UpdateManifest.Encode("0.9.0.0",1,100,64L*1024*1024+1,UpdateFiles.Hash(payload));
                File.WriteAllBytes(Path.Combine(fields,"manifest.txt"),raw);
                File.WriteAllBytes(Path.Combine(fields,"manifest.sig"),signer.SignData(raw));
                check(refused(()=>{ UpdateManifest.Read(fields,key); }),"signed_oversized_payload_refused_before_copy");
                // 4097 zero bytes, with the previous signature left in place.
                File.WriteAllBytes(Path.Combine(fields,"manifest.txt"),new byte[4097]);
                check(refused(()=>{ UpdateManifest.Read(fields,key); }),"oversized_manifest_refused_before_parsing");
                string gapRoot=Path.Combine(scratch,"gap-install");
                var gapStore=new UpdateStore(gapRoot,source,key,id,"0.8.0.0");
                gapStore.InstallBase(baseSource);
                string gapVersion=gapStore.DirectoryFor(manifest.Version);
                Directory.CreateDirectory(gapVersion);
                UpdateFiles.WriteNew(Path.Combine(gapVersion,"MemGuard.exe"),payload);
                UpdateFiles.WriteNew(Path.Combine(gapVersion,"manifest.txt"),manifest.Raw);
                UpdateFiles.WriteNew(Path.Combine(gapVersion,"manifest.sig"),manifest.Signature);
                gapStore.Stage();
                check(UpdateJournal.Read(gapRoot).Phase=="ready"&&UpdateJournal.Read(gapRoot).PendingDigest==manifest.Digest,"crash_after_version_rename_before_state_recovers_exact_bytes");
                // Same setup, but the folder holds only MemGuard.exe and no manifest files. Stage
                // must throw, and the journal must equal the snapshot taken before.
                string partial=Path.Combine(scratch,"partial-install");
                var partialStore=new UpdateStore(partial,source,key,id,"0.8.0.0");
                partialStore.InstallBase(baseSource);
                byte[] before=File.ReadAllBytes(Path.Combine(partial,"update-state.txt"));
                string partialVersion=partialStore.DirectoryFor(manifest.Version);
                Directory.CreateDirectory(partialVersion);
                UpdateFiles.WriteNew(Path.Combine(partialVersion,"MemGuard.exe"),payload);
                check(refused(()=>{ partialStore.Stage(); })&&UpdateFiles.Equal(before,File.ReadAllBytes(Path.Combine(partial,"update-state.txt"))),"partial_existing_version_never_promoted");
                check(refused(()=>{ new UpdateStore(root,source,key,id,"1.0.0.0").Check(); }),"downgrade_refused");
                // A UNC share, a drive-relative path (no separator after the colon) and a colon
                // stream suffix must each be rejected by PathOf.
                check(refused(()=>{ UpdateFiles.PathOf(@"\\server\share\update"); }),"network_source_refused");
                check(refused(()=>{ UpdateFiles.PathOf(@"C:relative"); }),"drive_relative_path_refused");
                check(refused(()=>{ UpdateFiles.PathOf(Path.Combine(scratch,"x.exe:stream")); }),"alternate_data_stream_refused");
                check(refused(()=>{ UpdateManifest.Read(source,""); }),"empty_pin_refuses_updates");
                // Builds 10,000 distinct GUIDs by writing i into the first four bytes of an
                // otherwise zero 16-byte array. Between 400 and 600 of them, that is 4% to 6%,
                // must land in a bucket below 500, and the same id must give the same bucket
                // twice.
                int inside=0;
                for(int i=0;i<10000;i++){
                    byte[] raw16=new byte[16];
                    BitConverter.GetBytes(i).CopyTo(raw16,0);
                    var guid=new Guid(raw16).ToString("D");
                    if(UpdateFiles.Bucket(guid)<500) inside++;
                }
                check(inside>400&&inside<600&&UpdateFiles.Bucket(id)==UpdateFiles.Bucket(id),"stable_approximately_five_percent_cohort");
                string badBase=TestBaseRelease(scratch,"bad-base",signer,"0.8.0.0",1,payload);
                // The signature is replaced by 64 zero bytes. InstallBase receives the release
                // directly because the store's source is empty, and no versions folder may appear.
                File.WriteAllBytes(Path.Combine(badBase,"manifest.sig"),new byte[64]);
                string badBaseRoot=Path.Combine(scratch,"bad-base-root");
                check(refused(()=>{ new UpdateStore(badBaseRoot,"",key,id,"0.0.0.0").InstallBase(badBase); })&&!Directory.Exists(Path.Combine(badBaseRoot,"versions")),"bad_base_signature_refused_before_versions_creation");
                string badLauncher=TestBaseRelease(scratch,"bad-launcher",signer,"0.8.0.0",1,payload);
                // The launcher is shrunk to a single byte while its manifest and signature stay
                // unchanged.
                File.WriteAllBytes(Path.Combine(badLauncher,"MemGuardLauncher.exe"),new byte[]{1});
                string badLauncherRoot=Path.Combine(scratch,"bad-launcher-root");
                check(refused(()=>{ new UpdateStore(badLauncherRoot,"",key,id,"0.0.0.0").InstallBase(badLauncher); })&&!Directory.Exists(Path.Combine(badLauncherRoot,"versions")),"launcher_tamper_refused_before_versions_creation");
                string mixed=TestBaseRelease(scratch,"mixed",signer,"0.8.0.0",1,payload);
                // The launcher manifest is validly signed but names an app-manifest hash of 64 '0'
                // characters and the hash of 16 zero bytes, neither of which matches this
                // release's files.
                byte[] mixedManifest=LauncherManifest.Encode(new string('0',64),16,UpdateFiles.Hash(new byte[16]));
                File.WriteAllBytes(Path.Combine(mixed,"launcher.manifest"),mixedManifest);
                File.WriteAllBytes(Path.Combine(mixed,"launcher.sig"),signer.SignData(mixedManifest));
                check(refused(()=>{ new UpdateStore(Path.Combine(scratch,"mixed-root"),"",key,id,"0.0.0.0").InstallBase(mixed); }),"signed_launcher_bound_to_other_app_manifest_refused");
                string resumeRoot=Path.Combine(scratch,"resume-base");
                var resumeStore=new UpdateStore(resumeRoot,"",key,id,"0.0.0.0");
                string resumeVersion=resumeStore.DirectoryFor("0.8.0.0");
                Directory.CreateDirectory(resumeVersion);
                string[] requiredBaseFiles=new[]{"MemGuard.exe","manifest.txt","manifest.sig"};
                foreach(string required in requiredBaseFiles){
                    UpdateFiles.WriteNew(Path.Combine(resumeVersion,required),File.ReadAllBytes(Path.Combine(baseSource,required)));
                }
                resumeStore.InstallBase(baseSource);
                check(UpdateJournal.Read(resumeRoot).Current=="0.8.0.0"&&File.Exists(Path.Combine(resumeRoot,"MemGuardLauncher.exe")),"InstallBase_recovers_exact_version_after_rename_before_journal");
                // A root with no journal but an existing launcher must make InstallBase throw,
                // keep the launcher's bytes, and create no versions folder.
                string foreignRoot=Path.Combine(scratch,"foreign-launcher-root");
                Directory.CreateDirectory(foreignRoot);
                byte[] foreignBytes=Encoding.ASCII.GetBytes("keep this foreign launcher");
                string foreignLauncher=Path.Combine(foreignRoot,"MemGuardLauncher.exe");
                UpdateFiles.WriteNew(foreignLauncher,foreignBytes);
                check(refused(()=>{ new UpdateStore(foreignRoot,"",key,id,"0.0.0.0").InstallBase(baseSource); })&&UpdateFiles.Equal(foreignBytes,File.ReadAllBytes(foreignLauncher))&&!Directory.Exists(Path.Combine(foreignRoot,"versions")),"InstallBase_never_overwrites_foreign_existing_launcher");
                string legacyBaseline=Path.Combine(scratch,"legacy-journal");
                Directory.CreateDirectory(legacyBaseline);
                byte[] legacy=Encoding.UTF8.GetBytes(String.Join("\n",new[]{
                    "MEMGUARD-STATE-1","confirmed","0.9.0.0",manifest.Digest,"","","","","","1",""}));
                string legacyPath=Path.Combine(legacyBaseline,"update-state.txt");
                UpdateFiles.WriteNew(legacyPath,legacy);
                UpdateJournal legacyState=UpdateJournal.Read(legacyBaseline);
                check(legacyState.Current=="0.9.0.0"&&legacyState.Reason==""&&UpdateFiles.Equal(legacy,File.ReadAllBytes(legacyPath)),"legacy_v1_journal_read_without_reset_or_rewrite");
                // Runs last because it destroys root's journal. The read must throw and leave the
                // text untouched.
                File.WriteAllText(Path.Combine(root,"update-state.txt"),"broken");
                check(refused(()=>{ UpdateJournal.Read(root); })&&File.ReadAllText(Path.Combine(root,"update-state.txt"))=="broken","corrupt_state_is_not_reset_or_overwritten");
            }
            // Prints passed/total, for example 58/60 when two checks failed. Flush pushes buffered
            // output out before the count is returned.
            output.WriteLine("UpdaterSelfChecks "+(count-failures)+"/"+count);
            output.Flush();
            return failures;
        }
        /// <summary>
        /// Creates root/name holding the payload as MemGuard.exe, a manifest encoding version,
        /// sequence, rollout, payload length and payload hash, and manifest.sig over those exact
        /// manifest bytes. Every caller here passes a distinct name.
        /// </summary>
        internal static string TestRelease(string root,string name,ECDsaCng key,string version,long sequence,int rollout,byte[] payload){
            string release=Path.Combine(root,name);
            Directory.CreateDirectory(release);
            byte[] manifest=UpdateManifest.Encode(version,sequence,rollout,payload.Length,UpdateFiles.Hash(payload));
            UpdateFiles.WriteNew(Path.Combine(release,"MemGuard.exe"),payload);
            UpdateFiles.WriteNew(Path.Combine(release,"manifest.txt"),manifest);
            UpdateFiles.WriteNew(Path.Combine(release,"manifest.sig"),key.SignData(manifest));
            return release;
        }
        /// <summary>
        /// Adds a launcher to a rollout-100 release. launcher.manifest binds the hash of the
        /// manifest.txt bytes read back from disk to the launcher's length and hash, and
        /// launcher.sig signs it with the same key. Editing manifest.txt afterwards breaks that
        /// binding.
        /// </summary>
        internal static string TestBaseRelease(string root,string name,ECDsaCng key,string version,long sequence,byte[] payload){
            string release=TestRelease(root,name,key,version,sequence,100,payload);
            byte[] launcher=Encoding.ASCII.GetBytes("synthetic launcher, never executed");
            byte[] manifest=File.ReadAllBytes(Path.Combine(release,"manifest.txt"));
            byte[] launcherManifest=LauncherManifest.Encode(UpdateFiles.Hash(manifest),launcher.Length,UpdateFiles.Hash(launcher));
            UpdateFiles.WriteNew(Path.Combine(release,"MemGuardLauncher.exe"),launcher);
            UpdateFiles.WriteNew(Path.Combine(release,"launcher.manifest"),launcherManifest);
            UpdateFiles.WriteNew(Path.Combine(release,"launcher.sig"),key.SignData(launcherManifest));
            return release;
        }
    }
}
