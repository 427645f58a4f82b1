using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    internal static class HotkeySpec
    {
        /// <summary>"off" or an empty value turns the hotkey off.</summary>
        public static bool Off(string spec)
        {
            return string.IsNullOrWhiteSpace(spec) || spec.Trim().Equals("off", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// At least one modifier (Alt=1, Ctrl=2, Shift=4, Win=8) and exactly one key; spaces and
        /// case do not matter. On failure why says what is wrong, in Russian.
        /// </summary>
        public static bool Parse(string spec, out uint mods, out uint vk, out string why)
        {
            mods = 0; vk = 0; why = "";
            foreach (string raw in (spec ?? "").Split('+'))
            {
                string part = raw.Trim().ToLowerInvariant();
                if (part == "ctrl" || part == "control") mods |= 2;
                else if (part == "alt") mods |= 1;
                else if (part == "shift") mods |= 4;
                else if (part == "win") mods |= 8;
                else
                {
                    Keys key;
                    if (part.Length == 0 || int.TryParse(part, out _) && part.Length > 1
                        || !Enum.TryParse(part.Length == 1 && char.IsDigit(part[0]) ? "D" + part : part, true, out key)
                        || (key & Keys.Modifiers) != 0)
                    { why = "клавиша «" + raw.Trim() + "» не распознана"; return false; }
                    if (vk != 0) { why = "указано больше одной клавиши"; return false; }
                    vk = (uint)key;
                }
            }
            if (vk == 0) { why = "нет клавиши — только модификаторы"; return false; }
            if (mods == 0) { why = "нужен хотя бы один модификатор: Ctrl, Alt, Shift или Win"; return false; }
            return true;
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mods, uint vk);
        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hwnd, int id);

        public static bool PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            return Native.PostMessage(hwnd, msg, wParam, lParam);
        }
    }
}
