/*
 * Journals each action over processes as JSON lines: an intent row is written before the attempt,
 * a result row after it, and any id still open when Abandon runs gets an unfinished row. Single
 * actions go through Begin and End. Manual batches go through BeginBatch and EndBatch, which also
 * hand the plan to ManualUnknownStore and write durably. The open map and batch id set are guarded
 * by gate. Each begin and end is mirrored to the optional receipts module. RestoreBatches and
 * ReadBatch recover batch outcomes from the store and the timeline logs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CynoRen.MemGuard
{
    // Журнал намерений: строка «intent» пишется ДО попытки, результат — ПОСЛЕ.
    // Если между парой строк процесс оборвался, Abandon помечает оставшиеся операции
    // как незавершённые. Все записи идут под одним замком, чтобы строки не перемешивались.
    internal static class ActionJournal
    {
        /// <summary>
        /// Serialises journal writes with changes to open and batchIds, so an intent row and its
        /// map entry appear together.
        /// </summary>
        static readonly object gate = new object();
        // Открытые операции по id.
        static readonly Dictionary<string, Op> open = new Dictionary<string, Op>(StringComparer.Ordinal);
        /// <summary>
        /// Keeps the log an operation was begun on, so End and Abandon write to the same place
        /// without the caller passing it again.
        /// </summary>
        sealed class Op { public JsonlLog Log; public string Kind = ""; }

        // Снимок до операции; передаётся в квитанцию.
        public static Func<Snapshot> Before;

        /// <summary>
        /// Intent ids of batches already begun; a repeated id makes BeginBatch return false.
        /// </summary>
        static readonly HashSet<string> batchIds = new HashSet<string>(StringComparer.Ordinal);

        // Возвращает id операции.
        public static string Begin(JsonlLog log, string kind, IEnumerable<Tuple<uint, long, string>> targets)
        {
            // The id is the first 12 hex digits of a fresh GUID, short enough for log rows.
            string id = Guid.NewGuid().ToString("N").Substring(0, 12);
            // Targets are materialised once because both the intent row and the receipt text
            // enumerate them.
            var list = targets.ToList();
            lock (gate)
            {
                open[id] = new Op { Log = log, Kind = kind ?? "" };
                Write(log, "{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"intent\",\"op\":" + Json.S(id)
                          + ",\"kind\":" + Json.S(kind)
                          + ",\"targets\":[" + string.Join(",", list.Select(x =>
                              "[" + x.Item1 + "," + x.Item2.ToString(CultureInfo.InvariantCulture) + "," + Json.S(x.Item3) + "]")) + "]}");
            }
            // The snapshot delegate is read once and invoked outside the lock, so a slow snapshot
            // does not hold up other journal writers.
            var before = Before;
            BatterySaver.NotifyActivity();
            Receipt(log, r => r.Begin(id, TargetText(list), before?.Invoke()));
            return id;
        }

        // Результат пишется под замком; write получает true, если операции нет среди открытых.
        public static void End(string id, System.Action<bool> write)
        {
            bool first;
            lock (gate)
            {
                // True means the id was unknown or already closed, for example after Abandon
                // cleared it; the caller's write callback can then mark the row differently.
                first = id == null || !open.Remove(id);
                // The caller's row is written inside the lock so it cannot interleave with other
                // rows; its exceptions are swallowed.
                try { write(first); }
                catch (Exception) { }
            }
        }

        public static void End(string id, string result, System.Action<bool> write)
        {
            // The log is looked up before End removes the entry; afterwards the op and its log are
            // gone, and the receipt could not report its own errors.
            JsonlLog log = null;
            lock (gate) { Op o; if (id != null && open.TryGetValue(id, out o)) log = o.Log; }
            End(id, write);
            if (id != null)
                Receipt(log, r => r.End(id, DateTime.UtcNow, ReceiptResult(result)));
        }

        /// <summary>
        /// Maps action results to receipt states: "ok" gives "done", "partial" stays, the four
        /// failure codes give "failed", and anything else, including null or "pending", gives
        /// "unknown".
        /// </summary>
        internal static string ReceiptResult(string result)
        {
            switch (result ?? "")
            {
                case "ok": return "done";
                case "partial": return "partial";
                case "error": case "denied": case "refused": case "no-windows": return "failed";
                default: return "unknown";
            }
        }

        /// <summary>
        /// Shows at most three distinct names, compared without case, then a count of the rest: a,
        /// A, b, c, d gives "a, b, c +1".
        /// </summary>
        internal static string TargetText(List<Tuple<uint, long, string>> targets)
        {
            var names = targets.Select(x => x.Item3).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return string.Join(", ", names.Take(3)) + (names.Count > 3 ? " +" + (names.Count - 3) : "");
        }

        // Квитанция — прибавка к журналу: её ошибка только пишется в лог.
        static void Receipt(JsonlLog log, Action<IReceipts> call)
        {
            // With no receipts module the call is skipped; an exception from it goes only to the
            // log, and an exception from logging is dropped.
            var r = Modules.Receipts;
            if (r == null) return;
            try { call(r); }
            catch (Exception ex) { if (log != null) try { log.Error("receipts", ex); } catch (Exception) { } }
        }

        // Помечает все открытые операции как незавершённые и очищает их список.
        public static int Abandon()
        {
            lock (gate)
            {
                // Each still-open op gets an unfinished row on its own log, with a message saying
                // the action will not be retried.
                foreach (var kv in open)
                    Write(kv.Value.Log, "{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"unfinished\",\"op\":"
                                        + Json.S(kv.Key) + ",\"kind\":" + Json.S(kv.Value.Kind)
                                        + ",\"msg\":" + Json.S("MemGuard завершён до результата; действие не повторяется") + "}");
                // The count is taken before clearing, so the return value is the number of rows
                // just written.
                int n = open.Count;
                open.Clear();
                return n;
            }
        }

        /// <summary>
        /// Returns false if the log is missing, the id was already begun, the store refuses, or
        /// anything throws. The store receives a callback that writes the durable intent row.
        /// </summary>
        internal static bool BeginBatch(JsonlLog log, ManualPlan plan, string dataDirectory = null)
        {
            lock (gate)
            {
                if (log == null || !batchIds.Add(plan.IntentId)) return false;
                try
                {
                    var items = plan.CopyItems();
                    if (!ManualUnknownStore.Begin(dataDirectory ?? log.Dir, plan,
                                                  () => log.WriteDurable("{\"t\":" + Json.T(DateTime.UtcNow)
                        + ",\"k\":\"intent\",\"op\":" + Json.S(plan.IntentId)
                        + ",\"kind\":" + Json.S(plan.Kind == ManualKind.Trim ? "manual_trim_batch" : plan.Kind == ManualKind.Force ? "manual_end_batch" : "manual_close_batch")
                        + ",\"targets\":[" + string.Join(",", items.Select(x =>
                            "[" + x.Pid + "," + x.Created.ToString(CultureInfo.InvariantCulture) + "," + Json.S(x.Name) + "," + Json.S(x.Skip) + "]")) + "]}")))
                        return false;
                    // The op is registered only after the store accepted the plan. Add throws if
                    // the id is already open, and the catch turns that into false.
                    open.Add(plan.IntentId, new Op { Log = log, Kind = "manual_batch" });
                    var before = Before;
                    BatterySaver.NotifyActivity();
                    Receipt(log, r => r.Begin(plan.IntentId, TargetText(items.Select(x => Tuple.Create(x.Pid, x.Created, x.Name)).ToList()), before?.Invoke()));
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Registers the outcome with the store, which calls back to write a durable manual_batch
        /// row. Only on success is the op closed and the receipt ended. Result codes map
        /// completed→done, partial→partial, unknown→unknown, and anything else→failed.
        /// </summary>
        internal static bool EndBatch(JsonlLog log, ManualPlan plan, ManualResult result, string dataDirectory = null)
        {
            lock (gate)
            {
                try
                {
                    if (log == null) return false;
                    if (!ManualUnknownStore.End(dataDirectory ?? log.Dir, plan, result, () => log.WriteDurable("{\"t\":" + Json.T(DateTime.UtcNow)
                        + ",\"k\":\"manual_batch\",\"op\":" + Json.S(plan.IntentId)
                        + ",\"kind\":" + Json.S(plan.Kind.ToString())
                        + ",\"result\":" + Json.S(result.Code)
                        + ",\"done\":" + result.Done + ",\"of\":" + result.Of
                        + ",\"targets\":[" + string.Join(",", result.Targets.Select(x =>
                            "{\"pid\":" + x.Key.Pid + ",\"created\":" + (x.Key.CreationFileTimeUtc ?? 0).ToString(CultureInfo.InvariantCulture)
                            + ",\"name\":" + Json.S(x.Name) + ",\"code\":" + Json.S(x.Code)
                            + ",\"freed\":" + (x.FreedBytes == null ? "null" : x.FreedBytes.Value.ToString(CultureInfo.InvariantCulture)) + "}"))
                        + "]}"))) return false;
                    open.Remove(plan.IntentId);
                    Receipt(log, r => r.End(plan.IntentId, DateTime.UtcNow, result.Code == "completed" ? "done" : result.Code == "partial" ? "partial" : result.Code == "unknown" ? "unknown" : "failed"));
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Hands persisted plans to the store for recovery. For each plan the store passes to the
        /// callback, the row has result unknown, done 0, and code unknown for each target, and the
        /// op is removed from open. sameAlive is passed through untouched.
        /// </summary>
        internal static ManualRecovery RestoreBatches(JsonlLog log, string dataDirectory = null, Func<KillItem, bool?> sameAlive = null)
        {
            if (log == null) return new ManualRecovery(false, null, null);
            lock (gate)
            {
                try
                {
                    return ManualUnknownStore.Restore(dataDirectory ?? log.Dir, sameAlive, (plan, result) =>
                    {
                        log.WriteDurable("{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"manual_batch\",\"op\":" + Json.S(result.IntentId)
                            + ",\"kind\":" + Json.S(result.Kind.ToString()) + ",\"result\":\"unknown\",\"done\":0,\"of\":" + result.Of
                            + ",\"targets\":[" + string.Join(",", result.Targets.Select(x =>
                                "{\"pid\":" + x.Key.Pid + ",\"created\":" + (x.Key.CreationFileTimeUtc ?? 0).ToString(CultureInfo.InvariantCulture)
                                + ",\"name\":" + Json.S(x.Name) + ",\"code\":\"unknown\"}")) + "]}");
                        open.Remove(result.IntentId);
                    });
                }
                catch { return new ManualRecovery(false, null, null); }
            }
        }
        /// <summary>
        /// Builds a ManualResult from a parsed manual_batch row. It throws InvalidDataException
        /// when targets is missing or an entry is not an object.
        /// </summary>
        static ManualResult ParseBatchResult(Dictionary<string, object> data, string id)
        {
            object seq;
            if (!data.TryGetValue("targets", out seq)) throw new System.IO.InvalidDataException("batch targets missing");
            var list = new List<ManualTargetOutcome>();
            foreach (object raw in (System.Collections.IEnumerable)seq)
            {
                var item = raw as Dictionary<string, object>; if (item == null) throw new System.IO.InvalidDataException("batch target malformed");
                list.Add(new ManualTargetOutcome(new ProcessKey(Convert.ToUInt32(item["pid"], CultureInfo.InvariantCulture), Convert.ToInt64(item["created"], CultureInfo.InvariantCulture)), TimelineLogs.Str(item, "name"), TimelineLogs.Str(item, "code"), null));
            }
            return new ManualResult { IntentId = id, Kind = TimelineLogs.Str(data, "kind") == "Trim" ? ManualKind.Trim : TimelineLogs.Str(data, "kind") == "Force" ? ManualKind.Force : ManualKind.Terminate, Code = TimelineLogs.Str(data, "result"), Done = (int)TimelineLogs.Num(data, "done"), Of = (int)TimelineLogs.Num(data, "of"), Targets = Array.AsReadOnly(list.ToArray()) };
        }
        /// <summary>
        /// Looks in the store for a pending result first, then for the latest manual_batch row with
        /// this op in the last seven days of timeline logs. A malformed id, a truncated read, a
        /// missing row or any unparsable target yields an "unknown" result with no targets.
        /// </summary>
        internal static ManualResult ReadBatch(JsonlLog log, string id, string dataDirectory = null)
        {
            var empty = new ManualResult { IntentId = id ?? "", Code = "unknown" };
            if (log == null || !Guid.TryParseExact(id, "N", out _)) return empty;
            try
            {
                var pending = ManualUnknownStore.Read(dataDirectory ?? log.Dir, id);
                if (pending != null) return pending;
                var now = DateTime.UtcNow;
                var rows = TimelineLogs.Read(log.Dir, now.AddDays(-7), now, out bool trunc, "");
                var row = rows.LastOrDefault(x => x.Kind == "manual_batch" && TimelineLogs.Str(x.Data, "op") == id);
                if (trunc || row == null) return empty;
                var targets = new List<ManualTargetOutcome>();
                if (!row.Data.TryGetValue("targets", out object seq) || !(seq is System.Collections.IEnumerable)) return empty;
                foreach (object raw in (System.Collections.IEnumerable)seq)
                {
                    var item = raw as Dictionary<string, object>; if (item == null) return empty;
                    // pid and created go through their string form so that any numeric type from
                    // the JSON reader parses. A missing key or a bad value rejects the whole row.
                    if (!item.ContainsKey("created") || !item.ContainsKey("pid") || !long.TryParse(Convert.ToString(item["created"], CultureInfo.InvariantCulture), out long created) || !uint.TryParse(Convert.ToString(item["pid"], CultureInfo.InvariantCulture), out uint pid)) return empty;
                    targets.Add(new ManualTargetOutcome(new ProcessKey(pid, created), TimelineLogs.Str(item, "name"), TimelineLogs.Str(item, "code"), null));
                }
                // Kind names match what EndBatch writes with ToString: "Trim" and "Force" map
                // directly, and any other name becomes Terminate.
                return new ManualResult { IntentId = id, Kind = TimelineLogs.Str(row.Data, "kind") == "Trim" ? ManualKind.Trim : TimelineLogs.Str(row.Data, "kind") == "Force" ? ManualKind.Force : ManualKind.Terminate, Code = TimelineLogs.Str(row.Data, "result"), Done = (int)TimelineLogs.Num(row.Data, "done"), Of = (int)TimelineLogs.Num(row.Data, "of"), Targets = Array.AsReadOnly(targets.ToArray()) };
            }
            catch { return empty; }
        }

        /// <summary>
        /// Skips a null log and swallows write errors, so journaling never interrupts the action
        /// being journaled.
        /// </summary>
        static void Write(JsonlLog log, string json)
        {
            if (log == null) return;
            try { log.Write(json); }
            catch (Exception) { }
        }
    }
}
