/*
 * Reads the health of physical drives on Windows through DeviceIoControl and turns it into
 * severity levels and Russian text. Read probes \\.\PhysicalDrive0 to 15. For each drive, Describe
 * fills model, bus type and serial, and VolumeMap supplies drive letters. For NVMe drives,
 * ReadNvme sends a protocol-specific query, NvmeLogFrom validates the reply, and NvmeHealth.Parse
 * decodes the 512-byte log. Error counters are compared with a per-drive baseline held in a static
 * dictionary under a lock, so deltas accumulate across Read calls for the life of the process.
 * Severity, Verdict and CardVerdict derive labels, and SelfChecks tests parsing and verdicts on
 * built samples.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CynoRen.MemGuard {

/// <summary>Разобранный журнал здоровья NVMe (512 байт). Единица данных — 1000 блоков по 512 байт.</summary>
internal sealed class NvmeHealth {
    /// <summary>
    /// NaN means there is no temperature reading; Parse sets it when the raw kelvin value is zero.
    /// </summary>
    public double TempC = double.NaN;
    public int CriticalWarning, SparePct, SpareThresholdPct, UsedPct;
    public ulong DataUnitsRead, DataUnitsWritten, PowerCycles, PowerOnHours, UnsafeShutdowns, MediaErrors, ErrorLogEntries;
    public uint WarnTempMinutes, CritTempMinutes;
    /// <summary>
    /// The counter is converted to double before multiplying, so it cannot overflow ulong. For
    /// example, 2,000,000 units × 512,000 bytes = 1.024e12 bytes, which is 1.024 TB.
    /// </summary>
    public double ReadTB { get { return DataUnitsRead * 512000d / 1e12; } }
    public double WrittenTB { get { return DataUnitsWritten * 512000d / 1e12; } }

    /// <summary>
    /// Any buffer shorter than 512 bytes throws ArgumentException, and extra bytes are ignored.
    /// Temperature is two bytes at offset 1 in kelvin, reduced by 273: 314 gives 41 °C.
    /// BitConverter reads every field in the machine's byte order.
    /// </summary>
    public static NvmeHealth Parse(byte[] log) {
        if (log == null || log.Length < 512) throw new ArgumentException("журнал здоровья NVMe — 512 байт");
        int tempK = BitConverter.ToUInt16(log, 1);
        return new NvmeHealth {
            CriticalWarning = log[0], TempC = tempK == 0 ? double.NaN : tempK - 273,
            SparePct = log[3], SpareThresholdPct = log[4], UsedPct = log[5],
            DataUnitsRead = BitConverter.ToUInt64(log, 32),
            DataUnitsWritten = BitConverter.ToUInt64(log, 48),
            PowerCycles = BitConverter.ToUInt64(log, 112),
            PowerOnHours = BitConverter.ToUInt64(log, 128),
            UnsafeShutdowns = BitConverter.ToUInt64(log, 144),
            MediaErrors = BitConverter.ToUInt64(log, 160),
            ErrorLogEntries = BitConverter.ToUInt64(log, 176),
            WarnTempMinutes = BitConverter.ToUInt32(log, 192),
            CritTempMinutes = BitConverter.ToUInt32(log, 196),
        };
    }

    /// <summary>
    /// Each of bits 0 to 5 adds one phrase. Any bit above 0x3F appends the whole value in hex once.
    /// For example, 0x44 gives the reliability phrase followed by code 0x44. Zero gives an empty
    /// string.
    /// </summary>
    public static string WarningText(int bits) {
        var list = new List<string>();
        if ((bits & 0x01) != 0) list.Add("запас ячеек ниже порога");
        if ((bits & 0x02) != 0) list.Add("температура вне допустимой");
        if ((bits & 0x04) != 0) list.Add("надёжность снижена ошибками");
        if ((bits & 0x08) != 0) list.Add("диск перешёл в режим только чтения");
        if ((bits & 0x10) != 0) list.Add("отказ резервного питания кэша");
        if ((bits & 0x20) != 0) list.Add("постоянная память только для чтения");
        if ((bits & ~0x3F) != 0) list.Add("код 0x" + bits.ToString("X2", CultureInfo.InvariantCulture));
        return string.Join(", ", list);
    }
}

/// <summary>Один физический накопитель.</summary>
internal sealed class PhysicalDiskHealth {
    /// <summary>
    /// BusType stays -1 when Describe could not read the device descriptor.
    /// </summary>
    public int Number, BusType = -1;
    /// <summary>
    /// Key matches the same drive across reports and indexes the error baseline. It is the model
    /// plus serial, or the model plus #n when no serial was read. An unopenable drive gets just #n.
    /// </summary>
    public string Model = "", Key = "";
    public List<string> Volumes = new List<string>();
    public NvmeHealth Health;
    /// <summary>
    /// Error marks a failed open, query or log read. Unreadable explains why a non-NVMe bus has no
    /// log. Only disks with Error set and no Health can receive carried-over readings.
    /// </summary>
    public string Error = "", Unreadable = "";
    /// <summary>Прирост счётчиков ошибок носителя и журнала ошибок с базового замера.</summary>
    public long MediaDelta, ErrorLogDelta;
    public bool Carried; // показания перенесены из прошлого замера, свежий журнал не прочитан
    public string Bus { get { return DiskHealthReader.BusName(BusType); } }
    /// <summary>
    /// Recomputed on every access from the current Health and deltas.
    /// </summary>
    public int Severity { get { return DiskHealthReader.Severity(Health, MediaDelta, ErrorLogDelta); } }
}

/// <summary>
/// Utc is taken when Read starts, and Ms is how long the whole Read took.
/// </summary>
internal sealed class DiskHealthReport {
    public DateTime Utc;
    public long Ms;
    public List<PhysicalDiskHealth> Disks = new List<PhysicalDiskHealth>();
}

/// <summary>Здоровье физических накопителей: модель, шина, серийный номер и тома читаются через
/// DeviceIoControl; для NVMe — журнал здоровья протокольно-специфичным запросом. Другие шины журнала
/// не дают, и их состояние нормой не считается.</summary>
internal static class DiskHealthReader {
    /// <summary>IOCTL_STORAGE_QUERY_PROPERTY: StorageDeviceProperty(0), PropertyStandardQuery(0).</summary>
    private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
    /// <summary>IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS — связка тома с номерами дисков.</summary>
    private const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;
    private const uint FILE_SHARE_READ_WRITE = 3;
    private const uint OPEN_EXISTING = 3;
    public const int BusNvme = 17; // BusTypeNvme
    public const int BusUsb = 7;
    /// <summary>
    /// Caps both the drive numbers probed by Read and the extents counted per volume in VolumeMap.
    /// </summary>
    private const int MaxDisks = 16;

    private static readonly object gate = new object();
    /// <summary>
    /// Maps a disk Key to its first-seen media error count and error log entry count. It is shared
    /// by all Read calls and is only touched inside lock(gate).
    /// </summary>
    private static readonly Dictionary<string, ulong[]> baseline = new Dictionary<string, ulong[]>(StringComparer.Ordinal);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
        IntPtr sa, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[] inBuf, int inLen,
        byte[] outBuf, int outLen, out int returned, IntPtr overlapped);
    [DllImport("kernel32.dll")] private static extern uint GetLogicalDrives();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetDriveTypeW(string root);

    /// <summary>
    /// Maps the descriptor's bus type code to a label. Any unlisted non-negative code becomes "шина
    /// N", and a negative code (not read) becomes "?".
    /// </summary>
    public static string BusName(int t) {
        switch (t) {
            case BusNvme: return "NVMe";
            case 11: return "SATA";
            case 3: return "ATA";
            case BusUsb: return "USB";
            case 1: return "SCSI";
            case 10: return "SAS";
            case 8: return "RAID";
            case 9: return "iSCSI";
            case 12: return "SD";
            case 13: return "MMC";
            case 14:
            case 15: return "виртуальный";
            case 18: return "SCM";
            case 19: return "UFS";
            default: return t >= 0 ? "шина " + t.ToString(CultureInfo.InvariantCulture) : "?";
        }
    }
    /// <summary>Почему журнала здоровья нет — пояснение по типу шины.</summary>
    public static string UnreadableText(int bus) {
        if (bus == 12 || bus == 13) return "у карты памяти журнала здоровья нет";
        if (bus == 14 || bus == 15) return "у виртуального диска журнала здоровья нет";
        if (bus == BusUsb) return "здоровье не читается без прав администратора (USB-переходник может не передать журнал и с правами)";
        return "здоровье не читается без прав администратора (" + BusName(bus) + ")";
    }

    // ——— вердикт ——————---------

    /// <summary>0 норма · 1 внимание · 2 опасно · -1 нет прочитанного журнала. «Опасно» — критическое
    /// предупреждение или запас ниже порога; «Внимание» — рост ошибок носителя/журнала или 70 °C и выше.</summary>
    public static int Severity(NvmeHealth h, long mediaDelta, long errorLogDelta) {
        // A missing log gives -1, so an unread drive is never reported as normal.
        if (h == null) return -1;
        // Danger is checked before attention, so a hot drive with a critical warning still gets 2.
        // Spare equal to the threshold is not below it; 5 against 10 is.
        if (h.CriticalWarning != 0 || h.SparePct < h.SpareThresholdPct) return 2;
        // A NaN temperature never triggers attention. The limit is inclusive: 70 °C gives 1, and
        // 69 °C alone gives 0.
        if (mediaDelta > 0 || errorLogDelta > 0 || (!double.IsNaN(h.TempC) && h.TempC >= 70)) return 1;
        return 0;
    }

    /// <summary>Пояснение вердикта для диалога.</summary>
    public static string Verdict(PhysicalDiskHealth d) {
        NvmeHealth h = d.Health;
        // Without a log, the bus explanation takes precedence over the error text, and both take
        // precedence over the default.
        if (h == null) return d.Unreadable.Length > 0 ? d.Unreadable : (d.Error.Length > 0 ? d.Error : "журнал здоровья ещё не прочитан");
        var problems = new List<string>();
        if (h.CriticalWarning != 0) problems.Add("критическое предупреждение: " + NvmeHealth.WarningText(h.CriticalWarning));
        if (h.SparePct < h.SpareThresholdPct) problems.Add(string.Format(CultureInfo.InvariantCulture,
            "запас ячеек {0}% ниже порога {1}%", h.SparePct, h.SpareThresholdPct));
        if (d.MediaDelta > 0) problems.Add("ошибки носителя +" + d.MediaDelta.ToString(CultureInfo.InvariantCulture));
        if (d.ErrorLogDelta > 0) problems.Add("журнал ошибок +" + d.ErrorLogDelta.ToString(CultureInfo.InvariantCulture));
        if (!double.IsNaN(h.TempC) && h.TempC >= 70) problems.Add(h.TempC.ToString("0", CultureInfo.InvariantCulture) + " °C");
        // The prefix follows Severity, while the listed problems follow the same checks. For
        // example, a healthy log with MediaDelta 3 yields "внимание — ошибки носителя +3".
        int sev = d.Severity;
        if (sev >= 2) return "опасно — " + string.Join(", ", problems);
        if (sev == 1) return "внимание — " + string.Join(", ", problems);
        return "норма";
    }

    // ——— чтение ————-——

    /// <summary>Считать все доступные диски: серийный номер, шину, модель и тома, для NVMe — журнал здоровья.
    /// Диск, журнал которого сейчас не прочитался, получает показания того же накопителя из прошлого замера.</summary>
    public static DiskHealthReport Read(DiskHealthReport previous) {
        var sw = Stopwatch.StartNew();
        var report = new DiskHealthReport { Utc = DateTime.UtcNow };
        // The letter map is built once per Read, before any drive is opened.
        Dictionary<int, List<string>> volumes = VolumeMap();

        for (int n = 0; n < MaxDisks; n++) {
            SafeFileHandle h = null;
            try {
                // Desired access 0 asks for no read or write rights; the handle is only used for
                // DeviceIoControl queries.
                h = CreateFileW(@"\\.\PhysicalDrive" + n.ToString(CultureInfo.InvariantCulture),
                                0, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                if (h.IsInvalid) {
                    int err = Marshal.GetLastWin32Error();
                    // Win32 errors 2 and 3 mean no drive has this number, so gaps in numbering are
                    // skipped silently. Any other error is still reported as a disk with Error and
                    // key #n.
                    if (err == 2 || err == 3) continue; // диска с таким номером нет
                    report.Disks.Add(new PhysicalDiskHealth { Number = n, Error = "диск не открывается: код " + err, Key = "#" + n });
                    continue;
                }
                var d = new PhysicalDiskHealth { Number = n };
                string serial;
                Describe(h, d, out serial);
                // Key is built after Describe because the model and serial come from it.
                d.Key = d.Model + "|" + (serial.Length > 0 ? serial : "#" + n);
                List<string> letters;
                if (volumes.TryGetValue(n, out letters)) d.Volumes = letters;
                // NVMe drives read the log. Other drives with a known bus get an explanation
                // instead, and a drive whose bus type was never read gets an Error.
                if (d.BusType == BusNvme) ReadNvme(h, d);
                else if (d.BusType >= 0) d.Unreadable = UnreadableText(d.BusType);
                else d.Error = "шина диска не определилась";
                report.Disks.Add(d);
            } finally { if (h != null) h.Dispose(); }
        }
        // диск с ошибкой чтения, тот же накопитель прочитан в прошлом замере —
        // переносим прошлый журнал и приращения и помечаем как перенесённые.
        if (previous != null) foreach (var d in report.Disks.Where(x => x.Health == null && x.Error.Length > 0)) {
            PhysicalDiskHealth prev = previous.Disks.FirstOrDefault(x => x.Key == d.Key && x.Health != null);
            if (prev == null) continue;
            d.Health = prev.Health; d.MediaDelta = prev.MediaDelta; d.ErrorLogDelta = prev.ErrorLogDelta;
            d.Carried = true;
        }
        report.Ms = sw.ElapsedMilliseconds;
        return report;
    }

    /// <summary>
    /// Sends a zeroed 12-byte query and reads the device descriptor. If the call fails or returns
    /// fewer than 32 bytes, BusType stays -1, serial stays empty and the model falls back to "диск
    /// N".
    /// </summary>
    private static void Describe(SafeFileHandle h, PhysicalDiskHealth d, out string serial) {
        int ret; serial = "";
        byte[] q = new byte[12], buf = new byte[1024];
        if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, q, q.Length, buf, buf.Length, out ret, IntPtr.Zero) || ret < 32) {
            d.Model = "диск " + d.Number.ToString(CultureInfo.InvariantCulture);
            return;
        }
        // Reads a NUL-terminated ASCII string starting at an offset within the returned bytes.
        // Offset 0 or an offset at or past ret means the field is absent and returns "".
        Func<int, string> str = (off) => {
            if (off <= 0 || off >= ret) return "";
            int e = off; while (e < ret && buf[e] != 0) e++;
            return Encoding.ASCII.GetString(buf, off, e - off).Trim();
        };
        // The descriptor holds the string offsets for vendor, product and serial at bytes 12, 16
        // and 24, and the bus type at byte 28.
        string vendor = str(BitConverter.ToInt32(buf, 12)), product = str(BitConverter.ToInt32(buf, 16));
        serial = str(BitConverter.ToInt32(buf, 24));
        d.BusType = BitConverter.ToInt32(buf, 28);
        // Runs of whitespace collapse to one space, so padded vendor and product strings join
        // cleanly. If both are empty, the "диск N" fallback is used.
        string model = System.Text.RegularExpressions.Regex.Replace((vendor + " " + product).Trim(), @"\s+", " ");
        d.Model = model.Length > 0 ? model : "диск " + d.Number.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Журнал здоровья NVMe одним запросом: STORAGE_PROPERTY_QUERY с протокольно-специфичными
    /// данными (8 + 40 байт) и место под 512-байтный журнал — всего 560 байт.</summary>
    private static void ReadNvme(SafeFileHandle h, PhysicalDiskHealth d) {
        // The buffer is 48 bytes of query header and protocol-specific data, followed by room for
        // the 512-byte log.
        byte[] buf = new byte[48 + 512];
        BitConverter.GetBytes(50).CopyTo(buf, 0);                  // PropertyId = StorageDeviceProtocolSpecificProperty
        BitConverter.GetBytes(0).CopyTo(buf, 4);                   // QueryType = PropertyStandardQuery
        BitConverter.GetBytes(3).CopyTo(buf, 8);                   // SPSD.ProtocolType = ProtocolTypeNvme
        BitConverter.GetBytes(2).CopyTo(buf, 12);                  // SPSD.DataType = NVMeDataTypeLogPage
        BitConverter.GetBytes(2).CopyTo(buf, 16);                  // SPSD.ProtocolDataRequestValue = журнал здоровья (02h)
        BitConverter.GetBytes(40).CopyTo(buf, 24);                 // SPSD.ProtocolDataOffset
        BitConverter.GetBytes(512).CopyTo(buf, 28);                // SPSD.ProtocolDataLength
        int ret;
        // The same buffer serves as input and output, so a successful reply overwrites the request
        // header in place.
        if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, buf, buf.Length, buf, buf.Length, out ret, IntPtr.Zero)) {
            d.Error = "журнал здоровья не прочитан: код " + Marshal.GetLastWin32Error();
            return;
        }
        // A reply that leaves the request header untouched or returns too few bytes yields null
        // here rather than a log of zeros.
        byte[] log = NvmeLogFrom(buf, ret);
        if (log == null) {
            d.Error = "журнал здоровья не прочитан: диск вернул неполный ответ";
            return;
        }
        d.Health = NvmeHealth.Parse(log);
        // первый замер накопителя задаёт базу счётчиков ошибок; если счётчики стали меньше базы,
        // база задаётся заново. Приращение считается от базы.
        lock (gate) {
            ulong[] bl;
            // A counter smaller than its baseline, for example after a reset, re-bases both
            // counters together. This keeps the subtractions below from wrapping.
            if (!baseline.TryGetValue(d.Key, out bl) || d.Health.MediaErrors < bl[0] || d.Health.ErrorLogEntries < bl[1])
                baseline[d.Key] = bl = new ulong[] { d.Health.MediaErrors, d.Health.ErrorLogEntries };
            // For example, with a baseline of 2981 and a current count of 2984, MediaDelta is 3.
            // On the first reading both deltas are 0.
            d.MediaDelta = (long)(d.Health.MediaErrors - bl[0]);
            d.ErrorLogDelta = (long)(d.Health.ErrorLogEntries - bl[1]);
        }
    }

    /// <summary>Журнал из ответа STORAGE_PROTOCOL_DATA_DESCRIPTOR: Version и Size равны 48, смещение данных
    /// не меньше 40, длина не меньше 512, и журнал целиком помещается в возвращённые байты. Нетронутый
    /// заголовок запроса ответом не считается.</summary>
    internal static byte[] NvmeLogFrom(byte[] b, int ret) {
        if (b == null || ret < 48 || ret > b.Length) return null;
        // A reply has Version and Size both 48. The request ReadNvme writes holds 50 and 0 in
        // those slots, so an unanswered buffer fails here.
        if (BitConverter.ToInt32(b, 0) != 48 || BitConverter.ToInt32(b, 4) != 48) return null;
        // The data offset counts from the protocol-specific block at byte 8. With offset 40, the
        // log starts at byte 48 and ret must be at least 560.
        long off = BitConverter.ToUInt32(b, 24), len = BitConverter.ToUInt32(b, 28);
        if (off < 40 || len < 512) return null;
        long end = 8 + off;
        if (end + 512 > ret) return null;
        var log = new byte[512];
        // Only the first 512 bytes are copied, even when len is larger.
        Array.Copy(b, (int)end, log, 0, 512);
        return log;
    }

    /// <summary>Сводка карточки по дискам (вердикт, свежесть замера): самый тревожный диск решает.
    /// Если тревоги нет, но хоть один замер не свежий — «застыло», а не «Норма».</summary>
    internal static string CardVerdict(IList<KeyValuePair<int, bool>> disks, out int level) {
        // A null or empty list gives a null text and level -1.
        level = -1;
        if (disks == null || disks.Count == 0) return null;
        // Key is a disk's severity and Value whether its reading is fresh. Alarms win even when
        // stale, and stale data only downgrades a result that would otherwise be normal.
        int worst = disks.Max(x => x.Key);
        if (worst >= 2) { level = 2; return "Опасно"; }
        if (worst == 1) { level = 1; return "Внимание"; }
        // Any stale disk turns a would-be normal result into "застыло" with level -2.
        if (disks.Any(x => !x.Value)) { level = -2; return "застыло"; }
        level = 0; return "Норма";
    }

    // ——— диск → тома (IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS) ——————--

    private static Dictionary<int, List<string>> VolumeMap() {
        var map = new Dictionary<int, List<string>>();
        uint mask = GetLogicalDrives();
        for (int i = 0; i < 26; i++) {
            // Bit i of the mask stands for letter 'A' + i.
            if ((mask & (1u << i)) == 0) continue;
            string letter = ((char)('A' + i)) + ":";
            uint type = GetDriveTypeW(letter + "\\");
            if (!(type == 2 || type == 3 || type == 6)) continue; // съёмные, фиксированные, RAM-диски
            SafeFileHandle h = null;
            try {
                h = CreateFileW(@"\\.\" + letter, 0, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                if (h.IsInvalid) continue;
                // The 392 bytes hold an 8-byte header plus 16 extents of 24 bytes each (8 + 16 ×
                // 24 = 392).
                var out_ = new byte[392];
                int ret;
                if (!DeviceIoControl(h, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, null, 0, out_, out_.Length, out ret, IntPtr.Zero) || ret < 8) continue;
                int count = Math.Min(MaxDisks, BitConverter.ToInt32(out_, 0));
                // Each extent is 24 bytes, with the disk number first. The loop stops at the
                // declared count, MaxDisks or the returned bytes, whichever comes first.
                for (int j = 0; j < count && 8 + j * 24 + 4 <= ret; j++) {
                    int disk = BitConverter.ToInt32(out_, 8 + j * 24);
                    List<string> list;
                    if (!map.TryGetValue(disk, out list)) map[disk] = list = new List<string>();
                    // A volume with several extents on one disk is listed once, and a volume
                    // spanning disks appears under each of them.
                    if (!list.Contains(letter)) list.Add(letter);
                }
            } finally { if (h != null) h.Dispose(); }
        }
        return map;
    }

    // ——— самопроверка: разбор журнала по смещениям, вердикт, разбор ответа --------

    /// <summary>Самопроверки: разбор журнала по известному образцу, вердикт, отказ от неполного ответа
    /// и сводка карточки.</summary>
    public static void SelfChecks(Action<string, bool> check) {
        // образец 512-байтного журнала здоровья NVMe
        var log = new byte[512];
        // Bit 2 makes Severity return 2 and puts the reliability phrase into Verdict.
        log[0] = 0x04;                            // критическое предупреждение: бит 2
        BitConverter.GetBytes((ushort)314).CopyTo(log, 1);   // 314 К = 41 °C
        log[3] = 95; log[4] = 10; log[5] = 17;    // запас 95, порог 10, использован 17
        // 2,000,000 and 3,000,000 units become 1.024 TB and 1.536 TB through ReadTB and WrittenTB.
        BitConverter.GetBytes(2000000UL).CopyTo(log, 32);    // считано, единицы по 512 000 байт
        BitConverter.GetBytes(3000000UL).CopyTo(log, 48);    // записано
        BitConverter.GetBytes(1234UL).CopyTo(log, 112);      // циклы питания
        BitConverter.GetBytes(20059UL).CopyTo(log, 128);     // часы работы
        BitConverter.GetBytes(68UL).CopyTo(log, 144);        // аварийные выключения питания
        BitConverter.GetBytes(2981UL).CopyTo(log, 160);      // ошибки носителя
        BitConverter.GetBytes(2990UL).CopyTo(log, 176);      // записи журнала ошибок
        BitConverter.GetBytes(15u).CopyTo(log, 192);         // 15 минут выше предупредительной температуры
        BitConverter.GetBytes(2u).CopyTo(log, 196);          // 2 минуты выше критической температуры
        NvmeHealth h = NvmeHealth.Parse(log);
        bool shortBufferRejected = false;
        // Confirms that a 100-byte buffer throws and that a log with zero temperature bytes yields
        // NaN.
        try { NvmeHealth.Parse(new byte[100]); } catch (ArgumentException) { shortBufferRejected = true; }
        check("диски: журнал здоровья NVMe разбирается по смещениям (0 crit, 1–2 °K, 3 запас, 4 порог, 5 износ, 32/48 данные, 112 циклы, 128 часы, 144 аварийные выключения, 160 ошибки носителя, 176 журнал, 192/196 минуты)",
            h.CriticalWarning == 0x04 && h.TempC == 41 && h.SparePct == 95 && h.SpareThresholdPct == 10 && h.UsedPct == 17
            && Math.Abs(h.ReadTB - 1.024) < 1e-9 && Math.Abs(h.WrittenTB - 1.536) < 1e-9
            && h.PowerCycles == 1234 && h.PowerOnHours == 20059 && h.UnsafeShutdowns == 68
            && h.MediaErrors == 2981 && h.ErrorLogEntries == 2990 && h.WarnTempMinutes == 15 && h.CritTempMinutes == 2
            && shortBufferRejected && double.IsNaN(NvmeHealth.Parse(new byte[512]).TempC));
        // вердикт: здоровый, малый запас, горячий, рост ошибок носителя
        var healthy = NvmeHealth.Parse(new byte[512]); healthy.SparePct = 95; healthy.SpareThresholdPct = 10; healthy.TempC = 35;
        // Low spare (5 below 10) gives 2, hot (72 °C) gives 1, and healthy gives 0, or 1 once
        // either delta is positive.
        var lowSpare = NvmeHealth.Parse(new byte[512]); lowSpare.SparePct = 5; lowSpare.SpareThresholdPct = 10;
        var hot = NvmeHealth.Parse(new byte[512]); hot.SparePct = 100; hot.SpareThresholdPct = 10; hot.TempC = 72;
        var mediaErr = new PhysicalDiskHealth { Health = healthy, MediaDelta = 3 };
        check("диски: вердикт — критическое предупреждение или запас ниже порога — «Опасно», рост ошибок носителя/журнала — «Внимание», журнала нет — не «норма»",
            Severity(h, 0, 0) == 2
            && Severity(lowSpare, 0, 0) == 2
            && Severity(healthy, 0, 0) == 0 && Severity(healthy, 1, 0) == 1 && Severity(healthy, 0, 2) == 1
            && Severity(hot, 0, 0) == 1 && Severity(null, 0, 0) == -1
            && Verdict(mediaErr).StartsWith("внимание — ошибки носителя +3", StringComparison.Ordinal)
            && Verdict(new PhysicalDiskHealth { Health = h }).Contains("надёжность снижена")
            && Verdict(new PhysicalDiskHealth { BusType = 11, Unreadable = UnreadableText(11) }) == "здоровье не читается без прав администратора (SATA)"
            && UnreadableText(BusUsb).StartsWith("здоровье не читается без прав администратора", StringComparison.Ordinal)
            && BusName(BusNvme) == "NVMe");

        // Builds the same header ReadNvme sends. complete then stamps Version and Size 48 to
        // imitate a reply, and byte 48 is the first log byte.
        Func<byte[]> request = () => {
            var b = new byte[560];
            BitConverter.GetBytes(50).CopyTo(b, 0);
            BitConverter.GetBytes(3).CopyTo(b, 8);
            BitConverter.GetBytes(2).CopyTo(b, 12);
            BitConverter.GetBytes(2).CopyTo(b, 16);
            BitConverter.GetBytes(40).CopyTo(b, 24);
            BitConverter.GetBytes(512).CopyTo(b, 28);
            return b;
        };
        Func<byte[]> complete = () => {
            byte[] b = request();
            BitConverter.GetBytes(48).CopyTo(b, 0);
            BitConverter.GetBytes(48).CopyTo(b, 4);
            b[48] = 1;   // критическое предупреждение
            b[51] = 77;  // запас ячеек
            return b;
        };
        byte[] parsed = complete();
        byte[] payload = NvmeLogFrom(parsed, parsed.Length);
        byte[] shortReturn = complete();
        // Offset 48 puts the log end at 8 + 48 + 512 = 568, past the 560 returned bytes.
        BitConverter.GetBytes(48).CopyTo(shortReturn, 24);
        byte[] shortLength = complete();
        // A data length of 256, below 512, must be rejected.
        BitConverter.GetBytes(256).CopyTo(shortLength, 28);
        byte[] badVersion = complete();
        BitConverter.GetBytes(40).CopyTo(badVersion, 0);
        // ret of 48 or 559 is too short, because the log ends at byte 560. ret past the buffer
        // length is rejected too.
        check("диски: неполный ответ NVMe — не «норма»: короткий ret, нетронутый заголовок запроса, неверная Version/Size, смещение за пределы ответа или длина меньше 512 — отказ; полный ответ разбирается",
            payload != null && payload[0] == 1 && payload[3] == 77
            && NvmeLogFrom(parsed, 48) == null && NvmeLogFrom(parsed, 559) == null
            && NvmeLogFrom(request(), 560) == null && NvmeLogFrom(badVersion, badVersion.Length) == null
            && NvmeLogFrom(shortReturn, shortReturn.Length) == null
            && NvmeLogFrom(shortLength, shortLength.Length) == null
            && NvmeLogFrom(null, 0) == null && NvmeLogFrom(parsed, parsed.Length + 1) == null);
        // Each pair is a disk's severity and whether its reading is fresh, matching what
        // CardVerdict expects.
        Func<int, bool, KeyValuePair<int, bool>> card = (sev, fresh) => new KeyValuePair<int, bool>(sev, fresh);
        int staleSingleLevel, staleAlarmLevel, bothFreshLevel, staleLevel, emptyLevel;
        string staleSingle = CardVerdict(new[] { card(0, false) }, out staleSingleLevel);
        string staleAlarm = CardVerdict(new[] { card(1, false), card(0, true) }, out staleAlarmLevel);
        string bothFresh = CardVerdict(new[] { card(0, true), card(0, true) }, out bothFreshLevel);
        string stale = CardVerdict(new[] { card(0, true), card(0, false) }, out staleLevel);
        string empty = CardVerdict(new KeyValuePair<int, bool>[0], out emptyLevel);
        check("диски: застывший здоровый журнал не даёт карточке зелёную «Норма» («застыло»); застывшая тревога остаётся «Внимание»; «Норма» — только по свежим замерам",
            staleSingle == "застыло" && staleSingleLevel == -2 && staleAlarm == "Внимание" && staleAlarmLevel == 1
            && bothFresh == "Норма" && bothFreshLevel == 0 && stale == "застыло" && staleLevel == -2 && empty == null);
    }
}

}
