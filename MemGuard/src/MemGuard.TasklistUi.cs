/*
 * Holds one process entry: ids, name and family, path, timings, private memory, access and hung
 * flags, and usage figures.
 */
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace CynoRen.MemGuard
{
    internal sealed class TaskRow
    {
        public uint Pid;
        public uint Parent;
        public string Name = "";
        public string Family = "";
        public string Path;
        public long Created;
        public long Cpu;
        public ulong Private;
        public bool Access;
        public bool Hung;
        /// <summary>
        /// Usage percentages start as NaN, which stays distinct from a measured 0.
        /// </summary>
        public double CpuPct = double.NaN;
        public double GpuPct = double.NaN;
        public string GpuEngine = "";
        public int Windows;
        public int Threads;
    }
}
