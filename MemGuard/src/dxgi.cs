using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace CynoRen.MemGuard
{
    // DXGI enumeration: the cards, their vendors and their memory sizes. GPU load
    // is not read this way; the numbers are the adapter's DedicatedVideoMemory and
    // SharedSystemMemory and nothing more.
    //
    // The COM surface is reached through handwritten interface declarations, and
    // only dxgi.dll is loaded.
    internal static class Dxgi
    {
        // Both spellings of "no more adapters" are valid DXGI contracts: in practice
        // a rejected enumeration step is the same "nothing left" for every caller.
        internal const int DXGI_ERROR_NOT_FOUND = unchecked((int)0x887A0002);
        internal const int E_FAIL = unchecked((int)0x80004005);
        // A ceiling, not a count: a driver that never refuses enumeration must not
        // be able to pin the sampler inside this loop.
        internal const uint MaxAdapters = 16;

        [DllImport("dxgi.dll")]
        private static extern int CreateDXGIFactory1(ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IFactory1 factory);

        // Key for one adapter — the DXGI_ADAPTER_DESC1::AdapterLuid halves, formatted
        // as exact hex in InvariantCulture.
        public static string LuidKey(int high, uint low)
        {
            // The high half is printed as its unsigned bit pattern, so -1 and 0x10 give
            // "luid_0xFFFFFFFF_0x00000010".
            return "luid_0x" + ((uint)high).ToString("X8", CultureInfo.InvariantCulture) + "_0x" + low.ToString("X8", CultureInfo.InvariantCulture);
        }

        // All adapters in index order. Empty on any refusal — DXGI is an optional
        // signal for this program, not a guarantee.
        public static List<Adapter> List() { bool complete; return List(out complete); }

        // Same enumeration, plus whether it ended because DXGI said "no more
        // adapters" (complete) rather than because a step failed mid-way.
        // complete is false whenever anything in it went wrong, including an
        // adapter whose description could not be read.
        //
        // Every IUnknown a step hands back is released BEFORE the next call into
        // DXGI — at most one is live at any instant. A descriptor read that fails
        // still releases its adapter (release runs in the caller's finally), but
        // the enumeration is then no longer counted as complete.
        internal delegate int StepFn(uint index, out Adapter adapter, out bool descOk, out Action release);

        // The enumeration loop, standalone: same stop rules, same per-step release
        // contract as List — the self-check drives it with steps that simulate a
        // descriptor read failing, since that path cannot be reproduced against
        // real adapters on a developer machine.
        internal static List<Adapter> Collect(StepFn step, out bool complete)
        {
            complete = false;
            List<Adapter> list = new List<Adapter>();
            bool unreadable = false;
            for (uint i = 0; i < MaxAdapters; i++)
            {
                Adapter ad = null;
                bool descOk = false;
                Action release = null;
                int rc;
                try
                {
                    // A step that throws counts as E_FAIL. Release may already be set by then, and
                    // the finally below still runs it.
                    rc = step(i, out ad, out descOk, out release);
                }
                catch (Exception) { rc = E_FAIL; }
                try
                {
                    // Completeness is decided only here, when the list ends; an earlier unreadable
                    // adapter leaves it false.
                    if (rc == DXGI_ERROR_NOT_FOUND) { complete = !unreadable; return list; }
                    if (rc != 0) { return list; }
                    // An unreadable adapter is skipped and does not stop the loop.
                    if (!descOk || ad == null) { unreadable = true; continue; }
                    list.Add(ad);
                }
                finally
                {
                    if (release != null) { try { release(); } catch (Exception) { } }
                }
            }
            // Reaching the 16-adapter ceiling leaves complete false.
            return list;
        }

        public static List<Adapter> List(out bool ok)
        {
            ok = false;
            List<Adapter> list = new List<Adapter>();
            IFactory1 factory = null;
            try
            {
                Guid iid = typeof(IFactory1).GUID;
                if (CreateDXGIFactory1(ref iid, out factory) != 0 || factory == null) return list;
                F1Step s = new F1Step { factory = factory };
                list = Collect(s.Step, out ok);
            }
            catch (Exception) { ok = false; }
            finally { if (factory != null) Marshal.ReleaseComObject(factory); }
            return list;
        }

        public sealed class Adapter
        {
            public string Name = "";
            // The DXGI_ADAPTER_DESC1::AdapterLuid halves, formatted by LuidKey.
            public string Luid = "";
            public uint Vendor;
            public double DedicatedGiB;
            public double SharedGiB;
            public bool Software;
        }

        // One enumeration step over a real factory: the adapter at the index, its
        // description, and the release of the adapter handed back to the caller.
        private sealed class F1Step
        {
            public IFactory1 factory;

            public int Step(uint index, out Adapter adapter, out bool descOk, out Action release)
            {
                adapter = null;
                descOk = false;
                release = null;
                IAdapter1 found;
                int rc = factory.EnumAdapters1(index, out found);
                if (found != null)
                {
                    IAdapter1 owned = found;
                    // The release is set up before rc is checked, so a handle DXGI returned
                    // together with an error code is still released.
                    release = () => Marshal.ReleaseComObject(owned);
                }
                if (rc != 0) return rc;
                if (found == null) return E_FAIL;
                Desc1 desc;
                // A failed GetDesc1 returns success with descOk false, so Collect skips this
                // adapter and goes on.
                if (found.GetDesc1(out desc) != 0) return 0;
                adapter = new Adapter
                {
                    Name = (desc.Description ?? "").Trim(),
                    Vendor = desc.VendorId,
                    Luid = LuidKey(desc.LuidHigh, desc.LuidLow),
                    DedicatedGiB = desc.DedicatedVideoMemory.ToUInt64() / Probe.GiB,
                    SharedGiB = desc.SharedSystemMemory.ToUInt64() / Probe.GiB,
                    // DXGI_ADAPTER_FLAG_SOFTWARE, or Microsoft's own render driver (vendor 0x1414)
                    Software = (desc.Flags & 2u) != 0 || desc.VendorId == 0x1414
                };
                descOk = true;
                return 0;
            }
        }

        /// <summary>
        /// Field order and types follow DXGI_ADAPTER_DESC1; the UIntPtr sizes depend on the process
        /// bitness, and any change shifts every field after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Desc1
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string Description;
            public uint VendorId;
            public uint DeviceId;
            public uint SubSysId;
            public uint Revision;
            public UIntPtr DedicatedVideoMemory;
            public UIntPtr DedicatedSystemMemory;
            public UIntPtr SharedSystemMemory;
            public uint LuidLow;
            public int LuidHigh;
            public uint Flags;
        }

        // dxgi.h — the slots before GetDesc1 are declared only to keep the vtable
        // order; GetDesc1 fills the whole DXGI_ADAPTER_DESC1 declared above.
        [ComImport, Guid("29038f61-3839-4626-91fd-086879011a05"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IAdapter1
        {
            void SetPrivateData();
            void SetPrivateDataInterface();
            void GetPrivateData();
            void GetParent();
            void EnumOutputs();
            void GetDesc();
            void CheckInterfaceSupport();
            [PreserveSig] int GetDesc1(out Desc1 desc);
        }

        [ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFactory1
        {
            void SetPrivateData();
            void SetPrivateDataInterface();
            void GetPrivateData();
            void GetParent();
            void EnumAdapters();
            void MakeWindowAssociation();
            void GetWindowAssociation();
            void CreateSwapChain();
            void CreateSoftwareAdapter();
            [PreserveSig]
            int EnumAdapters1(uint index, out IAdapter1 adapter);
            void IsCurrent();
        }
    }
}
