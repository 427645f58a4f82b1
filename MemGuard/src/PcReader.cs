using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace CynoRen.MemGuard
{
    /// <summary>A field's outcome; the zero value is a value that was read (PcField.Of sets none).</summary>
    internal enum PcOutcome { PresentAndCaptured, NotProvided, NoDevice, Denied, Failed }

    /// <summary>A group's state; the zero value is "not read yet", as PcRunner creates groups.</summary>
    internal enum PcGroupState { Collecting, Done, Failed, TimedOut, Stuck }

    /// <summary>
    /// Reads one group from Windows (WMI, registry, display and WLAN APIs). Read-only and safe to
    /// call from several threads at once. A group whose main source fails throws, which the
    /// runner shows as Failed; a secondary source that fails marks only its own field.
    /// </summary>
    internal static class PcReader
    {
        /// <summary>
        /// An unknown id, or an exception from the group's main source, propagates to the caller.
        /// State is set to Done only after the whole reader has returned.
        /// </summary>
        public static PcGroup Read(string groupId)
        {
            var g = new PcGroup { Id = groupId, Title = PcGroups.Title(groupId) };
            switch (groupId)
            {
                case "computer": Computer(g); break;
                case "cpu": Cpu(g); break;
                case "memory": Memory(g); break;
                case "board": Board(g); break;
                case "gpu": Gpu(g); break;
                case "display": Display(g); break;
                case "disk": Disk(g); break;
                case "net": Net(g); break;
                case "devices": Devices(g); break;
                case "system": SystemInfo(g); break;
                case "protection": Protection(g); break;
                default: throw new ArgumentException("Unknown PC group: " + groupId);
            }
            g.State = PcGroupState.Done;
            return g;
        }

        static string T(string ru, string en) { return UiText.T(ru, en); }

        static List<ManagementBaseObject> Query(string scope, string wql)
        {
            // ReturnImmediately with a ten-second timeout bounds each step of the enumeration, so
            // a hung WMI provider raises an exception instead of blocking the reader.
            var options = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(10), ReturnImmediately = true };
            // ToList reads every result while the searcher is still open. A lazy sequence would be
            // enumerated after disposal.
            using (var s = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(wql), options))
                return s.Get().Cast<ManagementBaseObject>().ToList();
        }

        static List<ManagementBaseObject> Cim(string wql) { return Query(@"root\cimv2", wql); }

        static string Text(ManagementBaseObject o, string name)
        {
            // A missing or null property reads as an empty string, never null.
            return Convert.ToString(o[name], CultureInfo.InvariantCulture) ?? "";
        }

        static long Number(ManagementBaseObject o, string name)
        {
            object v = o[name];
            // A missing property reads as 0, the same as a real zero. Callers that need the
            // difference test for > 0.
            return v == null ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        static string Date(ManagementBaseObject o, string name)
        {
            string v = Text(o, name);
            // An empty value gives "" instead of throwing. A malformed non-empty value throws,
            // which fails the group unless Field wraps the call.
            return v.Length == 0 ? "" : PcText.Date(ManagementDateTimeConverter.ToDateTime(v));
        }

        static bool Denied(Exception e)
        {
            // Refused access arrives either as UnauthorizedAccessException or as a
            // ManagementException carrying AccessDenied. Both are treated alike.
            return e is UnauthorizedAccessException ||
                (e is ManagementException && ((ManagementException)e).ErrorCode == ManagementStatus.AccessDenied);
        }

        /// <summary>A secondary source: access refused and failure become the field's outcome.</summary>
        static PcField Field(string label, bool adminOnly, Func<PcField> read)
        {
            // With adminOnly, a refusal is shown as an administrator-only field instead of Denied.
            // Any other exception becomes Failed.
            try { return read(); }
            catch (Exception e) when (Denied(e)) { return adminOnly ? PcField.Admin(label) : PcField.Not(label, PcOutcome.Denied); }
            catch (Exception) { return PcField.Not(label, PcOutcome.Failed); }
        }

        static PcField Known(string label, string value)
        {
            // Only null means the source gave no answer. An empty string is still shown through
            // PcField.Of.
            return value == null ? PcField.Not(label, PcOutcome.NotProvided) : PcField.Of(label, value);
        }

        static void Computer(PcGroup g)
        {
            // First throws on an empty result, so a missing computer-system row fails the whole
            // group.
            var cs = Cim("SELECT Manufacturer, Model FROM Win32_ComputerSystem").First();
            g.Add(PcField.Win(T("Производитель", "Manufacturer"), Text(cs, "Manufacturer")));
            g.Add(PcField.Win(T("Модель", "Model"), Text(cs, "Model")));
            // Each enclosure may report several chassis types. They are pooled, and a value that
            // is not a ushort array is skipped.
            g.Add(Field(T("Тип", "Type"), false, () => {
                var types = new List<int>();
                foreach (var e in Cim("SELECT ChassisTypes FROM Win32_SystemEnclosure"))
                    if (e["ChassisTypes"] is ushort[] t) types.AddRange(t.Select(x => (int)x));
                return Known(T("Тип", "Type"), PcText.Chassis(types.ToArray()));
            }));
            // On screen only: a serial number never goes to the clipboard or a file.
            var serial = Field(T("Серийный номер", "Serial number"), false, () =>
                PcField.Win(T("Серийный номер", "Serial number"), Text(Cim("SELECT SerialNumber FROM Win32_BIOS").First(), "SerialNumber")));
            // Cleared after Field returns, so the copy is also blanked when the read failed.
            serial.Copy = "";
            g.Add(serial);
        }

        static void Cpu(PcGroup g)
        {
            var cpus = Cim("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor");
            var cpu = cpus.First();
            g.Add(PcField.Win(T("Модель", "Model"), Text(cpu, "Name")));
            // Counts are summed over all sockets. For example, two CPUs with 8 cores and 16
            // threads each show "16 / 32". A total of 0 cores is shown as not provided.
            long cores = cpus.Sum(c => Number(c, "NumberOfCores")), threads = cpus.Sum(c => Number(c, "NumberOfLogicalProcessors"));
            g.Add(cores > 0 ? PcField.Of(T("Ядра / потоки", "Cores / threads"),
                    cores.ToString(CultureInfo.CurrentCulture) + " / " + threads.ToString(CultureInfo.CurrentCulture))
                : PcField.Not(T("Ядра / потоки", "Cores / threads"), PcOutcome.NotProvided));
            if (cpus.Count > 1) g.Add(PcField.Of(T("Процессоры", "Processors"), cpus.Count.ToString(CultureInfo.CurrentCulture)));
            // The base clock comes from the first processor only.
            g.Add(PcText.BaseClock((int)Number(cpu, "MaxClockSpeed")));
        }

        [DllImport("kernel32.dll")]
        static extern bool GetPhysicallyInstalledSystemMemory(out ulong totalKb);

        static void Memory(PcGroup g)
        {
            double visible = Number(Cim("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem").First(), "TotalPhysicalMemory");
            ulong installedKb;
            // A false return, or any exception from the call itself, leaves installedKb at 0 for
            // PcText.Memory.
            try { if (!GetPhysicallyInstalledSystemMemory(out installedKb)) installedKb = 0; }
            catch (Exception) { installedKb = 0; }
            var modules = new List<PcMemModule>();
            foreach (var m in Cim("SELECT Capacity, Speed, ConfiguredClockSpeed, FormFactor, SMBIOSMemoryType, Manufacturer, DeviceLocator FROM Win32_PhysicalMemory"))
                modules.Add(new PcMemModule {
                    Bytes = Number(m, "Capacity"), Speed = (int)Number(m, "Speed"), Configured = (int)Number(m, "ConfiguredClockSpeed"),
                    FormFactor = (int)Number(m, "FormFactor"), Type = (int)Number(m, "SMBIOSMemoryType"),
                    Maker = PcField.Of("", Text(m, "Manufacturer")).Value, Locator = Text(m, "DeviceLocator").Trim() });
            int slots = 0; bool slotsKnown;
            // slotsKnown keeps a failed query apart from a real total of zero slots.
            try { slots = (int)Cim("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray").Sum(a => Number(a, "MemoryDevices")); slotsKnown = true; }
            catch (Exception) { slotsKnown = false; }
            PcText.Memory(g, installedKb, visible, modules, slots, slotsKnown);
        }

        static void Board(PcGroup g)
        {
            // A missing baseboard row becomes a NotProvided field, but the BIOS row is required
            // and First fails the group without it.
            var board = Cim("SELECT Manufacturer, Product FROM Win32_BaseBoard").FirstOrDefault();
            var bios = Cim("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS").First();
            g.Add(board == null ? PcField.Not(T("Плата", "Motherboard"), PcOutcome.NotProvided)
                : PcField.Win(T("Плата", "Motherboard"), (Text(board, "Manufacturer") + " " + Text(board, "Product")).Trim()));
            g.Add(PcField.Win(T("Прошивка (BIOS/UEFI)", "Firmware (BIOS/UEFI)"), (Text(bios, "Manufacturer") + " " + Text(bios, "SMBIOSBIOSVersion")).Trim()));
            g.Add(Field(T("Дата прошивки", "Firmware date"), false, () => PcField.Win(T("Дата прошивки", "Firmware date"), Date(bios, "ReleaseDate"))));
        }

        static void Gpu(PcGroup g)
        {
            List<Dxgi.Adapter> adapters;
            // A DXGI failure only drops the dedicated-memory note. The cards themselves come from
            // WMI.
            try { adapters = Dxgi.List(); } catch (Exception) { adapters = new List<Dxgi.Adapter>(); }
            int i = 0;
            foreach (var v in Cim("SELECT Name, DriverVersion, DriverDate FROM Win32_VideoController"))
            {
                // One counter numbers both the card and its driver line, so "Graphics card 2"
                // pairs with "Driver 2".
                string name = Text(v, "Name").Trim(), label = T("Видеокарта ", "Graphics card ") + (++i).ToString(CultureInfo.CurrentCulture);
                var bits = new List<string> { name };
                // Matched by trimmed name, ignoring case, and skipping software adapters. Two
                // cards with the same name both take the first match.
                var dx = adapters.FirstOrDefault(a => !a.Software && string.Equals(a.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
                if (dx != null && dx.DedicatedGiB > 0) bits.Add(PcText.Gb(dx.DedicatedGiB * (1 << 30)) + T(" своей памяти", " dedicated memory"));
                // A card with no name shows an empty value, even if a memory size was found.
                g.Add(PcField.Win(label, name.Length == 0 ? "" : string.Join(" · ", bits)));
                string driver = (Text(v, "DriverVersion") + " " + Date(v, "DriverDate")).Trim();
                g.Add(PcField.Win(T("Драйвер ", "Driver ") + i.ToString(CultureInfo.CurrentCulture), driver));
            }
        }

        // Display configuration: one active path per screen; its target name, the source mode's
        // size, the refresh rate and the advanced-colour (HDR) state.
        [DllImport("user32.dll")]
        static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);
        [DllImport("user32.dll")]
        static extern int QueryDisplayConfig(uint flags, ref uint paths, IntPtr pathArray, ref uint modes, IntPtr modeArray, IntPtr topology);
        [DllImport("user32.dll")]
        static extern int DisplayConfigGetDeviceInfo(IntPtr packet);

        /// <summary>
        /// Byte sizes of one path record and one mode record. Each buffer holds count × size bytes.
        /// </summary>
        const int PathSize = 72, ModeSize = 64;

        static void Display(PcGroup g)
        {
            const uint activeOnly = 2;
            uint paths, modes;
            // Any non-zero code here, or from the query below, fails the whole Display group.
            int rc = GetDisplayConfigBufferSizes(activeOnly, out paths, out modes);
            if (rc != 0) throw new System.ComponentModel.Win32Exception(rc);
            IntPtr pathBuf = Marshal.AllocHGlobal((int)paths * PathSize), modeBuf = Marshal.AllocHGlobal((int)modes * ModeSize);
            try
            {
                // paths and modes are rewritten with the counts actually returned, and the loop
                // and the index check below use those.
                rc = QueryDisplayConfig(activeOnly, ref paths, pathBuf, ref modes, modeBuf, IntPtr.Zero);
                if (rc != 0) throw new System.ComponentModel.Win32Exception(rc);
                for (int i = 0; i < paths; i++)
                {
                    // DISPLAYCONFIG_PATH_INFO: source mode index at 12, target adapter LUID at 20,
                    // target id at 28, refresh rate numerator/denominator at 48/52.
                    IntPtr p = pathBuf + i * PathSize;
                    long adapter = Marshal.ReadInt64(p, 20);
                    int target = Marshal.ReadInt32(p, 28);
                    uint sourceMode = (uint)Marshal.ReadInt32(p, 12);
                    uint num = (uint)Marshal.ReadInt32(p, 48), den = (uint)Marshal.ReadInt32(p, 52);
                    var bits = new List<string>();
                    // Not wrapped in Field, so a failed name request fails the whole group. The
                    // friendly name starts 36 bytes into the reply.
                    string name = DeviceInfo(2, 420, adapter, target, b => Marshal.PtrToStringUni(b + 36));
                    if (!string.IsNullOrEmpty(name)) bits.Add(name);
                    // An index outside the returned modes, such as 0xFFFFFFFF, adds no resolution.
                    if (sourceMode < modes)
                    {
                        IntPtr m = modeBuf + (int)sourceMode * ModeSize;
                        // The source mode's width and height sit after the 16-byte mode header.
                        bits.Add(Marshal.ReadInt32(m, 16).ToString(CultureInfo.CurrentCulture) + "×" + Marshal.ReadInt32(m, 20).ToString(CultureInfo.CurrentCulture));
                    }
                    // The rate is a fraction: 59940 / 1000 = 59.94, shown as "60 Hz". A zero part
                    // leaves the rate out.
                    if (num > 0 && den > 0) bits.Add(Math.Round((double)num / den).ToString(CultureInfo.CurrentCulture) + T(" Гц", " Hz"));
                    string label = T("Экран ", "Display ") + (i + 1).ToString(CultureInfo.CurrentCulture);
                    g.Add(PcField.Win(label, string.Join(" · ", bits)));
                    // Field runs the lambda at once, inside this pass, so i still holds this
                    // screen's index. A failure marks only this HDR field.
                    g.Add(Field("HDR " + (i + 1).ToString(CultureInfo.CurrentCulture), false, () => {
                        int hdr = DeviceInfo(9, 32, adapter, target, b => PcText.Hdr((uint)Marshal.ReadInt32(b, 20)));
                        return PcField.Of("HDR " + (i + 1).ToString(CultureInfo.CurrentCulture),
                            hdr == 0 ? T("не поддерживается", "not supported") : hdr == 1 ? T("выключен", "off") : T("включён", "on"));
                    }));
                }
            }
            finally { Marshal.FreeHGlobal(pathBuf); Marshal.FreeHGlobal(modeBuf); }
        }

        // DISPLAYCONFIG_DEVICE_INFO_HEADER: type, size, adapter LUID, target id; the payload follows at 20.
        static T DeviceInfo<T>(int type, int size, long adapter, int target, Func<IntPtr, T> read)
        {
            IntPtr b = Marshal.AllocHGlobal(size);
            try
            {
                // The whole buffer is zeroed first, so no bytes left over from the allocation
                // reach the call.
                for (int k = 0; k < size; k++) Marshal.WriteByte(b, k, 0);
                Marshal.WriteInt32(b, 0, type); Marshal.WriteInt32(b, 4, size);
                Marshal.WriteInt64(b, 8, adapter); Marshal.WriteInt32(b, 16, target);
                int rc = DisplayConfigGetDeviceInfo(b);
                if (rc != 0) throw new System.ComponentModel.Win32Exception(rc);
                return read(b);
            }
            finally { Marshal.FreeHGlobal(b); }
        }

        static void Disk(PcGroup g)
        {
            int i = 0;
            // Drives are numbered in the order WMI returns them. The name and the health line
            // share the number.
            foreach (var d in Query(@"root\Microsoft\Windows\Storage", "SELECT FriendlyName, Size, BusType, MediaType, HealthStatus FROM MSFT_PhysicalDisk"))
            {
                string n = (++i).ToString(CultureInfo.CurrentCulture);
                var bits = new List<string> { Text(d, "FriendlyName").Trim() };
                long size = Number(d, "Size");
                if (size > 0) bits.Add(PcText.Size(size));
                string media = PcText.Media((int)Number(d, "MediaType")), bus = PcText.Bus((int)Number(d, "BusType"));
                if (media != null) bits.Add(media);
                if (bus != null) bits.Add(bus);
                // Empty pieces, such as a blank name, are dropped so the value has no stray
                // separators.
                g.Add(PcField.Win(T("Диск ", "Drive ") + n, string.Join(" · ", bits.Where(b => b.Length > 0))));
                g.Add(Known(T("Состояние диска ", "Drive health ") + n, PcText.Health((int)Number(d, "HealthStatus"))));
            }
        }

        static void Net(PcGroup g)
        {
            // Only hardware interfaces are listed. Adapters that report no hardware interface are
            // left out.
            var adapters = Query(@"root\StandardCimv2",
                "SELECT InterfaceDescription, MediaConnectState, Speed, NdisPhysicalMedium FROM MSFT_NetAdapter WHERE HardwareInterface = TRUE");
            foreach (var a in adapters)
            {
                var bits = new List<string>();
                bool connected = Number(a, "MediaConnectState") == 1;
                // The speed is shown only for a connected adapter. A null Speed reads as 0.
                string speed = connected ? PcText.Speed(Convert.ToUInt64(a["Speed"] ?? 0UL, CultureInfo.InvariantCulture)) : null;
                bits.Add(connected ? T("подключён", "connected") : T("не подключён", "not connected"));
                if (speed != null) bits.Add(speed);
                g.Add(PcField.Win(Text(a, "InterfaceDescription").Trim(), string.Join(" · ", bits)));
            }
            // The Wi-Fi field is added only when some listed adapter reports medium 9, and its
            // failure marks only that field.
            if (adapters.Any(a => Number(a, "NdisPhysicalMedium") == 9))
                g.Add(Field("Wi-Fi", false, Wifi));
        }

        [DllImport("wlanapi.dll")]
        static extern int WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiated, out IntPtr handle);
        [DllImport("wlanapi.dll")]
        static extern int WlanCloseHandle(IntPtr handle, IntPtr reserved);
        [DllImport("wlanapi.dll")]
        static extern int WlanEnumInterfaces(IntPtr handle, IntPtr reserved, out IntPtr list);
        [DllImport("wlanapi.dll")]
        static extern int WlanQueryInterface(IntPtr handle, ref Guid iface, int opcode, IntPtr reserved, out int size, out IntPtr data, IntPtr valueType);
        [DllImport("wlanapi.dll")]
        static extern void WlanFreeMemory(IntPtr memory);

        // The connected interface's PHY type (WLAN_CONNECTION_ATTRIBUTES) and channel number.
        static PcField Wifi()
        {
            uint version; IntPtr handle;
            int rc = WlanOpenHandle(2, IntPtr.Zero, out version, out handle);
            if (rc != 0) throw new System.ComponentModel.Win32Exception(rc);
            IntPtr list = IntPtr.Zero;
            try
            {
                rc = WlanEnumInterfaces(handle, IntPtr.Zero, out list);
                if (rc != 0) throw new System.ComponentModel.Win32Exception(rc);
                // The list starts with the entry count, and the entries begin at byte 8, 532 bytes
                // each.
                int count = Marshal.ReadInt32(list);
                for (int i = 0; i < count; i++)
                {
                    IntPtr info = list + 8 + i * 532;
                    if (Marshal.ReadInt32(info, 528) != 1) continue;   // wlan_interface_state_connected
                    Guid id = (Guid)Marshal.PtrToStructure(info, typeof(Guid));
                    int size; IntPtr data;
                    // A failed attributes query skips that interface instead of failing the field.
                    if (WlanQueryInterface(handle, ref id, 7, IntPtr.Zero, out size, out data, IntPtr.Zero) != 0) continue;
                    int phy;
                    // The buffer is freed even if the read throws.
                    try { phy = Marshal.ReadInt32(data, 568); } finally { WlanFreeMemory(data); }
                    int channel = 0;
                    // Without a channel, channel stays 0 and PcText.WifiBand receives that 0.
                    if (WlanQueryInterface(handle, ref id, 8, IntPtr.Zero, out size, out data, IntPtr.Zero) == 0)
                    {
                        try { channel = Marshal.ReadInt32(data); } finally { WlanFreeMemory(data); }
                    }
                    var bits = new List<string>();
                    string standard = PcText.WifiStandard(phy), band = PcText.WifiBand(channel, phy);
                    if (standard != null) bits.Add(standard);
                    if (band != null) bits.Add(band);
                    // Only the first connected interface is described.
                    return PcField.Win("Wi-Fi", string.Join(" · ", bits));
                }
                // No connected interface is reported as a value, not as a missing field.
                return PcField.Of("Wi-Fi", T("не подключён", "not connected"));
            }
            finally
            {
                // The list is freed only if it was set. The handle is always closed, since the
                // open succeeded.
                if (list != IntPtr.Zero) WlanFreeMemory(list);
                WlanCloseHandle(handle, IntPtr.Zero);
            }
        }

        static void Devices(PcGroup g)
        {
            var sound = Cim("SELECT Name FROM Win32_SoundDevice").Select(d => Text(d, "Name").Trim()).Where(n => n.Length > 0).ToList();
            // The sound query is not wrapped, so its failure fails the group. An empty list shows
            // NoDevice.
            g.Add(sound.Count == 0 ? PcField.Not(T("Звук", "Sound"), PcOutcome.NoDevice) : PcField.Win(T("Звук", "Sound"), string.Join(" · ", sound)));
            foreach (var kind in new[] {
                Tuple.Create(T("Камера", "Camera"), "PNPClass = 'Camera' OR PNPClass = 'Image'"),
                Tuple.Create("Bluetooth", "PNPClass = 'Bluetooth' AND Service = 'BTHUSB'"),
                Tuple.Create(T("Контроллеры USB", "USB controllers"), "PNPClass = 'USB' AND Name LIKE '%Host Controller%'") })
            {
                // Copied to locals per pass, so each lambda keeps its own label and filter.
                string label = kind.Item1, where = kind.Item2;
                g.Add(Field(label, false, () => {
                    // Distinct collapses devices that report the same name.
                    var names = Cim("SELECT Name FROM Win32_PnPEntity WHERE " + where).Select(d => Text(d, "Name").Trim()).Where(n => n.Length > 0).Distinct().ToList();
                    return names.Count == 0 ? PcField.Not(label, PcOutcome.NoDevice) : PcField.Win(label, string.Join(" · ", names));
                }));
            }
        }

        static void SystemInfo(PcGroup g)
        {
            var os = Cim("SELECT Caption, Version, OSArchitecture, InstallDate, LastBootUpTime FROM Win32_OperatingSystem").First();
            g.Add(PcField.Win("Windows", Text(os, "Caption").Trim()));
            g.Add(Field(T("Версия", "Version"), false, () => {
                string display = "", ubr = "";
                // A missing key leaves both parts empty, and the value is then just the WMI
                // Version.
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    if (k != null) { display = Convert.ToString(k.GetValue("DisplayVersion"), CultureInfo.InvariantCulture) ?? ""; ubr = Convert.ToString(k.GetValue("UBR"), CultureInfo.InvariantCulture) ?? ""; }
                string build = Text(os, "Version") + (ubr.Length > 0 ? "." + ubr : "");
                return PcField.Win(T("Версия", "Version"), (display.Length > 0 ? display + " · " : "") + build);
            }));
            g.Add(PcField.Win(T("Разрядность", "Architecture"), Text(os, "OSArchitecture")));
            g.Add(Field(T("Установлена", "Installed"), false, () => PcField.Win(T("Установлена", "Installed"), Date(os, "InstallDate"))));
            g.Add(Field(T("Работает без перезагрузки", "Running since restart"), false, () => {
                // The boot time and DateTime.Now are both local times, so the difference is the
                // uptime. A bad timestamp marks only this field.
                DateTime boot = ManagementDateTimeConverter.ToDateTime(Text(os, "LastBootUpTime"));
                return PcField.Of(T("Работает без перезагрузки", "Running since restart"), PcText.Uptime(DateTime.Now - boot));
            }));
        }

        static void Protection(PcGroup g)
        {
            string av = T("Защитник Windows", "Microsoft Defender");
            g.Add(Field(av, false, () => {
                var s = Query(@"root\Microsoft\Windows\Defender", "SELECT AntivirusEnabled, AMRunningMode FROM MSFT_MpComputerStatus").FirstOrDefault();
                // A status query that returns no row gives NotProvided.
                if (s == null) return PcField.Not(av, PcOutcome.NotProvided);
                object enabled = s["AntivirusEnabled"];
                return Known(av, PcText.Defender(enabled == null ? (bool?)null : (bool)enabled, Text(s, "AMRunningMode")));
            }));
            string secure = T("Безопасная загрузка", "Secure Boot");
            g.Add(Field(secure, false, () => {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State"))
                {
                    // A missing key or value gives NotProvided. Only 1 is shown as on.
                    object v = k == null ? null : k.GetValue("UEFISecureBootEnabled");
                    return v == null ? PcField.Not(secure, PcOutcome.NotProvided)
                        : PcField.Of(secure, Convert.ToInt32(v, CultureInfo.InvariantCulture) == 1 ? T("включена", "on") : T("выключена", "off"));
                }
            }));
            // BitLocker and TPM answer only to administrators; MemGuard does not ask for that.
            g.Add(Field("BitLocker", true, () => {
                // The filter uses the system drive's letter, such as "C:".
                var v = Query(@"root\CIMV2\Security\MicrosoftVolumeEncryption",
                    "SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter = '" + Environment.GetEnvironmentVariable("SystemDrive") + "'").FirstOrDefault();
                // No matching volume gives NotProvided. Any status other than 1 is shown as off.
                return v == null ? PcField.Not("BitLocker", PcOutcome.NotProvided)
                    : PcField.Of("BitLocker", Number(v, "ProtectionStatus") == 1 ? T("диск защищён", "drive protected") : T("выключен", "off"));
            }));
            g.Add(Field("TPM", true, () => {
                var t = Query(@"root\CIMV2\Security\MicrosoftTpm", "SELECT SpecVersion, IsEnabled_InitialValue FROM Win32_Tpm").FirstOrDefault();
                if (t == null) return PcField.Not("TPM", PcOutcome.NoDevice);
                // Only the first comma-separated entry is kept, so "2.0, 0, 1.59" shows "2.0".
                string spec = Text(t, "SpecVersion").Split(',')[0].Trim();
                // A missing or non-bool enabled value is shown as off.
                return PcField.Of("TPM", (spec.Length > 0 ? spec + " · " : "") +
                    (t["IsEnabled_InitialValue"] is bool on && on ? T("включён", "on") : T("выключен", "off")));
            }));
        }
    }
}
