/*
 * Reads, checks, unpacks and builds a self-contained package: an app executable followed by named
 * parts and a fixed 32-byte footer, plus the shell integration used when installing it.
 * SelfPack.TryRead parses the footer and entries of a packed executable. ExtractVerified then
 * checks the parsed parts against signed manifests before writing the app and parts into a drop
 * folder, while Extract writes them without checks. Encode produces the same layout that TryRead
 * accepts. The ISelfShell implementations either do nothing or manage a per-user Start menu
 * shortcut, a Run autostart value and an uninstall registry entry.
 */
namespace CynoRen.MemGuard
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
using Microsoft.Win32;
    using System.Text;
    using System.Runtime.InteropServices.ComTypes;

    /// <summary>
    /// Layout is app bytes, then entries of one name-length byte, the ASCII name, a 4-byte length
    /// (BitConverter order) and the data, then the footer: 16 magic bytes, the 8-byte app length
    /// and the 8-byte total file length.
    /// </summary>
    internal sealed class SelfPack
    {
        internal const string Magic = "MEMGUARD-PACK-1\n";
        /// <summary>
        /// The footer is 16 + 8 + 8 = 32 bytes, and each part may be at most 1 MiB.
        /// </summary>
        internal const int FooterBytes = 32, MaxPart = 1048576;
        /// <summary>
        /// Filled only by TryRead, which accepts each listed name at most once and requires all of
        /// them.
        /// </summary>
        internal readonly System.Collections.Generic.Dictionary<string, byte[]> Parts = new System.Collections.Generic.Dictionary<string, byte[]>();
        internal long AppBytes;
        internal static readonly string[] PartNames = new string[] {
            "manifest.txt", "manifest.sig", "MemGuardLauncher.exe", "launcher.manifest", "launcher.sig" };
        /// <summary>
        /// Returns false only when the file is too short or lacks the magic, which means it is not
        /// a package. A file that has the magic but bad sizes or entries throws
        /// InvalidDataException instead.
        /// </summary>
        internal static bool TryRead(string exe, out SelfPack pack)
        {
            pack = null;
            using (FileStream s = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (s.Length < FooterBytes) return false;
                s.Seek(-FooterBytes, SeekOrigin.End);
                byte[] f = new byte[FooterBytes]; ReadAll(s, f);
                if (Encoding.ASCII.GetString(f, 0, 16) != Magic) return false;
                long app = BitConverter.ToInt64(f, 16), total = BitConverter.ToInt64(f, 24);
                // The stored total must equal the real file length, and the app must be 1 byte to
                // 64 MiB and end before the footer. This leaves at least one byte for entries.
                if (total != s.Length || app < 1 || app > 64 * 1048576L || app >= total - FooterBytes)
                    throw new InvalidDataException("Размеры пакета / Invalid pack sizes");
                SelfPack p = new SelfPack { AppBytes = app };
                s.Seek(app, SeekOrigin.Begin);
                long end = total - FooterBytes;
                while (s.Position < end)
                {
                    int n = s.ReadByte();
                    // The name length must be 1..64, and the name plus its 4-byte length field
                    // must fit before the footer.
                    if (n < 1 || n > 64 || s.Position + n + 4 > end) throw new InvalidDataException("Запись пакета / Invalid pack entry");
                    byte[] nb = new byte[n]; ReadAll(s, nb); string name = Encoding.ASCII.GetString(nb);
                    byte[] lb = new byte[4]; ReadAll(s, lb); int len = BitConverter.ToInt32(lb, 0);
                    // Rejects unknown or repeated names, empty or oversized parts, and data that
                    // would run into the footer.
                    if (!Array.Exists(PartNames, delegate (string x) { return x == name; }) || p.Parts.ContainsKey(name)
                        || len < 1 || len > MaxPart || s.Position + len > end) throw new InvalidDataException("Запись пакета / Invalid pack entry");
                    byte[] data = new byte[len]; ReadAll(s, data); p.Parts[name] = data;
                }
                // Every name in PartNames must be present, so a package holding only some of the
                // five parts is rejected.
                if (Array.Exists(PartNames, delegate (string n) { return !p.Parts.ContainsKey(n); }))
                    throw new InvalidDataException("Неполный пакет / Incomplete pack");
                pack = p;
                return true;
            }
        }
        /// <summary>
        /// Order matters here. The app manifest is checked first, and its digest is passed to the
        /// launcher manifest parse, so the launcher check depends on the app check. Only after that
        /// is anything written to dir.
        /// </summary>
        internal void ExtractVerified(string exe, string dir, string key)
        {
            UpdateManifest m = UpdateManifest.Parse(Parts["manifest.txt"], Parts["manifest.sig"], key);
            // The signed app size must equal the app length read from the footer, so the copy
            // below ends exactly where the entries begin.
            if (m.Bytes != AppBytes) throw new InvalidDataException("SelfPack raw app size mismatch");
            LauncherManifest l = LauncherManifest.Parse(Parts["launcher.manifest"], Parts["launcher.sig"], key, m.Digest);
            byte[] launcher = Parts["MemGuardLauncher.exe"];
            if (launcher.LongLength != l.Bytes || UpdateFiles.Hash(launcher) != l.Hash)
                throw new InvalidDataException("SelfPack launcher changed");
            dir = UpdateFiles.PathOf(dir); Directory.CreateDirectory(dir); UpdateFiles.PathOf(dir);
            // The folder may hold only files that DropName accepts and no subfolders; anything
            // else aborts before writing.
            if (Directory.EnumerateDirectories(dir).Any() || Directory.EnumerateFiles(dir)
                .Any(delegate (string f) { return !DropName(Path.GetFileName(f)); }))
                throw new InvalidDataException("Unexpected retained drop entry");
            string app = UpdateFiles.PathOf(Path.Combine(dir, "MemGuard.exe"));
            // An app file already present is not copied again, but it is still checked below.
            if (!File.Exists(app))
            {
                string partial = UpdateFiles.PathOf(app + ".partial");
                using (FileStream src = new FileStream(UpdateFiles.PathOf(exe), FileMode.Open,
                    FileAccess.Read, FileShare.Read))
                using (FileStream dst = UpdateFiles.OpenPartial(partial))
                {
                    // Copies the first m.Bytes bytes of the package into the .partial file.
                    // Flush(true) pushes them to disk before the file is checked and renamed to
                    // its final name.
                    byte[] buffer = new byte[65536]; long left = m.Bytes;
                    while (left > 0)
                    {
                        int n = src.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                        if (n == 0) throw new EndOfStreamException();
                        dst.Write(buffer, 0, n); left -= n;
                    }
                    dst.Flush(true);
                }
                UpdateStore.VerifyExe(partial, m); File.Move(partial, app);
            }
            // Runs for both a fresh copy and a retained one, so an existing app that no longer
            // matches the manifest also aborts.
            UpdateStore.VerifyExe(app, m);
            foreach (string name in PartNames)
                UpdateFiles.WriteSame(Path.Combine(dir, name), Parts[name]);
            // Reads the launcher manifest back from the folder after writing, using the same key
            // and app digest.
            LauncherManifest.Read(dir, key, m.Digest);
        }
        /// <summary>
        /// Accepts the app name, a part name, or a "previous-" name, each optionally followed by
        /// ".partial". For example, "previous-" plus 16 characters, then "-" at index 25 and
        /// "launcher.sig" from index 26, is accepted when IsHash accepts the 16 characters padded
        /// with 48 '0's.
        /// </summary>
        private static bool DropName(string name)
        {
            if (name.EndsWith(".partial", StringComparison.Ordinal))
                name = name.Substring(0, name.Length - 8);
            if (name == "MemGuard.exe" || Array.Exists(PartNames, delegate (string x) { return x == name; })) return true;
            if (!name.StartsWith("previous-", StringComparison.Ordinal) || name.Length < 27 || name[25] != '-'
                || !UpdateFiles.IsHash(name.Substring(9, 16) + new string('0', 48))) return false;
            string child = name.Substring(26);
            // Only the three launcher-related parts are allowed after the "previous-" prefix; the
            // manifest parts are not.
            return child == "MemGuardLauncher.exe" || child == "launcher.manifest" || child == "launcher.sig";
        }
        /// <summary>
        /// Unlike ExtractVerified, nothing here is checked against a manifest. CreateNew makes the
        /// call throw if the app file already exists.
        /// </summary>
        internal void Extract(string exe, string dir)
        {
            using (FileStream src = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream dst = new FileStream(Path.Combine(dir, "MemGuard.exe"), FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                byte[] buf = new byte[65536]; long left = AppBytes;
                while (left > 0)
                {
                    int n = src.Read(buf, 0, (int)Math.Min(buf.Length, left));
                    if (n <= 0) throw new EndOfStreamException();
                    dst.Write(buf, 0, n); left -= n;
                }
                dst.Flush(true);
            }
            foreach (System.Collections.Generic.KeyValuePair<string, byte[]> pair in Parts)
                UpdateFiles.WriteNew(Path.Combine(dir, pair.Key), pair.Value);
        }
        /// <summary>
        /// Builds the layout that TryRead parses. Part names, sizes and the five required names are
        /// not checked here.
        /// </summary>
        internal static byte[] Encode(byte[] app, System.Collections.Generic.IDictionary<string, byte[]> parts)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(app, 0, app.Length);
                foreach (System.Collections.Generic.KeyValuePair<string, byte[]> p in parts)
                {
                    byte[] name = Encoding.ASCII.GetBytes(p.Key);
                    ms.WriteByte((byte)name.Length); ms.Write(name, 0, name.Length);
                    ms.Write(BitConverter.GetBytes(p.Value.Length), 0, 4);
                    ms.Write(p.Value, 0, p.Value.Length);
                }
                ms.Write(Encoding.ASCII.GetBytes(Magic), 0, 16);
                ms.Write(BitConverter.GetBytes((long)app.Length), 0, 8);
                // At this point the stream lacks only these last 8 bytes, so adding 8 gives the
                // final length. For example, a 100-byte app with 50 bytes of entries gives 100 +
                // 50 + 16 + 8 = 174, and the value written is 182.
                ms.Write(BitConverter.GetBytes(ms.Length + 8), 0, 8);
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. A zero read before the
        /// buffer is full means the file ended early.
        /// </summary>
        private static void ReadAll(Stream s, byte[] buffer)
        {
            for (int done = 0; done < buffer.Length; )
            {
                int n = s.Read(buffer, done, buffer.Length - done);
                if (n <= 0) throw new InvalidDataException("Обрыв пакета / Truncated pack");
                done += n;
            }
        }
    }

    /// <summary>
    /// Implements every ISelfShell member as a no-op, so the same install flow can run without
    /// touching shortcuts or the registry.
    /// </summary>
    internal sealed class NoSelfShell : ISelfShell
    {
        public void CreateShortcut(string launcher) { }
        public void RemoveShortcut() { }
        public void SetAutostart(string launcher) { }
        public void RemoveAutostart() { }
        public void WriteUninstallEntry(string launcher, string root, string version) { }
        public void SyncUninstallVersion(string root, string version) { }
        public void RemoveUninstallEntry() { }
        public void SyncShortcutIcon(string root) { }
    }

    internal sealed partial class RealSelfShell : ISelfShell
    {
        /// <summary>
        /// The methods are declared in the native vtable order of the shell link interface;
        /// reordering or removing one would make calls reach the wrong slot.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr data, int flags);
            void GetIDList(out IntPtr list); void SetIDList(IntPtr list);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int size);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int size);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short hotkey); void SetHotkey(short hotkey);
            void GetShowCmd(out int show); void SetShowCmd(int show);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, out int icon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int icon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
            void Resolve(IntPtr window, int flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
        }
        private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string RunValue = "CynoRen MemGuard";
        private const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\CynoRen.MemGuard";

        /// <summary>
        /// Points to the current user's Start menu Programs folder.
        /// </summary>
        private static string ShortcutPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MemGuard.lnk"); }
        }

        public void CreateShortcut(string launcher)
        {
            IShellLinkW link = (IShellLinkW)new ShellLinkObject();
            try
            {
                link.SetPath(launcher);
                link.SetWorkingDirectory(Path.GetDirectoryName(launcher));
                link.SetDescription("MemGuard by CynoRen");
                string icon;
                // If EnsureIconFile throws or returns null, the shortcut uses the launcher's own
                // icon.
                try { icon = SelfInstall.EnsureIconFile(Path.GetDirectoryName(launcher)); }
                catch (Exception) { icon = null; }
                link.SetIconLocation(icon ?? launcher, 0);
                ((IPersistFile)link).Save(ShortcutPath, true);
            }
            finally { Marshal.ReleaseComObject(link); }
        }
        public void RemoveShortcut() { if (File.Exists(ShortcutPath)) File.Delete(ShortcutPath); }
        public void SetAutostart(string launcher)
        {
            // The path is quoted so a folder with spaces stays a single argument, and /startup is
            // passed to the launcher at logon.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                key.SetValue(RunValue, "\"" + launcher + "\" /startup", RegistryValueKind.String);
        }
        public void RemoveAutostart()
        {
            // The key may be absent (null), and DeleteValue with false does not throw when the
            // value is missing.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                if (key != null) key.DeleteValue(RunValue, false);
        }
        /// <summary>
        /// Updates only an existing entry whose InstallLocation matches root, ignoring case. The
        /// write is skipped when the version is already equal.
        /// </summary>
        public void SyncUninstallVersion(string root, string version)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey, true))
            {
                if (key == null) return;
                if (!string.Equals(key.GetValue("InstallLocation") as string, root, StringComparison.OrdinalIgnoreCase)) return;
                if (string.Equals(key.GetValue("DisplayVersion") as string, version, StringComparison.Ordinal)) return;
                key.SetValue("DisplayVersion", version, RegistryValueKind.String);
            }
        }
        public void WriteUninstallEntry(string launcher, string root, string version)
        {
            // CreateSubKey opens the key if it exists, so calling this again overwrites the same
            // values.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "MemGuard by CynoRen", RegistryValueKind.String);
                key.SetValue("DisplayVersion", version, RegistryValueKind.String);
                key.SetValue("Publisher", "CynoRen", RegistryValueKind.String);
                key.SetValue("DisplayIcon", launcher, RegistryValueKind.String);
                key.SetValue("InstallLocation", root, RegistryValueKind.String);
                key.SetValue("URLInfoAbout", "https://cynoren.example/memguard", RegistryValueKind.String);
                key.SetValue("UninstallString", "\"" + launcher + "\" /uninstall", RegistryValueKind.String);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }
        /// <summary>
        /// Passing false means no exception is thrown when the entry is absent.
        /// </summary>
        public void RemoveUninstallEntry() { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); }
        /// <summary>
        /// Unlike CreateShortcut, this lets EnsureIconFile exceptions propagate. It changes only an
        /// existing shortcut that targets root's launcher.
        /// </summary>
        public void SyncShortcutIcon(string root)
        {
            string icon = SelfInstall.EnsureIconFile(root);
            if (icon == null || !File.Exists(ShortcutPath)) return;
            string launcher = Path.Combine(root, "MemGuardLauncher.exe");
            IShellLinkW link = (IShellLinkW)new ShellLinkObject();
            try
            {
                ((IPersistFile)link).Load(ShortcutPath, 0);
                StringBuilder target = new StringBuilder(1024);
                link.GetPath(target, target.Capacity, IntPtr.Zero, 0);
                if (!string.Equals(target.ToString(), launcher, StringComparison.OrdinalIgnoreCase)) return;
                StringBuilder current = new StringBuilder(1024); int currentIndex;
                link.GetIconLocation(current, current.Capacity, out currentIndex);
                if (string.Equals(current.ToString(), icon, StringComparison.OrdinalIgnoreCase) && currentIndex == 0) return;
                // An icon already set to some path other than the launcher is left alone; only an
                // empty icon or the launcher's own icon is replaced.
                if (current.Length > 0 && !string.Equals(current.ToString(), launcher, StringComparison.OrdinalIgnoreCase))
                    return;
                link.SetIconLocation(icon, 0);
                ((IPersistFile)link).Save(ShortcutPath, true);
            }
            finally { Marshal.ReleaseComObject(link); }
        }
    }
}
