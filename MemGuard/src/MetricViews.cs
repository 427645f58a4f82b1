/*
 * Builds the bilingual detail text for one dashboard metric page and draws two small visuals: a
 * history line chart and a severity sign. Build takes a DashboardSnapshot and a page id and picks
 * the matching tile from DTiles.From. It writes the tile's shared header lines, then a block for
 * CPU, memory, either GPU, temperature or disk, and appends temperature history for the CPU and
 * temperature pages. The formatting helpers turn every NaN, infinite, negative, out-of-range or
 * missing value into the same "No data" text. Both drawing parts call Prepare on the Graphics
 * before reading th, fk or k.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Net.Http;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Management;
using System.Diagnostics;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Security.Principal;
using System.Globalization;
namespace CynoRen.MemGuard
{
    /// <summary>
    /// Static text builder; its helpers are private, and only Quality(MetricValue) and Build are
    /// public.
    /// </summary>
    internal static class MetricReadings
    {
        /// <summary>
        /// Every label passes the Russian text first and the English text second; UiText.T chooses
        /// which one to show.
        /// </summary>
        static string T(string ru, string en) { return UiText.T(ru, en); }
        static string No { get { return T("Нет данных", "No data"); } }
        /// <summary>
        /// Formats a number with at most two decimals in the current culture, so 3.456 with " GHz"
        /// gives "3.46 GHz". NaN and infinity become No; negative numbers pass through unchanged.
        /// </summary>
        static string N(double v, string unit)
        {
            return double.IsNaN(v) || double.IsInfinity(v)
                ? No : v.ToString("0.##", CultureInfo.CurrentCulture) + unit;
        }
        /// <summary>
        /// Byte sizes go through Units.WithUnit. A negative size becomes No, so a difference that
        /// underflows, such as available memory above total, shows as missing rather than as a
        /// negative amount.
        /// </summary>
        static string B(double v)
        {
            return v < 0 || double.IsNaN(v) || double.IsInfinity(v) ? No : Units.WithUnit(v);
        }
        // A percentage is known only when it is a finite number inside the
        // 0..100 range; anything else reports as No + timestamp.
        static bool KnownPct(MetricValue v)
        {
            // NaN fails both range comparisons as well, so a NaN value is rejected even when
            // HasNumber is set. For example, 100.5 or -1 is rejected.
            return v != null && v.HasNumber && !double.IsInfinity(v.Value)
                && v.Value >= 0d && v.Value <= 100d;
        }
        /// <summary>
        /// Same as Quality, except that a Valid or Stale percentage outside 0..100 gives "No data ·
        /// time" instead of "Measured". For example, a Valid reading of 120 gives "No data ·
        /// 14:02:11". Other states fall through to Quality.
        /// </summary>
        static string PctQuality(MetricValue v)
        {
            if (v == null) return No;
            return (v.State == MetricState.Valid || v.State == MetricState.Stale)
                && !KnownPct(v)
                ? No + " · " + Time(v.ObservedUtc)
                : Quality(v);
        }
        /// <summary>
        /// DateTime.MinValue marks a time that was never observed and gives No. Any other value is
        /// shown as local wall-clock time in HH:mm:ss.
        /// </summary>
        static string Time(DateTime t)
        {
            return t == DateTime.MinValue ? No : t.ToLocalTime().ToString(
                "HH:mm:ss", CultureInfo.CurrentCulture);
        }
        /// <summary>
        /// The state label is joined to the observation time. A Valid or Stale value with no usable
        /// number is reported as No plus the time. Collecting becomes "Checking", and any other
        /// state becomes "No data · time".
        /// </summary>
        public static string Quality(MetricValue v)
        {
            if (v == null) return No;
            if ((v.State == MetricState.Valid || v.State == MetricState.Stale)
                && (!v.HasNumber || double.IsInfinity(v.Value)))
                return No + " · " + Time(v.ObservedUtc);
            return (v.State == MetricState.Valid ? T("Измерено", "Measured")
                : v.State == MetricState.Stale ? T("Данные устарели", "Data is out of date")
                : v.State == MetricState.Collecting ? T("Проверяем", "Checking") : No)
                + " · " + Time(v.ObservedUtc);
        }
        // Freshness comes ONLY from a marker ticked by a real OK reading. A
        // missing marker is not "fresh".
        static string Quality(MonitorReading m, string key, DateTime now)
        {
            // An unknown key gives a bare No with no time, because there is no successful reading
            // to date.
            if (m == null || !m.Fresh.Known(key)) return No;
            // A NaN age is shown as "Measured"; any numeric age is shown as out of date. The time
            // shown is the last OK tick, not the snapshot time.
            double age = m.Fresh.Stale(key, now);
            return (double.IsNaN(age)
                ? T("Измерено", "Measured")
                : T("Данные устарели", "Data is out of date"))
                + " · " + Time(m.Fresh.LastOk(key));
        }
        /// <summary>
        /// Driver notes arrive in Russian. For English, known phrases are replaced as substrings,
        /// so a phrase inside longer text, such as "NVML не запустился (код " followed by a number,
        /// is translated in place and the rest is kept. Unrecognised text stays Russian.
        /// </summary>
        static string Note(string s)
        {
            if (string.IsNullOrEmpty(s)) return No;
            string e = s.Replace("нет данных: ", "no data: ")
                .Replace("нет данных", "no data")
                .Replace("nvml.dll не найден (драйвер NVIDIA не установлен)",
                    "nvml.dll not found (NVIDIA driver is not installed)")
                .Replace("проверочная библиотека", "test library")
                .Replace("NVML не запустился (код ", "NVML could not start (code ")
                .Replace("NVML не отдал видеокарты", "NVML returned no graphics cards")
                .Replace("nvml.dll не загрузился", "nvml.dll could not load")
                .Replace("nvml.dll старой версии", "old nvml.dll version")
                .Replace("NVML не видит видеокарт", "NVML found no graphics cards")
                .Replace("раздел закрыт", "section is closed")
                .Replace("счётчика Windows «GPU Engine» нет",
                    "Windows GPU Engine counter is unavailable")
                .Replace("счётчик «GPU Engine» не ответил",
                    "GPU Engine counter did not respond");
            // The Russian UI gets the untouched note and the English UI gets the replaced text.
            return T(s, e);
        }
        /// <summary>
        /// Writes one "label: value" line. A null, empty or whitespace value becomes No, so a label
        /// is never followed by nothing.
        /// </summary>
        static void Add(StringBuilder b, string label, string value)
        {
            b.Append(label).Append(": ")
                .Append(string.IsNullOrWhiteSpace(value) ? No : value)
                .AppendLine();
        }
        /// <summary>
        /// A missing platform reading still writes the frequency line, valued No, so the CPU page
        /// keeps the same set of labels.
        /// </summary>
        static void Platform(StringBuilder b, PlatformReading p)
        {
            if (p == null)
            {
                Add(b, T("Частота и ограничение", "Frequency and throttling"), No);
                return;
            }
            // English technical summary of the raw fields. Negative flag values mean unknown and
            // print as No; known flags print as invariant uppercase hex, such as 0x1A.
            string raw = "Frequency: " + N(p.CurrentGHz, " GHz")
                + "; performance: " + N(p.PerfPct, "% of nominal")
                + "; guaranteed performance: " + N(p.LimitPct, "%")
                + "; passive limit: " + N(p.PassivePct, "%")
                + "; throttle flags: " + (p.ThrottleReasons < 0
                    ? No : "0x" + p.ThrottleReasons.ToString("X",
                        CultureInfo.InvariantCulture))
                + "; Windows limit flags: " + (p.LimitFlags < 0
                    ? No : "0x" + p.LimitFlags.ToString("X",
                        CultureInfo.InvariantCulture));
            // The Russian UI gets PlatformText.Describe, and the English UI gets the raw summary
            // built above.
            Add(b, T("Частота и ограничение", "Frequency and throttling"),
                T(PlatformText.Describe(p), raw));
            // The detail lines are appended only when the UI language resolves to Russian.
            foreach (string line in PlatformText.Details(p))
                if (UiText.T("ru", "en") == "ru") b.AppendLine(line);
            b.AppendLine(T(
                "Датчики ACPI сообщает Windows; это не температура всех частей компьютера.",
                "Windows supplies ACPI sensor data; it is not the temperature of every component."));
        }
        /// <summary>
        /// Entry point for a page's text. The caller supplies the snapshot, the page id, and the
        /// temperature history, which may be null and is used only by the CPU and temperature
        /// pages.
        /// </summary>
        public static string Build(DashboardSnapshot s, MetricPageId id,
            MetricTemperatureHistory temperatureHistory)
        {
            var b = new StringBuilder();
            // A null snapshot means nothing has arrived yet, so "Checking readings." is returned
            // instead of an error.
            if (s == null) return T("Проверяем показатели.", "Checking readings.");
            // Ids outside 0..5 are rejected here, which keeps the tile index on the next line
            // within that range.
            if ((int)id < 0 || (int)id > 5) return No;
            // The tile list from DTiles.From is indexed by the page id's integer value.
            var tile = DTiles.From(s)[(int)id];
            var m = s.Reading;
            // The numeric form is preferred, and the tile's text is used only when Number is null.
            Add(b, T("Показатель", "Reading"), tile.Number ?? tile.Text);
            Add(b, T("Состояние", "State"), tile.StateText);
            // An empty Reason or QualityText is left out rather than printed as No.
            if (tile.Reason.Length > 0) Add(b, T("Причина", "Reason"), tile.Reason);
            if (tile.QualityText.Length > 0)
                Add(b, T("Качество данных", "Data quality"), tile.QualityText);
            // The blank line separates the shared tile header from the page-specific detail.
            b.AppendLine();
            if (id == MetricPageId.Cpu)
            {
                Add(b, T("Процессор", "Processor"), s.CpuName);
                // Total load is shown only for a finite 0..100 value. Its quality line uses
                // PctQuality, so an out-of-range value reads as missing rather than as measured.
                Add(b, T("Общая загрузка", "Total load"),
                    KnownPct(s.Cpu) ? N(s.Cpu.Value, "%") : No);
                Add(b, T("Чтение нагрузки", "Load reading"), PctQuality(s.Cpu));
                Add(b, T("Логических процессоров", "Logical processors"),
                    m != null && m.Threads > 0 ? m.Threads.ToString(
                        CultureInfo.CurrentCulture) : No);
                // Temperature needs only HasNumber and is not range-checked; its quality comes
                // from the value's own state.
                Add(b, T("Температура процессора (ACPI)",
                    "Processor temperature (ACPI)"),
                    s.CpuTemperature.HasNumber ? N(s.CpuTemperature.Value, " °C") : No);
                Add(b, T("Чтение датчика", "Sensor reading"),
                    Quality(s.CpuTemperature));
              // A null monitor reading goes to Platform as null, which writes the No line.
              Platform(b, m == null ? null : m.Platform);
              // Freshness of the frequency data comes from the "platform" marker, aged against the
              // snapshot's observation time.
              Add(b, T("Чтение частоты и ограничения", "Frequency and throttling reading"),
                    Quality(m, "platform", s.ObservedUtc));
            }
            else if (id == MetricPageId.Ram)
            {
                var mem = s.Memory;
                // In use is total minus available, so 16 GiB total and 6 GiB available shows 10
                // GiB. If available exceeds total, the negative result shows as No.
                Add(b, T("Физическая память занята", "Physical memory in use"),
                    B(mem.TotalBytes - mem.AvailBytes));
                Add(b, T("Всего физической памяти", "Total physical memory"),
                    B(mem.TotalBytes));
                Add(b, T("Физическая память свободна", "Physical memory available"),
                    B(mem.AvailBytes));
                Add(b, T("Чтение физической памяти", "Physical memory reading"),
                    Quality(mem.UsedPct));
                Add(b, T("Выделено программам", "Committed to programs"),
                    B(mem.CommitBytes));
                Add(b, T("Лимит выделения", "Commit limit"), B(mem.LimitBytes));
                // Committed memory as a percentage is shown only inside 0..100, and its quality
                // line follows the same rule.
                Add(b, T("Текущее выделение", "Current committed memory"),
                    KnownPct(mem.CurrentCommit) ? N(mem.CurrentCommit.Value, "%") : No);
                Add(b, T("Чтение текущего выделения", "Current committed-memory reading"),
                    PctQuality(mem.CurrentCommit));
                Add(b, T("Среднее за последние замеры", "Average of recent readings"),
                    N(mem.Smooth, "%"));
                // The alarm level is rendered through DTiles.Status only when the snapshot marks
                // it known.
                Add(b, T("Действующий сигнал выделенной памяти",
                    "Active committed-memory signal"),
                    mem.CommitAlarmKnown ? DTiles.Status((int)mem.CommitAlarm, null) : No);
                Add(b, T("Чтение опубликованного сигнала", "Published signal reading"),
                    Quality(mem.CommitSignal));
                // When the thresholds are unknown, one sentence replaces both the clear condition
                // and the warn/critical line. Otherwise the clear condition reads like "below 80%
                // for 5 min", with the minutes printed as is.
                if (mem.FixtureThresholdsUnknown)
                    b.AppendLine(T(
                        "Пороги в этом снимке неизвестны.",
                        "Thresholds are unknown in this snapshot."));
                else
                    Add(b, T("Условие снятия сигнала",
                        "Signal clears when"),
                        T("ниже ", "below ") + N(mem.ClearPct, "%")
                        + T(" в течение ", " for ") + mem.ClearMinutes
                        + T(" мин", " min"));
                if (!mem.FixtureThresholdsUnknown)
                    Add(b, T("Порог внимания / критичного состояния",
                        "Attention / critical thresholds"),
                        N(mem.WarnPct, "%") + " / " + N(mem.CritPct, "%"));
                // Memory source order: the live monitor sample when MemOk is set, otherwise the
                // snapshot's MemorySource sample, otherwise none.
                Sample? ms = m != null && m.MemOk ? m.Mem
                    : s.MemorySource != null ? s.MemorySource.S : (Sample?)null;
                // Standby, modified and free pages need ListsKnown. System cache needs only a set
                // sample time. Values are stored in GiB and multiplied by Probe.GiB into bytes
                // before formatting.
                bool known = ms != null && ms.Value.ListsKnown;
                Add(b, T("Кэш Windows (standby)", "Windows cache (standby)"),
                    known ? B(ms.Value.StandbyGiB * Probe.GiB) : No);
                Add(b, T("Системный кэш", "System cache"),
                    ms != null && ms.Value.Utc != DateTime.MinValue
                    ? B(ms.Value.CacheGiB * Probe.GiB) : No);
                Add(b, T("Время исходного замера памяти", "Memory source sample time"),
                    ms == null ? No : Time(ms.Value.Utc));
                Add(b, T("Изменённые страницы", "Modified pages"),
                    known ? B(ms.Value.ModifiedGiB * Probe.GiB) : No);
                Add(b, T("Свободные страницы", "Free pages"),
                    known ? B(ms.Value.FreeGiB * Probe.GiB) : No);
                b.AppendLine(T(
                    "Физическая память — память компьютера. Выделенная программам — обязательства Windows перед программами.",
                    "Physical memory is the computer’s RAM. Committed memory is the memory Windows has promised to programs."));
            }
            else if (id == MetricPageId.Gpu1 || id == MetricPageId.Gpu2)
            {
                // Gpu1 and Gpu2 share this block and differ only in which snapshot adapter they
                // read.
                var g = id == MetricPageId.Gpu1 ? s.Gpu1 : s.Gpu2;
                // With no adapter, only the tile's text is written and the method returns early.
                // The history block at the end applies only to CPU and temperature pages, so
                // skipping it loses nothing.
                if (g == null)
                {
                    b.AppendLine(tile.Text ?? No);
                    return b.ToString();
                }
                Add(b, T("Видеокарта", "Graphics card"), g.DisplayName);
                Add(b, T("Привязанный адаптер", "Bound adapter"), g.AdapterKey);
                Add(b, T("Нагрузка", "Load"), KnownPct(g.Load) ? N(g.Load.Value, "%") : No);
                Add(b, T("Чтение нагрузки", "Load reading"), PctQuality(g.Load));
                Add(b, T("Температура", "Temperature"),
                    g.Temperature.HasNumber ? N(g.Temperature.Value, " °C") : No);
                Add(b, T("Чтение температуры", "Temperature reading"),
                    Quality(g.Temperature));
                // The extended driver entry is matched by Luid against the adapter key. An entry
                // with an empty Luid never matches.
                var nv = m == null ? null
                    : m.Gpus.FirstOrDefault(x => !string.IsNullOrEmpty(x.Luid)
                        && x.Luid == g.AdapterKey);
                // The label switches to shared memory when the matched entry reports it; used and
                // total are both converted from GiB to bytes.
                Add(b, nv != null && nv.SharedMemory
                    ? T("Общая память GPU, занято / всего",
                        "Shared GPU memory, used / total")
                    : T("Выделенная видеопамять, занято / всего",
                        "Dedicated GPU memory, used / total"),
                    nv == null ? No : B(nv.MemUsedGiB * Probe.GiB) + " / "
                        + B(nv.MemTotalGiB * Probe.GiB));
                Add(b, T("Мощность", "Power"),
                    nv == null ? No : N(nv.PowerW, " W"));
                // An unsupported fan is reported as such, distinct from a missing reading.
                Add(b, T("Вентилятор", "Fan"), nv == null ? No
                    : nv.FanUnsupported ? T("Не поддерживается", "Not supported")
                    : N(nv.FanPct, "%"));
                Add(b, T("Примечание драйвера", "Driver note"),
                    nv == null ? No : Note(nv.Note));
                // Each driver entry has its own freshness marker, "gpu:" plus its key.
                Add(b, T("Общий источник расширенных полей",
                    "Shared source of additional fields"),
                    nv == null ? No : Quality(m, "gpu:" + nv.Key, s.ObservedUtc));
                Add(b, T("Чтение процессов видеокарты", "GPU process reading"),
                    Quality(m, "gpuproc", s.ObservedUtc));
                List<GpuProcUse> procs;
                // Here m is non-null whenever nv is, because nv can only be found through m. There
                // is no data if the process reading is absent, failed in both sources, or has no
                // entry for this card's key.
                if (nv == null || m.GpuProcs == null
                    || !m.GpuProcs.Ok && !m.GpuProcs.NvmlOk
                    || !m.GpuTop.TryGetValue(nv.Key, out procs))
                    b.AppendLine(T("Процессы: нет данных", "Processes: no data"));
                else if (procs == null)
                    b.AppendLine(T(
                        "Драйвер не сообщает процессы этой карты",
                        "The driver does not report processes for this card"));
                else if (procs.Count == 0) b.AppendLine(T(
                    "Измерено: активных процессов карты нет",
                    "Measured: no active GPU processes"));
                else foreach (var p in procs.Take(5))
                {
                    // Up to five processes are listed, in the list's own order, each as name,
                    // share and engine.
                    b.AppendLine(p.Name + " · " + N(p.Pct, "%") + " · "
                        + p.Engine);
                }
            }
            else if (id == MetricPageId.Temp)
            {
                // The tile's Sub text names the sensor chosen for the temperature tile.
                Add(b, T("Выбранный датчик", "Selected sensor"), tile.Sub);
                b.AppendLine(T(
                "Сначала датчик CPU; если числа нет — первый доступный GPU. Нового среднего или максимума нет.",
                "CPU sensor first; if it has no number, the first available GPU. No new average or maximum."));
                // Values are passed straight to N without a HasNumber check, so a NaN temperature
                // prints as No next to its quality. The thresholds appear only in the label text.
                Add(b, T("CPU, внимание >85°C, критично >95°C",
                    "CPU, attention >85°C, critical >95°C"),
                    N(s.CpuTemperature.Value, " °C") + " · "
                    + Quality(s.CpuTemperature));
                // One line is written per snapshot GPU, each with its own threshold label and
                // quality.
                foreach (var g in s.Gpus) Add(b, g.DisplayName
                    + T(" · внимание >80°C, критично >90°C",
                        " · attention >80°C, critical >90°C"),
                    N(g.Temperature.Value, " °C") + " · " + Quality(g.Temperature));
            }
            else if (id == MetricPageId.Disk)
            {
                var system = s.SystemDisk;
                // Space counts as usable only for a Valid or Stale state, a finite positive total,
                // and a finite free value within 0..total. Free above total, or a NaN total, makes
                // every space line No.
                bool diskOk = (system.State == MetricState.Valid
                    || system.State == MetricState.Stale)
                    && system.TotalBytes > 0 && !double.IsInfinity(system.TotalBytes)
                    && !double.IsNaN(system.FreeBytes) && !double.IsInfinity(system.FreeBytes)
                    && system.FreeBytes >= 0 && system.FreeBytes <= system.TotalBytes;
                Add(b, T("Системный том", "System volume"), system.Root);
                Add(b, T("Свободно / всего / занято", "Free / total / used"),
                    diskOk ? B(system.FreeBytes) + " / " + B(system.TotalBytes) + " / "
                    + B(system.TotalBytes - system.FreeBytes) : No);
                // The free share is free divided by total; for example, 120 GB free of 480 GB
                // gives 25%.
                Add(b, T("Свободно", "Free"),
                    diskOk ? N(100.0 * system.FreeBytes / system.TotalBytes, "%") : No);
                Add(b, T("Последнее чтение места", "Last space reading"),
                    Time(system.ObservedUtc));
                // A MetricValue is built so the shared Quality wording applies. An unusable
                // reading is forced to Unavailable, which prints "No data · time".
                Add(b, T("Качество места", "Space data quality"),
                    Quality(new MetricValue {
                        State = diskOk ? system.State : MetricState.Unavailable,
                        ObservedUtc = system.ObservedUtc, Value = system.FreeBytes }));
                Add(b, T("Чтение списка томов", "Volume-list reading"),
                    Quality(m, "diskspace", s.ObservedUtc));
                // Per-volume lines are written only once the "diskspace" marker has been ticked by
                // a real reading.
                if (m != null && m.Fresh.Known("diskspace"))
                    foreach (var d in m.Disks)
                        Add(b, d.Name + " " + d.Label,
                            B(d.FreeGiB * Probe.GiB) + " / "
                            + B(d.TotalGiB * Probe.GiB)
                            + T(" · активность ", " · activity ") + N(d.ActivityPct, "%"));
                Add(b, T("Чтение активности", "Activity reading"),
                    Quality(m, "diskact", s.ObservedUtc));
                Add(b, T("Отчёт о дисках", "Disk health report"),
                    Quality(m, "health", s.ObservedUtc));
                // Each health entry writes a device line. It writes NVMe/SMART fields when
                // present, a note when the report was carried from an earlier read, and any source
                // message.
                if (m != null && m.Health != null)
                    foreach (var d in m.Health.Disks)
                    {
                        Add(b, T("Устройство", "Device"), d.Model + " · "
                            + string.Join(", ", d.Volumes));
                        if (d.Health == null)
                            Add(b, T("NVMe/SMART", "NVMe/SMART"), No);
                        else
                        {
                            // The critical-warning byte is shown as two-digit uppercase hex, such
                            // as 0x04.
                            Add(b, T("Биты предупреждений NVMe",
                                "NVMe warning bits"),
                                "0x" + d.Health.CriticalWarning.ToString(
                                    "X2", CultureInfo.InvariantCulture));
                            Add(b, T("Температура / износ / ошибки носителя",
                                "Temperature / wear / media errors"),
                                N(d.Health.TempC, " °C") + " / " + N(d.Health.UsedPct, "%")
                                + " / " + d.Health.MediaErrors);
                            Add(b, T("Чтение устройства", "Device reading"),
                                Quality(m, "health:" + d.Key, s.ObservedUtc));
                        }
                        if (d.Carried) b.AppendLine(T(
                            "Это предыдущий отчёт: новое чтение не удалось.",
                            "This is a previous report: the new read failed."));
                        // Error takes precedence over Unreadable when both are set.
                        if (d.Error.Length > 0 || d.Unreadable.Length > 0)
                            Add(b, T("Исходное сообщение источника",
                                "Original source message"),
                                d.Error.Length > 0 ? d.Error : d.Unreadable);
                    }
                b.AppendLine(T(
                    "Свободное место, активность и отчёт NVMe/SMART — разные показатели. "
                    + "Неизвестный отчёт не означает исправность.",
                    "Free space, activity and NVMe/SMART reports are separate readings. "
                    + "An unavailable report does not mean the drive is healthy."));
            }
            // Temperature history is appended only to the CPU and temperature pages, after their
            // own block.
            if (id == MetricPageId.Cpu || id == MetricPageId.Temp)
            {
                // Status line: no history or zero samples gives No, a read error gives a
                // partial-read note, and anything else counts as read from the log.
                Add(b, T("История температур", "Temperature history"),
                    temperatureHistory == null || temperatureHistory.Samples == 0 ? No
                    : temperatureHistory.ReadError ? T(
                        "Часть истории не удалось прочитать",
                        "Some history could not be read")
                    : T("Прочитана из журнала",
                        "Read from the log"));
                // The interval and sample lines are written whenever history exists, even with
                // zero samples.
                if (temperatureHistory != null)
                {
                    Add(b, T("Период истории", "History interval"),
                        Time(temperatureHistory.FromUtc) + " — "
                        + Time(temperatureHistory.ToUtc));
                    Add(b, T("Замеров / пик CPU / пик GPU",
                        "Samples / CPU peak / GPU peak"),
                        temperatureHistory.Samples + " / "
                        + N(temperatureHistory.CpuPeak, " °C") + " / "
                        + N(temperatureHistory.GpuPeak, " °C"));
                    // NaN points are skipped. Each point's time comes from the same index in
                    // CpuUtc, and a missing time becomes MinValue, which prints No.
                    for (int i = 0; i < temperatureHistory.Cpu.Count; i++)
                        if (!double.IsNaN(temperatureHistory.Cpu[i]))
                            Add(b, "CPU " + Time(i < temperatureHistory.CpuUtc.Count
                                ? temperatureHistory.CpuUtc[i] : DateTime.MinValue),
                                N(temperatureHistory.Cpu[i], " °C"));
                    // GPU points follow the same rule using GpuUtc.
                    for (int i = 0; i < temperatureHistory.Gpu.Count; i++)
                        if (!double.IsNaN(temperatureHistory.Gpu[i]))
                            Add(b, "GPU " + Time(i < temperatureHistory.GpuUtc.Count
                                ? temperatureHistory.GpuUtc[i] : DateTime.MinValue),
                                N(temperatureHistory.Gpu[i], " °C"));
                }
            }
            return b.ToString();
        }
    }
    // History line chart with an optional second series; either series may be
    // absent.
    internal sealed class MetricHistory : DPart
    {
        /// <summary>
        /// Primary series; null or all-NaN means it has nothing to draw.
        /// </summary>
        public double[] Series { get; set; }
        /// <summary>
        /// Optional second series, drawn on the same vertical scale as the primary.
        /// </summary>
        public double[] Second { get; set; }
        public string Caption { get; set; }
        public MetricHistory(DHost host) : base(host, "metric-history")
        {
            TabStop = false;
            AccessibleRole = AccessibleRole.Graphic;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Prepare runs before th, fk or k is read in this method.
            Prepare(g);
            g.Clear(th.Card);
            using (var brush = new SolidBrush(th.Muted))
                g.DrawString(Caption ?? "", fk.Caption,
                    brush, 0, 0);
            // The plot area starts below the caption with a 4k gap, and its height never drops
            // below one pixel.
            var area = new RectangleF(0, fk.Caption.Height + 4 * k, Width,
                Math.Max(1, Height - fk.Caption.Height - 8 * k));
            var values = Series;
            var other = Second;
            bool secondary = false;
            // If the primary series is missing or all NaN, the second series is drawn alone in its
            // own OkText colour, so it is not mistaken for the primary.
            if (values == null || double.IsNaN(Spark.Max(values)))
            {
                if (other != null && !double.IsNaN(Spark.Max(other)))
                {
                    values = other; other = null; secondary = true;
                }
            }
            // With neither series drawable, only a "No history yet" note is drawn inside the plot
            // area.
            if (values == null || double.IsNaN(Spark.Max(values)))
            {
                using (var brush = new SolidBrush(th.Muted))
                    g.DrawString(UiText.T("История пока пуста",
                        "No history yet"), fk.Caption, brush, area);
                return;
            }
            double peak = Spark.Max(values);
            double secondPeak = other == null ? double.NaN : Spark.Max(other);
            if (!double.IsNaN(secondPeak)) peak = Math.Max(peak, secondPeak);
            // The scale starts at zero with a top of at least 100, or 10% above the highest peak
            // of both series. For example, a peak of 140 gives 154, and a peak of 60 gives 100.
            double range = Math.Max(100, peak * 1.1);
            Spark.DrawAuto(g, area, values, 0, range,
                secondary ? th.OkText : th.AccentText,
                Math.Max(1, 1.5f * k));
            // The second series is drawn after the first, so it sits on top where the lines
            // overlap.
            if (other != null)
                Spark.DrawAuto(g, area, other, 0, range, th.OkText,
                    Math.Max(1, 1.5f * k));
        }
    }
    // A chart is not required to decode state.
    internal sealed class MetricStateSign : DPart
    {
        /// <summary>
        /// 2 or more means bad, 1 means warning, 0 means OK, and a negative value means unknown.
        /// </summary>
        public int Severity { get; set; }
        public MetricStateSign(DHost host) : base(host, "metric-state-sign")
        {
            TabStop = false;
            AccessibleRole = AccessibleRole.Graphic;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Prepare(g);
            g.Clear(Parent.BackColor);
            // High-contrast mode uses the system text colour for every severity, so the shape and
            // mark carry the meaning.
            Color c = SystemInformation.HighContrast ? SystemColors.WindowText
                : Severity >= 2 ? th.BadText
                : Severity == 1 ? th.WarnText
                : Severity == 0 ? th.OkText
                : th.Muted;
            var r = new RectangleF(3 * k, 3 * k, Math.Max(1, Width - 6 * k),
                Math.Max(1, Height - 6 * k));
            using (var pen = new Pen(c, Math.Max(1.5f, 1.5f * k)))
            {
                // Warning is drawn as a triangle and every other level as a circle, so warning
                // differs from bad even without colour.
                if (Severity == 1)
                    g.DrawPolygon(pen, new PointF[]
                    {
                        new PointF(r.Left + r.Width / 2, r.Top),
                        new PointF(r.Right, r.Bottom),
                        new PointF(r.Left, r.Bottom)
                    });
                else g.DrawEllipse(pen, r);
                float cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2;
                // Inside the outline, 0 gets a check mark and 1 or more gets an exclamation mark;
                // a negative severity falls through to a centred "?".
                if (Severity == 0)
                    g.DrawLines(pen, new PointF[]
                    {
                        new PointF(cx - 5 * k, cy),
                        new PointF(cx - 1 * k, cy + 4 * k),
                        new PointF(cx + 6 * k, cy - 5 * k)
                    });
                else if (Severity >= 1)
                {
                    // Exclamation bar from 4k above the centre to 2k below it, then a short dot
                    // segment beneath.
                    g.DrawLine(pen, cx, cy - 4 * k, cx, cy + 2 * k);
                    g.DrawLine(pen, cx, cy + 5 * k, cx, cy + 6 * k);
                }
                else using (var b = new SolidBrush(c))
                using (var f = new StringFormat {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center })
                    g.DrawString("?", fk.Body, b, r, f);
            }
        }
    }
}
