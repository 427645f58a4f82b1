using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CynoRen.MemGuard
{
    // NVIDIA GeForce — temperature and load come from the NVML library that ships
    // with the driver. It is loaded by name only, so a machine without the driver
    // simply gets no data.
    internal sealed class NvidiaGpu : IDisposable
    {
        private const int NVML_TEMPERATURE_GPU = 0;
        // NVML return codes the per-process probe looks at on their own: a card or a
        // driver version refuses the query for a reason that has nothing to do with the
        // library being absent — the feature is not supported, nothing has been sampled
        // yet, or the buffer has to grow.
        private const int NVML_ERROR_NOT_SUPPORTED = 3;
        private const int NVML_ERROR_NOT_FOUND = 6;
        private const int NVML_ERROR_INSUFFICIENT_SIZE = 7;
        // One NVML per-process sample: the pid at byte 0, the timestamp at byte 8, then
        // four utilization values — 32 bytes per sample.
        private const int SampleSize = 32;
        // One newest-sample timestamp per active card: the driver is asked only for
        // samples it has not delivered before, so the answer is the current load and
        // not the last second's.
        private ulong[] lastSeen;
        private bool procUnsupported;
        private IntPtr lib;
        private bool inited;

        // The library is loaded, started, stopped and freed through the Api delegates
        // below, so the self-checks can count every load, shutdown and free.
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr module);
        // Module lookup by name only — asks whether nvml is ALREADY loaded, loads nothing.
        // Used by the self-check, which must not borrow somebody else's library handle.
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandleW(string name);

        [DllImport("nvml.dll", EntryPoint = "nvmlInit_v2")]
        private static extern int NvInit();
        [DllImport("nvml.dll", EntryPoint = "nvmlShutdown")]
        private static extern int NvShutdown();
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetCount_v2")]
        private static extern int NvCount(out uint count);
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetHandleByIndex_v2")]
        private static extern int NvHandle(uint index, out IntPtr device);
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetName")]
        private static extern int NvName(IntPtr device, byte[] name, uint length);
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetTemperature")]
        private static extern int NvTemperature(IntPtr device, int sensor, out uint celsius);
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetUtilizationRates")]
        private static extern int NvUtilization(IntPtr device, out Utilization u);
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetMemoryInfo")]
        private static extern int NvMemory(IntPtr device, out MemoryInfo m);
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetFanSpeed")]
        private static extern int NvFan(IntPtr device, out uint percent);
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetPowerUsage")]
        private static extern int NvPower(IntPtr device, out uint milliwatts);
        // The driver's own answer for "how busy is this card, and by whom": per process,
        // the current number, not a counter somebody has to difference.
        // Calling it with IntPtr.Zero samples is the two-phase query for the size;
        // zero samples and NOT_FOUND both mean "nothing has been sampled yet" and are
        // NOT a failure — before the first sampling NVML answers 6, not 0.
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetProcessUtilization")]
        private static extern int NvProcessUtilization(IntPtr device, IntPtr samples, ref uint count, ulong lastSeen);

        [StructLayout(LayoutKind.Sequential)]
        private struct Utilization { public uint Gpu; public uint Memory; }
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryInfo { public ulong Total; public ulong Free; public ulong Used; }

        private readonly List<IntPtr> devices = new List<IntPtr>();
        private readonly List<string> names = new List<string>();
        // The delegates this instance runs through. Set where the object is created and
        // never changed afterwards; the self-check builds its fakes into separate instances.
        private Api api = Real;
        public string Reason = "";
        public bool Ok { get { return inited && devices.Count > 0; } }
        public int Count { get { return devices.Count; } }

        // What the NVIDIA branch of the probe goes through, named so one of them can
        // be something else in the self-check.
        private sealed class Api
        {
            public Func<string, IntPtr> Load;
            public Func<IntPtr, bool> Free;
            public Func<int> Init;
            public Func<int> Shutdown;
            public Action<NvidiaGpu> Enumerate;
        }

        private static readonly Api Real = new Api
        {
            Load = LoadLibraryW,
            Free = FreeLibrary,
            Init = NvInit,
            Shutdown = NvShutdown,
            Enumerate = EnumerateDevices
        };

        public static NvidiaGpu Open(string dll) { return Open(dll, Real); }

        // The whole life cycle in one place.
        //
        // After this call returns, "Ok" means this instance owns the library and NVML
        // is initialised; "not Ok" means this instance owns NOTHING — no library
        // reference and no NVML initialisation. So any failure path runs Release(),
        // which shuts NVML down exactly once and then drops the library reference.
        private static NvidiaGpu Open(string dll, Api api)
        {
            // api is fixed here before anything is loaded, so Release later runs through the same
            // delegates that did the Load and Init.
            NvidiaGpu n = new NvidiaGpu { api = api };
            try
            {
                n.lib = api.Load(dll);
                // When the system search does not find the library, the driver's
                // NVSMI folder is tried as well.
                if (n.lib == IntPtr.Zero && dll == "nvml.dll")
                {
                    // Only the bare name gets this second try; a caller that passes a full path
                    // gets exactly one Load.
                    string nvsmi = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation\\NVSMI\\nvml.dll");
                    if (File.Exists(nvsmi)) n.lib = api.Load(nvsmi);
                }
                if (n.lib == IntPtr.Zero) { n.Reason = "нет данных: nvml.dll не найден (драйвер NVIDIA не установлен)"; return n; }
                // Any library opened under another name is a test library: it is loaded
                // and released again, but NVML is never started through it.
                if (dll != "nvml.dll") { n.Reason = "нет данных: проверочная библиотека"; return n; }
                // Init runs only once a library is held, so a failed Init still leaves a handle
                // that the finally block frees.
                int code = api.Init();
                if (code != 0) { n.Reason = "нет данных: NVML не запустился (код " + code + ')'; return n; }
                // Set only after Init answered 0, so Release calls Shutdown only for an NVML that
                // really started.
                n.inited = true;
                api.Enumerate(n);
                // Enumerate may already have written a more precise reason; this general one only
                // fills an empty Reason.
                if (n.devices.Count == 0 && n.Reason.Length == 0) n.Reason = "нет данных: NVML не отдал видеокарты";
            }
            catch (DllNotFoundException) { n.Reason = "нет данных: nvml.dll не загрузился"; }
            catch (EntryPointNotFoundException) { n.Reason = "нет данных: nvml.dll старой версии"; }
            catch (Exception ex) { n.Reason = "нет данных: " + ex.GetType().Name; }
            finally
            {
                // Every path that ends without a working card leaves nothing behind —
                // no second NvShutdown, and no dangling LoadLibrary reference.
                if (!n.Ok) n.Release();
            }
            // Ok and not-Ok are both returned to the caller, who reads Reason either way and still
            // disposes.
            return n;
        }

        private static void EnumerateDevices(NvidiaGpu n)
        {
            uint count;
            // A failed count and a count of zero give the same reason and leave devices empty,
            // which makes Open release everything.
            if (NvCount(out count) != 0 || count == 0) { n.Reason = "нет данных: NVML не видит видеокарт"; return; }
            // At most eight cards are kept; a failed handle is skipped, so list indexes can differ
            // from NVML indexes.
            for (uint i = 0; i < count && i < 8; i++)
            {
                IntPtr dev;
                if (NvHandle(i, out dev) != 0) continue;
                byte[] nameBuffer = new byte[96];
                // The name ends at the first zero byte, or fills the whole 96-byte buffer when
                // none is found; a failed name query gives "NVIDIA".
                string name = NvName(dev, nameBuffer, (uint)nameBuffer.Length) == 0
                    ? Encoding.ASCII.GetString(nameBuffer, 0, Math.Max(0, Array.IndexOf(nameBuffer, (byte)0) < 0 ? nameBuffer.Length : Array.IndexOf(nameBuffer, (byte)0)))
                    : "NVIDIA";
                n.devices.Add(dev);
                n.names.Add(name);
            }
        }

        // One reading set per card — index order, "nv:i" keys with i the loop index
        // in InvariantCulture. A measurement NVML could not take stays absent; what
        // went wrong travels in Note.
        public List<GpuReading> Read()
        {
            List<GpuReading> list = new List<GpuReading>();
            // Without a started NVML and at least one card the list is empty, never null.
            if (!Ok) return list;
            for (int i = 0; i < devices.Count; i++)
            {
                GpuReading g = new GpuReading { Title = "Видеокарта NVIDIA", Name = names[i], Nvidia = true, Key = "nv:" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) };
                try
                {
                    IntPtr dev = devices[i];
                    uint value; Utilization u; MemoryInfo mem;
                    // Each value is set only when its query answered 0, so a missing measurement
                    // keeps the GpuReading default.
                    if (NvTemperature(dev, NVML_TEMPERATURE_GPU, out value) == 0) g.TempC = value;
                    if (NvUtilization(dev, out u) == 0) { g.LoadPct = u.Gpu; g.LoadMeasured = true; }
                    // Bytes to GiB: 8589934592 used bytes / 1073741824 = 8.0.
                    if (NvMemory(dev, out mem) == 0) { g.MemUsedGiB = mem.Used / 1073741824.0; g.MemTotalGiB = mem.Total / 1073741824.0; }
                    int fanRc = NvFan(dev, out value);
                    if (fanRc == 0) g.FanPct = value;
                    else g.FanUnsupported = true; // NVML answered, but the card reports no fan speed
                    uint milliwatts;
                    // Milliwatts to watts: 215500 mW gives 215.5 W.
                    if (NvPower(dev, out milliwatts) == 0) g.PowerW = milliwatts / 1000.0;
                }
                catch (Exception ex) { g.Note = "нет данных: " + ex.GetType().Name; }
                list.Add(g);
            }
            return list;
        }

        // The driver-measured load behind each process, 0..100, or null with a note
        // when it cannot be read. Before the first sampling NVML answers NOT_FOUND (6),
        // and a not-yet-ready NVML answers SUCCESS with zero samples — both give an
        // empty result, not a failure. INSUFFICIENT_SIZE (7) is retried once with the
        // size NVML asked for.
        public Dictionary<uint, double> ReadProcesses(out string note)
        {
            note = "";
            if (!Ok) { note = Reason; return null; }
            if (procUnsupported) { note = "NVML не отдаёт загрузку по процессам"; return null; }
            // The timestamps are rebuilt only when the card count changes, so the cursor survives
            // between calls.
            if (lastSeen == null || lastSeen.Length != devices.Count)
            {
                // Microseconds since the Unix epoch minus one second: ticks / 10 turns 100-ns
                // ticks into µs, and 10000000 µs is 10 s, so the first query asks for the last ten
                // seconds. Max keeps the value at zero or above.
                ulong now = (ulong)Math.Max(0, (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / 10 - 10000000L);
                lastSeen = Enumerable.Repeat(now, devices.Count).ToArray();
            }
            Dictionary<uint, double> loads = new Dictionary<uint, double>();
            // A card with nothing sampled yet (NOT_FOUND) is not a failure — the
            // driver has nothing to deliver yet. Any other refusal is remembered and
            // reported when no card answered.
            bool sampled = false, NotSupported = false;
            int refused = 0;
            try
            {
                for (int i = 0; i < devices.Count; i++)
                {
                    uint count = 0;
                    int code = NvProcessUtilization(devices[i], IntPtr.Zero, ref count, lastSeen[i]);
                    // This first call passes no buffer and only learns the sample count.
                    if (code == NVML_ERROR_NOT_FOUND || (code == 0 && count == 0))
                    {
                        sampled = true;
                        continue;
                    }
                    if (code == NVML_ERROR_NOT_SUPPORTED) { NotSupported = true; continue; }
                    // Any other error code on a card is kept, and the last one kept goes into the
                    // note, unless some card answered.
                    if (code != NVML_ERROR_INSUFFICIENT_SIZE && code != 0) { refused = code; continue; }
                    // The first call said how big the answer is; the buffer is allocated
                    // for that count, and grown once if NVML asks for more.
                    for (int grow = 0; grow < 2 && count > 0; grow++)
                    {
                        uint have = count;
                        // count * SampleSize is cast to int; 100 samples ask for 3200 bytes.
                        IntPtr rows = Marshal.AllocHGlobal((int)count * SampleSize);
                        try
                        {
                            code = NvProcessUtilization(devices[i], rows, ref have, lastSeen[i]);
                            // The retry size is the larger of what NVML asked for and double the
                            // old size, for example 10 becomes 20 unless NVML asked for more. The
                            // finally block frees the old buffer before the next pass.
                            if (code == NVML_ERROR_INSUFFICIENT_SIZE) { count = Math.Max(have, count * 2); continue; }
                            if (code == NVML_ERROR_NOT_FOUND) { sampled = true; break; }
                            if (code != 0) { refused = code; break; }
                            // Never reads past the buffer, even when NVML reports more rows than
                            // were allocated.
                            have = Math.Min(have, count);
                            byte[] raw = new byte[(long)have * SampleSize];
                            Marshal.Copy(rows, raw, 0, raw.Length);
                            ulong newest;
                            foreach (var kv in ParseProcessSamples(raw, (int)have, out newest))
                                loads[kv.Key] = loads.TryGetValue(kv.Key, out var prev) ? Math.Max(prev, kv.Value) : kv.Value;
                            // The cursor only moves forward, so an empty or older answer cannot
                            // wind it back.
                            if (newest > lastSeen[i]) lastSeen[i] = newest;
                            sampled = true;
                            break;
                        }
                        finally { Marshal.FreeHGlobal(rows); }
                    }
                }
            }
            catch (EntryPointNotFoundException)
            {
                // NVML builds that predate the per-process query simply do not have it:
                // the column stays empty rather than reporting a zero load.
                procUnsupported = true;
                note = "NVML старой версии: загрузки по процессам нет";
                return null;
            }
            catch (Exception ex)
            {
                note = "NVML по процессам: " + ex.GetType().Name;
                return null;
            }
            // One card that answered is enough: its loads are returned, and refusals from other
            // cards are dropped.
            if (sampled) return loads;
            // NOT_SUPPORTED is permanent, so the query is not repeated afterwards.
            if (NotSupported)
            {
                procUnsupported = true;
                note = "NVML не отдаёт загрузку по процессам";
                return null;
            }
            // Only reached when no card sampled and none said NOT_SUPPORTED; the last stored error
            // code is reported.
            note = "NVML по процессам: код " + refused;
            return null;
        }

        // The buffer NVML fills is a tightly packed array of NVML_PROCESS_UTILIZATION_SAMPLE
        // — the timestamp starts at byte 8 and the stride is 32 bytes whatever alignment
        // .NET would give the struct. Exposed separately from the driver call so the
        // self-check can pin both the layout and the average.
        public static Dictionary<uint, double> ParseProcessSamples(byte[] raw, int count, out ulong maxTimestamp)
        {
            maxTimestamp = 0;
            Dictionary<uint, double> sums = new Dictionary<uint, double>();
            Dictionary<uint, int> counts = new Dictionary<uint, int>();
            // The loop stops at count or at the end of raw, whichever comes first, so a short
            // array never reads out of range.
            for (int i = 0; i < count && (i + 1) * SampleSize <= raw.Length; i++)
            {
                int at = i * SampleSize;
                uint pid = BitConverter.ToUInt32(raw, at);
                ulong timestamp = BitConverter.ToUInt64(raw, at + 8);
                // The busiest engine, clamped to 100 — GPU work is overlapped by design,
                // so summing engines would double-count a card that has several queues
                // in flight at the same moment.
                uint measured = Math.Max(
                    BitConverter.ToUInt32(raw, at + 16),
                    Math.Max(BitConverter.ToUInt32(raw, at + 24), BitConverter.ToUInt32(raw, at + 28)));
                // The newest timestamp is taken over all samples, whatever pid they belong to.
                if (timestamp > maxTimestamp) maxTimestamp = timestamp;
                // Samples of one pid are averaged: 40 and 80 give 60.
                sums[pid] = (sums.TryGetValue(pid, out var s) ? s : 0) + Math.Min(100u, measured);
                counts[pid] = (counts.TryGetValue(pid, out var c) ? c : 0) + 1;
            }
            Dictionary<uint, double> avg = new Dictionary<uint, double>();
            foreach (var kv in sums) avg[kv.Key] = kv.Value / counts[kv.Key];
            return avg;
        }

        private void Release()
        {
            // Each flag is cleared before its call, so a second Release, or an exception thrown by
            // Shutdown, never repeats the call. Shutdown runs before Free.
            if (inited) { inited = false; try { api.Shutdown(); } catch (Exception) { } }
            if (lib != IntPtr.Zero) { IntPtr handle = lib; lib = IntPtr.Zero; try { api.Free(handle); } catch (Exception) { } }
        }

        // Shuts NVML down and frees the library once; a second call does nothing.
        public void Dispose() { Release(); }

        // ───── Self-checks: the NVIDIA branch of the probe, without a card ─────
        // The seam is the delegate set in Open, so the test drives the whole branch:
        // a DLL that IS present but is not NVML, a failing NvInit, an NVML without
        // the expected entry point, and NVML without cards — all against counters
        // of every load, free, init and shutdown.
        // skip is called instead of check when a check cannot run honestly on this
        // machine, rather than inventing a result.
        public static void SelfChecks(Action<string, bool> check, Action<string> skip)
        {
            // The handles start at a made-up non-zero value so that they never equal IntPtr.Zero,
            // which means "not loaded".
            int loads = 0, frees = 0, initCalls = 0, inits = 0, shutdowns = 0, nextHandle = 0x7000;
            bool doubleFree = false;
            // Every fake load hands out a new handle and every free must find its handle
            // still live, so a double free or a leaked handle shows up in the counters.
            HashSet<IntPtr> live = new HashSet<IntPtr>();
            List<string> trace = new List<string>();
            Func<bool, int, Action<NvidiaGpu>, Api> fakeApi = (absent, initRc, enumerate) => new Api
            {
                Load = _ =>
                {
                    if (absent) return IntPtr.Zero;
                    loads++;
                    IntPtr h = new IntPtr(nextHandle++);
                    live.Add(h);
                    trace.Add("L");
                    return h;
                },
                Free = h =>
                {
                    frees++;
                    if (!live.Remove(h)) doubleFree = true;
                    trace.Add("F");
                    return true;
                },
                Init = () => { initCalls++; if (initRc == 0) inits++; trace.Add("I"); return initRc; },
                Shutdown = () => { shutdowns++; trace.Add("S"); return 0; },
                Enumerate = enumerate
            };
            Action<NvidiaGpu> enumerateOne = n => { n.devices.Add(new IntPtr(1)); n.names.Add("проверочная"); };
            Action<NvidiaGpu> enumerateNone = n => n.Reason = "нет данных: NVML не видит видеокарт";
            Action<NvidiaGpu> notSupported = _ => { throw new EntryPointNotFoundException("nvmlDeviceGetCount_v2"); };
            // Balanced means loads match frees, inits match shutdowns, and no handle is still live
            // or was freed twice.
            Func<bool> balanced = () => loads == frees && inits == shutdowns && live.Count == 0 && !doubleFree;

            // (1) A working NVML: the API is initialised and every handle freed afterwards.
            bool works = true;
            for (int i = 0; i < 5; i++)
            {
                var g = Open("nvml.dll", fakeApi(false, 0, enumerateOne));
                try { works = works && g.Ok && g.lib != IntPtr.Zero; } finally { g.Dispose(); }
            }
            // The ORDER matters: NVML is shut down before FreeLibrary takes the module away.
            check("показатели R3: пять открытий раздела с NVML — пять загрузок и пять освобождений, nvmlShutdown до FreeLibrary",
                works && loads == 5 && balanced() && string.Join("", trace) == "LISFLISFLISFLISFLISF");

            // (2) A second Dispose — exactly what a dispose chain that reaches the same
            // object twice produces — does nothing. The fake refuses to free the same
            // handle twice, so a regression in the inited/lib handoff shows up here as
            // an honest failure.
            var once = Open("nvml.dll", fakeApi(false, 0, enumerateOne));
            once.Dispose();
            once.Dispose();
            check("показатели R3: повторный Dispose не освобождает библиотеку второй раз",
                balanced() && loads == 6 && !once.Ok);

            // (3) NVML refusing to start says why, and leaves nothing behind — in
            // particular no NvShutdown for an Init that never succeeded.
            int shutdownsBefore = shutdowns, initsBefore = initCalls;
            var broken = Open("nvml.dll", fakeApi(false, 999, enumerateOne));
            // Measured before Dispose, to show that Open itself released everything on failure.
            bool nothingBehind = balanced() && broken.lib == IntPtr.Zero && shutdowns == shutdownsBefore && initCalls == initsBefore + 1;
            broken.Dispose();
            check("показатели R3: NVML не запустился — причина с кодом, своя ссылка освобождена сразу, без лишнего nvmlShutdown",
                !broken.Ok && broken.Reason.Contains("код 999") && nothingBehind && balanced());

            // (4) No driver at all is the ordinary case: nothing loaded, nothing
            // initialised, nothing to release, and the reason says the driver is missing.
            int loadsBefore = loads, freesBefore = frees;
            var absentDriver = Open("nvml.dll", fakeApi(true, 0, enumerateOne));
            try { check("показатели R3: nvml.dll нет — причина «не найден», ни загрузок, ни освобождений", !absentDriver.Ok && absentDriver.Reason.Contains("не найден") && loads == loadsBefore && frees == freesBefore); }
            finally { absentDriver.Dispose(); }

            // (5) Two NVML builds that give no card — an old one without an expected
            // entry point and one that reports no cards. Both end with NVML shut down
            // and the library freed.
            var oldNvml = Open("nvml.dll", fakeApi(false, 0, notSupported));
            var noCards = Open("nvml.dll", fakeApi(false, 0, enumerateNone));
            // Checked before Dispose, so the release has to come from Open's own failure path.
            bool released = balanced();
            oldNvml.Dispose();
            noCards.Dispose();
            check("показатели R3: старая NVML и NVML без видеокарт — причина понятна, nvmlShutdown и FreeLibrary сразу, ровно по разу",
                !oldNvml.Ok && oldNvml.Reason.Contains("старой версии") && !noCards.Ok && noCards.Reason.Contains("не видит") && released && balanced());

            // (6) A library under another name — it loads and its Init would answer 0 —
            // must be refused without starting NVML, and its handle freed.
            int initCallsAtProbe = initCalls, loadsAtProbe = loads;
            var foreign = Open("memguard-selftest-probe.dll", fakeApi(false, 0, enumerateOne));
            try { check("показатели R3: проверочная библиотека — загружена и освобождена, NVML не запускался", !foreign.Ok && foreign.Reason.Contains("проверочная") && loads == loadsAtProbe + 1 && initCalls == initCallsAtProbe && balanced()); }
            finally { foreign.Dispose(); }

            // (7) The same refusal against the REAL loader: the system's nvml.dll opened
            // by its full path counts as a test library, is loaded once and released
            // once. Skipped where the file is missing.
            string sysNvml = Path.Combine(Environment.SystemDirectory, "nvml.dll");
            if (!File.Exists(sysNvml)) { skip("показатели R3: настоящая nvml.dll — на этом ПК её нет, проверено только на подменах"); return; }
            // nvml.dll already mapped into THIS process would stay loaded whatever this
            // instance does, so the unload could not be checked honestly.
            if (GetModuleHandleW("nvml.dll") != IntPtr.Zero)
            { skip("показатели R3: настоящая nvml.dll уже загружена в процесс — выгрузку не проверить"); return; }
            // The full path is not the bare name, so Open treats this file as a test library: it
            // loads it, then frees it without Init.
            var real = Open(sysNvml);
            bool refused;
            try { refused = !real.Ok && real.Reason.Contains("проверочная"); }
            finally { real.Dispose(); }
            check("показатели R3: настоящая nvml.dll как проверочная — своя ссылка освобождена, модуль выгружен",
                refused && GetModuleHandleW("nvml.dll") == IntPtr.Zero);
        }
    }
}
