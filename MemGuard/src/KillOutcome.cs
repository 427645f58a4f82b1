/*
 * Tallies per-process outcomes of one action and reduces them to a single result code and log
 * fields.
 */
using System.Collections.Generic;

namespace CynoRen.MemGuard
{
    // Итог одного действия над процессами: счётчики по исходам и освобождённая память.
    internal sealed class KillOutcome
    {
        /// <summary>
        /// Doable counts the targets the action could act on, and Result compares Ended against it.
        /// </summary>
        public int Closed, Killed, Gone, Pending, Denied, Refused, Failed, Skipped, Doable;
        public ulong FreedBytes;
        /// <summary>
        /// Counts targets that are no longer running: closed, killed, or already gone.
        /// </summary>
        public int Ended { get { return Closed + Killed + Gone; } }

        /// <summary>
        /// Checks run in priority order. Doable 0 gives "refused". All ended gives "ok", or
        /// "partial" if some were skipped. Otherwise any failure gives "error" ahead of denied or
        /// pending.
        /// </summary>
        public string Result
        {
            get
            {
                if (Doable == 0) return "refused";
                if (Ended == Doable) return Skipped == 0 ? "ok" : "partial";
                if (Ended > 0) return "partial";
                if (Failed > 0) return "error";
                if (Denied > 0) return "denied";
                return Pending > 0 ? "pending" : "refused";
            }
        }

        /// <summary>
        /// freed_mb divides bytes by 1048576, so 1048576 bytes gives 1.
        /// </summary>
        public string LogFields()
        {
            return ",\"doable\":" + Doable + ",\"closed\":" + Closed + ",\"killed\":" + Killed + ",\"gone\":" + Gone
                 + ",\"pending\":" + Pending + ",\"denied\":" + Denied + ",\"refused\":" + Refused + ",\"failed\":" + Failed
                 + ",\"skipped\":" + Skipped + ",\"freed_mb\":" + Json.N(FreedBytes / 1048576.0);
        }

        public readonly List<string> Problems = new List<string>();
    }
}
