using System.Runtime.InteropServices;

namespace CynoRen.MemGuard
{
    /// <summary>Start menu shortcut, autostart and the Windows app-list entry of an installation.</summary>
    internal interface ISelfShell
    {
        void CreateShortcut(string launcher);
        void RemoveShortcut();
        void SetAutostart(string launcher);
        void RemoveAutostart();
        void WriteUninstallEntry(string launcher, string root, string version);
        void SyncUninstallVersion(string root, string version);
        void RemoveUninstallEntry();
        void SyncShortcutIcon(string root);
    }

    /// <summary>What a plain launch of a packed exe offers; None runs the program as it is.</summary>
    internal enum SelfInstallChoice { None, Damaged, NeedsUser, Offer, OfferUpdate, OpenInstalled }

    internal sealed partial class RealSelfShell
    {
        /// <summary>CLSID_ShellLink; cast to IShellLinkW and IPersistFile.</summary>
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLinkObject { }
    }
}
