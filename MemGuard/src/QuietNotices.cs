/*
 * Holds back non-error notifications while the user is busy. Only the latest one is kept, along
 * with a count of how many arrived. Release hands it back once the user is no longer busy.
 */
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    internal sealed class QuietNotices
    {
        Held held;

        internal bool Admit(bool busy, int ms, string title, string text, ToolTipIcon kind, System.Action onClick)
        {
            // Error notifications always pass, even while busy. Each held notice replaces the
            // previous one and carries its count forward.
            if (!busy || kind == ToolTipIcon.Error) return true;
            held = new Held { Ms = ms, Title = title, Text = text, Kind = kind, OnClick = onClick,
                Count = (held == null ? 0 : held.Count) + 1 };
            return false;
        }

        internal Held Release(bool busy)
        {
            if (busy || held == null) return null;
            var h = held; held = null;
            // With a count of 3, the returned text begins with the note that 3 notifications came
            // in meanwhile, followed by the latest text. A single held notice is returned
            // unchanged.
            if (h.Count > 1) h.Text = UiText.T("Пока шла игра или показ на весь экран, уведомлений было: ", "Notifications during the game or full-screen show: ")
                + h.Count + UiText.T(". Последнее: ", ". Latest: ") + h.Text;
            return h;
        }

        internal sealed class Held { internal int Ms, Count; internal string Title, Text; internal ToolTipIcon Kind; internal System.Action OnClick; }
    }
}
