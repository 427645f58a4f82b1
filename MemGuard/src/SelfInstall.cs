/*
 * Installs, updates and removes the app from a copy of its own executable that carries an embedded
 * install pack. Handle is the startup entry point: it reads the pack and the installed journal,
 * asks Decide what to offer, and then either opens the installed launcher or shows InstallForm,
 * whose callback runs Choice. Choice either stages an update through PrepareUpdate or runs a full
 * Install. Both paths first stop any running copy, using the singleton mutex and a stop event.
 * RunUninstall and Uninstall undo the shell entries and hand folder deletion to a delayed cmd
 * process, after RemovalCommand has checked the path.
 */
using System;
using System.Collections.Generic; 
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CynoRen.MemGuard {
  static class SelfInstall {
    /// <summary>
    /// Set once by StartUi so that a second call skips the WinForms setup.
    /// </summary>
    internal static bool UiStarted;

    internal static byte[] IconBytes() {
      using (Stream s = typeof(SelfInstall).Assembly.GetManifestResourceStream("MemGuard.Icon.ico")) {
        // Rejects a missing stream, one shorter than the 6-byte ICO header, or one over 1 MiB,
        // before allocating a buffer of the stream's length.
        if (s == null || s.Length < 6 || s.Length > 1048576) return null;
        byte[] b = new byte[s.Length];
        int o = 0, r;
        // Read may return fewer bytes than asked, so this loops until the buffer is full; a zero
        // or negative count before then means a truncated stream and yields null.
        while (o < b.Length) { r = s.Read(b, o, b.Length - o); if (r <= 0) return null; o += r; }
        // Accepts only the ICO header (reserved 0, type 1 for icons).
        return b[0]==0 && b[1]==0 && b[2]==1 && b[3]==0 ? b : null;
      }
    }

    internal static string EnsureIconFile(string root) {
      byte[] icon = IconBytes();
      if (icon == null || string.IsNullOrEmpty(root) || !Directory.Exists(root)) return null;
      string p = UpdateFiles.PathOf(Path.Combine(root, "memguard.ico"));
      // When the existing file already matches byte for byte, nothing is written and its path is
      // returned.
      if (File.Exists(p) && UpdateFiles.Equal(File.ReadAllBytes(p), icon)) return p;
      // Uses a unique temp name beside the target, so Replace and Move stay on the same volume and
      // a half-written file never sits at the final path.
      string t = UpdateFiles.PathOf(p + "." + Guid.NewGuid().ToString("N") + ".tmp");
      try {
        File.WriteAllBytes(t, icon);
        if (!UpdateFiles.Equal(File.ReadAllBytes(t), icon)) throw new InvalidDataException("Icon write mismatch");
        try {
          if (File.Exists(p)) File.Replace(t, p, null);
          else File.Move(t, p);
        } catch (IOException) {
          // Tolerates a failed Replace or Move when the target now holds the right bytes, for
          // example after another process wrote the same icon first. Otherwise the error
          // propagates.
          if (!File.Exists(p) || !UpdateFiles.Equal(File.ReadAllBytes(p), icon)) throw;
        }
      } finally { try { if (File.Exists(t)) File.Delete(t); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
      return p;
    }

    internal static SelfInstallChoice Decide(bool ordinaryStart, bool underVersions,
      bool hasPack, bool packDamaged, string installed, string packVersion, bool journalDamaged, bool userTokenDenied) {
      // Rule order matters: a damaged pack wins over a damaged journal, which wins over a denied
      // token. Worked example: pack "0.27.0" over installed "0.26.0" gives OfferUpdate, while an
      // equal or older pack gives OpenInstalled.
      if (!ordinaryStart || underVersions || (!hasPack && !packDamaged)) return SelfInstallChoice.None;
      if (packDamaged) return SelfInstallChoice.Damaged;
      if (journalDamaged) return SelfInstallChoice.None;
      if (userTokenDenied) return SelfInstallChoice.NeedsUser;
      if (string.IsNullOrEmpty(installed)) return SelfInstallChoice.Offer;
      return Version.Parse(packVersion) > Version.Parse(installed)
        ? SelfInstallChoice.OfferUpdate : SelfInstallChoice.OpenInstalled;
    }

    internal static int RunCheck(string root) {
      // Passes -1, the Win32 value for the parent process's console, so the messages below reach
      // the invoking terminal.
      Native.AttachConsole(-1);
      try {
        // Exit codes: 2 for a non-empty folder, 3 for no pack, 4 when the journal version differs
        // after install, 5 for any exception.
        if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any()) {
          Console.Error.WriteLine("Нужна пустая папка"); return 2; }
        string exe = Assembly.GetEntryAssembly().Location;
        SelfPack pack;
        if (!SelfPack.TryRead(exe, out pack)) { Console.Error.WriteLine("В файле нет пакета установки"); return 3; }
        Install(exe, pack, root, "RUNTMSAAAABMIhD4QhKVgEGId728FMNzzrxrbPYkGcp+j5GWeKmaevgOwQ2oQxGVkLP77npEoPkS/VomMBXpy36V48/IXeuM", ReleaseVersion.Normalize("0.26.0"), new NoSelfShell(), false);
        UpdateJournal j = UpdateJournal.Read(root);
        Console.Out.WriteLine("Установлена версия " + j.Current + " phase=" + j.Phase);
        return j.Current == ReleaseVersion.Normalize("0.26.0") ? 0 : 4;
      } catch (Exception e) { Console.Error.WriteLine("Установка отклонена: " + e.Message); return 5; }
    }

    internal static int? Handle() {
      string exe = Assembly.GetEntryAssembly().Location, local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), mine = AppDomain.CurrentDomain.BaseDirectory;
      bool underVersions = !String.Equals(Program.DataDir(mine, local), mine, StringComparison.OrdinalIgnoreCase);
      if (underVersions) return null;
      SelfPack pack = null; bool hasPack = false, packDamaged = false;
      // Only InvalidDataException and IOException mark the pack as damaged; any other error
      // propagates out of Handle.
      try { hasPack = SelfPack.TryRead(exe, out pack); } catch (Exception e) { if (e is InvalidDataException || e is IOException) packDamaged = true; else throw; }
      if (!hasPack && !packDamaged) return null;
      string root = UpdateTrust.Root, installed = ""; bool journalDamaged = false;
      try { installed = UpdateJournal.Read(root).Current; } catch (Exception e) { if (e is InvalidDataException || e is IOException || e is UnauthorizedAccessException || e is FormatException) journalDamaged = true; else throw; }
      string packVersion = "";
      // A manifest without a version line turns an apparently present pack into a damaged one, so
      // Decide returns Damaged.
      if (hasPack) { try { packVersion = ManifestVersion(pack); } catch (InvalidDataException) { hasPack = false; packDamaged = true; } }
      bool userTokenDenied = !UserTokenAdmission.CurrentIsAllowed();
      var choice = Decide(true, false, hasPack, packDamaged, installed, packVersion, journalDamaged, userTokenDenied);
      if (choice == SelfInstallChoice.None) return null;
      if (choice == SelfInstallChoice.OpenInstalled) {
        // When the launcher cannot be started, null is returned and the caller's normal start
        // continues.
        try { StartLauncher(root, ""); return 0; } catch (Exception) { return null; }
      }
      Native.MakeDpiAware();
      StartUi();
      var form = new InstallForm(choice, packVersion, installed, delegate(bool auto) {
        return Choice(choice, exe, pack, root, auto); });
      Application.Run(form);
      // Returns null when the user chose to run without installing, and 0 otherwise.
      return form.RunWithoutInstall ? (int?)null : 0;
    }

    static string Choice(SelfInstallChoice choice, string exe, SelfPack pack, string root, bool autostart) {
      // The update path returns an empty string because it has no optional shell steps to report.
      if (choice == SelfInstallChoice.OfferUpdate) {
        LauncherWitness witness, current;
        UpdateStore store = PrepareUpdate(exe, pack, root, "RUNTMSAAAABMIhD4QhKVgEGId728FMNzzrxrbPYkGcp+j5GWeKmaevgOwQ2oQxGVkLP77npEoPkS/VomMBXpy36V48/IXeuM", out witness, out current);
        // The delivery check runs before StopRunningCopy, so a refused update leaves the running
        // copy untouched.
        store.CheckLauncherDelivery(witness, current);
        StopRunningCopy();
        store.DeliverLauncherAndStage(witness, null, current);
        StartLauncher(root, "");
        return "";
      }
      StopRunningCopy();
      string misses = Install(exe, pack, root, "RUNTMSAAAABMIhD4QhKVgEGId728FMNzzrxrbPYkGcp+j5GWeKmaevgOwQ2oQxGVkLP77npEoPkS/VomMBXpy36V48/IXeuM", ReleaseVersion.Normalize("0.26.0"), Shell, autostart);
      StartLauncher(root, "");
      return misses;
    }

    internal static void StartUi() { // idempotent: one WinForms thread only
      if (UiStarted) return;
      UiStarted = true;
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      BrandFonts.Init();
    }

    static string ManifestVersion(SelfPack pack) {
      // Takes the first line starting with "version="; Substring(8) drops exactly that prefix.
      string text = UpdateManifest.Utf8.GetString(pack.Parts["manifest.txt"]);
      foreach (string line in text.Split('\n'))
        if (line.StartsWith("version=", StringComparison.Ordinal)) return ReleaseVersion.Normalize(line.Substring(8));
      throw new InvalidDataException("Версия пакета / Pack version");
    }

    internal static void SyncEntryVersion() {
      try {
        string mine = AppDomain.CurrentDomain.BaseDirectory, local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Returning here also skips the second block, whose guard tests the same condition.
        if (String.Equals(Program.DataDir(mine, local), mine, StringComparison.OrdinalIgnoreCase)) return;
        Shell.SyncUninstallVersion(UpdateTrust.Root, ReleaseVersion.Display(ReleaseVersion.Normalize("0.26.0")));
      } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (SecurityException) { }
      // A separate try, so a failed uninstall-version sync does not prevent the shortcut icon
      // sync.
      try {
        string mine = AppDomain.CurrentDomain.BaseDirectory, local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!String.Equals(Program.DataDir(mine, local), mine, StringComparison.OrdinalIgnoreCase)) Shell.SyncShortcutIcon(UpdateTrust.Root);
      } catch (Exception) { }
    }

    internal static string Install(string exe, SelfPack pack, string root, string key,
        string expectedVersion, ISelfShell shell, bool autostart) {
      root = UpdateFiles.PathOf(root);
      Directory.CreateDirectory(root);
      // A fresh ".self-" folder per call, so concurrent or retried installs never share extraction
      // files.
      string tmp = UpdateFiles.PathOf(Path.Combine(root, ".self-" + Guid.NewGuid().ToString("N")));
      Directory.CreateDirectory(tmp);
      UpdateManifest manifest; UpdateStore store;
      try {
        pack.Extract(exe, tmp);
        // The signed manifest must carry exactly the expected version; any other version aborts
        // before InstallBaseRelease touches the root.
        if (UpdateManifest.Read(tmp, key).Version != expectedVersion) throw new InvalidDataException("Версия пакета не совпала / Pack version mismatch");
        manifest = Program.InstallBaseRelease(root, tmp, key, out store);
      } finally { try { Directory.Delete(tmp, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

      string launcher = Path.Combine(root, "MemGuardLauncher.exe");
      var missed = new List<string>();
      Try(delegate { shell.CreateShortcut(launcher); }, UiText.T("ярлык в меню «Пуск»", "the Start menu shortcut"), missed);
      Try(delegate { shell.WriteUninstallEntry(launcher, root, ReleaseVersion.Display(manifest.Version)); }, UiText.T("запись в списке программ Windows", "the entry in the Windows app list"), missed);
      if (autostart) Try(delegate { shell.SetAutostart(launcher); }, UiText.T("автозапуск", "autostart"), missed);
      // Worked example: if the shortcut and autostart steps fail, the result is "Could not set up:
      // the Start menu shortcut, autostart."; full success returns "".
      return missed.Count == 0 ? "" : UiText.T("Не удалось настроить: ", "Could not set up: ") + string.Join(", ", missed) + ".";
    }

    static void Try(Action step, string name, List<string> missed) {
      try { step(); } catch (Exception e) {
        // Only these four failure kinds are recorded as a missed step. Any other exception
        // propagates and skips the remaining steps.
        if (e is IOException || e is UnauthorizedAccessException || e is COMException || e is SecurityException) missed.Add(name);
        else throw;
      }
    }

    static UpdateStore PrepareUpdate(string exe, SelfPack pack, string root, string key,
        out LauncherWitness witness, out LauncherWitness installedLauncher) {
      root = UpdateFiles.PathOf(root);
      UpdateJournal j = UpdateJournal.Read(root);
      // An update needs a confirmed installed version; without one, the failure is wrapped so that
      // Explain shows the on-hold message.
      if (j.Current == "") throw new UpdateContextUnavailableException(new InvalidOperationException("Confirmed base is missing"));
      UpdateManifest manifest = UpdateManifest.Parse(pack.Parts["manifest.txt"], pack.Parts["manifest.sig"], key); // authenticate before selecting a launcher and creating witness directories
      // The launcher manifest is parsed against the main manifest's digest, tying the two signed
      // files together.
      LauncherManifest lMan = LauncherManifest.Parse(pack.Parts["launcher.manifest"], pack.Parts["launcher.sig"], key, manifest.Digest);
      if (LegacyLauncherWitnesses.IsKnownL0(lMan.Hash)) throw new UpdateContextUnavailableException(new InvalidDataException("Incoming launcher is L0"));
      // The evidence folder name comes from the manifest digest, so the same pack always maps to
      // the same folder.
      string evidence = UpdateFiles.PathOf(Path.Combine(root, ".self-" + UpdateFiles.EvidenceId(manifest.Digest)));
      pack.ExtractVerified(exe, evidence, key);
      witness = LegacyLauncherWitnesses.Select(j.CurrentDigest);
      try { installedLauncher = LegacyLauncherWitnesses.SelectForRoot(j.CurrentDigest, Path.Combine(root, "MemGuardLauncher.exe")); }
      catch (Exception e) { throw new UpdateContextUnavailableException(e); }
      return new UpdateStore(root, evidence, key, UpdateStore.ExistingInstallationId(root), j.Current);
    }

    internal static void StageUpdate(string exe, SelfPack pack, string root, string key) {
      // Unlike Choice, this path neither runs CheckLauncherDelivery, nor stops a running copy, nor
      // starts the launcher.
      PrepareUpdate(exe, pack, root, key, out LauncherWitness witness, out LauncherWitness installedLauncher).DeliverLauncherAndStage(witness, null, installedLauncher);
    }

    static void StartLauncher(string root, string args) {
      string exe = Path.Combine(root, "MemGuardLauncher.exe");
      var psi = new ProcessStartInfo(exe, args);
      psi.UseShellExecute = false;
      psi.WorkingDirectory = root;
      psi.CreateNoWindow = true;
      // The process handle is disposed at once; the launcher is not waited on.
      using (Process.Start(psi)) { }
    }

    // Whether the running copy owns the singleton mutex.
    static bool RunningCopyOwnsSingleton() {
      // WaitOne(0) succeeds only when no other holder has the mutex, so a failed wait means
      // another copy is running. An abandoned mutex counts as acquired, and finally releases any
      // acquisition so this probe never keeps the mutex.
      using (var mine = new Mutex(false, Program.Name("Single"))) {
        bool owner = false;
        try {
          try { owner = mine.WaitOne(0); }
          catch (AbandonedMutexException) { owner = true; }
          return !owner;
        } finally { if (owner) mine.ReleaseMutex(); }
      }
    }

    internal static void StopRunningCopy() {
      if (!RunningCopyOwnsSingleton()) return;
      EventWaitHandle stop;
      // A missing stop event is not an error; the loop below still waits for the mutex to free up.
      if (EventWaitHandle.TryOpenExisting(Program.Name("Stop"), out stop)) { using (stop) stop.Set(); }
      // Polls 100 times at 100 ms and throws TimeoutException if the other copy still holds the
      // mutex, which Explain turns into a tray-close hint.
      for (int i = 0; i < 100; i++) { // 10 seconds
        Thread.Sleep(100);
        if (!RunningCopyOwnsSingleton()) return;
      }
      throw new TimeoutException();
    }

    internal static string Explain(Exception e, out bool damaged) {
      // The damaged flag is set for any InvalidDataException or CryptographicException, even when
      // an earlier branch supplies the message.
      damaged = e is InvalidDataException || e is CryptographicException;
      if (e is UpdateContextUnavailableException) return UiText.T("Обновление отложено. Нужна проверка команды.", "The update is on hold. The team needs to check it.");
      if (damaged) return UiText.T("Файл повреждён при скачивании. Скачайте его заново: cynoren.org/memguard",
        "The file was damaged during download. Please download it again: cynoren.org/memguard");
      if (e is TimeoutException) return UiText.T("Не удалось закрыть работающую копию MemGuard. Закройте её через значок в трее и повторите.", "Could not close the running copy of MemGuard. Close it from the tray icon and try again.");
      // The low 16 bits of the HRESULT hold the Win32 error code; 112 is ERROR_DISK_FULL. This
      // check must precede the general IOException branch.
      if (e is IOException && (Marshal.GetHRForException(e) & 0xffff) == 112) return UiText.T("На диске не хватает места. Освободите немного и повторите.", "There is not enough disk space. Free some up and try again.");
      if (e is UnauthorizedAccessException || e is IOException) return UiText.T("Нет доступа к папке профиля. Иногда так мешает антивирус. Повторите или запустите без установки.",
        "Cannot write to your profile folder. An antivirus can cause this. Try again or run without installing.");
      return UiText.T("Установка не удалась. Повторите или запустите без установки.", "Installation failed. Try again or run without installing.");
    }

    internal static bool AdminInstallPresent() {
      // Looks for an executable under the machine-wide program data folder.
      return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CynoRen", "MemGuard", "MemGuard.exe"));
    }

    internal static int RunUninstall() {
      string root = UpdateTrust.Root;
      Native.MakeDpiAware();
      StartUi();
      var form = new InstallForm(root, delegate(bool keepData) {
        // expectedRoot is read again from UpdateTrust.Root when the callback runs, and
        // RemovalCommand compares it with root.
        Uninstall(root, UpdateTrust.Root, Shell, keepData);
      });
      Application.Run(form);
      return 0;
    }

    // This exe lives inside the folder being deleted, so the child waits a few seconds for us to exit,
    // then removes everything.
    internal static void Uninstall(string root, string expectedRoot, ISelfShell shell, bool keepData) {
      string command = RemovalCommand(root, expectedRoot, keepData); // validate first; side effects must not follow a refused command
      StopRunningCopy();
      // The shell entries are removed only after the running copy has stopped and the removal
      // command has been accepted.
      shell.RemoveAutostart();
      shell.RemoveShortcut();
      shell.RemoveUninstallEntry();
      var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
        "/d /c " + command);
      psi.UseShellExecute = false;
      psi.CreateNoWindow = true;
      psi.WorkingDirectory = Path.GetTempPath(); // must not hold the folder being removed
      using (Process.Start(psi)) { }
    }

    internal static string RemovalCommand(string root, string expectedRoot, bool keepData) {
      // Trailing backslashes are trimmed, so "...\MemGuard\" and "...\MemGuard" compare as equal.
      string full = Path.GetFullPath(root).TrimEnd('\\');
      // The path is spliced into a cmd line, so it must equal the expected root, end in
      // CynoRen\MemGuard, and hold no cmd metacharacters or line breaks. Any other path is
      // refused before anything runs.
      if (!String.Equals(full, Path.GetFullPath(expectedRoot).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
          || !full.EndsWith("\\CynoRen\\MemGuard", StringComparison.OrdinalIgnoreCase)
          || full.IndexOfAny(new[] { '%', '"', '^', '!', '&', '\r', '\n' }) >= 0) throw new InvalidDataException("Папка удаления / Removal folder refused");
      // Four pings to localhost, one second apart, give roughly three seconds for this process to
      // exit.
      string wait = "ping -n 4 127.0.0.1 >nul";
      // The whole line sits in outer quotes so that cmd /c strips only that pair and keeps the
      // inner quotes around the path.
      if (!keepData) return "\"" + wait + " & rd /s /q \"" + full + "\"\"";
      // With keepData, only the versions folder, the launcher executable and files matching
      // update-state.txt* are deleted; everything else in the root stays.
      return "\"" + wait + " & rd /s /q \"" + full + "\\versions\" & del /q \"" + full + "\\MemGuardLauncher.exe\" \"" + full + "\\update-state.txt*\"\"";
    }

    /// <summary>
    /// Choice, RunUninstall and SyncEntryVersion use this shared instance, while Install and
    /// Uninstall accept any ISelfShell.
    /// </summary>
    internal static ISelfShell Shell = new RealSelfShell();
  }
}
