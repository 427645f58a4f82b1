/*
 * Tracks memory-release actions as receipts. Each action id gets an entry holding committed memory
 * from a snapshot taken before the action, and later snapshots fill in how much was freed right
 * away, about 30 seconds after the action finished and about 5 minutes after it finished. Begin,
 * End and Observe change the shared entries under one lock and call Save to queue a JSON line for
 * each changed entry. Flush then writes the queued lines outside that lock. Doubtful cases such as
 * overlapping actions, stale snapshots, a clock moving backwards, missed windows or failed writes
 * mark an entry "unknown" rather than supplying a value. The constructor restores up to seven days
 * of receipts, and Recent returns translated copies for display.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CynoRen.MemGuard
{
    internal sealed class ReceiptModule : IReceipts
    {
        /// <summary>
        /// Mutable per-action state: View is what callers see, BeforeAt is the stamp of the before
        /// snapshot, and Finished means something only when Ended is true. Nothing in this class
        /// ever sets Uncertain back to false.
        /// </summary>
        private sealed class Entry
        {
            public ReceiptView View;
            public DateTime BeforeAt;
            public DateTime Finished;
            public bool Ended;
            public bool Uncertain;
        }

        /// <summary>
        /// A queued journal line kept with its action id, so a failed write can mark that entry
        /// unknown.
        /// </summary>
        private sealed class SavedRow
        {
            public string Id;
            public string Text;
        }

        /// <summary>
        /// Static, so every instance appending to a receipts file serializes through the same lock.
        /// </summary>
        private static readonly object storeGate = new object();
        private readonly Action<string> write;
        private readonly Func<DateTime> clock;
        private readonly JsonlLog journal;
        private readonly double tolerance;
        /// <summary>
        /// Guards entries, pending, lastClock, lastSample and historyError.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Held only while draining the queue. Other threads fail TryEnter and return, leaving
        /// their rows for the drain already running.
        /// </summary>
        private readonly object flushGate = new object();
        private readonly Dictionary<string, Entry> entries =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Bounded to 1024 rows by Save.
        /// </summary>
        private readonly Queue<SavedRow> pending = new Queue<SavedRow>();
        /// <summary>
        /// Last clock reading in ObserveCore, used to detect time moving backwards. Default means
        /// no reading yet.
        /// </summary>
        private DateTime lastClock;
        /// <summary>
        /// Stamp of the last accepted snapshot. A snapshot that is not strictly newer is ignored.
        /// </summary>
        private DateTime lastSample;
        /// <summary>
        /// Most recent journal problem. Recent shows it only when no entries exist.
        /// </summary>
        private string historyError = "";

        /// <summary>
        /// With no journal, write stays null, so nothing is restored or persisted.
        /// </summary>
        public ReceiptModule() : this(null, null, 15.0) { }
        public ReceiptModule(JsonlLog log)
            : this(log, null, 15.0) { }

        public ReceiptModule(JsonlLog log, Func<DateTime> utcClock,
            double toleranceSeconds)
            : this(log, utcClock, toleranceSeconds, null) { }

        internal ReceiptModule(JsonlLog log, Func<DateTime> utcClock,
            double toleranceSeconds, Action<string> testWriter)
        {
            journal = log;
            clock = utcClock ?? (() => DateTime.UtcNow);
            // A test writer takes precedence. With neither that nor a log, write is null, which
            // makes Save and Flush return at once.
            write = testWriter ?? (log == null ? (Action<string>)null :
                line => AppendReceipt(log.Dir, line));
            // Clamped to 2..30 seconds: 45 becomes 30, 0.5 becomes 2, and NaN or infinity falls
            // back to 15.
            tolerance = Finite(toleranceSeconds)
                ? Math.Max(2.0, Math.Min(30.0, toleranceSeconds)) : 15.0;
            // Runs last because it needs clock and journal already set.
            Restore();
        }

        /// <summary>
        /// Appends one line ending in "\n", UTF-8 without a byte order mark, so the file stays one
        /// JSON object per line.
        /// </summary>
        private static void AppendReceipt(string dir, string line)
        {
            CynoRen.MemGuard.UpdateEffects.RequireWrite();
            lock (storeGate)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "receipts.jsonl"),
                    line + "\n", new UTF8Encoding(false));
            }
        }

        private static bool Finite(double x)
        {
            return !double.IsNaN(x) && !double.IsInfinity(x);
        }

        /// <summary>
        /// Valid ids are non-blank, at most 128 characters and free of control characters.
        /// BeginCore and EndCore ignore any other id.
        /// </summary>
        private static bool Id(string x)
        {
            return !string.IsNullOrWhiteSpace(x) && x.Length <= 128 &&
                !x.Any(char.IsControl);
        }

        private DateTime Now()
        {
            return TimelineLogs.Utc(clock());
        }

        /// <summary>
        /// Prefers the snapshot's own S.Utc and falls back to At when S.Utc is default.
        /// </summary>
        private static DateTime Stamp(Snapshot s)
        {
            return TimelineLogs.Utc(s.S.Utc != default(DateTime) ? s.S.Utc : s.At);
        }

        /// <summary>
        /// Requires a finite, non-negative commit, a finite positive limit and a usable stamp.
        /// </summary>
        private static bool Valid(Snapshot s)
        {
            return s != null && Finite(s.S.CommitGiB) && s.S.CommitGiB >= 0 &&
                Finite(s.S.LimitGiB) && s.S.LimitGiB > 0 &&
                Stamp(s) != DateTime.MinValue;
        }

        /// <summary>
        /// Normalizes case-insensitively to done, partial, failed or unknown. "OK" gives done,
        /// "Denied" gives failed, and null gives unknown.
        /// </summary>
        private static string Result(string s)
        {
            s = (s ?? "").ToLowerInvariant();
            if (s == "done" || s == "ok") return "done";
            if (s == "partial") return "partial";
            if (s == "failed" || s == "error" || s == "denied" || s == "refused")
                return "failed";
            return "unknown";
        }

        /// <summary>
        /// Reasons are stored in Russian. They are returned unchanged under a Russian UI culture
        /// and otherwise mapped to English, and any unmapped text passes through as it is.
        /// </summary>
        private static string DisplayReason(string reason)
        {
            if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru")
                return reason;
            if (reason == "Не все записи журнала подтверждены.")
                return "Some journal entries are unconfirmed.";
            if (reason == "Журнал квитанций недоступен.")
                return "Receipt journal is unavailable.";
            if (reason == "Данные квитанции не подтверждены.")
                return "Receipt data is unconfirmed.";
            if (reason == "История квитанций прочитана не полностью.")
                return "Receipt history is incomplete.";
            if (reason == "Перезапуск или неполный журнал: пропущенные замеры не восстанавливаются.")
                return "Restart or incomplete journal: missing measurements are not reconstructed.";
            if (reason == "История квитанций недоступна.")
                return "Receipt history is unavailable.";
            if (reason == "Повторный id с другими исходными данными.")
                return "The same action id has different input data.";
            if (reason == "До действия нет свежего достоверного снимка.")
                return "No fresh reliable snapshot before the action.";
            if (reason == "Несколько действий: изменение commit нельзя отнести к одному действию.")
                return "Overlapping actions: the change in committed memory cannot be attributed to one action.";
            if (reason == "Нет исходного снимка для этого id.")
                return "No initial snapshot for this action id.";
            if (reason == "Разные результаты для одного id; прежний результат не заменён.")
                return "Conflicting results for one action id; the original result is preserved.";
            if (reason == "Нарушен порядок времени действия.")
                return "The action timestamps are out of order.";
            if (reason == "Действие завершилось не полностью; замеры — только общая разница commit.")
                return "The action was not fully completed; readings show only the total change in committed memory.";
            if (reason == "Конец действия не подтверждён.")
                return "The end of the action is unconfirmed.";
            if (reason == "Окно измерения пропущено; старый снимок не подставляется.")
                return "Measurement window missed; an old snapshot is not substituted.";
            if (reason == "Системное время пошло назад.")
                return "The system clock moved backwards.";
            if (reason == "Окно измерения пропущено; значение неизвестно.")
                return "Measurement window missed; the value is unknown.";
            if (reason == "Данные квитанций недоступны.")
                return "Receipt data is unavailable.";
            return reason;
        }

        /// <summary>
        /// Returns a separate object so callers cannot alter stored views. The reason is translated
        /// only here, so stored and journaled reasons stay untranslated.
        /// </summary>
        private static ReceiptView Copy(ReceiptView v)
        {
            return new ReceiptView
            {
                ActionId = v.ActionId,
                Target = v.Target,
                StartedUtc = v.StartedUtc,
                BeforeCommitGiB = v.BeforeCommitGiB,
                FreedNowGiB = v.FreedNowGiB,
                Freed30sGiB = v.Freed30sGiB,
                Freed5mGiB = v.Freed5mGiB,
                State = v.State,
                Result = v.Result,
                Reason = DisplayReason(v.Reason)
            };
        }

        /// <summary>
        /// Keeps the first reason. Later causes set the state but never overwrite the explanation.
        /// </summary>
        private static void Unknown(Entry e, string why)
        {
            e.Uncertain = true;
            e.View.State = "unknown";
            if (e.View.Reason.Length == 0) e.View.Reason = why;
        }

        private static bool Complete(Entry e)
        {
            return e.View.FreedNowGiB.HasValue &&
                e.View.Freed30sGiB.HasValue && e.View.Freed5mGiB.HasValue;
        }

        /// <summary>
        /// Unknown wins over everything. Done needs all three measurements plus an end, and
        /// anything else is measuring.
        /// </summary>
        private static void State(Entry e)
        {
            e.View.State = e.Uncertain ? "unknown" :
                Complete(e) && e.Ended ? "done" : "measuring";
        }

        /// <summary>
        /// Must run with gate held, because it touches pending and can mark every entry. Non-finite
        /// numbers are written as JSON null, and finished is written as null until End is recorded.
        /// </summary>
        private void Save(Entry e)
        {
            if (write == null) return;
            Func<double?, string> num = x => !x.HasValue || !Finite(x.Value) ?
                "null" : x.Value.ToString("R", CultureInfo.InvariantCulture);
            var v = e.View;
            string row = "{\"t\":" + Json.T(Now()) +
                ",\"k\":\"receipt\",\"op\":" + Json.S(v.ActionId) +
                ",\"target\":" + Json.S(v.Target) +
                ",\"started\":" + Json.T(v.StartedUtc) +
                ",\"before_t\":" + Json.T(e.BeforeAt) +
                ",\"finished\":" + (e.Ended ? Json.T(e.Finished) : "null") +
                ",\"before\":" + num(Finite(v.BeforeCommitGiB) ? v.BeforeCommitGiB : new double?()) +
                ",\"now\":" + num(v.FreedNowGiB) +
                ",\"s30\":" + num(v.Freed30sGiB) +
                ",\"m5\":" + num(v.Freed5mGiB) +
                ",\"state\":" + Json.S(v.State) +
                ",\"result\":" + Json.S(v.Result) +
                ",\"reason\":" + Json.S(v.Reason) + "}";
            // At 1024 queued rows the oldest is dropped. Because the journal will now lack a row,
            // every current entry is marked unknown.
            if (pending.Count >= 1024)
            {
                pending.Dequeue();
                historyError = "Не все записи журнала подтверждены.";
                foreach (Entry x in entries.Values) Unknown(x, historyError);
            }
            pending.Enqueue(new SavedRow { Id = v.ActionId, Text = row });
        }

        /// <summary>
        /// Called after every public operation, outside gate. While writing is not allowed, rows
        /// stay queued for a later call.
        /// </summary>
        private void Flush()
        {
            if (!CynoRen.MemGuard.UpdateEffects.MayWrite ||
                write == null || !Monitor.TryEnter(flushGate)) return;
            try
            {
                // Up to four passes, so rows queued by other threads during a slow write are
                // usually picked up without looping indefinitely.
                for (int pass = 0; pass < 4; pass++)
                {
                    List<SavedRow> rows;
                    lock (gate)
                    {
                        // Rows are copied and cleared under gate, then written without it, so file
                        // I/O never blocks the other operations.
                        rows = pending.ToList();
                        pending.Clear();
                    }
                    if (rows.Count == 0) break;
                    foreach (SavedRow row in rows)
                    {
                        // A failed row is not requeued. Only its own entry is marked unknown.
                        try { write(row.Text); }
                        catch
                        {
                            lock (gate)
                            {
                                historyError = "Журнал квитанций недоступен.";
                                Entry e;
                                if (entries.TryGetValue(row.Id, out e))
                                    Unknown(e, historyError);
                            }
                        }
                    }
                }
            }
            catch { }
            finally { Monitor.Exit(flushGate); }
        }

        /// <summary>
        /// Runs when a core method throws. It always records a history error, and for a valid id it
        /// makes sure an unknown entry exists. Observe passes null, so only the error text changes.
        /// </summary>
        private void Failure(string id, string target)
        {
            lock (gate)
            {
                historyError = "Данные квитанции не подтверждены.";
                if (Id(id))
                {
                    Entry e;
                    if (!entries.TryGetValue(id, out e))
                    {
                        e = new Entry
                        {
                            View = new ReceiptView
                            {
                                ActionId = id,
                                Target = TimelineLogs.Clean(target),
                                StartedUtc = DateTime.UtcNow,
                                BeforeCommitGiB = double.NaN,
                                Result = "unknown"
                            }
                        };
                        entries[id] = e;
                    }
                    Unknown(e, historyError);
                    Trim();
                }
            }
        }

        private void Restore()
        {
            if (journal == null) return;
            try
            {
                DateTime now = Now();
                bool incomplete;
                // Looks back seven days, falling back to DateTime.MinValue when the clock is too
                // close to it for AddDays(-7).
                DateTime oldest = now.Ticks >= TimeSpan.FromDays(7).Ticks ?
                    now.AddDays(-7) : DateTime.SpecifyKind(DateTime.MinValue,
                        DateTimeKind.Utc);
                var rows = TimelineLogs.Read(journal.Dir, oldest, now,
                    out incomplete, "receipt-index");
                if (incomplete)
                    historyError = "История квитанций прочитана не полностью.";
                // A row without a valid op or a parseable started time is skipped. For a repeated
                // id, a later row in the sequence replaces the earlier one.
                foreach (TimelineLogRow row in rows.Where(x => x.Kind == "receipt"))
                {
                    string id = TimelineLogs.Str(row.Data, "op");
                    double before = TimelineLogs.Num(row.Data, "before");
                    DateTime started;
                    if (!Id(id) || !TimelineLogs.Time(
                        TimelineLogs.Str(row.Data, "started"), out started))
                        continue;
                    bool finite = Finite(before) && before >= 0;
                    DateTime beforeAt;
                    bool beforeParsed = TimelineLogs.Time(
                        TimelineLogs.Str(row.Data, "before_t"), out beforeAt);
                    var e = new Entry
                    {
                        BeforeAt = beforeParsed ? beforeAt : started,
                        View = new ReceiptView
                        {
                            ActionId = id,
                            Target = TimelineLogs.Clean(
                                TimelineLogs.Str(row.Data, "target")),
                            StartedUtc = started,
                            BeforeCommitGiB = finite ? before : double.NaN,
                            Result = Result(TimelineLogs.Str(row.Data, "result")),
                            Reason = TimelineLogs.Clean(
                                TimelineLogs.Str(row.Data, "reason"))
                        }
                    };
                    DateTime finish;
                    // An end counts only if it parses and lies between the start and the present.
                    e.Ended = TimelineLogs.Time(TimelineLogs.Str(
                            row.Data, "finished"), out finish) &&
                        finish >= started && finish <= now;
                    e.Finished = finish;
                    double freedNow = TimelineLogs.Num(row.Data, "now");
                    double s30 = TimelineLogs.Num(row.Data, "s30");
                    double m5 = TimelineLogs.Num(row.Data, "m5");
                    e.View.FreedNowGiB = Finite(freedNow) ? freedNow : new double?();
                    e.View.Freed30sGiB = Finite(s30) ? s30 : new double?();
                    e.View.Freed5mGiB = Finite(m5) ? m5 : new double?();
                    // Only a fully finished, successful receipt from a complete read keeps its
                    // state. Anything else is unknown, because windows missed while not running
                    // cannot be measured afterwards.
                    if (!finite || TimelineLogs.Str(row.Data, "state") != "done" ||
                        !e.Ended || !Complete(e) || e.View.Result != "done" ||
                        incomplete)
                        Unknown(e, "Перезапуск или неполный журнал: пропущенные замеры не восстанавливаются.");
                    State(e);
                    entries[id] = e;
                }
                Trim();
            }
            catch { historyError = "История квитанций недоступна."; }
        }

        /// <summary>
        /// Keeps at most 128 entries by evicting the earliest start first. Each eviction scans
        /// every entry.
        /// </summary>
        private void Trim()
        {
            while (entries.Count > 128)
            {
                Entry first = entries.Values
                    .OrderBy(x => x.View.StartedUtc).First();
                entries.Remove(first.View.ActionId);
            }
        }

        /// <summary>
        /// The public wrappers share one pattern: an exception becomes Failure, and Flush runs in
        /// finally after the lock is released.
        /// </summary>
        public void Begin(string actionId, string target, Snapshot before)
        {
            try { BeginCore(actionId, target, before); }
            catch { Failure(actionId, target); }
            finally { Flush(); }
        }

        private void BeginCore(string actionId, string target, Snapshot before)
        {
            if (!Id(actionId)) return;
            lock (gate)
            {
                Entry old;
                if (entries.TryGetValue(actionId, out old))
                {
                    // A repeated Begin with the same target, before stamp and commit is ignored. A
                    // mismatch marks the existing entry unknown and never replaces its data. An
                    // invalid snapshot short-circuits before before.S is read.
                    if (old.View.Target != (target ?? "") || !Valid(before) ||
                        old.BeforeAt != Stamp(before) ||
                        old.View.BeforeCommitGiB != before.S.CommitGiB)
                    {
                        Unknown(old, "Повторный id с другими исходными данными.");
                        Save(old);
                    }
                    return;
                }
                DateTime at = Now();
                var e = new Entry
                {
                    View = new ReceiptView
                    {
                        ActionId = actionId,
                        Target = target ?? "",
                        StartedUtc = at,
                        BeforeCommitGiB = double.NaN,
                        State = "measuring"
                    }
                };
                // The before snapshot must be valid, at most 30 s old and not from the future. A
                // stamp 35 s before the call leaves the entry unknown with no baseline.
                if (!Valid(before) || (at - Stamp(before)).TotalSeconds > 30.0 ||
                    Stamp(before) > at)
                    Unknown(e, "До действия нет свежего достоверного снимка.");
                else
                {
                    e.BeforeAt = Stamp(before);
                    e.View.BeforeCommitGiB = before.S.CommitGiB;
                }
                // Another receipt counts as overlapping while it is still running (up to the 330 s
                // give-up limit used by Sweep) or its 5-minute window (300 s plus tolerance) has
                // not closed. Both receipts become unknown because the commit change can no longer
                // be attributed to one action.
                Func<Entry, bool> overlap = x => !Complete(x) && (!x.Ended ?
                    (at - x.View.StartedUtc).TotalSeconds <= 330.0 :
                    (at - x.Finished).TotalSeconds <= 300.0 + tolerance);
                // Each overlapping receipt is saved here, and the new one is saved once, after it
                // is added.
                foreach (Entry other in entries.Values.Where(overlap))
                {
                    Unknown(other, "Несколько действий: изменение commit нельзя отнести к одному действию.");
                    Unknown(e, "Несколько действий: изменение commit нельзя отнести к одному действию.");
                    Save(other);
                }
                // Added only after the overlap scan, so the new entry never counts as overlapping
                // itself.
                entries.Add(actionId, e);
                Trim();
                Save(e);
            }
        }

        public void End(string actionId, DateTime finishedUtc, string result)
        {
            try { EndCore(actionId, finishedUtc, result); }
            catch { Failure(actionId, ""); }
            finally { Flush(); }
        }

        private void EndCore(string actionId, DateTime finishedUtc, string result)
        {
            if (!Id(actionId)) return;
            lock (gate)
            {
                DateTime at = Now();
                DateTime finish = TimelineLogs.Utc(finishedUtc);
                string r = Result(result);
                Entry e;
                if (!entries.TryGetValue(actionId, out e))
                {
                    // An end without a begin creates an entry starting at the finish time. Its NaN
                    // baseline keeps ObserveCore from ever measuring it.
                    e = new Entry { View = new ReceiptView {
                        ActionId = actionId, Target = "",
                        StartedUtc = finish, BeforeCommitGiB = double.NaN } };
                    Unknown(e, "Нет исходного снимка для этого id.");
                    entries.Add(actionId, e);
                }
                // A repeated End with an identical finish and result does nothing. A different one
                // marks the entry unknown but keeps the first values.
                if (e.Ended)
                {
                    if (e.Finished != finish || e.View.Result != r)
                    {
                        Unknown(e, "Разные результаты для одного id; прежний результат не заменён.");
                        Save(e);
                    }
                    return;
                }
                // A finish before the start or more than 5 s ahead of the clock is still recorded,
                // but makes the receipt unknown.
                if (finish < e.View.StartedUtc || finish > at.AddSeconds(5))
                    Unknown(e, "Нарушен порядок времени действия.");
                e.Ended = true;
                e.Finished = finish;
                e.View.Result = r;
                // Partial, failed or unknown results are also marked unknown, because the measured
                // commit change cannot be credited to a completed action.
                if (r != "done")
                    Unknown(e, "Действие завершилось не полностью; замеры — только общая разница commit.");
                State(e);
                Trim();
                Save(e);
            }
        }

        /// <summary>
        /// Caller holds gate. It catches what snapshots alone cannot: an action with no End after
        /// 330 s, and a missing measurement 30 s past the last window (345 s after the finish when
        /// tolerance is 15). It saves only when an entry first becomes uncertain.
        /// </summary>
        private void Sweep(DateTime at)
        {
            foreach (Entry e in entries.Values)
            {
                bool old = e.Uncertain;
                if (!e.Ended && (at - e.View.StartedUtc).TotalSeconds > 330.0)
                    Unknown(e, "Конец действия не подтверждён.");
                if (e.Ended && !Complete(e) &&
                    (at - e.Finished).TotalSeconds > 300.0 + tolerance + 30.0)
                    Unknown(e, "Окно измерения пропущено; старый снимок не подставляется.");
                State(e);
                if (!old && e.Uncertain) Save(e);
            }
        }

        /// <summary>
        /// True while some entry might still need snapshots: unfinished within 10 minutes of
        /// BeforeAt, or finished without the 5-minute value within 300 + tolerance + 5 s of the
        /// finish. Uncertain entries are not excluded.
        /// </summary>
        public bool Measuring()
        {
            lock (gate)
            {
                DateTime at = Now();
                return entries.Values.Any(e =>
                    ((!e.Ended && (at - e.BeforeAt).TotalMinutes <= 10.0) ||
                    (e.Ended && !e.View.Freed5mGiB.HasValue &&
                     (at - e.Finished).TotalSeconds <= 300.0 + tolerance + 5.0)));
            }
        }

        public void Observe(Snapshot now)
        {
            try { ObserveCore(now); }
            catch { Failure(null, ""); }
            finally { Flush(); }
        }

        private void ObserveCore(Snapshot now)
        {
            lock (gate)
            {
                DateTime at = Now();
                // A backwards clock makes every entry unknown and saves each one, including
                // entries that were already unknown.
                if (lastClock != default(DateTime) && at < lastClock)
                    foreach (Entry e in entries.Values)
                    {
                        Unknown(e, "Системное время пошло назад.");
                        Save(e);
                    }
                lastClock = at;
                // Invalid snapshots still let Sweep time out entries.
                if (!Valid(now))
                {
                    Sweep(at);
                    return;
                }
                DateTime t = Stamp(now);
                // Rejects snapshots older than 30 s, more than 5 s ahead, or not newer than the
                // last accepted one, so each sample is used at most once.
                if ((at - t).TotalSeconds > 30.0 || t > at.AddSeconds(5.0) ||
                    t <= lastSample)
                {
                    Sweep(at);
                    return;
                }
                lastSample = t;
                // Only ended entries with a baseline, and only snapshots taken at or after the
                // finish. Uncertain entries still receive values.
                Func<Entry, bool> candidate = x =>
                    x.Ended && t >= x.Finished &&
                    Finite(x.View.BeforeCommitGiB);
                foreach (Entry e in entries.Values.Where(candidate))
                {
                    double age = (t - e.Finished).TotalSeconds;
                    // Positive means commit fell: a baseline of 12.5 GiB and 10.0 GiB now gives
                    // 2.5.
                    double freed = e.View.BeforeCommitGiB - now.S.CommitGiB;
                    bool changed = false;
                    bool oldUncertain = e.Uncertain;
                    // The windows are age 0..tolerance, 30..30+tolerance and 300..300+tolerance,
                    // each filled by the first accepted snapshot inside it. With tolerance 15, a
                    // snapshot at age 38 fills the 30-second value.
                    if (!e.View.FreedNowGiB.HasValue && age <= tolerance)
                    {
                        e.View.FreedNowGiB = freed;
                        changed = true;
                    }
                    if (!e.View.Freed30sGiB.HasValue &&
                        age >= 30.0 && age <= 30.0 + tolerance)
                    {
                        e.View.Freed30sGiB = freed;
                        changed = true;
                    }
                    if (!e.View.Freed5mGiB.HasValue &&
                        age >= 300.0 && age <= 300.0 + tolerance)
                    {
                        e.View.Freed5mGiB = freed;
                        changed = true;
                    }
                    // Once a window has passed unfilled, the entry becomes unknown. With tolerance
                    // 15, a first snapshot at age 20 has already missed the immediate window.
                    if ((!e.View.FreedNowGiB.HasValue && age > tolerance) ||
                        (!e.View.Freed30sGiB.HasValue && age > 30.0 + tolerance) ||
                        (!e.View.Freed5mGiB.HasValue && age > 300.0 + tolerance))
                        Unknown(e, "Окно измерения пропущено; значение неизвестно.");
                    State(e);
                    // Saves only when a value was filled or the entry just became uncertain.
                    if (changed || oldUncertain != e.Uncertain) Save(e);
                }
                Sweep(at);
            }
        }

        public List<ReceiptView> Recent(int max)
        {
            try { return RecentCore(max); }
            catch
            {
                // On any failure it returns a single placeholder row, or an empty list when max is
                // zero or negative.
                return max <= 0 ? new List<ReceiptView>() :
                    new List<ReceiptView> { new ReceiptView {
                        BeforeCommitGiB = double.NaN, State = "unknown",
                        Result = "unknown",
                        Reason = DisplayReason("Данные квитанций недоступны.")
                    } };
            }
        }

        private List<ReceiptView> RecentCore(int max)
        {
            lock (gate)
            {
                // Sweeps first so timed-out receipts already show as unknown.
                Sweep(Now());
                var rows = entries.Values
                    .OrderByDescending(x => x.View.StartedUtc)
                    .ThenBy(x => x.View.ActionId, StringComparer.Ordinal)
                    .Take(Math.Max(0, Math.Min(max, 100)))
                    .Select(x => Copy(x.View)).ToList();
                // When no entries exist but a history error was recorded, one translated
                // placeholder row reports it.
                if (max > 0 && rows.Count == 0 && historyError.Length > 0)
                    rows.Add(new ReceiptView { BeforeCommitGiB = double.NaN,
                        State = "unknown", Result = "unknown",
                        Reason = DisplayReason(historyError) });
                return rows;
            }
        }
    }
}
