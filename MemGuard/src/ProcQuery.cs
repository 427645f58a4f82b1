using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace CynoRen.MemGuard {

/// <summary>
/// Сведения о процессе по PID и времени запуска (FILETIME): время не совпало — это уже другой
/// процесс, и ответа нет.
/// </summary>
internal static class ProcQuery {
    const int ProcessCommandLineInformation = 60, TokenElevation = 20;
    const uint TOKEN_QUERY = 0x0008;
    const int ERROR_ACCESS_DENIED = 5;

    [DllImport("ntdll.dll")]
    static extern int NtQueryInformationProcess(IntPtr process, int infoClass, IntPtr info, int length, out int returned);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool GetTokenInformation(IntPtr token, int infoClass, out int info, int length, out int returned);

    // The handle is handed to read only while the PID still belongs to the process started at created.
    static T WithProcess<T>(uint pid, long created, T none, Func<IntPtr, T> read) {
        IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return none;
        try {
            long cr, ex, k, u;
            return Native.GetProcessTimes(h, out cr, out ex, out k, out u) && cr == created ? read(h) : none;
        } finally { Native.CloseHandle(h); }
    }

    /// <summary>Командная строка; null, если процесса нет, он другой или строка не читается.</summary>
    public static string CommandLine(uint pid, long created) {
        return WithProcess(pid, created, null, h => {
            int len;
            NtQueryInformationProcess(h, ProcessCommandLineInformation, IntPtr.Zero, 0, out len);
            if (len <= 0) return null;
            IntPtr buf = Marshal.AllocHGlobal(len);
            try {
                if (NtQueryInformationProcess(h, ProcessCommandLineInformation, buf, len, out len) != 0) return null;
                // UNICODE_STRING: Length in bytes, MaximumLength, then the pointer to the text.
                int bytes = (ushort)Marshal.ReadInt16(buf);
                IntPtr text = Marshal.ReadIntPtr(buf, IntPtr.Size);
                return text == IntPtr.Zero ? null : Marshal.PtrToStringUni(text, bytes / 2);
            } finally { Marshal.FreeHGlobal(buf); }
        });
    }

    /// <summary>1 — процесс повышен (нужны права администратора), 0 — обычный, -1 — неизвестно.</summary>
    public static int Rights(uint pid, long created) {
        return WithProcess(pid, created, -1, h => {
            IntPtr token;
            // A token that may not even be queried belongs to another user or a raised process.
            if (!Native.OpenProcessToken(h, TOKEN_QUERY, out token))
                return Marshal.GetLastWin32Error() == ERROR_ACCESS_DENIED ? 1 : -1;
            try { int e = Elevation(token); return e < 0 ? -1 : e; }
            finally { Native.CloseHandle(token); }
        });
    }

    /// <summary>Запущен ли сам MemGuard с повышенными правами.</summary>
    public static bool SelfElevated() {
        IntPtr token;
        if (!Native.OpenProcessToken(Native.GetCurrentProcess(), TOKEN_QUERY, out token)) return false;
        try { return Elevation(token) == 1; }
        finally { Native.CloseHandle(token); }
    }

    static int Elevation(IntPtr token) {
        int elevated, returned;
        return GetTokenInformation(token, TokenElevation, out elevated, 4, out returned) ? (elevated != 0 ? 1 : 0) : -1;
    }

    /// <summary>Службы по PID их процесса (WMI Win32_Service); не прочиталось — пусто.</summary>
    public static Dictionary<uint, ServiceInfo> Services() {
        var map = new Dictionary<uint, ServiceInfo>();
        try {
            using (var s = new ManagementObjectSearcher("SELECT ProcessId, Name, DisplayName, StartMode FROM Win32_Service WHERE ProcessId <> 0"))
                foreach (ManagementObject o in s.Get())
                    using (o) {
                        uint pid = Convert.ToUInt32(o["ProcessId"], CultureInfo.InvariantCulture);
                        bool auto = string.Equals(Convert.ToString(o["StartMode"], CultureInfo.InvariantCulture), "Auto", StringComparison.OrdinalIgnoreCase);
                        ServiceInfo info;
                        // A shared host (svchost) keeps its first service; it is auto-start if any of them is.
                        if (map.TryGetValue(pid, out info)) { info.AutoStart |= auto; continue; }
                        map[pid] = new ServiceInfo {
                            Name = Convert.ToString(o["Name"], CultureInfo.InvariantCulture) ?? "",
                            Display = Convert.ToString(o["DisplayName"], CultureInfo.InvariantCulture) ?? "",
                            AutoStart = auto };
                    }
        } catch (Exception) { map.Clear(); }
        return map;
    }
}

internal static class ProcNames {
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageNameW(IntPtr process, int flags, StringBuilder name, ref int size);

    /// <summary>Имя исполняемого файла, иначе «PID n».</summary>
    public static string Of(uint pid) {
        IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h != IntPtr.Zero)
            try {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                if (QueryFullProcessImageNameW(h, 0, sb, ref size)) return Path.GetFileName(sb.ToString(0, size));
            } finally { Native.CloseHandle(h); }
        return "PID " + pid.ToString(CultureInfo.InvariantCulture);
    }
}
}
