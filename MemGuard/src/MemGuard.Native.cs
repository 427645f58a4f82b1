/*
 * Applies either a dark or the system window theme to a control's native scrollbar through
 * uxtheme's SetWindowTheme, and records each result to LayoutTrace. Handle creation and system
 * colour changes trigger Apply, which caches the last handle and dark flag so repeated calls do
 * nothing.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    /// <summary>
    /// Asks Explorer to draw the native vertical scrollbar with the same dark scheme as the panel.
    /// </summary>
    internal sealed class NativeScrollbarTheme
    {
        private readonly Control control;
        private readonly Func<bool> darkTheme;
        private IntPtr appliedHandle;
        private bool? appliedDark;

        public NativeScrollbarTheme(Control control, Func<bool> darkTheme)
        {
            this.control = control;
            this.darkTheme = darkTheme;
            control.HandleCreated += (sender, e) => Apply();
            control.HandleDestroyed += (sender, e) =>
            {
                // Clearing the cache makes a recreated handle get themed again, even if it reuses
                // the same value.
                appliedHandle = IntPtr.Zero;
                appliedDark = null;
            };
            control.SystemColorsChanged += (sender, e) => Apply();
        }

        public void Apply()
        {
            if (control.IsDisposed || !control.IsHandleCreated) return;
            // High contrast forces the system theme even when the dark callback returns true.
            bool dark = darkTheme() && !SystemInformation.HighContrast;
            IntPtr handle = control.Handle;
            if (appliedHandle == handle && appliedDark == dark) return;
            // Cached before the call, so a failing call is not retried for the same handle and
            // flag.
            appliedHandle = handle;
            appliedDark = dark;
            try
            {
                // A nonzero HRESULT for the dark theme falls back to the system theme.
                int result = SetWindowTheme(handle, dark ? "DarkMode_Explorer" : null, null);
                LayoutTrace.Record(control, "scroll-theme:" + (dark ? "dark:" : "system:") + result.ToString("X8", CultureInfo.InvariantCulture));
                // Only a failed dark request is reset; a failed system request is left as is.
                if (result != 0 && dark)
                {
                    int fallback = SetWindowTheme(handle, null, null);
                    LayoutTrace.Record(control, "scroll-theme:reset:" + fallback.ToString("X8", CultureInfo.InvariantCulture));
                }
            }
            catch (DllNotFoundException) { LayoutTrace.Record(control, "scroll-theme:unavailable"); }
            catch (EntryPointNotFoundException) { LayoutTrace.Record(control, "scroll-theme:unavailable"); }
        }

        [DllImport("uxtheme.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr window, string appName, string idList);
    }
}
