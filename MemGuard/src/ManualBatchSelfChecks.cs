/*
 * Runs a fixed series of checks against ManualBatchReceiver and ActionJournal, writing one PASS
 * line per satisfied check and stopping at the first failure. Each scenario builds a new Fake,
 * wraps it in a receiver through Receiver, plans a Close, Free or End batch, and often runs the
 * same plan twice. It then compares the Fake's call counters and the result read back by intent
 * id. Later scenarios write JSONL journal files under the given root and damage their tails. They
 * check that receivers restored from those files report Unknown and refuse new work. Run returns 0
 * with a summary line when every check passes, otherwise it prints the exception and returns 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CynoRen.MemGuard {
    /// <summary>
    /// The static count and sink are shared by Check and Run; Run resets both on entry, so two
    /// overlapping Run calls would share one counter and writer.
    /// </summary>
    internal static class ManualBatchSelfChecks {
        private static int count;
        private static TextWriter sink;

        /// <summary>
        /// Throws before counting, so count equals the number of checks passed and the exception
        /// message names the first failed check, which Run's catch prints.
        /// </summary>
        private static void Check(bool ok, string text) {
            if (!ok) throw new Exception(text);
            count++;
            sink.WriteLine("PASS " + text);
        }

        private static ManualBatchReceiver Receiver(Fake fake) {
            // Both delegates invoke the given work inline on the calling thread, so whatever the
            // receiver hands to them runs synchronously.
            ManualBatchReceiver receiver = new ManualBatchReceiver(fake, work => work(), work => work());
            // Every receiver is restored before it is returned, so a receiver built over a Fake
            // with a JournalLog picks up whatever that journal holds.
            receiver.Restore(null);
            return receiver;
        }

        private static CloseRequest Request() {
            // The same ProcessKey appears twice, so a plan with one target shows the receiver
            // removed the duplicate.
            return new CloseRequest(default(ResourceKey), new[] { "r" }, new[] { new ProcessKey(42u, 100L), new ProcessKey(42u, 100L) });
        }

        internal static int Run(TextWriter output, string root) {
            count = 0;
            sink = output;
            try {
                List<ProcessKey> keys = new List<ProcessKey> { new ProcessKey(42u, 100L) };
                CloseRequest request = new CloseRequest(ResourceKey.Cpu, new[] { "r" }, keys);
                // Clearing the caller's list after construction leaves FrozenKeys at one entry
                // only if CloseRequest took its own copy.
                keys.Clear();
                Check(request.FrozenKeys.Count == 1, "request copies caller keys");

                Fake fake = new Fake();
                ManualBatchReceiver receiver = Receiver(fake);
                ManualPlan plan = receiver.PlanClose(Request());
                // Planning alone must not call Close or BeginBatch; both counters are still zero
                // here.
                Check(plan.Targets.Count == 1 && fake.Closes == 0 && fake.Begins == 0, "plan freezes deduplicated identity without effect");
                receiver.RunClose(plan);
                // The second run of the same plan must add nothing: one Close, one BeginBatch and
                // one EndBatch in total.
                receiver.RunClose(plan);
                Check(fake.Closes == 1 && fake.Begins == 1 && fake.Ends == 1 && fake.Forces == 0, "repeat same intent dispatches only one Soft leaf");
                Check(receiver.Read(plan.IntentId).Code == "completed" && receiver.Read(plan.IntentId).Targets.Count == 1, "same id reads per-target outcome");
                // A new receiver over the same Fake is given the old plan, and Closes must stay at
                // 1.
                Receiver(fake).RunClose(plan);
                Check(fake.Closes == 1, "another receiver cannot inherit consent");

                fake = new Fake();
                receiver = Receiver(fake);
                plan = receiver.PlanFree();
                receiver.RunFree(plan);
                receiver.RunFree(plan);
                // Fake.PlanFree supplies the single key, so one Trim and no Close or Force is the
                // expected count.
                Check(fake.Trims == 1 && fake.Closes == 0 && fake.Forces == 0, "Free is exactly one Trim without Soft or Force");
                ulong? freed = receiver.Read(plan.IntentId).Targets[0].FreedBytes;
                // Fake.Trim reports freed as 0, yet FreedBytes must be null, so a reported 0 is
                // not passed through as a measured value.
                Check(!freed.HasValue, "unqualified trim post-measurement is unknown not zero");

                // Journal false makes BeginBatch return false while still counting the call, so
                // one Begin and no Close is expected.
                fake = new Fake { Journal = false };
                receiver = Receiver(fake);
                plan = receiver.PlanClose(Request());
                receiver.RunClose(plan);
                receiver.RunClose(plan);
                Check(fake.Closes == 0 && fake.Begins == 1 && receiver.Read(plan.IntentId).Code == "failed", "journal failure before effect stops all leaves");

                fake = new Fake();
                receiver = Receiver(fake);
                plan = receiver.PlanClose(Request());
                // Denied is set after planning, so only items built by later PlanKeys calls carry
                // Skip "protected"; no Close means the receiver consulted a fresh plan at run
                // time.
                fake.Denied = true;
                receiver.RunClose(plan);
                Check(fake.Closes == 0, "fresh protection cannot be bypassed by stale consent");

                // Throw makes Close raise IOException after Closes is incremented, so the effect
                // counts as dispatched.
                fake = new Fake { Throw = true };
                receiver = Receiver(fake);
                plan = receiver.PlanClose(Request());
                receiver.RunClose(plan);
                receiver.RunClose(plan);
                Check(fake.Closes == 1 && receiver.Read(plan.IntentId).Code == "unknown", "exception after dispatch is sticky Unknown without replay");

                // EndWrites false makes EndBatch return false after the close has already
                // happened.
                fake = new Fake { EndWrites = false };
                receiver = Receiver(fake);
                plan = receiver.PlanClose(Request());
                receiver.RunClose(plan);
                receiver.RunClose(plan);
                Check(fake.Closes == 1 && receiver.Read(plan.IntentId).Code == "unknown", "failed result journal never becomes success or replay");

                // AliveValue null makes IsSameAlive return null, so the post-close liveness
                // reading is unknown.
                fake = new Fake { AliveValue = null };
                receiver = Receiver(fake);
                plan = receiver.PlanClose(Request());
                receiver.RunClose(plan);
                Check(receiver.Read(plan.IntentId).Code == "unknown", "unreadable post-liveness is not closed");

                // ForceAllowed is needed because Force throws otherwise; AliveValue true means the
                // target is still alive after the close request.
                fake = new Fake { ForceAllowed = true, AliveValue = true };
                receiver = Receiver(fake);
                plan = receiver.PlanEnd(Request());
                Check(plan.Kind == ManualKind.Force && fake.Closes == 0 && fake.Forces == 0 && fake.Begins == 0, "End plan has no effect before confirmation");
                receiver.RunEnd(plan);
                receiver.RunEnd(plan);
                Check(fake.Closes == 1 && fake.Forces == 1 && fake.Begins == 1 && fake.Ends == 1 && receiver.Read(plan.IntentId).Code == "completed" && receiver.Read(plan.IntentId).Kind == ManualKind.Force, "End asks to close, ends the survivor once, same intent is not repeated");

                // AliveValue false reports the process gone after Close, so any Force call would
                // show up in Forces.
                fake = new Fake { ForceAllowed = true, AliveValue = false };
                receiver = Receiver(fake);
                plan = receiver.PlanEnd(Request());
                receiver.RunEnd(plan);
                Check(fake.Closes == 1 && fake.Forces == 0 && receiver.Read(plan.IntentId).Code == "completed", "a program that closed itself is not ended by force");

                fake = new Fake { ForceAllowed = true, AliveValue = null };
                receiver = Receiver(fake);
                plan = receiver.PlanEnd(Request());
                receiver.RunEnd(plan);
                Check(fake.Forces == 0 && receiver.Read(plan.IntentId).Code == "unknown", "unreadable liveness never ends a process");

                // ForceDenied makes Force return Denied = 1 instead of Killed = 1.
                fake = new Fake { ForceAllowed = true, AliveValue = true, ForceDenied = true };
                receiver = Receiver(fake);
                plan = receiver.PlanEnd(Request());
                receiver.RunEnd(plan);
                Check(fake.Forces == 1 && receiver.Read(plan.IntentId).Code == "denied", "denied ending is reported as denied");

                fake = new Fake { ForceAllowed = true, AliveValue = true };
                receiver = Receiver(fake);
                plan = receiver.PlanEnd(Request());
                fake.Denied = true;
                receiver.RunEnd(plan);
                Check(fake.Closes == 0 && fake.Forces == 0, "fresh protection cannot be bypassed by a confirmed End");

                Directory.CreateDirectory(root);
                JsonlLog log = new JsonlLog(Path.Combine(root, "journal"));
                fake = new Fake();
                receiver = Receiver(fake);
                plan = receiver.PlanClose(Request());
                // The first BeginBatch for a plan must succeed and a second with the same plan
                // must fail.
                Check(ActionJournal.BeginBatch(log, plan, null) && !ActionJournal.BeginBatch(log, plan, null), "strict journal consumes reserved id once");
                ManualResult result = new ManualResult {
                    IntentId = plan.IntentId, Kind = ManualKind.Soft, Code = "completed", Done = 1, Of = 1,
                    Targets = Array.AsReadOnly(new[] { new ManualTargetOutcome(new ProcessKey(42u, 100L), "fixture", "completed", null) })
                };
                Check(ActionJournal.EndBatch(log, plan, result, null) && ActionJournal.ReadBatch(log, plan.IntentId, null).Targets.Count == 1, "durable terminal row reads by same id");
                // Single throws unless exactly one journal file matches, which Run reports as a
                // failure.
                string file = Directory.GetFiles(log.Dir, "memguard-*.jsonl").Single();
                // Text appended without a newline joins the last line, leaving a tail that is not
                // a complete record.
                File.AppendAllText(file, "broken-tail");
                Check(ActionJournal.ReadBatch(log, plan.IntentId, null).Code == "unknown", "incomplete journal fails closed without replay");

                JsonlLog restartLog = new JsonlLog(Path.Combine(root, "restart"));
                // With JournalLog set, the Fake's BeginBatch, EndBatch and RestoreBatches go
                // through the real journal in the restart directory.
                fake = new Fake { JournalLog = restartLog, AliveValue = true };
                receiver = Receiver(fake);
                plan = receiver.PlanClose(Request());
                Check(ActionJournal.BeginBatch(restartLog, plan, null), "restart fixture reserves the original durable intent");
                string restartFile = Directory.GetFiles(restartLog.Dir, "memguard-*.jsonl").Single();
                // An unterminated record after the reserved begin leaves the intent without a
                // terminal row.
                File.AppendAllText(restartFile, "{\"k\":\"manual_batch\",\"op\":");
                ManualBatchReceiver restarted = Receiver(fake);
                IReadOnlyList<ManualResult> recovered = restarted.TakeRecoveredResults();
                Check(recovered.Count == 1 && recovered[0].IntentId == plan.IntentId && recovered[0].Code == "unknown", "fresh receiver restores same-id Unknown from a torn-tail journal");
                // A second TakeRecoveredResults on the same receiver must return nothing.
                Check(restarted.TakeRecoveredResults().Count == 0, "restored outcome is delivered once");
                ManualPlan blockedClose = restarted.PlanClose(Request());
                restarted.RunClose(blockedClose);
                // A blocked plan has CanRun false and an empty IntentId, and running it must not
                // call Close.
                Check(!blockedClose.CanRun && blockedClose.IntentId == "" && fake.Closes == 0, "recovered instance cannot create a new intent or Soft");
                ManualPlan blockedFree = restarted.PlanFree();
                restarted.RunFree(blockedFree);
                Check(!blockedFree.CanRun && fake.Trims == 0, "recovered instance cannot create a new Trim");
                ManualBatchReceiver again = Receiver(fake);
                Check(again.TakeRecoveredResults().Count == 0 && again.IsUnknownBlocked(new ProcessKey(42u, 100L)), "unknown terminal mark survives another restart without duplicate presentation");
                // Same PID 42 but creation time 200 instead of 100 makes a different ProcessKey,
                // which must not inherit the Unknown block.
                ManualPlan otherCreation = again.PlanClose(new CloseRequest(default(ResourceKey), new[] { "r" }, new[] { new ProcessKey(42u, 200L) }));
                Check(otherCreation.CanRun && otherCreation.IntentId != "" && !again.IsUnknownBlocked(new ProcessKey(42u, 200L)), "another creation at the same PID is not blocked");

                fake = new Fake();
                receiver = Receiver(fake);
                plan = receiver.PlanClose(Request());
                fake.Denied = true;
                receiver.RunClose(plan);
                // Denied is set after planning; the result code must not be "nothing".
                Check(receiver.Read(plan.IntentId).Code != "nothing", "a fresh refusal never says that a live app is already closed");

                // Reached only when no Check threw, so count equals the number of checks passed.
                output.WriteLine("BATCH_CHECKS=" + count + " FAIL=0 OS_EFFECTS=0 PRODUCT_MAIN_NOT_RUN");
                return 0;
            } catch (Exception ex) {
                output.WriteLine(ex);
                return 1;
            }
        }

        /// <summary>
        /// Counters record each call, and the flags are read at call time, so a scenario can change
        /// them between planning and running.
        /// </summary>
        private sealed class Fake : IManualProcs, IManualBatchProcs {
            public JsonlLog JournalLog;
            public int Closes, Trims, Begins, Ends, Forces;
            public bool Denied, Throw, ForceAllowed, ForceDenied;
            public bool Journal = true;
            public bool EndWrites = true;
            public bool? AliveValue = false;

            /// <summary>
            /// Ignores the filter and always plans the single key PID 42, creation 100.
            /// </summary>
            public KillPlan Plan(string filter) { return PlanKeys(new[] { new ProcessKey(42u, 100L) }, false); }

            public KillPlan PlanKeys(IEnumerable<ProcessKey> keys, bool trim) {
                KillPlan plan = new KillPlan();
                foreach (ProcessKey key in keys.Distinct()) {
                    KillItem item = new KillItem();
                    item.Pid = key.Pid;
                    // A key without a creation time is stored as 0.
                    item.Created = key.CreationFileTimeUtc ?? 0L;
                    item.Name = "fixture";
                    item.Windows = 1;
                    // Denied is read here, when items are built, not when Close is later called.
                    item.Skip = Denied ? "protected" : null;
                    plan.Items.Add(item);
                }
                return plan;
            }

            public KillPlan PlanFree(Func<ProcessKey, bool> blocked) {
                KillPlan plan = Plan("");
                // Removes every item whose key the receiver's predicate reports as blocked.
                plan.Items.RemoveAll(item => blocked(new ProcessKey(item.Pid, item.Created)));
                return plan;
            }

            public ManualRecovery RestoreBatches() {
                // Without a JournalLog there is nothing to restore, so the empty recovery is
                // returned.
                return JournalLog != null ? ActionJournal.RestoreBatches(JournalLog, null, null) : ManualRecovery.Empty;
            }

            public int Close(KillItem item, out string error) {
                error = "";
                Closes++;
                if (Throw) throw new IOException();
                return 0;
            }

            public int Trim(KillItem item, out ulong freed) {
                freed = 0;
                Trims++;
                return 0;
            }

            /// <summary>
            /// Alive always answers false; the liveness scenarios are driven by IsSameAlive and
            /// AliveValue instead.
            /// </summary>
            public bool Alive(KillItem item) { return false; }

            public bool? IsSameAlive(KillItem item) { return AliveValue; }

            public KillOutcome Force(KillPlan plan) {
                Forces++;
                // Forces is incremented before the check, so a Force call shows up in the count
                // even when ForceAllowed is false.
                if (!ForceAllowed) throw new Exception("Force forbidden");
                return ForceDenied ? new KillOutcome { Denied = 1, Doable = 1 } : new KillOutcome { Killed = 1, Doable = 1 };
            }

            /// <summary>
            /// Begin and End both throw; the scenarios expect the batch methods BeginBatch and
            /// EndBatch to be used instead.
            /// </summary>
            public string Begin(string kind, KillPlan plan) { throw new Exception("legacy begin forbidden"); }

            public void End(string op, string kind, string result, KillPlan plan) { throw new Exception("legacy end forbidden"); }

            /// <summary>
            /// Does nothing, so any waits the receiver requests cost no time.
            /// </summary>
            public void Sleep(int ms) { }

            public bool BeginBatch(ManualPlan plan) {
                Begins++;
                // When Journal is false the real journal is never touched; with no JournalLog,
                // success depends only on the flag.
                return Journal && (JournalLog == null || ActionJournal.BeginBatch(JournalLog, plan, null));
            }

            public bool EndBatch(ManualPlan plan, ManualResult result) {
                Ends++;
                return EndWrites && (JournalLog == null || ActionJournal.EndBatch(JournalLog, plan, result, null));
            }

            /// <summary>
            /// Always answers Unknown for any id.
            /// </summary>
            public ManualResult ReadBatch(string id) { return new ManualResult { IntentId = id, Code = "unknown" }; }
        }
    }
}
