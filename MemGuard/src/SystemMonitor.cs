/*
 * Polls Windows for CPU, temperature, GPU, memory, disk, network, battery, platform throttling,
 * process-family and disk-health data, and writes it all into one MonitorReading that each Read
 * fills in place and returns. Open must run first: it builds three PDH counter sets, takes the
 * DXGI adapter list, opens NVML and the GPU process sampler, and stores the CPU-time baseline.
 * Each Read collects the fast counters and then runs slower tiers on their own deadlines: system
 * disk and the mid tier every 10 s, battery every 30 s, disk health every 60 s. Disk health can
 * run on a background worker and is handed back through pendingHealth. Freshness is recorded per
 * key in m.Fresh with a lifetime in seconds, and Dispose releases the counter sets and NVIDIA
 * handles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace CynoRen.MemGuard
{
    // Фоновый опрос системы. PDH-счётчики настроены один раз и живут всё время работы,
    // загрузка процессора досчитывается из времён ядра.
    internal sealed class SystemMonitor : IDisposable
    {
        /// <summary>
        /// DXGI adapters taken once in Open. It starts as an empty list so ReadGpus also works
        /// before Open, and software adapters are filtered out on every read.
        /// </summary>
        List<Dxgi.Adapter> adapters = new List<Dxgi.Adapter>();
        /// <summary>
        /// Collected once at the start of every Read, so temperature, GPU and disk activity all
        /// read from the same sample.
        /// </summary>
        Pdh pdh;                 // GPU по движку, память, диски, термозоны
        /// <summary>
        /// Collected inside ReadNetwork on every Read.
        /// </summary>
        Pdh net;
        /// <summary>
        /// Collected in Open and then only from ReadPlatform, so its rate values span the whole
        /// mid-tier interval.
        /// </summary>
        Pdh mid;                 // частота и троттлинг — раз в 10 с
        /// <summary>
        /// Set in Open when any of the perf, freq or limit counters was added, and copied into
        /// every PlatformReading.
        /// </summary>
        bool cpuCounters;        // задана ли в системе вообще %Performance
        bool zoneCounters;
        NvidiaGpu nv;
        GpuProcessSampler procs;
        /// <summary>
        /// Output of Dxgi.List, published as InventoryOk.
        /// </summary>
        bool adaptersOk;

        /// <summary>
        /// The single reading object. Every Read mutates and returns this same instance, so values
        /// from the previous step (Gpus, Battery, Health, Disks, Who data) remain available as
        /// fallbacks and stay in place when a step fails.
        /// </summary>
        readonly MonitorReading cur = new MonitorReading();
        public string CpuName = "";

        /// <summary>
        /// CPU times from the previous successful GetSystemTimes call. haveCpu records that such a
        /// baseline exists.
        /// </summary>
        long idle0, kern0, user0;
        bool haveCpu;

        /// <summary>
        /// Next-due times for the system-disk and mid tiers. Each is set to now plus its period
        /// when the tier runs.
        /// </summary>
        DateTime sysDiskDue = DateTime.MinValue;
        DateTime midDue = DateTime.MinValue;
        /// <summary>
        /// Once the value is nonzero, WmiTemperature returns NaN without querying. A value of 1
        /// selects the administrator-rights note in ReadTemperature.
        /// </summary>
        int wmiTemp;             // 0 не пробовали, 1 права, 2 сломан
        /// <summary>
        /// A null value means the lookup has not happened yet. An empty string means it ran and
        /// found no single candidate.
        /// </summary>
        string fallbackIgpuName;

        // health, раз в 60 с, фоновая работа
        DateTime slowDue = DateTime.MinValue;
        /// <summary>
        /// Job name passed to TierWorker.Start for the background health read.
        /// </summary>
        const string HealthWork = "disk-health";
        DateTime batteryDue = DateTime.MinValue;
        /// <summary>
        /// Seconds between battery reads, applied in normal and light steps alike.
        /// </summary>
        const double BatteryPeriod = 30;

        /// <summary>
        /// Kernel time reported by GetSystemTimes includes idle time, which is why CpuLoad uses
        /// kernel plus user as the total.
        /// </summary>
        [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
        /// <summary>
        /// Milliseconds since boot, used for Uptime.
        /// </summary>
        [DllImport("kernel32.dll")] static extern ulong GetTickCount64();
        /// <summary>
        /// Returns bytes free to the caller, total bytes, and total free bytes for the volume
        /// containing the given directory.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetDiskFreeSpaceExW(string dir, out ulong freeToCaller, out ulong total, out ulong totalFree);

        // Диск Windows. Для системного тома нужен только корень, именованные тома
        // остаются в ReadDiskSpace.
        internal static string WindowsRoot()
        {
            // For example, a Windows folder of C:\Windows gives C:\. Any failure or a missing root
            // gives an empty string, which callers treat as "skip".
            try
            {
                string dir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string root = Path.GetPathRoot(dir);
                return string.IsNullOrEmpty(root) ? "" : root;
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Reports total free bytes rather than the caller's free bytes. Any failure returns
        /// without touching m, so the previous system-disk figures and their freshness entry
        /// remain.
        /// </summary>
        void ReadSystemDisk(MonitorReading m, DateTime now)
        {
            string root = WindowsRoot();
            if (root.Length == 0) return;
            try
            {
                ulong free, total, totalFree;
                // A zero total is treated like a failed call, so a volume reporting no size is
                // never published.
                if (!GetDiskFreeSpaceExW(root, out free, out total, out totalFree) || total == 0) return;
                m.SystemRoot = root;
                m.SystemTotalBytes = total;
                m.SystemFreeBytes = totalFree;
                m.Fresh.Ok("sysdisk", 10, now);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Empty when NVML was never opened.
        /// </summary>
        public string NvidiaReason { get { return nv != null ? nv.Reason : ""; } }

        /// <summary>
        /// The busy share of CPU time between two samples. For example, kernel +1000, user +500 and
        /// idle +600 give total 1500 and busy 900, which is 60%. The result is NaN when no time
        /// elapsed or idle went backwards, and is otherwise clamped to 0..100.
        /// </summary>
        public static double CpuLoad(long idleA, long kernelA, long userA, long idleB, long kernelB, long userB)
        {
            long total = (kernelB - kernelA) + (userB - userA);
            long idle = idleB - idleA;
            if (total <= 0 || idle < 0) return double.NaN;
            return Math.Max(0, Math.Min(100, 100.0 * (total - idle) / total));
        }

        /// <summary>
        /// Converts tenths of kelvin to Celsius. For example, 3100 is 310.0 K, about 36.85 °C
        /// before rounding to one decimal. Results outside 5..130 °C are treated as bogus and
        /// return NaN (0 would give -273.15).
        /// </summary>
        public static double TenthsKelvinToC(double tenths)
        {
            double c = tenths / 10.0 - 273.15;
            return (c >= 5 && c <= 130) ? Math.Round(c, 1) : double.NaN;
        }

        /// <summary>
        /// Comparisons are strict, so a value equal to a threshold stays at the lower level. With
        /// warn 80 and danger 90: 85 gives 1, 90 gives 1, 91 gives 2, and NaN gives -1.
        /// </summary>
        public static int Severity(double v, double warn, double danger)
        {
            if (double.IsNaN(v)) return -1;
            return v > danger ? 2 : v > warn ? 1 : 0;
        }

        /// <summary>
        /// Inverted scale for free space: below 5% gives 2, below 10% gives 1. Exactly 5 gives 1
        /// and exactly 10 gives 0.
        /// </summary>
        public static int FreeSeverity(double freePct)
        {
            if (double.IsNaN(freePct)) return -1;
            return freePct < 5 ? 2 : freePct < 10 ? 1 : 0;
        }

        /// <summary>
        /// Each PDH set is collected right after its counters are added. Rate counters such as
        /// Bytes Received/sec need a previous sample, and this Collect gives the first Read one to
        /// compare against.
        /// </summary>
        public void Open()
        {
            DateTime now = DateTime.UtcNow;
            CpuName = ReadCpuName();
            cur.CpuName = CpuName;
            cur.Threads = Environment.ProcessorCount;
            cur.Fresh.Resume(now);
            pdh = new Pdh();
            // GPU сводится по LUID экземпляра — 26 символов начиная с «luid_», иначе две
            // видеокарты схлопываются в одну запись.
            pdh.Add("gpu3d", @"\GPU Engine(*engtype_3D)\Utilization Percentage");
            pdh.Add("gpushared", @"\GPU Adapter Memory(*)\Shared Usage");
            pdh.Add("gpudedicated", @"\GPU Adapter Memory(*)\Dedicated Usage");
            pdh.Add("disk", @"\PhysicalDisk(*)\% Idle Time");
            pdh.Add("thermalHp", @"\Thermal Zone Information(*)\High Precision Temperature");
            pdh.Add("thermalK", @"\Thermal Zone Information(*)\Temperature");
            pdh.Collect();

            net = new Pdh();
            net.Add("rx", @"\Network Interface(*)\Bytes Received/sec");
            net.Add("tx", @"\Network Interface(*)\Bytes Sent/sec");
            net.Collect();

            mid = new Pdh();
            // Only the perf, freq and limit results decide cpuCounters. The flags counter is added
            // regardless.
            bool a = mid.Add("perf", @"\Processor Information(_Total)\% Processor Performance");
            bool b = mid.Add("freq", @"\Processor Information(_Total)\Processor Frequency");
            bool c = mid.Add("limit", @"\Processor Information(_Total)\% Performance Limit");
            mid.Add("flags", @"\Processor Information(_Total)\Performance Limit Flags");
            bool d = mid.Add("passive", @"\Thermal Zone Information(*)\% Passive Limit");
            bool e = mid.Add("reasons", @"\Thermal Zone Information(*)\Throttle Reasons");
            // Availability is published even when every value is later missing, so a consumer can
            // tell "no counter" from "no reading yet".
            cpuCounters = a || b || c;
            zoneCounters = d || e;
            mid.Collect();
            // A Platform with only the availability flags, so readers have one before the first
            // mid tier runs.
            cur.Platform = new PlatformReading { CpuCounters = cpuCounters, ZoneCounters = zoneCounters };

            // The inventory excludes software adapters, the same filter ReadGpus applies.
            adapters = Dxgi.List(out adaptersOk);
            cur.InventoryKnown = true;
            cur.InventoryOk = adaptersOk;   // выключен DXGI не значит, что нечего обойти
            cur.Inventory = adapters.Where(x => !x.Software).ToList();
            // NVML is opened here, and the process sampler receives the NVIDIA handle so it can
            // read per-process NVML data.
            nv = NvidiaGpu.Open("nvml.dll");
            procs = GpuProcessSampler.Open(nv);

            // If this call fails, haveCpu stays false and the first successful ReadCpu only sets
            // the baseline.
            haveCpu = GetSystemTimes(out idle0, out kern0, out user0);
            // The health key is marked fresh for 60 s before any report exists.
            cur.Fresh.Ok("health", 60, now);
        }

        /// <summary>
        /// Reads the processor name string of CPU 0 and collapses runs of whitespace into single
        /// spaces, so two spaces become one. A missing key, a missing value or any exception gives
        /// an empty string.
        /// </summary>
        static string ReadCpuName()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    object v = k == null ? null : k.GetValue("ProcessorNameString");
                    return v == null ? "" : Regex.Replace(v.ToString(), @"\s+", " ").Trim();
                }
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Plain Read is asynchronous for disk health and runs all tiers.
        /// </summary>
        public MonitorReading Read() { return Read(false, false); }
        public MonitorReading Read(bool sync) { return Read(sync, false); }

        // Облегчённый шаг батареи: наличие переносится из предыдущего снимка,
        // износ держится из него же, пока новый не прочитан.
        internal static BatterySnapshot LightStep(BatterySnapshot fresh, BatterySnapshot previous)
        {
            // Presence is carried first, so the battery check below sees the settled
            // SystemHasBattery value.
            fresh = CarryPresence(fresh, previous);
            if (previous == null || !fresh.SystemHasBattery) return fresh;
            // If TileWear finds no wear in the previous snapshot, its own carried value is kept,
            // so the figure survives across any number of consecutive light steps.
            double? carried = BatteryText.TileWear(previous);
            fresh.CarriedWearPct = carried.HasValue ? carried : previous.CarriedWearPct;
            return fresh;
        }

        // Неизвестное наличие батареи не переписывает уже определившееся.
        internal static BatterySnapshot CarryPresence(BatterySnapshot fresh, BatterySnapshot previous)
        {
            if (fresh.PresenceUnknown && previous != null && !previous.PresenceUnknown)
            {
                fresh.SystemHasBattery = previous.SystemHasBattery;
                fresh.PresenceUnknown = false;
            }
            return fresh;
        }

        /// <summary>
        /// With sync set, disk health is read on the calling thread. With light set, the mid and
        /// slow tiers are skipped and battery uses the cheaper ReadPower plus LightStep.
        /// </summary>
        public MonitorReading Read(bool sync, bool light)
        {
            Stopwatch sw = Stopwatch.StartNew();
            DateTime now = DateTime.UtcNow;
            // m is the shared cur instance, so anything a step leaves untouched keeps its previous
            // value.
            MonitorReading m = cur;
            m.Utc = now;
            // This Collect must come before ReadTemperature, ReadGpus and ReadDiskActivity, which
            // all read values from this sample.
            if (pdh != null) pdh.Collect();
            ReadCpu(m, now);
            ReadTemperature(m, now);
            ReadGpus(m, now);
            // A failing probe leaves the previous Mem and MemOk as they were, and no freshness is
            // recorded.
            try { m.Mem = Probe.Take(); m.MemOk = true; m.Fresh.Ok("mem", 2, now); } catch (Exception) { }
            ReadDiskActivity(m, now);
            ReadNetwork(m, now);
            // The system disk is read every 10 s in light steps too.
            if (Tiers.Due(sysDiskDue, now)) { sysDiskDue = now.AddSeconds(10); ReadSystemDisk(m, now); }
            m.Uptime = TimeSpan.FromMilliseconds(GetTickCount64());
            if (Tiers.Due(batteryDue, now))
            {
                // The deadline advances before the read, so a throwing reader waits the full
                // period before the next attempt.
                batteryDue = now.AddSeconds(BatteryPeriod);
                // The previous m.Battery supplies carried presence and wear, and an exception
                // leaves it unchanged.
                try { m.Battery = light ? LightStep(BatteryReader.ReadPower(), m.Battery) : CarryPresence(BatteryReader.Read(), m.Battery); }
                catch (Exception) { }
            }
            // Средний слот, раз в 10 с. Облегчённый шаг его пропускает.
            if (!light && Tiers.Due(midDue, now))
            {
                // Inside this block, mid names this stopwatch. ReadPlatform still uses the Pdh
                // field.
                Stopwatch mid = Stopwatch.StartNew();
                midDue = now.AddSeconds(10);
                // The order matters: ReadGpuProcesses uses m.Gpus built by ReadGpus earlier in
                // this call, and ReadWho uses the m.Mem taken above.
                ReadDiskSpace(m, now);
                ReadPlatform(m, now);
                ReadGpuProcesses(m, now);
                ReadWho(m);
                m.MidMs = mid.ElapsedMilliseconds;
            }
            if (!light && Tiers.Due(slowDue, now))
            {
                // The current report is captured before starting the read, so the reader,
                // including the background lambda, gets the report as it was at start time.
                DiskHealthReport prev = m.Health;
                if (sync)
                {
                    Interlocked.Exchange(ref pendingHealth, DiskHealthReader.Read(prev));
                    // In the background case the deadline moves only when TierWorker.Start returns
                    // true. Otherwise it stays, and the next non-light Read tries again.
                    slowDue = now.AddSeconds(60);
                }
                else if (TierWorker.Start(HealthWork, () => { Interlocked.Exchange(ref pendingHealth, DiskHealthReader.Read(prev)); }))
                {
                    slowDue = now.AddSeconds(60);
                }
            }
            // Runs on every call, light ones included, so a report finished by the worker is
            // picked up by whatever Read comes next.
            TakeHealth(m);
            m.ReadMs = sw.ElapsedMilliseconds;
            return m;
        }

        /// <summary>
        /// Hand-off slot between the health reader and TakeHealth. Writers exchange a report in,
        /// TakeHealth exchanges null in, so each report is applied once.
        /// </summary>
        DiskHealthReport pendingHealth;
        /// <summary>
        /// True while a finished report waits to be taken by the next Read.
        /// </summary>
        public bool HealthReady { get { return Volatile.Read(ref pendingHealth) != null; } }

        /// <summary>
        /// Freshness uses the report's own Utc, not the current time. Per-disk keys are renewed
        /// only for disks that have Health and are not Carried. The plain "health" key has no
        /// colon, so the prefix cleanup never removes it.
        /// </summary>
        void TakeHealth(MonitorReading m)
        {
            DiskHealthReport fresh = Interlocked.Exchange(ref pendingHealth, null);
            if (fresh == null) return;
            m.Health = fresh;
            m.Fresh.Ok("health", 60, fresh.Utc);
            foreach (PhysicalDiskHealth d in fresh.Disks)
                if (d.Health != null && !d.Carried) m.Fresh.Ok("health:" + d.Key, 60, fresh.Utc);
            // Точки исчезнувших дисков удаляются.
            HashSet<string> keys = new HashSet<string>(fresh.Disks.Select(d => "health:" + d.Key), StringComparer.Ordinal);
            // The kept set covers all disks in the report, carried ones included, so their older
            // entries stay until those disks leave the report.
            m.Fresh.Forget(k => k.StartsWith("health:", StringComparison.Ordinal) && !keys.Contains(k));
        }

        /// <summary>
        /// The first successful call only stores a baseline. Later calls compare against the
        /// previous sample, and the baseline moves forward even when the load comes out NaN.
        /// </summary>
        void ReadCpu(MonitorReading m, DateTime now)
        {
            long idle, kern, user;
            if (!GetSystemTimes(out idle, out kern, out user)) return;
            if (haveCpu)
            {
                double v = CpuLoad(idle0, kern0, user0, idle, kern, user);
                if (!double.IsNaN(v)) { m.CpuPct = v; m.Fresh.Ok("cpu", 2, now); }
            }
            idle0 = idle; kern0 = kern; user0 = user; haveCpu = true;
        }

        // Термосенсоров на тонком ноутбуке часто несколько, берётся самый горячий,
        // по нему дросселят.
        void ReadTemperature(MonitorReading m, DateTime now)
        {
            Dictionary<string, double> vals = pdh == null ? new Dictionary<string, double>() : pdh.Values("thermalHp");
            double best = double.NaN;
            foreach (double raw in vals.Values)
            {
                double c = TenthsKelvinToC(raw);
                if (!double.IsNaN(c)) { if (double.IsNaN(best) || c > best) best = c; }
            }
            // Без High Precision берётся обычная Temperature в кельвинах.
            if (double.IsNaN(best) && pdh != null)
            {
                foreach (double raw in pdh.Values("thermalK").Values)
                {
                    // Plain Temperature is in whole kelvin, so 310 becomes 3100 before conversion.
                    double c = TenthsKelvinToC(raw * 10.0);
                    if (!double.IsNaN(c)) { if (double.IsNaN(best) || c > best) best = c; }
                }
            }
            if (double.IsNaN(best)) best = WmiTemperature();
            if (!double.IsNaN(best))
            {
                m.CpuTempC = best; m.CpuTempNote = "";
                m.Fresh.Ok("cputemp", 2, now);
                return;
            }
            // Без администратора WMI MSAcpi_ThermalZoneTemperature не отдаёт датчик.
            if (!m.Fresh.Known("cputemp"))
                m.CpuTempNote = wmiTemp == 1
                    ? "Температура: нужны права администратора"
                    : "Температура: датчик Windows не сообщает";
        }

        // Последняя попытка: WMI MSAcpi_ThermalZoneTemperature, спрашивается до первой неудачи.
        double WmiTemperature()
        {
            if (wmiTemp != 0) return double.NaN;
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"root\WMI",
                       "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
                {
                    double best = double.NaN;
                    foreach (ManagementObject o in s.Get())
                        using (o)
                        {
                            double c = TenthsKelvinToC(Convert.ToDouble(o["CurrentTemperature"], CultureInfo.InvariantCulture));
                            if (!double.IsNaN(c)) { if (double.IsNaN(best) || c > best) best = c; }
                        }
                    // An empty result or out-of-range values count as broken.
                    if (double.IsNaN(best)) wmiTemp = 2;   // годных показаний нет, дальше не спрашивать
                    return best;
                }
            }
            catch (ManagementException mx) { wmiTemp = mx.ErrorCode == ManagementStatus.AccessDenied ? 1 : 2; return double.NaN; }
            catch (UnauthorizedAccessException) { wmiTemp = 1; return double.NaN; }
            catch (Exception) { wmiTemp = 2; return double.NaN; }
        }

        /// <summary>
        /// For example, "pid_1234_luid_0x00000000_0x0000ABCD_phys_0_eng_0_engtype_3D" gives
        /// "luid_0x00000000_0x0000ABCD", which is 5+10+1+10 = 26 characters. An instance that is
        /// too short or has no luid_ gives null.
        /// </summary>
        static string LuidOf(string instance)
        {
            int i = instance.IndexOf("luid_", StringComparison.OrdinalIgnoreCase);
            return i >= 0 && instance.Length >= i + 26 ? instance.Substring(i, 26) : null;
        }

        /// <summary>
        /// Sums every instance sharing a LUID, with case-insensitive keys. For example, two
        /// processes on one adapter's 3D engine at 30 and 25 give 55. Instances without a LUID are
        /// dropped, and callers cap the sum at 100.
        /// </summary>
        static Dictionary<string, double> ByLuid(Dictionary<string, double> values)
        {
            Dictionary<string, double> byLuid = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, double> kv in values)
            {
                string luid = LuidOf(kv.Key);
                if (luid == null) continue;
                double old;
                byLuid[luid] = byLuid.TryGetValue(luid, out old) ? old + kv.Value : kv.Value;
            }
            return byLuid;
        }

        /// <summary>
        /// Builds the GPU list: one entry per hardware DXGI adapter, NVIDIA adapters replaced by
        /// NVML readings when NVML returns any, a fallback built from memory counters when DXGI
        /// gave nothing, NVIDIA sorted first, and empty samples filled from the previous list.
        /// </summary>
        void ReadGpus(MonitorReading m, DateTime now)
        {
            Dictionary<string, double> load = pdh == null ? new Dictionary<string, double>() : pdh.Values("gpu3d");
            // Есть ли вообще экземпляры движка 3D: без них нагрузка неизвестна, а не ноль.
            bool provider3d = load.Count > 0;
            Dictionary<string, double> byLuid = ByLuid(load);
            Dictionary<string, double> shared = pdh == null ? new Dictionary<string, double>() : ByLuid(pdh.Values("gpushared"));
            Dictionary<string, double> dedicated = pdh == null ? new Dictionary<string, double>() : ByLuid(pdh.Values("gpudedicated"));
            List<GpuReading> nvList = nv != null ? nv.Read() : new List<GpuReading>();
            List<GpuReading> gpus = new List<GpuReading>();
            bool nvidiaDone = false;
            List<Dxgi.Adapter> ada = adapters.Where(a => !a.Software).ToList();
            // 0x10DE is the PCI vendor ID of NVIDIA.
            int nvAdapters = ada.Count(a => a.Vendor == 0x10DE);
            foreach (Dxgi.Adapter ad in ada)
            {
                double pct;
                bool measured = byLuid.TryGetValue(ad.Luid, out pct);
                // A measured value is capped at 100. With 3D instances present but none for this
                // adapter, the load is 0. With no 3D instances at all, it is NaN.
                double load3 = measured ? Math.Min(100, pct) : (provider3d ? 0 : double.NaN);
                if (ad.Vendor == 0x10DE)
                {
                    if (nvList.Count > 0)
                    {
                        // Одна карта NVIDIA и в DXGI, и в NVML: ей даётся LUID адаптера.
                        if (nvList.Count == 1 && nvAdapters == 1) nvList[0].Luid = ad.Luid;
                        // The whole NVML list is added once, at the first NVIDIA adapter. Further
                        // NVIDIA adapters add nothing.
                        if (!nvidiaDone) { gpus.AddRange(nvList); nvidiaDone = true; }
                        continue;
                    }
                    // Without NVML data, the NVIDIA card is described from DXGI, with NVML's
                    // reason as the note.
                    GpuReading n = new GpuReading {
                        Title = "Видеокарта NVIDIA", Name = ad.Name, Nvidia = true,
                        Note = nv != null ? nv.Reason : "", Key = "dx:" + ad.Luid, Luid = ad.Luid,
                        LoadPct = load3, MemTotalGiB = ad.DedicatedGiB, LoadMeasured = measured };
                    double used;
                    if (dedicated.TryGetValue(ad.Luid, out used)) n.MemUsedGiB = used / 1073741824.0;
                    gpus.Add(n);
                    nvidiaDone = true;
                    continue;
                }
                // An adapter with under 1 GiB of dedicated memory is treated as integrated, and
                // its total and used memory come from shared memory instead. 1073741824 is bytes
                // per GiB.
                bool igpu = ad.DedicatedGiB < 1;
                GpuReading g = new GpuReading
                {
                    Title = igpu ? "Встроенная видеокарта" : "Видеокарта",
                    Name = ad.Name, LoadPct = load3, Key = "dx:" + ad.Luid, Luid = ad.Luid,
                    LoadMeasured = measured
                };
                if (igpu)
                {
                    g.SharedMemory = true;
                    g.MemTotalGiB = ad.SharedGiB;
                    double sh;
                    if (shared.TryGetValue(ad.Luid, out sh)) g.MemUsedGiB = sh / 1073741824.0;
                }
                else
                {
                    g.MemTotalGiB = ad.DedicatedGiB;
                    double du;
                    if (dedicated.TryGetValue(ad.Luid, out du)) g.MemUsedGiB = du / 1073741824.0;
                }
                gpus.Add(g);
            }
            // NVIDIA видна NVML, но DXGI её не отдал — всё равно показать.
            if (!nvidiaDone && nvList.Count > 0) { gpus.InsertRange(0, nvList); nvidiaDone = true; }
            // DXGI не отдал ни одного адаптера: встроенные видеокарты собираются по счётчикам общей памяти.
            if (ada.Count == 0)
            {
                // Each LUID with shared usage above zero and no positive dedicated usage becomes
                // an integrated-GPU entry keyed "fb:".
                foreach (KeyValuePair<string, double> kv in shared.Where(x => x.Value > 0))
                {
                    double d;
                    if (!dedicated.TryGetValue(kv.Key, out d) || !(d > 0))
                        gpus.Add(new GpuReading
                        {
                            Title = "Встроенная видеокарта", Name = FallbackIgpuName(), SharedMemory = true,
                            Key = "fb:" + kv.Key, Luid = kv.Key, MemUsedGiB = kv.Value / 1073741824.0,
                            LoadPct = byLuid.TryGetValue(kv.Key, out d) ? Math.Min(100, d) : (provider3d ? 0.0 : double.NaN)
                        });
                }
                // A placeholder keyed nv:none keeps an NVIDIA row with its reason when nothing
                // else supplied one.
                if (!nvidiaDone) gpus.Insert(0, new GpuReading { Title = "Видеокарта NVIDIA", Nvidia = true, Key = "nv:none",
                    Note = nv != null ? nv.Reason : "нет данных" });
            }
            // OrderBy is stable, so NVIDIA entries come first and the rest keep their order.
            gpus = gpus.OrderBy(x => x.Nvidia ? 0 : 1).ToList();
            // Пустой отсчёт заменяется предыдущими значениями той же карты.
            Dictionary<string, GpuReading> prior = new Dictionary<string, GpuReading>(StringComparer.Ordinal);
            foreach (GpuReading p in m.Gpus) prior[p.Key] = p;
            foreach (GpuReading g in gpus)
            {
                // Only entries with their own values renew freshness. Filled-in entries keep their
                // older freshness, so they age.
                if (g.HasValues) { m.Fresh.Ok("gpu:" + g.Key, 2, now); continue; }
                GpuReading old;
                if (!prior.TryGetValue(g.Key, out old) || !old.HasValues) continue;
                g.LoadPct = old.LoadPct; g.TempC = old.TempC; g.MemUsedGiB = old.MemUsedGiB;
                g.FanPct = old.FanPct; g.PowerW = old.PowerW;
                // Total memory is copied only when this sample lacks it, so DXGI totals stay as
                // measured.
                if (double.IsNaN(g.MemTotalGiB)) g.MemTotalGiB = old.MemTotalGiB;
            }
            // Видеокарта, отлетевшая с машины, не висит со старыми данными.
            HashSet<string> presentKeys = new HashSet<string>(gpus.Select(g => "gpu:" + g.Key), StringComparer.Ordinal);
            m.Fresh.Forget(k => k.StartsWith("gpu:", StringComparison.Ordinal) && !presentKeys.Contains(k));
            m.Gpus = gpus;
        }

        /// <summary>
        /// The result is cached even when empty, so Win32_VideoController is queried at most once
        /// per monitor. Names containing NVIDIA or Microsoft are excluded, and a name is used only
        /// when exactly one remains.
        /// </summary>
        string FallbackIgpuName()
        {
            if (fallbackIgpuName != null) return fallbackIgpuName;
            fallbackIgpuName = "";
            try
            {
                List<string> names = new List<string>();
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"SELECT Name FROM Win32_VideoController"))
                    foreach (ManagementObject o in s.Get())
                        using (o)
                        {
                            string n = Convert.ToString(o["Name"], CultureInfo.InvariantCulture) ?? "";
                            if (n.Length > 0 && n.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) < 0
                                && n.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) < 0) names.Add(n);
                        }
                // При нескольких кандидатах имя не угадывается.
                if (names.Count == 1) fallbackIgpuName = names[0];
            }
            catch (Exception) { }
            return fallbackIgpuName;
        }

        /// <summary>
        /// Persists between reads and is cleared only when new disk samples arrive, so ActivityPct
        /// keeps the last values if the counters disappear.
        /// </summary>
        readonly Dictionary<string, double> activity = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Volume labels are read once per drive name for the life of the monitor.
        /// </summary>
        readonly Dictionary<string, string> labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Busy is 100 minus idle, clamped to 0..100, so 73.5% idle gives 26.5. The _Total instance
        /// and instances without a drive letter add nothing.
        /// </summary>
        void ReadDiskActivity(MonitorReading m, DateTime now)
        {
            Dictionary<string, double> idle = pdh == null ? new Dictionary<string, double>() : pdh.Values("disk");
            if (idle.Count > 0)
            {
                activity.Clear();
                foreach (KeyValuePair<string, double> kv in idle)
                {
                    if (kv.Key == "_Total") continue;
                    double busy = Math.Max(0, Math.Min(100, 100 - kv.Value));
                    // Экземпляр вида «0 C: D:», активность раздаётся буквам томов.
                    foreach (string p in kv.Key.Split(' '))
                        if (p.Length == 2 && p[1] == ':') activity[p] = busy;
                }
                // A copy is published because activity is cleared on the next sample.
                m.DiskBusy = new Dictionary<string, double>(activity, StringComparer.OrdinalIgnoreCase);
                // NaN when no instance carried a drive letter.
                m.DiskBusyMax = activity.Count > 0 ? activity.Values.Max() : double.NaN;
                m.Fresh.Ok("diskact", 2, now);
            }
            // Applied on every Read, so disk entries from the last space read follow the latest
            // activity.
            foreach (DiskReading d in m.Disks)
                d.ActivityPct = activity.TryGetValue(d.Name, out double v) ? v : double.NaN;
        }

        /// <summary>
        /// Lists fixed, ready drives only. A failing drive is skipped on its own, while a failure
        /// to list drives leaves the previous list and freshness unchanged.
        /// </summary>
        void ReadDiskSpace(MonitorReading m, DateTime now)
        {
            List<DiskReading> list;
            try
            {
                list = new List<DiskReading>();
                foreach (DriveInfo d in DriveInfo.GetDrives())
                    try
                    {
                        if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                        // "C:\" becomes "C:", the same form used as a key in activity.
                        string name = d.Name.TrimEnd('\\');
                        string label;
                        if (!labels.TryGetValue(name, out label))
                        {
                            try { label = d.VolumeLabel ?? ""; }
                            catch (Exception) { label = ""; }
                            // Метка тома кешируется, чтобы не читать её каждый раз.
                            labels[name] = label;
                        }
                        double busy;
                        list.Add(new DiskReading
                        {
                            Name = name,
                            Label = label,
                            FreeGiB = d.TotalFreeSpace / 1073741824.0,
                            TotalGiB = d.TotalSize / 1073741824.0,
                            ActivityPct = activity.TryGetValue(name, out busy) ? busy : double.NaN
                        });
                    }
                    catch (Exception) { }
            }
            catch (Exception) { return; }
            m.Disks = list;
            m.Fresh.Ok("diskspace", 10, now);
        }

        /// <summary>
        /// Every field stays NaN or unset unless its counter has a value. TryFirst suffices because
        /// the processor counters use only the _Total instance.
        /// </summary>
        void ReadPlatform(MonitorReading m, DateTime now)
        {
            if (mid == null) return;
            mid.Collect();
            PlatformReading p = new PlatformReading { CpuCounters = cpuCounters, ZoneCounters = zoneCounters };
            double v;
            if (TryFirst(mid.Values("perf"), out v)) p.PerfPct = v;
            if (TryFirst(mid.Values("freq"), out v) && v > 0) p.BaseMHz = v;
            if (TryFirst(mid.Values("limit"), out v)) p.LimitPct = v;
            if (TryFirst(mid.Values("flags"), out v)) p.LimitFlags = (int)v;
            var passive = mid.Values("passive");
            // With several zones, the lowest value is reported.
            if (passive.Count > 0) p.PassivePct = passive.Values.Min();
            // Причины троттлинга объединяются по всем зонам.
            var reasons = mid.Values("reasons");
            // Zone flags are ORed together, so zones reporting 1 and 4 give 5.
            if (reasons.Count > 0) p.ThrottleReasons = reasons.Values.Aggregate(0, (acc, x) => acc | (int)x);
            // A sample without frequency or limit replaces Platform only while no platform
            // freshness is known, so an empty sample does not overwrite a good earlier one.
            if (p.HasFrequency || p.HasLimit) { m.Platform = p; m.Fresh.Ok("platform", 10, now); }
            else if (!m.Fresh.Known("platform")) m.Platform = p;
        }

        // Состав семейств процессов по снимку задач и отчёту семейств.
        internal static ImmutableWhoMembers BuildWhoMembers(IEnumerable<TaskRow> identities, FamilyReport report, uint self, out bool complete)
        {
            complete = true;
            // For duplicate pids, the first row supplies parent, name and creation time. Names are
            // lowercased.
            Dictionary<uint, Probe.Proc> byPid = identities.GroupBy(x => x.Pid).ToDictionary(g => g.Key, g => new Probe.Proc
            {
                Pid = g.Key, Parent = g.First().Parent, Name = (g.First().Name ?? "").ToLowerInvariant(),
                Created = g.First().Created
            });
            var byFact = report.All.GroupBy(x => new ProcessKey(x.Pid, x.Created)).ToDictionary(g => g.Key, g => g.First().Family);
            Dictionary<string, List<ProcessKey>> result = new Dictionary<string, List<ProcessKey>>(StringComparer.Ordinal);
            foreach (Probe.Proc pr in byPid.Values)
            {
                ProcessKey key = new ProcessKey(pr.Pid, pr.Created);
                string fam;
                if (!byFact.TryGetValue(key, out fam)) fam = Probe.FamilyOf(pr, byPid);
                string lane = "family:" + fam;
                List<ProcessKey> list;
                if (!result.TryGetValue(lane, out list)) result[lane] = list = new List<ProcessKey>();
                list.Add(key);
                if (!key.IsVerified && TaskGuard.Refusal(pr.Name, pr.Pid, self) == null) complete = false;
            }
            foreach (ProcInfo info in report.All)
            {
                string lane = "family:" + info.Family;
                List<ProcessKey> list;
                if (!result.TryGetValue(lane, out list)) result[lane] = list = new List<ProcessKey>();
                ProcessKey fact = new ProcessKey(info.Pid, info.Created);
                if (!list.Contains(fact)) list.Add(fact);
                if (!fact.IsVerified && TaskGuard.Refusal(info.Name, info.Pid, self) == null) complete = false;
            }
            return new ImmutableWhoMembers(result.Select(x => new KeyValuePair<string, IEnumerable<ProcessKey>>(x.Key, x.Value)));
        }

        /// <summary>
        /// Any exception is swallowed, leaving all previous Who fields in place.
        /// </summary>
        void ReadWho(MonitorReading m)
        {
            try
            {
                List<TaskRow> identities = new List<TaskRow>();
                bool complete;
                using (TaskScanner scanner = new TaskScanner()) complete = scanner.ReadSystemProcesses(identities);
                FamilyReport rep = Probe.Families(m.Mem);
                ProcFacts facts = ProcFacts.Real();
                // The window map is read once, and the Windows delegate is replaced to return it,
                // so every KillPlanner.Build call below reuses the same snapshot.
                Dictionary<uint, int> win = facts.Windows();
                facts.Windows = () => win;
                KillPlan wp = new KillPlan();
                uint self = (uint)Process.GetCurrentProcess().Id;
                foreach (FamilyRow r in rep.Rows)
                    wp.Items.AddRange(KillPlanner.Build(rep, r.Name, 0, 0, self, facts).Items);
                // An incomplete scan falls back to members taken from the family report alone.
                if (complete)
                {
                    m.WhoMembers = BuildWhoMembers(identities, rep, self, out complete);
                }
                else
                {
                    m.WhoMembers = ImmutableWhoMembers.FromReport(rep);
                }
                // Known only when both the scan and BuildWhoMembers were complete.
                m.WhoIdentityQuality = complete ? DataQuality.Known : DataQuality.Partial;
                m.WhoReport = rep;
                m.WhoPlan = wp;
                m.WhoObservedUtc = DateTime.UtcNow;
                // A monotonic timestamp beside the UTC one lets consumers measure age
                // independently of clock changes.
                m.WhoMonotonic = Stopwatch.GetTimestamp();
            }
            catch { }
        }

        /// <summary>
        /// Per GPU, takes the top five processes using at least 0.5%, with ties broken by pid. NVML
        /// process data is attributed only when exactly one NVIDIA GPU is listed. A GPU with no
        /// usable source gets a null entry.
        /// </summary>
        void ReadGpuProcesses(MonitorReading m, DateTime now)
        {
            if (procs == null) return;
            Dictionary<string, bool> known = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // Only GPUs with a LUID are passed to the sampler as known.
            foreach (GpuReading g in m.Gpus) if (g.Luid.Length > 0) known[g.Luid] = true;
            GpuProcReading read;
            try { read = procs.Read(known); }
            catch (Exception ex) { m.GpuProcNote = "нет данных: " + ex.GetType().Name; return; }
            m.GpuProcNote = read.Note;
            if (!read.Ok && !read.NvmlOk) return;
            m.GpuProcs = read;
            m.Fresh.Ok("gpuproc", 10, now);
            int nvidia = m.Gpus.Count(g => g.Nvidia);
            Dictionary<uint, string> names = new Dictionary<uint, string>();
            // Rebuilt from scratch, so entries for GPUs that have vanished disappear.
            m.GpuTop.Clear();
            foreach (GpuReading g in m.Gpus)
            {
                bool byLuid = g.Luid.Length > 0 && read.Ok;
                bool byNvml = g.Nvidia && nvidia == 1 && read.NvmlOk;
                if (!byLuid && !byNvml) { m.GpuTop[g.Key] = null; continue; }   // честно нечем
                Dictionary<uint, GpuProcUse> merged = new Dictionary<uint, GpuProcUse>();
                Dictionary<uint, GpuProcUse> luidUses;
                if (byLuid && read.ByLuid.TryGetValue(g.Luid, out luidUses))
                    foreach (GpuProcUse u in luidUses.Values) GpuEngine.MergeMax(merged, u);
                if (byNvml) foreach (GpuProcUse u in read.Nvml.Values) GpuEngine.MergeMax(merged, u);
                List<GpuProcUse> top = merged.Values.Where(u => u.Pct >= 0.5)
                    .OrderByDescending(u => u.Pct).ThenBy(u => u.Pid).Take(5).ToList();
                foreach (GpuProcUse u in top)
                {
                    string n;
                    // Each pid's name is looked up once per call, even when it appears under
                    // several GPUs.
                    if (!names.TryGetValue(u.Pid, out n)) names[u.Pid] = n = ProcNames.Of(u.Pid);
                    u.Name = n;
                }
                m.GpuTop[g.Key] = top;
            }
        }

        /// <summary>
        /// Returns the first value in enumeration order, or NaN and false when empty.
        /// </summary>
        static bool TryFirst(Dictionary<string, double> values, out double v)
        {
            v = double.NaN;
            foreach (double x in values.Values) { v = x; return true; }
            return false;
        }

        /// <summary>
        /// Sums received and sent bytes per second over interfaces not matched by VirtualNet. Sent
        /// bytes count only for interfaces that also have a received value. When both counters are
        /// empty, the previous figures stay.
        /// </summary>
        void ReadNetwork(MonitorReading m, DateTime now)
        {
            if (net == null) return;
            net.Collect();
            Dictionary<string, double> rx = net.Values("rx"), tx = net.Values("tx");
            if (rx.Count == 0 && tx.Count == 0) return;
            double sumRx = 0, sumTx = 0;
            int count = 0;
            foreach (var kv in rx)
            {
                string nm = kv.Key.ToLowerInvariant();
                if (VirtualNet.Any(v => nm.Contains(v))) continue;
                sumRx += kv.Value;
                double o;
                sumTx += tx.TryGetValue(kv.Key, out o) ? o : 0;
                count++;
            }
            m.NetRxBps = sumRx; m.NetTxBps = sumTx; m.NetAdapters = count;
            m.Fresh.Ok("net", 2, now);
        }

        /// <summary>
        /// Matched as substrings of the lowercased instance name, so every entry must be lowercase.
        /// </summary>
        static readonly string[] VirtualNet = { "virtual", "vethernet", "hyper-v", "loopback", "isatap",
            "teredo", "6to4", "wan miniport", "vpn", "tap-", "wireguard", "tailscale", "zerotier", "pseudo",
            "npcap", "vmware", "virtualbox" };

        /// <summary>
        /// Each handle is nulled after disposal, so a second Dispose does nothing and a later Read
        /// skips the PDH sets and process sampler through their null checks.
        /// </summary>
        public void Dispose()
        {
            if (pdh != null) { pdh.Dispose(); pdh = null; }
            if (net != null) { net.Dispose(); net = null; }
            if (mid != null) { mid.Dispose(); mid = null; }
            if (procs != null) { procs.Dispose(); procs = null; }
            if (nv != null) { nv.Dispose(); nv = null; }
        }
    }
}
