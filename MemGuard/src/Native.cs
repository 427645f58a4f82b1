/*
 * Declares the Windows API calls the monitor uses. They cover system-wide performance counters,
 * per-process memory counters, process enumeration through a Toolhelp snapshot, token privilege
 * adjustment, working-set trimming, the NtSetSystemInformation memory-list call, window
 * enumeration and posting, and DPI awareness. Structures use sequential layout, so field order and
 * types must match the native definitions exactly. UserBusy and MakeDpiAware catch the loader
 * exceptions thrown when a DLL or entry point is absent, and fall back instead of failing.
 */
using System;
using System.Runtime.InteropServices;

namespace CynoRen.MemGuard
{
    internal static class Native
    {
        /// <summary>
        /// CreateToolhelp32Snapshot returns this value on failure, so its result must be compared
        /// against it rather than against IntPtr.Zero.
        /// </summary>
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        public const uint TH32CS_SNAPPROCESS = 0x00000002;
        public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        public const uint PROCESS_SET_QUOTA = 0x0100;
        public const uint WM_CLOSE = 0x0010;
        public const uint GW_OWNER = 4;
        /// <summary>
        /// SystemMemoryListInformation is the information class and MemoryPurgeStandbyList the
        /// command; they are meant to be passed together to NtSetSystemInformation.
        /// </summary>
        public const int SystemMemoryListInformation = 80;
        public const int MemoryPurgeStandbyList = 4;
        public const int SM_CXSMICON = 49;
        public const int GWL_EXSTYLE = -20;
        public const int WS_EX_TOOLWINDOW = 0x00000080;

        // SHQueryUserNotificationState: пилюля не всплывает, пока идёт игра или показ на весь экран
        [DllImport("shell32.dll")]
        static extern int SHQueryUserNotificationState(out int state);
        /// <summary>
        /// Returns true only when the call succeeds and reports one of the three listed states. Any
        /// other state or a failed call returns false, so notifications are not held back in those
        /// cases.
        /// </summary>
        internal static bool UserBusy()
        {
            try { int s; return SHQueryUserNotificationState(out s) == 0
                && (s == 2 || s == 3 || s == 4); }   // BUSY / RUNNING_D3D_FULL_SCREEN / PRESENTATION_MODE
            catch (DllNotFoundException) { return false; }       // Windows Server Core: нет shell32.dll
            catch (EntryPointNotFoundException) { return false; }
        }
        /// <summary>
        /// The size fields are counts of pages rather than bytes; multiply them by PageSize.
        /// UIntPtr keeps each field the native SIZE_T width for both 32- and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PERFORMANCE_INFORMATION
        {
            public uint cb;
            public UIntPtr CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable,
                           SystemCache, KernelTotal, KernelPaged, KernelNonpaged, PageSize;
            public uint HandleCount, ProcessCount, ThreadCount;
        }

        [DllImport("psapi.dll", SetLastError = true)]
        public static extern bool GetPerformanceInfo(out PERFORMANCE_INFORMATION pi, uint cb);

        /// <summary>
        /// PrivateUsage is the EX-only field. The cb argument passed to GetProcessMemoryInfo must
        /// be the size of this extended structure for it to be filled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_MEMORY_COUNTERS_EX
        {
            public uint cb, PageFaultCount;
            public UIntPtr PeakWorkingSetSize, WorkingSetSize, QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage,
                           QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage, PagefileUsage, PeakPagefileUsage, PrivateUsage;
        }
        [DllImport("psapi.dll", SetLastError = true)]
        public static extern bool GetProcessMemoryInfo(IntPtr process, out PROCESS_MEMORY_COUNTERS_EX c, uint cb);

        /// <summary>
        /// Both ntdll calls return an NTSTATUS, where 0 means success.
        /// </summary>
        [DllImport("ntdll.dll")]
        public static extern int NtQuerySystemInformation(int cls, IntPtr buffer, int length, out int returned);
        [DllImport("ntdll.dll")]
        public static extern int NtSetSystemInformation(int cls, IntPtr buffer, int length);

        /// <summary>
        /// dwSize must be set to the marshalled size of this struct before Process32First, or
        /// enumeration fails. szExeFile holds up to 260 characters and carries only the executable
        /// name, not its path.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PROCESSENTRY32W
        {
            public uint dwSize, cntUsage, th32ProcessID;
            public UIntPtr th32DefaultHeapID;
            public uint th32ModuleID, cntThreads, th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
        [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool Process32First(IntPtr snapshot, ref PROCESSENTRY32W entry);
        [DllImport("kernel32.dll", EntryPoint = "Process32NextW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool Process32Next(IntPtr snapshot, ref PROCESSENTRY32W entry);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        /// <summary>
        /// Times arrive as FILETIME values packed into long: 100-nanosecond ticks, with creation
        /// being an absolute time and kernel and user being durations.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll")]
        public static extern bool AttachConsole(int pid);
        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr icon);
        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(int processId);
        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int index);
        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();
        [DllImport("shcore.dll")]
        public static extern int SetProcessDpiAwareness(int value); // 1 = system DPI aware
        /// <summary>
        /// Tries the newer shcore call first and returns if it reports success. A nonzero HRESULT,
        /// a missing DLL or a missing entry point all fall through to the older user32 call.
        /// </summary>
        public static void MakeDpiAware()
        {
            try { if (SetProcessDpiAwareness(1) == 0) return; }
            catch (DllNotFoundException) { /* старая Windows: нет shcore.dll */ }
            catch (EntryPointNotFoundException) { /* в shcore нет SetProcessDpiAwareness */ }
            try { SetProcessDPIAware(); }
            catch (EntryPointNotFoundException) { /* старше Vista: DPI-осведомлённости нет вовсе */ }
        }
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        // Выгрузка простаивающего процесса — тот же механизм, что EmptyWorkingSet, + SeIncreaseQuotaPrivilege
        [StructLayout(LayoutKind.Sequential)]
        public struct LUID { public uint Low; public int High; }
        /// <summary>
        /// Holds exactly one privilege entry, so Count is expected to be 1 when it is passed to
        /// AdjustTokenPrivileges.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TOKEN_PRIVILEGES { public uint Count; public LUID Luid; public uint Attributes; }
        public const uint SE_PRIVILEGE_ENABLED = 0x00000002;
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LookupPrivilegeValue(string system, string name, out LUID luid);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES state, uint length, IntPtr previous, IntPtr returned);
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();
        /// <summary>
        /// Bound to the K32 entry point inside kernel32, so psapi.dll is not needed for this call.
        /// The target handle needs quota-setting access as well as query access.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "K32EmptyWorkingSet", SetLastError = true)]
        public static extern bool EmptyWorkingSet(IntPtr process);

        // закрыть окошко, которым заведует чужой процесс
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        /// <summary>
        /// The delegate must stay referenced until EnumWindows returns. Returning false from it
        /// stops the enumeration early.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
        /// <summary>
        /// PostMessage only queues the message and returns at once. A WM_CLOSE sent this way does
        /// not wait for the window to actually close.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Used with GWL_EXSTYLE to test the WS_EX_TOOLWINDOW bit.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        public static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")]
        public static extern int GetWindowTextLength(IntPtr hwnd);
    }
}
