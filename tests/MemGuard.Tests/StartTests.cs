/*
 * Starts the tray program under Mono in /monitor or /tasks mode and polls the X server until a
 * viewable top-level window with the expected title appears. It then checks that the process is
 * still alive and uses little CPU. CPU use is read from /proc/<pid>/stat and the window search
 * calls Xlib through P/Invoke, so the test needs Linux with an X display. The process is killed
 * and awaited whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace MemGuard.Tests
{
    public class StartTests
    {
        // /monitor and /tasks start the tray with their view of the window open, and then it idles
        // (the header once re-laid itself out in every paint, a paint loop that kept a core busy).
        [Theory]
        [InlineData("/monitor", "MemGuard 0.26.0 — MemGuard — показатели ПК")]
        [InlineData("/tasks", "MemGuard 0.26.0 — MemGuard — задачи")]
        public void MonitorAndTasksOpenTheirViewAndThenIdle(string mode, string title)
        {
            var info = new ProcessStartInfo("mono", "\"" + ProgramRun.Exe + "\" " + mode)
                { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(info))
            {
                try
                {
                    bool shown = false;
                    // Polls every 500 ms for at most 120 rounds, about 60 s, and stops early if
                    // the process has exited.
                    for (int i = 0; i < 120 && !shown && !p.HasExited; i++) { Thread.Sleep(500); shown = X.HasTopWindow(title); }
                    Assert.True(shown, "no window " + title);
                    // Lets startup work finish so that it is not counted in the idle measurement.
                    Thread.Sleep(3000);
                    long before = CpuTicks(p.Id);
                    Thread.Sleep(4000);
                    // The window is 4 s. At 100 ticks per second, 100 ticks is 1 s of CPU, so the
                    // process may average at most a quarter of one core.
                    Assert.InRange(CpuTicks(p.Id) - before, 0, 100);
                    Assert.False(p.HasExited);
                }
                finally
                {
                    // Kills the process and then waits, so no Mono process outlives the test, even
                    // when an assertion failed.
                    if (!p.HasExited) p.Kill();
                    p.WaitForExit();
                }
            }
        }

        // utime + stime of the process, in clock ticks (100 a second).
        private static long CpuTicks(int pid)
        {
            string stat = File.ReadAllText("/proc/" + pid + "/stat");
            // The command name in parentheses can itself hold spaces, so the split starts two
            // characters after the last ')', at the state field. f[11] and f[12] are then utime
            // and stime, the 14th and 15th fields.
            string[] f = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            return long.Parse(f[11]) + long.Parse(f[12]);
        }

        /// <summary>
        /// Xlib bindings that search the root window's direct children for a viewable window with a
        /// given title.
        /// </summary>
        private static class X
        {
            [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string name);
            [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr d);
            [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr d);
            [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr d, string name, bool onlyIfExists);
            [DllImport("libX11.so.6")] private static extern int XFree(IntPtr p);
            [DllImport("libX11.so.6")] private static extern int XQueryTree(IntPtr d, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out uint count);
            [DllImport("libX11.so.6")] private static extern int XGetWindowAttributes(IntPtr d, IntPtr w, byte[] attributes);
            [DllImport("libX11.so.6")] private static extern int XGetWindowProperty(IntPtr d, IntPtr w, IntPtr prop, IntPtr offset, IntPtr length, bool delete, IntPtr type,
                out IntPtr actualType, out int format, out IntPtr items, out IntPtr after, out IntPtr data);

            // A shown window straight under the root whose _NET_WM_NAME is the title.
            internal static bool HasTopWindow(string title)
            {
                // A null name opens the display named by the DISPLAY environment variable.
                IntPtr d = XOpenDisplay(null);
                Assert.NotEqual(IntPtr.Zero, d);
                try
                {
                    IntPtr root, parent, children, type, items, after, data;
                    uint count;
                    int format;
                    IntPtr name = XInternAtom(d, "_NET_WM_NAME", false);
                    XQueryTree(d, XDefaultRootWindow(d), out root, out parent, out children, out count);
                    bool found = false;
                    for (int i = 0; i < count && !found; i++)
                    {
                        // The child list is an array of window IDs, each the size of a pointer.
                        IntPtr w = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                        // Reads up to 256 32-bit units of any property type. A failed call or an
                        // absent property leaves nothing to read, so that window is skipped.
                        if (XGetWindowProperty(d, w, name, IntPtr.Zero, new IntPtr(256), false, IntPtr.Zero,
                                out type, out format, out items, out after, out data) != 0 || data == IntPtr.Zero) continue;
                        // For an 8-bit string property, the item count equals the byte count.
                        var bytes = new byte[items.ToInt32()];
                        Marshal.Copy(data, bytes, 0, bytes.Length);
                        XFree(data);
                        // The buffer is larger than the attributes structure, and only map_state
                        // at offset 92 is read from it.
                        var attributes = new byte[256];
                        // map_state of XWindowAttributes (x86-64 layout): 2 is IsViewable.
                        found = Encoding.UTF8.GetString(bytes) == title && XGetWindowAttributes(d, w, attributes) != 0
                            && BitConverter.ToInt32(attributes, 92) == 2;
                    }
                    // Xlib allocated the child list, so it is freed once after the loop.
                    if (children != IntPtr.Zero) XFree(children);
                    return found;
                }
                finally { XCloseDisplay(d); }
            }
        }
    }
}
