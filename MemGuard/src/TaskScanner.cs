using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CynoRen.MemGuard
{
    /// <summary>
    /// The process snapshot: CPU, memory, windows, state, path.
    ///
    /// One NtQuerySystemInformation(SystemProcessInformation) pass is the
    /// whole snapshot: per process it carries the name, the CPU counters,
    /// the private bytes, the thread count, the creation time (the identity
    /// a kill re-checks) and the parent pid. Toolhelp32 is the fallback
    /// where NtQuery refuses to answer.
    ///
    /// The image path and access check need a process handle; they are
    /// looked up once per pid and creation time and cached.
    ///
    /// CPU is not a counter: it is the delta between two snapshots, per
    /// process and only when the creation time is the same (a reused pid
    /// must not inherit another process's CPU).
    /// </summary>
    internal sealed class TaskScanner : IDisposable
    {
        /// <summary>
        /// pid to {created, cpu} from the last scan: the CPU baseline for the next one.
        /// </summary>
        private readonly Dictionary<uint, long[]> prev = new Dictionary<uint, long[]>();
        /// <summary>
        /// Keyed by Key(), so a reused pid with a new creation time gets a fresh lookup.
        /// </summary>
        private readonly Dictionary<string, Info> infos = new Dictionary<string, Info>();
        private DateTime prevAt = DateTime.MinValue;
        private IntPtr spi = IntPtr.Zero;
        /// <summary>
        /// The buffer is kept across scans and only grows; it starts at 2 MiB.
        /// </summary>
        private int spiSize = 2 * 1024 * 1024;

        private const int SystemProcessInformation = 5;
        private const int STATUS_INFO_LENGTH_MISMATCH = unchecked((int)0xC0000004);
        /// <summary>
        /// At least 1, so CpuPct never sees zero cores.
        /// </summary>
        public readonly int Cores = Math.Max(1, Environment.ProcessorCount);
        public long LastMs;
        public int Denied;
        public bool Fast;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageNameW(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("user32.dll")]
        private static extern bool IsHungAppWindow(IntPtr hwnd);

        /// <summary>
        /// Top-level windows by process: visible, unowned, titled and not
        /// tool windows.
        /// </summary>
        public static Dictionary<uint, List<IntPtr>> TopWindows()
        {
            Dictionary<uint, List<IntPtr>> map = new Dictionary<uint, List<IntPtr>>();
            Native.EnumWindowsProc cb = delegate(IntPtr h, IntPtr l)
            {
                if (Native.IsWindowVisible(h)
                    && Native.GetWindow(h, Native.GW_OWNER) == IntPtr.Zero
                    && (Native.GetWindowLong(h, Native.GWL_EXSTYLE) & Native.WS_EX_TOOLWINDOW) == 0
                    && Native.GetWindowTextLength(h) > 0)
                {
                    uint owner;
                    Native.GetWindowThreadProcessId(h, out owner);
                    List<IntPtr> list;
                    if (!map.TryGetValue(owner, out list))
                    {
                        map[owner] = list = new List<IntPtr>();
                    }
                    list.Add(h);
                }
                // Returning true continues enumeration through all windows.
                return true;
            };
            Native.EnumWindows(cb, IntPtr.Zero);
            // Keeps the delegate reachable until EnumWindows returns, so the collector cannot
            // reclaim it while native code still calls it.
            GC.KeepAlive(cb);
            return map;
        }

        /// <summary>
        /// The fast read. Returns false in a 32-bit process, or when
        /// NtQuerySystemInformation will not answer after 6 tries, and the
        /// caller falls back to Toolhelp32. The process list can grow between
        /// calls: on a length mismatch the buffer grows and the call retries.
        /// </summary>
        public bool ReadSystemProcesses(List<TaskRow> rows)
        {
            // The offsets read below assume the 64-bit layout.
            if (IntPtr.Size != 8)
            {
                return false;
            }
            for (int attempt = 0; attempt < 6; attempt++)
            {
                if (spi == IntPtr.Zero)
                {
                    spi = Marshal.AllocHGlobal(spiSize);
                }
                int need;
                int rc = Native.NtQuerySystemInformation(SystemProcessInformation, spi, spiSize, out need);
                if (rc == STATUS_INFO_LENGTH_MISMATCH)
                {
                    Marshal.FreeHGlobal(spi);
                    spi = IntPtr.Zero;
                    // Grows to double or to the reported need plus 256 KiB, whichever is larger,
                    // as the list can grow again before the retry. Example: 2 MiB with need 3 MiB
                    // becomes max(4 MiB, 3.25 MiB) = 4 MiB.
                    spiSize = Math.Max(spiSize * 2, need + 256 * 1024);
                    continue;
                }
                if (rc != 0)
                {
                    // Any other failure keeps the buffer and hands over to Toolhelp32.
                    return false;
                }
                int off = 0;
                // Each entry gives the byte offset to the next and 0 marks the last; the bound
                // stops the walk at the buffer's end.
                while (off >= 0 && off < spiSize)
                {
                    IntPtr e = spi + off;
                    int next = Marshal.ReadInt32(e, 0);
                    long pid = Marshal.ReadIntPtr(e, 80).ToInt64();
                    // The entry with pid 0 is skipped, as in the Toolhelp read.
                    if (pid != 0)
                    {
                        // The length is in bytes, read unsigned; halving gives UTF-16 chars.
                        int nameLen = Marshal.ReadInt16(e, 56) & 0xFFFF;
                        IntPtr namePtr = Marshal.ReadIntPtr(e, 64);
                        rows.Add(new TaskRow
                        {
                            Pid = (uint)pid,
                            Parent = (uint)Marshal.ReadIntPtr(e, 88).ToInt64(),
                            Name = namePtr == IntPtr.Zero ? "" : Marshal.PtrToStringUni(namePtr, nameLen / 2),
                            Threads = Marshal.ReadInt32(e, 4),
                            Created = Marshal.ReadInt64(e, 32),
                            Cpu = Marshal.ReadInt64(e, 40) + Marshal.ReadInt64(e, 48),
                            Private = (ulong)Marshal.ReadIntPtr(e, 184).ToInt64()
                        });
                    }
                    if (next == 0)
                    {
                        break;
                    }
                    off += next;
                }
                return true;
            }
            // Six length mismatches in a row also end in the fallback.
            return false;
        }

        /// <summary>
        /// The slow read: Toolhelp32 for names and parents, then one handle
        /// per process for private memory, creation time and CPU.
        /// </summary>
        private void ReadToolhelp(List<TaskRow> rows)
        {
            IntPtr snap = Native.CreateToolhelp32Snapshot(Native.TH32CS_SNAPPROCESS, 0);
            // Unlike the fast read, a failure here throws rather than returning false.
            if (snap == Native.INVALID_HANDLE_VALUE)
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                Native.PROCESSENTRY32W pe = new Native.PROCESSENTRY32W();
                // dwSize must hold the structure size before Process32First.
                pe.dwSize = (uint)Marshal.SizeOf(typeof(Native.PROCESSENTRY32W));
                if (Native.Process32First(snap, ref pe))
                {
                    do
                    {
                        if (pe.th32ProcessID != 0)
                        {
                            rows.Add(new TaskRow
                            {
                                Pid = pe.th32ProcessID,
                                Parent = pe.th32ParentProcessID,
                                Name = pe.szExeFile ?? "",
                                Threads = (int)pe.cntThreads
                            });
                        }
                    } while (Native.Process32Next(snap, ref pe));
                }
            }
            finally
            {
                Native.CloseHandle(snap);
            }
            uint memSize = (uint)Marshal.SizeOf(typeof(Native.PROCESS_MEMORY_COUNTERS_EX));
            foreach (TaskRow row in rows)
            {
                IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, row.Pid);
                // A process that cannot be opened keeps Private, Created and Cpu at zero;
                // Unverified then refuses it and Scan takes no CPU sample for it.
                if (h == IntPtr.Zero)
                {
                    continue;
                }
                try
                {
                    Native.PROCESS_MEMORY_COUNTERS_EX mem;
                    if (Native.GetProcessMemoryInfo(h, out mem, memSize))
                    {
                        row.Private = mem.PrivateUsage.ToUInt64();
                    }
                    long cr, ex, k, u;
                    if (Native.GetProcessTimes(h, out cr, out ex, out k, out u))
                    {
                        row.Created = cr;
                        // Kernel plus user time, the same sum the fast read stores.
                        row.Cpu = k + u;
                    }
                }
                finally
                {
                    Native.CloseHandle(h);
                }
            }
        }

        private static Info Lookup(uint pid, long created)
        {
            Info info = new Info();
            // Without a creation time there is no identity: Access stays false and Path null.
            if (created <= 0)
            {
                return info;
            }
            IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero)
            {
                return info;
            }
            try
            {
                long cr, ex, k, u;
                // A different creation time means the pid now names another process, whose path
                // must not be cached under the old key.
                if (!Native.GetProcessTimes(h, out cr, out ex, out k, out u) || cr != created)
                {
                    return info;
                }
                info.Access = true;
                StringBuilder buf = new StringBuilder(1024);
                // size goes in as the capacity in chars and comes back as the length written.
                int size = buf.Capacity;
                info.Path = QueryFullProcessImageNameW(h, 0, buf, ref size) ? buf.ToString(0, size) : null;
            }
            finally
            {
                Native.CloseHandle(h);
            }
            return info;
        }

        private static string Key(TaskRow r)
        {
            // Invariant culture keeps the key the same under every locale.
            return r.Pid.ToString(CultureInfo.InvariantCulture) + ":" + r.Created.ToString(CultureInfo.InvariantCulture);
        }

        public List<TaskRow> Scan()
        {
            Stopwatch sw = Stopwatch.StartNew();
            DateTime now = DateTime.UtcNow;
            List<TaskRow> rows = new List<TaskRow>();
            Fast = ReadSystemProcesses(rows);
            if (!Fast)
            {
                // Discards anything the failed fast read may have left.
                rows.Clear();
                ReadToolhelp(rows);
            }
            // Family is worked out from the parent chain, built from the
            // rows of this same snapshot.
            Dictionary<uint, Probe.Proc> byPid = new Dictionary<uint, Probe.Proc>();
            foreach (TaskRow r in rows)
            {
                // A duplicated pid keeps its last row.
                byPid[r.Pid] = new Probe.Proc { Pid = r.Pid, Parent = r.Parent, Name = r.Name.ToLowerInvariant(), Created = r.Created };
            }
            Dictionary<uint, List<IntPtr>> tops = TopWindows();
            // Zero on the first scan and after Reset: there is no interval, so no CPU figure this
            // round.
            double dt = prevAt == DateTime.MinValue ? 0 : (now - prevAt).TotalSeconds;
            Dictionary<uint, long[]> cur = new Dictionary<uint, long[]>();
            int denied = 0;
            foreach (TaskRow r in rows)
            {
                string key = Key(r);
                Info info;
                if (!infos.TryGetValue(key, out info))
                {
                    // Looked up once per pid and creation time; later scans reuse the result even
                    // if access has changed since.
                    infos[key] = info = Lookup(r.Pid, r.Created);
                }
                r.Path = info.Path;
                r.Access = info.Access;
                if (!r.Access)
                {
                    // Counts every row without verified access, including rows with no creation
                    // time.
                    denied++;
                }
                r.Family = Probe.FamilyOf(byPid[r.Pid], byPid);
                // Window count and hung state, for processes that own
                // top-level windows.
                List<IntPtr> hwnds;
                if (tops.TryGetValue(r.Pid, out hwnds))
                {
                    r.Windows = hwnds.Count;
                    foreach (IntPtr h in hwnds)
                    {
                        // One hung window marks the whole process hung.
                        if (IsHungAppWindow(h))
                        {
                            r.Hung = true;
                            break;
                        }
                    }
                }
                // A row with neither a creation time nor CPU was not read;
                // it gets no CPU sample.
                if (r.Created != 0 || r.Cpu != 0)
                {
                    if (dt > 0)
                    {
                        long[] p;
                        // The baseline counts only when the creation time matches, so a reused pid
                        // starts fresh.
                        if (prev.TryGetValue(r.Pid, out p) && p[0] == r.Created)
                        {
                            r.CpuPct = TaskGuard.CpuPct(p[1], r.Cpu, dt, Cores);
                        }
                    }
                    // Even without a figure this round, the sample becomes next round's baseline.
                    cur[r.Pid] = new long[] { r.Created, r.Cpu };
                }
            }
            // prev is replaced whole, so processes that exited lose their baseline.
            prev.Clear();
            foreach (KeyValuePair<uint, long[]> kv in cur)
            {
                prev[kv.Key] = kv.Value;
            }
            prevAt = now;
            // A pid+created that is gone must not keep its cached lookup
            // alive for the whole session.
            if (infos.Count > rows.Count * 3)
            {
                // Pruning runs only once the cache holds more than three entries per live row,
                // e.g. past 900 for 300 rows, so most scans skip it.
                HashSet<string> alive = new HashSet<string>(rows.Select(Key));
                foreach (string dead in infos.Keys.Where(x => !alive.Contains(x)).ToList())
                {
                    infos.Remove(dead);
                }
            }
            Denied = denied;
            LastMs = sw.ElapsedMilliseconds;
            return rows;
        }

        /// <summary>
        /// A fresh baseline for the next sample: the CPU deltas measure the
        /// interval since the LAST scan, and that interval must not stretch
        /// across a long pause.
        /// </summary>
        public void Reset()
        {
            // With prevAt back at MinValue the next Scan has a dt of 0 and gives no CPU figure;
            // the scan after it measures from that one.
            prev.Clear();
            prevAt = DateTime.MinValue;
        }

        public void Dispose()
        {
            if (spi != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(spi);
                // Zeroing makes a second Dispose do nothing.
                spi = IntPtr.Zero;
            }
        }

        private sealed class Info
        {
            public string Path;
            public bool Access;
        }
    }

    /// <summary>
    /// The native calls a kill makes, as replaceable delegates.
    ///
    /// Every call answers whether it worked AND what Windows said: a
    /// TerminateProcess that failed is not a dead process.
    /// </summary>
    internal sealed class ProcApi
    {
        /// <summary>
        /// Opens a process handle with the given access mask.
        /// Returns IntPtr.Zero on failure, with the failure code in error.
        /// </summary>
        public delegate IntPtr OpenFn(uint access, uint pid, out int error);
        public OpenFn Open;
        /// <summary>Reads process creation time. Returns true and the
        /// creation time on success; false and unspecified on failure.</summary>
        public delegate bool CreatedFn(IntPtr process, out long created);
        public CreatedFn Created;
        public delegate bool CallFn(IntPtr handle, out int error);
        public CallFn Terminate;
        public delegate uint WaitFn(IntPtr process, uint ms, out int error);
        public WaitFn Wait;
        public Action<IntPtr> Close;
        public Func<uint, List<IntPtr>> Windows;
        public Func<IntPtr, uint> WindowPid;
        public CallFn PostClose;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr process, uint exitCode);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint ms);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessageW(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The production bindings. Each reads the last Win32 error straight after its own call,
        /// before another call can overwrite it.
        /// </summary>
        public static readonly ProcApi Real = new ProcApi
        {
            Open = delegate(uint access, uint pid, out int error)
            {
                IntPtr h = Native.OpenProcess(access, false, pid);
                // The error is read only on failure; success reports 0.
                error = h == IntPtr.Zero ? Marshal.GetLastWin32Error() : 0;
                return h;
            },
            Created = delegate(IntPtr process, out long created)
            {
                long ex, k, u;
                return Native.GetProcessTimes(process, out created, out ex, out k, out u);
            },
            Terminate = delegate(IntPtr process, out int error)
            {
                // The process ends with exit code 1.
                bool ok = TerminateProcess(process, 1);
                error = ok ? 0 : Marshal.GetLastWin32Error();
                return ok;
            },
            Wait = delegate(IntPtr process, uint ms, out int error)
            {
                uint r = WaitForSingleObject(process, ms);
                // Only the failed-wait result carries an error; other results report 0 alongside
                // the raw value.
                error = r == 0xFFFFFFFF ? Marshal.GetLastWin32Error() : 0;
                return r;
            },
            Close = delegate(IntPtr h) { Native.CloseHandle(h); },
            Windows = delegate(uint pid)
            {
                List<IntPtr> hwnds;
                // Enumerates every top-level window on each call; a pid with no qualifying window
                // gets an empty list.
                return TaskScanner.TopWindows().TryGetValue(pid, out hwnds) ? hwnds : new List<IntPtr>();
            },
            WindowPid = delegate(IntPtr hwnd)
            {
                uint owner;
                // A 0 from GetWindowThreadProcessId means failure and is reported as pid 0.
                return Native.GetWindowThreadProcessId(hwnd, out owner) == 0 ? 0 : owner;
            },
            PostClose = delegate(IntPtr hwnd, out int error)
            {
                // Posting only queues WM_CLOSE; success does not mean the window has closed.
                bool ok = PostMessageW(hwnd, Native.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                error = ok ? 0 : Marshal.GetLastWin32Error();
                return ok;
            }
        };
    }
}
