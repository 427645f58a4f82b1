/*
 * Plain data holders for one memory snapshot: per-process details, per-family totals with their
 * top processes and PIDs, and a report that gathers the rows with visible and commit totals and
 * access counts.
 */
using System;
using System.Collections.Generic;

namespace CynoRen.MemGuard
{
    internal sealed class ProcItem { public string Name; public uint Pid; public ulong Bytes; public long Created; }
    internal sealed class FamilyRow { public string Name; public ulong Bytes; public int Count; public List<ProcItem> Top = new List<ProcItem>(); public List<uint> Pids = new List<uint>(); }
    internal sealed class ProcInfo { public uint Pid; public uint Parent; public string Name; public string Family; public long Created; public long Cpu; public ulong Private; public ulong WorkingSet; }
    internal sealed class FamilyReport
    {
        public ulong VisibleBytes, CommitBytes;
        public int Total, Denied;
        public long ElapsedMs;
        public readonly Dictionary<string, int> HiddenNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public List<FamilyRow> Rows = new List<FamilyRow>();
        public List<ProcInfo> All = new List<ProcInfo>();
        /// <summary>
        /// Commit not explained by visible process bytes, divided by Units.Gb. It returns 0 when
        /// visible bytes reach or exceed commit, because unsigned subtraction would otherwise wrap
        /// to a huge value.
        /// </summary>
        public double SystemGiB { get { return CommitBytes > VisibleBytes ? (CommitBytes - VisibleBytes) / Units.Gb : 0.0; } }
    }

}
