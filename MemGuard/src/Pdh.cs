using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CynoRen.MemGuard {

/// <summary>
/// Один запрос PDH. Счётчик задаётся английским путём (не зависит от языка Windows); значения —
/// по экземплярам («_Total», «0 C:»…). Нет счётчика — Add отвечает false, Values — пустой словарь.
/// </summary>
internal sealed class Pdh : IDisposable {
    const uint PDH_FMT_DOUBLE = 0x00000200, PDH_FMT_NOCAP100 = 0x00008000;
    const int PDH_MORE_DATA = unchecked((int)0x800007D2);
    const uint PDH_CSTATUS_VALID_DATA = 0, PDH_CSTATUS_NEW_DATA = 1;
    // PDH_FMT_COUNTERVALUE_ITEM_W: szName, then PDH_FMT_COUNTERVALUE { CStatus; union } aligned to 8.
    const int ItemSize = 24, StatusOffset = 8, ValueOffset = 16;

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern int PdhOpenQueryW(string dataSource, IntPtr userData, out IntPtr query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern int PdhAddEnglishCounterW(IntPtr query, string fullCounterPath, IntPtr userData, out IntPtr counter);
    [DllImport("pdh.dll", ExactSpelling = true)]
    static extern int PdhCollectQueryData(IntPtr query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern int PdhGetFormattedCounterArrayW(IntPtr counter, uint format, ref uint bufferSize, out uint itemCount, IntPtr itemBuffer);
    [DllImport("pdh.dll", ExactSpelling = true)]
    static extern int PdhCloseQuery(IntPtr query);

    IntPtr query;
    readonly Dictionary<string, IntPtr> counters = new Dictionary<string, IntPtr>(StringComparer.Ordinal);

    public Pdh() { if (PdhOpenQueryW(null, IntPtr.Zero, out query) != 0) query = IntPtr.Zero; }

    /// <summary>True when the counter exists on this machine.</summary>
    public bool Add(string key, string englishPath) {
        IntPtr counter;
        if (query == IntPtr.Zero || PdhAddEnglishCounterW(query, englishPath, IntPtr.Zero, out counter) != 0) return false;
        counters[key] = counter;
        return true;
    }

    /// <summary>One sample for every counter; rate counters need two before they have a value.</summary>
    public void Collect() { if (query != IntPtr.Zero) PdhCollectQueryData(query); }

    /// <summary>Instance name → value of the last Collect; empty, never null.</summary>
    public Dictionary<string, double> Values(string key) {
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        IntPtr counter;
        if (query == IntPtr.Zero || !counters.TryGetValue(key, out counter)) return result;
        uint size = 0, count;
        const uint format = PDH_FMT_DOUBLE | PDH_FMT_NOCAP100;
        if (PdhGetFormattedCounterArrayW(counter, format, ref size, out count, IntPtr.Zero) != PDH_MORE_DATA || size == 0) return result;
        IntPtr buf = Marshal.AllocHGlobal((int)size);
        try {
            if (PdhGetFormattedCounterArrayW(counter, format, ref size, out count, buf) != 0) return result;
            for (int i = 0; i < count; i++) {
                IntPtr item = buf + i * ItemSize;
                uint status = (uint)Marshal.ReadInt32(item, StatusOffset);
                if (status != PDH_CSTATUS_VALID_DATA && status != PDH_CSTATUS_NEW_DATA) continue;
                string name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(item)) ?? "";
                result[name] = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(item, ValueOffset));
            }
        } finally { Marshal.FreeHGlobal(buf); }
        return result;
    }

    public void Dispose() {
        // Closing the query also frees its counters.
        if (query != IntPtr.Zero) { PdhCloseQuery(query); query = IntPtr.Zero; }
        counters.Clear();
    }
}
}
