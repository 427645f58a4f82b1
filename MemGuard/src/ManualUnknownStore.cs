/*
 * Keeps a JSON index of manual memory actions whose outcome is still open or unknown, so they can
 * be reported again after a restart. Each entry has an intent id, a kind and a set of target
 * processes, identified by pid plus creation time so that a reused pid never matches. Every public
 * call goes through WithIndex, which takes a named session mutex for the index path, loads the
 * file, runs the work and returns its value. Begin records an open entry before an action, End
 * either marks it unknown or removes it, Restore prunes dead targets and promotes leftover open
 * entries to unknown, and Read reports a single entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CynoRen.MemGuard {
    internal static class ManualUnknownStore {
        /// <summary>
        /// This cap is used three ways: as the file-length limit on read, as the serializer's
        /// MaxJsonLength, and as the limit on the serialized bytes on save.
        /// </summary>
        const int MaxBytes = 4 * 1024 * 1024;
        /// <summary>
        /// State is only ever "open" or "unknown"; Load rejects anything else.
        /// </summary>
        sealed class Entry {
            public string Id, State;
            public ManualKind Kind;
            public List<KillItem> Targets = new List<KillItem>();
        }
        /// <summary>
        /// Throws rather than falling back when ToolProfile.NoAliases rejects the resolved path.
        /// </summary>
        static string Location(string directory) {
            string p = Path.Combine(Path.GetFullPath(directory), "manual-unknown.json");
            if (!ToolProfile.NoAliases(p))
                throw new InvalidDataException("Manual index path has aliases");
            return p;
        }
        /// <summary>
        /// A missing file or directory yields an empty list, but any malformed content throws, so a
        /// corrupt index fails the whole operation instead of silently losing entries.
        /// </summary>
        static List<Entry> Load(string path) {
            string text;
            try {
                using (var stream = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.Read)) {
                    // The length is checked before reading, so an oversized file is never loaded
                    // into memory.
                    if (stream.Length > MaxBytes)
                        throw new InvalidDataException("Manual index is too large");
                    // The second encoding flag makes invalid UTF-8 throw instead of being
                    // replaced.
                    using (var reader = new StreamReader(stream, new UTF8Encoding(false, true)))
                        text = reader.ReadToEnd();
                }
            } catch (FileNotFoundException) {
                return new List<Entry>();
            } catch (DirectoryNotFoundException) {
                return new List<Entry>();
            }
            var json = new JavaScriptSerializer {
                MaxJsonLength = MaxBytes, RecursionLimit = 16
            };
            var root = json.DeserializeObject(text)
                as Dictionary<string, object>;
            if (root == null || !root.ContainsKey("v")
                || Convert.ToInt32(root["v"],
                    CultureInfo.InvariantCulture) != 1
                || !root.ContainsKey("entries"))
                throw new InvalidDataException("Manual index schema is invalid");
            var entries = new List<Entry>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (object raw in (System.Collections.IEnumerable)root["entries"]) {
                var o = raw as Dictionary<string, object>;
                string id = o == null ? "" : TimelineLogs.Str(o, "id");
                string state = o == null ? "" : TimelineLogs.Str(o, "state");
                string kind = o == null ? "" : TimelineLogs.Str(o, "kind");
                Guid parsed;
                // The id must be 32 hex digits (Guid "N" format) and unique by ordinal comparison.
                // State and kind are matched case-sensitively.
                if (o == null || !Guid.TryParseExact(id, "N", out parsed)
                    || !ids.Add(id)
                    || (state != "open" && state != "unknown")
                    || (kind != "Soft" && kind != "Trim" && kind != "Force")
                    || !o.ContainsKey("targets"))
                    throw new InvalidDataException("Manual index entry is invalid");
                var entry = new Entry {
                    Id = id, State = state,
                    Kind = kind == "Trim" ? ManualKind.Trim
                        : kind == "Force" ? ManualKind.Force
                        : ManualKind.Soft
                };
                var keys = new HashSet<ProcessKey>();
                foreach (object tr in (System.Collections.IEnumerable)o["targets"]) {
                    var t = tr as Dictionary<string, object>;
                    if (t == null)
                        throw new InvalidDataException("Manual index target is invalid");
                    // The dictionary indexer throws KeyNotFoundException if "pid" or "created" is
                    // missing.
                    var key = new ProcessKey(
                        Convert.ToUInt32(t["pid"], CultureInfo.InvariantCulture),
                        Convert.ToInt64(t["created"], CultureInfo.InvariantCulture));
                    // Duplicate identities are rejected only within one entry; overlap across
                    // entries is prevented by Begin, not checked here.
                    if (!key.IsVerified || !keys.Add(key))
                        throw new InvalidDataException("Manual index identity is invalid");
                    entry.Targets.Add(new KillItem {
                        Pid = key.Pid,
                        Created = key.CreationFileTimeUtc.Value,
                        Name = TimelineLogs.Str(t, "name"),
                        Family = TimelineLogs.Str(t, "family"),
                        Windows = entry.Kind == ManualKind.Soft ? 1 : 0
                    });
                }
                // Every writer keeps this invariant: Begin and End never save an empty set, and
                // Restore drops entries whose targets are all gone.
                if (entry.Targets.Count == 0)
                    throw new InvalidDataException("Manual index target set is empty");
                entries.Add(entry);
            }
            return entries;
        }
        /// <summary>
        /// Entries are sorted by ordinal id so the output is deterministic. The file is written to
        /// a fresh temp file, flushed to disk, then swapped in, so a reader sees either the old or
        /// the new complete file.
        /// </summary>
        static void Save(string path, List<Entry> entries) {
            UpdateEffects.RequireWrite();
            var model = new {
                v = 1,
                entries = entries.OrderBy(x => x.Id, StringComparer.Ordinal)
                    .Select(e => new {
                        id = e.Id, state = e.State,
                        kind = e.Kind.ToString(),
                        targets = e.Targets.Select(t => new {
                            pid = t.Pid, created = t.Created,
                            name = t.Name ?? "", family = t.Family ?? ""
                        }).ToArray()
                    }).ToArray()
            };
            byte[] bytes = new UTF8Encoding(false).GetBytes(
                new JavaScriptSerializer {
                    MaxJsonLength = MaxBytes
                }.Serialize(model));
            // Save refuses output that Load would later reject as too large.
            if (bytes.Length > MaxBytes)
                throw new InvalidDataException("Manual index is too large");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The random suffix together with CreateNew means a leftover temp file is never
            // overwritten.
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            using (var stream = new FileStream(temp, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 4096,
                FileOptions.WriteThrough)) {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            // File.Replace is called with no backup file, and its last argument ignores metadata
            // merge errors.
            if (File.Exists(path)) File.Replace(temp, path, null, true);
            else File.Move(temp, path);
        }
        /// <summary>
        /// The mutex name uses the first 24 hex characters of a SHA-256 hash of the upper-cased
        /// path, so differently cased spellings of the same path share one lock. Loading inside the
        /// lock makes each load-modify-save sequence exclusive among callers of this class in the
        /// session.
        /// </summary>
        static T WithIndex<T>(string directory, Func<string, List<Entry>, T> work) {
            string path = Location(directory);
            string id;
            using (var sha = SHA256.Create())
                id = BitConverter.ToString(sha.ComputeHash(
                    Encoding.UTF8.GetBytes(path.ToUpperInvariant()))).Replace("-", "")
                    .Substring(0, 24);
            using (var mutex = new Mutex(false, @"Local\MemGuardManualIndex-" + id)) {
                bool held = false;
                try {
                    try { held = mutex.WaitOne(2000); }
                    catch (AbandonedMutexException) { held = true; }
                    if (!held) throw new IOException("Manual index writer is busy");
                    return work(path, Load(path));
                } finally { if (held) mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Pairs pid with creation time; two items with the same pid but different start times
        /// produce different keys.
        /// </summary>
        static ProcessKey Key(KillItem item) {
            return new ProcessKey(item.Pid,
                item.Created);
        }
        /// <summary>
        /// Returns false without changing the index when writes are disallowed, when no target is
        /// eligible, when the intent id already exists, or when any target is already tracked by
        /// another entry. Soft plans only count items that have windows. The entry is saved before
        /// audit runs. If audit throws, the entry is removed, a second save is attempted with its
        /// own errors ignored, and the original exception is rethrown.
        /// </summary>
        internal static bool Begin(string directory, ManualPlan plan,
            Action audit) {
            if (!UpdateEffects.MayWrite) return false;
            return WithIndex(directory, delegate(string path,
                List<Entry> entries) {
                var targets = plan.CopyItems().Where(x =>
                    x.Skip == null && (plan.Kind != ManualKind.Soft
                        || x.Windows > 0)).ToList();
                if (targets.Count == 0 || entries.Any(e =>
                    e.Id == plan.IntentId || e.Targets.Any(t =>
                        targets.Any(x => Key(x).Equals(Key(t)))))) return false;
                var entry = new Entry { Id = plan.IntentId, State = "open",
                    Kind = plan.Kind, Targets = targets };
                entries.Add(entry);
                Save(path, entries);
                try { audit(); return true; }
                catch {
                    entries.Remove(entry);
                    try { Save(path, entries); } catch { }
                    throw;
                }
            });
        }
        /// <summary>
        /// An "unknown" result narrows the entry to the targets listed in
        /// ManualRecovery.UnknownKeys. If none of them match, the existing entry's targets are
        /// kept, and an entry is created if none existed. Any other result removes the entry, but
        /// only while it is still open.
        /// </summary>
        internal static bool End(string directory, ManualPlan plan,
            ManualResult result, Action audit) {
            if (!UpdateEffects.MayWrite) return false;
            return WithIndex(directory, delegate(string path,
                List<Entry> entries) {
                var entry = entries.FirstOrDefault(x =>
                    x.Id == plan.IntentId);
                if (result.Code == "unknown") {
                    var keys = new HashSet<ProcessKey>(
                        ManualRecovery.UnknownKeys(result));
                    var targets = plan.CopyItems().Where(x =>
                        x.Skip == null && keys.Contains(Key(x))).ToList();
                    if (targets.Count == 0 && entry != null)
                        targets = entry.Targets;
                    // With no matching plan items and no prior entry, there is nothing to record,
                    // so nothing is saved or audited.
                    if (targets.Count == 0) return false;
                    if (entry == null) {
                        entry = new Entry { Id = plan.IntentId,
                            Kind = plan.Kind };
                        entries.Add(entry);
                    }
                    entry.State = "unknown";
                    entry.Targets = targets;
                    Save(path, entries);
                    audit();
                    return true;
                }
                // An entry already marked unknown is left in place for Restore to handle; a
                // completed result does not clear it.
                if (entry == null || entry.State == "unknown") return false;
                // Audit runs before removal, so if it throws, the open entry stays in the index.
                audit();
                entries.Remove(entry);
                Save(path, entries);
                return true;
            });
        }
        /// <summary>
        /// When writes are disallowed, every tracked key is reported as active and nothing is
        /// probed or changed. Otherwise only a definite false from sameAlive drops a target; true,
        /// null, an exception or a null delegate all keep it. For example, an open entry with three
        /// targets answering false, null and true keeps two targets, becomes unknown and is
        /// reported with Of = 2.
        /// </summary>
        internal static ManualRecovery Restore(string directory,
            Func<KillItem, bool?> sameAlive,
            Action<ManualPlan, ManualResult> audit) {
            if (!UpdateEffects.MayWrite)
                return WithIndex(directory, (path, entries) =>
                    new ManualRecovery(true, null,
                        entries.SelectMany(e => e.Targets.Select(Key))));
            return WithIndex(directory, delegate(string path,
                List<Entry> entries) {
                bool changed = false;
                var results = new List<ManualResult>();
                var active = new List<ProcessKey>();
                var promoted = new List<Entry>();
                // Works on snapshots because entries and their target lists are modified inside
                // the loops.
                foreach (var entry in entries.ToArray()) {
                    foreach (var target in entry.Targets.ToArray()) {
                        bool? alive = null;
                        try { if (sameAlive != null)
                            alive = sameAlive(target); }
                        catch { }
                        if (alive == false) {
                            entry.Targets.Remove(target);
                            changed = true;
                        }
                    }
                    if (entry.Targets.Count == 0) {
                        entries.Remove(entry);
                        changed = true;
                    } else {
                        // The active set includes targets of entries that were already unknown,
                        // not just the newly promoted ones.
                        active.AddRange(entry.Targets.Select(Key));
                        if (entry.State == "open") {
                            entry.State = "unknown"; changed = true;
                            promoted.Add(entry);
                        }
                    }
                }
                // Promotions are saved before any audit runs, so an audit failure cannot undo
                // them; such failures are swallowed.
                if (changed) Save(path, entries);
                foreach (var entry in promoted) {
                    var result = new ManualResult {
                        IntentId = entry.Id, Kind = entry.Kind,
                        Code = "unknown", Of = entry.Targets.Count,
                        Targets = Array.AsReadOnly(entry.Targets.Select(t =>
                            new ManualTargetOutcome(Key(t), t.Name,
                                "unknown", null)).ToArray())
                    };
                    // The plan is rebuilt from the stored entry only so the audit callback has
                    // something to receive.
                    var plan = new ManualPlan(null, ResourceKey.Memory,
                        entry.Kind, entry.Targets, entry.Id);
                    try { audit(plan, result); } catch {}
                    results.Add(result);
                }
                return new ManualRecovery(true, results, active);
            });
        }
        /// <summary>
        /// Returns null for an unknown id. Otherwise every target is reported with code "unknown",
        /// whatever the entry's state; nothing is saved.
        /// </summary>
        internal static ManualResult Read(string directory, string id) {
            return WithIndex(directory, delegate(string path,
                List<Entry> entries) {
                var entry = entries.FirstOrDefault(x => x.Id == id);
                if (entry == null) return null;
                return new ManualResult {
                    IntentId = entry.Id, Kind = entry.Kind, Code = "unknown",
                    Of = entry.Targets.Count, Targets = Array.AsReadOnly(
                        entry.Targets.Select(t =>
                            new ManualTargetOutcome(Key(t), t.Name,
                                "unknown", null)).ToArray())
                };
            });
        }
    }
}
