/*
 * Keeps a per-install record of the distinct calendar days on which Observe was called. The record
 * is stored as a strict schema-1 JSON file in the data directory, with a .bak copy. Load reads
 * both copies and classifies each through Parse as missing, valid, invalid, newer schema, foreign
 * to this installId or unreadable, then sets State and a read-only flag; only valid copies are
 * merged. Observe adds at most one new day per call through Save, which takes a directory-wide
 * named mutex, re-reads both files, merges them with memory, verifies the document and a flushed
 * temp file, then swaps it in. Copies that can't be merged switch the instance to read-only
 * instead of being overwritten.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace CynoRen.MemGuard {
    internal sealed class UsageDays {
        public const string FileName = "usage-days.v1.json";
        /// <summary>
        /// Outcome of the latest Load, Observe or Save. CountKnown treats Ok, Recovered, ClockBack
        /// and SaveError as states where days reflects merged stored data.
        /// </summary>
        public enum Health {
            Ok,
            Recovered,
            SaveError,
            ReadOnlySchema,
            ClockBack,
            Unread,
            Unreadable,
            IdentityUnknown,
            IdentityMismatch,
            ReadError
        };
        /// <summary>
        /// Classification of one file by Read and Parse; Load and Save decide from the pair for
        /// main and backup.
        /// </summary>
        public enum Source {
            Missing,
            Valid,
            Invalid,
            FutureSchema,
            Foreign,
            Error
        };
        /// <summary>
        /// Parsed file contents. For a newer schema only Schema and Days are filled.
        /// </summary>
        internal sealed class Snap {
            public int Schema;
            public SortedSet<string> Days = new SortedSet<string>(StringComparer.Ordinal);
            public long Sequence;
            public string First = "";
            public string Last = "";
            public string InstallId = "";
            public string Producer = "";
        }
        /// <summary>
        /// Exact key set allowed in a schema-1 document: any other key fails Parse, while missing
        /// keys are caught by the individual checks.
        /// </summary>
        private static readonly HashSet<string> Keys = new HashSet<string>(StringComparer.Ordinal) {
            "schemaVersion",
            "producer_mode",
            "installId",
            "observedDays",
            "firstObservedUtc",
            "lastObservedUtc",
            "lastSequence",
            "producerVersion"
        };
        private readonly string dir;
        private readonly string installId;
        private readonly string producerVersion;
        /// <summary>
        /// Grows by one per day added and is kept at least equal to the day count.
        /// </summary>
        private long lastSequence;
        /// <summary>
        /// Observe loads lazily on its first call.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// Once set, Observe stops writing. Only a Load that finds a valid copy, or neither file,
        /// clears it.
        /// </summary>
        private bool readOnly;

        /// <summary>
        /// When set and it returns true for the temp path, Save throws an IOException before
        /// writing, which its catch turns into Problem "write:IOException".
        /// </summary>
        public Func<string, bool> FailWrite;
        public int Count {
            get { return days.Count; }
        }

        public bool CountKnown {
            get { return State == Health.Ok || State == Health.Recovered || State == Health.ClockBack || State == Health.SaveError; }
        }

        public string Path {
            get { return System.IO.Path.Combine(dir, FileName); }
        }

        public string BackupPath {
            get { return Path + ".bak"; }
        }

        private SortedSet<string> days = new SortedSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// lastDay is the last day Observe handled, so further calls on the same day return without
        /// touching disk.
        /// </summary>
        private string firstUtc = "", lastUtc = "", lastDay = "";
        public Health State = Health.Unread;
        public string Problem = "";

        public UsageDays(string dataDir, string installId, string version) {
            dir = dataDir;
            // Trimmed; an empty id means identity unknown, which keeps the instance read-only.
            this.installId = (installId ?? "").Trim();
            producerVersion = version ?? "";
        }

        private bool IdentityKnown {
            get { return installId.Length > 0; }
        }

        private Mutex Lock() {
            // The mutex name comes from the first 24 characters of BrandFonts.Sha over the
            // upper-cased full directory path, so paths differing only in case share one lock. The
            // Local prefix limits it to the current session.
            return new Mutex(false, @"Local\CynoRen.MemGuard.Usage." + BrandFonts.Sha(Encoding.UTF8.GetBytes(System.IO.Path.GetFullPath(dir).ToUpperInvariant())).Substring(0, 24));
        }

        private static bool IsDay(string s) {
            DateTime d;
            // Requires exactly ten characters and an exact parse, so padding variants and
            // impossible calendar days are rejected.
            return s != null && s.Length == 10 && DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        private static bool IsStamp(string s) {
            DateTime d;
            // Accepts only the twenty-character second-precision form ending in Z that Observe
            // writes.
            return s != null && s.Length == 20 && DateTime.TryParseExact(s, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d);
        }

        /// <summary>
        /// Accepts only int or long values from the deserializer, so fractional numbers and digit
        /// strings are rejected.
        /// </summary>
        private static bool Whole(object v, out long n) {
            n = 0;
            if (v is int) {
                n = (int)v;
                return true;
            }

            if (v is long) {
                n = (long)v;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks fields in a fixed order, and the first failure sets why and returns Invalid. The
        /// identity check runs only after the document is fully valid, and an empty expected id
        /// accepts any installId, including an empty one.
        /// </summary>
        internal static Source Parse(string json, string expectedInstallId, out Snap snap, out string why) {
            snap = null;
            why = "";
            Dictionary<string, object> o;
            try {
                o = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            } catch (Exception e) {
                why = "json:" + e.GetType().Name;
                return Source.Invalid;
            }

            if (o == null) {
                why = "not-object";
                return Source.Invalid;
            }

            object raw;
            long n;
            if (!o.TryGetValue("schemaVersion", out raw) || !Whole(raw, out n) || n < 1) {
                why = "schemaVersion";
                return Source.Invalid;
            }

            // For a newer schema only schemaVersion must be valid. Unknown keys pass and malformed
            // day entries are skipped, so the days can still be shown read-only. Huge versions are
            // capped at int.MaxValue.
            if (n > 1) {
                snap = new Snap {
                    Schema = (int)Math.Min(int.MaxValue, n)
                };
                object fr;
                if (o.TryGetValue("observedDays", out fr) && fr is object[])
                    foreach (var item in (object[])fr) {
                        string day = item as string;
                        if (IsDay(day))
                            snap.Days.Add(day);
                    }

                why = "future-schema";
                return Source.FutureSchema;
            }

            // The unknown-key check comes after the newer-schema branch, so only schema-1
            // documents are held to the exact key set.
            foreach (string k in o.Keys)
                if (!Keys.Contains(k)) {
                    why = "unknown-key:" + k;
                    return Source.Invalid;
                }

            var s = new Snap {
                Schema = 1
            };
            // Equals on the literal requires raw to be the string "desktop"; a missing key,
            // another type or another value all fail.
            if (!o.TryGetValue("producer_mode", out raw) || !"desktop".Equals(raw)) {
                why = "producer_mode";
                return Source.Invalid;
            }

            if (!o.TryGetValue("installId", out raw) || !(raw is string)) {
                why = "installId";
                return Source.Invalid;
            }

            s.InstallId = (string)raw;
            if (!o.TryGetValue("producerVersion", out raw) || !(raw is string)) {
                why = "producerVersion";
                return Source.Invalid;
            }

            s.Producer = (string)raw;
            if (!o.TryGetValue("observedDays", out raw) || !(raw is object[])) {
                why = "observedDays";
                return Source.Invalid;
            }

            string prev = null;
            foreach (var item in (object[])raw) {
                string day = item as string;
                if (!IsDay(day)) {
                    why = "observedDays:date";
                    return Source.Invalid;
                }

                // Days must be strictly ascending by ordinal compare, which for yyyy-MM-dd is
                // chronological, so repeats and out-of-order entries are rejected.
                if (prev != null && string.CompareOrdinal(prev, day) >= 0) {
                    why = "observedDays:order-or-repeat";
                    return Source.Invalid;
                }

                s.Days.Add(day);
                prev = day;
            }

            // Must be at least the day count: three days with lastSequence 2 is invalid, while
            // three days with 5 is accepted.
            if (!o.TryGetValue("lastSequence", out raw) || !Whole(raw, out n) || n < s.Days.Count) {
                why = "lastSequence";
                return Source.Invalid;
            }

            s.Sequence = n;
            if (!o.TryGetValue("firstObservedUtc", out raw) || !(raw is string)) {
                why = "firstObservedUtc";
                return Source.Invalid;
            }

            s.First = (string)raw;
            if (!o.TryGetValue("lastObservedUtc", out raw) || !(raw is string)) {
                why = "lastObservedUtc";
                return Source.Invalid;
            }

            s.Last = (string)raw;
            // With no days, both stamps must be empty strings; with any day, both must be valid
            // stamps.
            if (s.Days.Count == 0 ? s.First.Length > 0 || s.Last.Length > 0 : !IsStamp(s.First) || !IsStamp(s.Last)) {
                why = "observedUtc";
                return Source.Invalid;
            }

            snap = s;
            if (string.IsNullOrEmpty(expectedInstallId))
                return Source.Valid;
            if (s.InstallId.Length == 0) {
                why = "installId-unbound";
                return Source.Foreign;
            }

            // Install ids are compared case-insensitively.
            if (!string.Equals(s.InstallId, expectedInstallId, StringComparison.OrdinalIgnoreCase)) {
                why = "installId-mismatch";
                return Source.Foreign;
            }

            return Source.Valid;
        }

        /// <summary>
        /// A missing file or directory gives Missing. Any other read failure gives Error, with the
        /// exception type as the reason. Otherwise the text is parsed against this instance's
        /// installId.
        /// </summary>
        private Source Read(string path, out Snap snap, out string why) {
            snap = null;
            why = "";
            string text;
            try {
                text = File.ReadAllText(path, Encoding.UTF8);
            } catch (FileNotFoundException) {
                return Source.Missing;
            } catch (DirectoryNotFoundException) {
                return Source.Missing;
            } catch (Exception e) {
                why = "read:" + e.GetType().Name;
                return Source.Error;
            }

            return Parse(text, installId, out snap, out why);
        }

        public void Load() {
            loaded = true;
            Snap m, b;
            string mw, bw;
            // Both copies are read before deciding, and Problem joins their reasons, such as
            // "main:schemaVersion bak:observedDays:date".
            Source ms = Read(Path, out m, out mw), bs = Read(BackupPath, out b, out bw);
            Problem = (mw.Length > 0 ? "main:" + mw : "") + (bw.Length > 0 ? " bak:" + bw : "");
            // Cases are checked in order: read error, unknown identity, foreign copy, newer
            // schema, then merge. A read error also discards the in-memory days.
            if (ms == Source.Error || bs == Source.Error) {
                readOnly = true;
                State = Health.ReadError;
                days = new SortedSet<string>(StringComparer.Ordinal);
                return;
            }

            // Without an installId, Parse accepts any id, so valid copies are still merged for
            // display, but the instance stays read-only.
            if (!IdentityKnown) {
                readOnly = true;
                State = Health.IdentityUnknown;
                var known = new List<Snap>();
                if (ms == Source.Valid)
                    known.Add(m);

                if (bs == Source.Valid)
                    known.Add(b);

                if (known.Count > 0)
                    Adopt(known);
                else
                    days = new SortedSet<string>(StringComparer.Ordinal);
                return;
            }

            // A foreign copy wins over everything after it; its days are shown read-only, taking
            // main when main is foreign, otherwise the backup.
            if (ms == Source.Foreign || bs == Source.Foreign) {
                readOnly = true;
                State = Health.IdentityMismatch;
                Snap owned = ms == Source.Foreign ? m : b;
                days = new SortedSet<string>(owned.Days, StringComparer.Ordinal);
                return;
            }

            // A newer-schema copy is shown read-only the same way, so this build never rewrites a
            // format it doesn't know.
            if (ms == Source.FutureSchema || bs == Source.FutureSchema) {
                readOnly = true;
                State = Health.ReadOnlySchema;
                Snap future = ms == Source.FutureSchema ? m : b;
                days = new SortedSet<string>(future.Days, StringComparer.Ordinal);
                return;
            }

            var good = new List<Snap>();
            if (ms == Source.Valid)
                good.Add(m);

            if (bs == Source.Valid)
                good.Add(b);

            // With no valid copy, two missing files mean a fresh start that is Ok and writable.
            // Any invalid copy, even next to a missing one, makes the instance Unreadable and
            // read-only.
            if (good.Count == 0) {
                readOnly = ms != Source.Missing || bs != Source.Missing;
                State = readOnly ? Health.Unreadable : Health.Ok;
                days = new SortedSet<string>(StringComparer.Ordinal);
                return;
            }

            Adopt(good);
            readOnly = false;
            // Recovered means the main file wasn't valid and the backup supplied the data.
            State = ms == Source.Valid ? Health.Ok : Health.Recovered;
        }

        /// <summary>
        /// Merges the given copies: union of days, highest sequence, earliest first stamp and
        /// latest last stamp. The fixed-width stamp format makes ordinal order chronological.
        /// lastSequence never falls below the union's size.
        /// </summary>
        private void Adopt(List<Snap> good) {
            SortedSet<string> u = new SortedSet<string>(StringComparer.Ordinal);
            long seq = 0;
            string f = "", l = "";
            foreach (var s in good) {
                u.UnionWith(s.Days);
                seq = Math.Max(seq, s.Sequence);
                if (s.First.Length > 0 && (f.Length == 0 || string.CompareOrdinal(s.First, f) < 0))
                    f = s.First;

                if (s.Last.Length > 0 && (l.Length == 0 || string.CompareOrdinal(s.Last, l) > 0))
                    l = s.Last;
            }

            days = u;
            lastSequence = Math.Max(seq, u.Count);
            firstUtc = f;
            lastUtc = l;
        }

        /// <summary>
        /// Returns true only when a new day was saved. Returns false when UpdateEffects.MayWrite is
        /// false, before loading, and also for a repeat, a known day, read-only mode or a failed
        /// save.
        /// </summary>
        public bool Observe(DateTime utc) {
            if (!UpdateEffects.MayWrite)
                return false;

            if (!loaded)
                Load();

            string day = utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Same day as the last handled call: nothing to do, and no disk access.
            if (day == lastDay)
                return false;

            // Read-only: the day is remembered so later calls that day return at once, but it is
            // not stored.
            if (readOnly) {
                lastDay = day;
                return false;
            }

            if (days.Contains(day)) {
                lastDay = day;
                return false;
            }

            // A new day earlier than the latest stored one means the clock went back. The day is
            // still saved, but State becomes ClockBack; with nothing stored yet it can't be
            // earlier.
            bool earlier = days.Count > 0 && string.CompareOrdinal(day, days.Max) < 0;
            string iso = utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            if (Save(day, iso)) {
                lastDay = day;
                State = earlier ? Health.ClockBack : Health.Ok;
                return true;
            }

            // Keeps the more specific read-only states Save may have set and reports SaveError
            // otherwise. lastDay is left unchanged, so the next call the same day tries again.
            if (State != Health.Unreadable && State != Health.ReadOnlySchema && State != Health.IdentityUnknown && State != Health.IdentityMismatch && State != Health.ReadError)
                State = Health.SaveError;

            return false;
        }

        /// <summary>
        /// Writes all eight keys in a fixed order, with strings passed through Json.S. Save parses
        /// this output back before using it.
        /// </summary>
        private static string Json(SortedSet<string> set, string id, string first, string last, long seq, string producer) {
            string ds = string.Join(",", set.Select(CynoRen.MemGuard.Json.S));
            return "{\"schemaVersion\":1,\"producer_mode\":\"desktop\",\"installId\":" + CynoRen.MemGuard.Json.S(id) + ",\"observedDays\":[" + ds + "],\"firstObservedUtc\":" + CynoRen.MemGuard.Json.S(first) + ",\"lastObservedUtc\":" + CynoRen.MemGuard.Json.S(last) + ",\"lastSequence\":" + seq.ToString(CultureInfo.InvariantCulture) + ",\"producerVersion\":" + CynoRen.MemGuard.Json.S(producer) + "}";
        }

        public string Json() {
            return Json(days, installId, firstUtc, lastUtc, lastSequence, producerVersion);
        }

        /// <summary>
        /// Renames the file to its path plus ".corrupt-" and a UTC time to the millisecond, so the
        /// bad copy is kept aside, not deleted.
        /// </summary>
        private static void SetAside(string path, string tag) {
            string q = path + "." + tag + "-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff", CultureInfo.InvariantCulture);
            File.Move(path, q);
        }

        /// <summary>
        /// WriteThrough plus Flush(true) push the bytes to disk before the file is renamed into
        /// place.
        /// </summary>
        private static void WriteFlushed(string path, byte[] bytes) {
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true);
            }
        }

        /// <summary>
        /// Every return after the mutex is acquired releases it in finally, and any exception
        /// becomes Problem "write:" plus its type, with in-memory state left as it was.
        /// </summary>
        private bool Save(string day, string iso) {
            if (!UpdateEffects.MayWrite)
                return false;

            bool own = false;
            using (var mx = Lock())
                try {
                    try {
                        // Waits up to two seconds; a mutex abandoned by a process that died
                        // holding it counts as acquired.
                        own = mx.WaitOne(2000);
                    } catch (AbandonedMutexException) {
                        own = true;
                    }

                    if (!own) {
                        Problem = "lock";
                        return false;
                    }

                    // The identity is checked again under the lock, so nothing is written without
                    // an installId.
                    if (!IdentityKnown) {
                        readOnly = true;
                        State = Health.IdentityUnknown;
                        Problem = "installId-unknown";
                        return false;
                    }

                    Snap main, bak;
                    string mainWhy, bakWhy;
                    // Both files are re-read under the lock, so days written by another process
                    // since Load are merged rather than overwritten.
                    Source ms = Read(Path, out main, out mainWhy), bs = Read(BackupPath, out bak, out bakWhy);
                    if (ms == Source.Error || bs == Source.Error) {
                        readOnly = true;
                        State = Health.ReadError;
                        Problem = "read:" + mainWhy + bakWhy;
                        return false;
                    }

                    if (ms == Source.Foreign || bs == Source.Foreign) {
                        readOnly = true;
                        State = Health.IdentityMismatch;
                        Problem = "installId:" + mainWhy + bakWhy;
                        return false;
                    }

                    if (ms == Source.FutureSchema || bs == Source.FutureSchema) {
                        readOnly = true;
                        State = Health.ReadOnlySchema;
                        Problem = "future-schema";
                        return false;
                    }

                    Directory.CreateDirectory(dir);
                    bool any = ms == Source.Valid || bs == Source.Valid;
                    bool bad = ms == Source.Invalid || bs == Source.Invalid;
                    // Invalid with no valid copy stops writing. An invalid copy next to a valid
                    // one is set aside further down and replaced.
                    if (!any && bad) {
                        readOnly = true;
                        State = Health.Unreadable;
                        Problem = "main:" + mainWhy + " bak:" + bakWhy;
                        return false;
                    }

                    // The merge starts from memory, so days already adopted survive even if a file
                    // lost them.
                    SortedSet<string> union = new SortedSet<string>(days, StringComparer.Ordinal);
                    long seq = lastSequence;
                    string first = firstUtc, last = lastUtc;
                    foreach (var s in new[] {
                        ms == Source.Valid ? main : null, bs == Source.Valid ? bak : null
                    }) {
                        if (s == null)
                            continue;

                        union.UnionWith(s.Days);
                        seq = Math.Max(seq, s.Sequence);
                        if (s.First.Length > 0 && (first.Length == 0 || string.CompareOrdinal(s.First, first) < 0))
                            first = s.First;

                        if (s.Last.Length > 0 && (last.Length == 0 || string.CompareOrdinal(s.Last, last) > 0))
                            last = s.Last;
                    }

                    bool added = union.Add(day);
                    // If the files merge to five days with sequence 7 and today is new, seq
                    // becomes max(8, 6) = 8. If another process already added today, seq stays
                    // max(7, count).
                    seq = Math.Max(seq + (added ? 1 : 0), union.Count);
                    // first keeps the earliest known stamp and is set only for the first ever day;
                    // last always becomes this observation's stamp.
                    if (first.Length == 0)
                        first = iso;

                    last = iso;
                    string doc = Json(union, installId, first, last, seq, producerVersion);
                    Snap expect;
                    string xw;
                    // Round-trip check: the document must parse as valid for this id and give back
                    // exactly the merged days before anything is written.
                    if (Parse(doc, installId, out expect, out xw) != Source.Valid || !expect.Days.SetEquals(union)) {
                        Problem = "serialize:" + xw;
                        return false;
                    }

                    string tmp = Path + ".tmp";
                    if (FailWrite != null && FailWrite(tmp))
                        throw new IOException("synthetic write failure");

                    byte[] raw = new UTF8Encoding(false).GetBytes(doc);
                    WriteFlushed(tmp, raw);
                    Snap check;
                    string tw;
                    // The flushed temp file is read back and checked the same way, so a bad write
                    // never replaces the main file.
                    if (Read(tmp, out check, out tw) != Source.Valid || !check.Days.SetEquals(union)) {
                        Problem = "tmp:" + tw;
                        return false;
                    }

                    bool recovered = !(ms == Source.Valid);
                    if (ms == Source.Invalid)
                        SetAside(Path, "corrupt");

                    if (bs == Source.Invalid)
                        SetAside(BackupPath, "corrupt");

                    // With a valid main, File.Replace swaps the temp file in and turns the
                    // previous main into the backup. Otherwise the temp file becomes main and the
                    // same bytes go to the backup through its own temp file.
                    if (ms == Source.Valid)
                        File.Replace(tmp, Path, BackupPath, true);
                    else {
                        File.Move(tmp, Path);
                        string btmp = BackupPath + ".tmp";
                        WriteFlushed(btmp, raw);
                        if (File.Exists(BackupPath))
                            File.Replace(btmp, BackupPath, null, true);
                        else
                            File.Move(btmp, BackupPath);
                    }

                    days = union;
                    lastSequence = seq;
                    firstUtc = first;
                    lastUtc = last;
                    // Problem is "recovered" when the main file wasn't valid before this save, and
                    // cleared otherwise.
                    Problem = recovered ? "recovered" : "";
                    return true;
                } catch (Exception e) {
                    Problem = "write:" + e.GetType().Name;
                    return false;
                } finally {
                    // Only released when acquired; ReleaseMutex on an unowned mutex would throw.
                    if (own)
                        mx.ReleaseMutex();
                }
        }
    }
}
