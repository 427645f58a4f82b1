/*
 * Lists the programs that start with Windows and switches the ones the user may change.
 * StartupScan.Read collects entries from the Run keys, the Startup folders, Task Scheduler and
 * services, fills in display name, publisher and protection reason, and records each source that
 * fails to read. All registry access goes through StartupRegistry, which can redirect both hives
 * into one temporary HKCU subkey. StartupWindowsStore changes only user Run entries, user folder
 * entries and scheduled tasks: the first two through StartupApproved values, tasks through the
 * scheduler's Enabled property. StartupJournal writes each switch as one JSON line, and
 * StartupText builds the interface strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Win32;

namespace CynoRen.MemGuard
{
    // Имена источников попадают в ключи строк и в тестовые описания (Enum.TryParse).
    internal enum StartupSource { UserRun, UserFolder, MachineRun, MachineRun32, MachineFolder, Task, Service }

    // Unknown первым: элемент без прочитанного состояния не переключается.
    internal enum StartupState { Unknown, On, Off }

    // Failed первым: незаполненный итог не считается успехом.
    internal enum StartupOutcome { Failed, Done, Already, Gone, NotAllowed, Denied, TaskFailed }

    /// <summary>
    /// One scan result: entries from every source that was read, plus the labels of those that were
    /// not. A failed source adds no entries and does not stop the later sources.
    /// </summary>
    internal sealed class StartupSnapshot
    {
        /// <summary>
        /// Filled in the order StartupScan.Read calls the sources: user Run, user folder, machine
        /// Run, 32-bit Run, common folder, tasks, services.
        /// </summary>
        public List<StartupItem> Items = new List<StartupItem>();
        // Источники, которые не удалось прочитать, — подписи на языке интерфейса.
        public List<string> Failed = new List<string>();
    }

    // Куда StartupAction.Toggle пишет: проверка, чтение и запись одного элемента.
    internal interface IStartupStore
    {
        /// <summary>
        /// The live store answers only for UserRun, UserFolder and Task; any other source throws
        /// NotSupportedException.
        /// </summary>
        bool Exists(StartupItem it);
        /// <summary>
        /// raw receives the StartupApproved bytes for registry and folder entries and stays null
        /// for tasks.
        /// </summary>
        StartupState Read(StartupItem it, out byte[] raw);
        /// <summary>
        /// written receives the bytes stored in StartupApproved, or null when a task was switched.
        /// </summary>
        void Write(StartupItem it, bool on, out byte[] written);
    }

    // Разделы реестра автозагрузки. Без аргумента — настоящие HKCU и HKLM (64-битное представление,
    // чтобы 32-битная сборка не уходила в WOW6432Node); самопроверки подставляют временный раздел
    // HKCU, внутри которого лежат оба улья.
    internal sealed class StartupRegistry
    {
        /// <summary>
        /// A relative path; the machine flag passed to Open decides whether it is read under HKCU
        /// or HKLM.
        /// </summary>
        public const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Written out in full because Open uses the 64-bit view, where the 32-bit Run values are
        /// only reachable through this subkey path.
        /// </summary>
        public const string Run32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Ends in a backslash because ApprovedSub is appended directly, so Approved + "Run32"
        /// gives ...\StartupApproved\Run32.
        /// </summary>
        public const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
        /// <summary>
        /// Read only with machine set to true, so the services list always comes from HKLM or from
        /// the scratch HKLM branch.
        /// </summary>
        public const string Services = @"SYSTEM\CurrentControlSet\Services";

        /// <summary>
        /// Null for the live registry; when set, every Open is redirected below this HKCU subkey.
        /// </summary>
        private readonly string scratch;
        public StartupRegistry() { }
        internal StartupRegistry(string scratch) { this.scratch = scratch; }

        // null — раздела нет; write создаёт недостающий.
        public RegistryKey Open(bool machine, string path, bool write)
        {
            // Example: with scratch "S", machine true and path Run, the key opened is
            // HKCU\S\HKLM\Software\Microsoft\Windows\CurrentVersion\Run, so self-checks need no
            // administrator rights.
            if (scratch != null) return Open(Registry.CurrentUser, scratch + (machine ? @"\HKLM\" : @"\HKCU\") + path, write);
            // The base key is disposed here, but the returned subkey belongs to the caller; every
            // caller in this file wraps it in using.
            using (RegistryKey root = RegistryKey.OpenBaseKey(machine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64))
                return Open(root, path, write);
        }

        private static RegistryKey Open(RegistryKey root, string path, bool write)
        {
            // With write, the path is opened writable and created if missing; without it, a
            // missing path gives null.
            return write ? root.CreateSubKey(path) : root.OpenSubKey(path);
        }

        // Подраздел StartupApproved источника; у задач и служб его нет.
        public static string ApprovedSub(StartupSource src)
        {
            // Only the hive differs between user and machine Run entries, so both map to "Run";
            // the machine flag passed to Approval chooses the hive.
            switch (src)
            {
                case StartupSource.UserRun: case StartupSource.MachineRun: return "Run";
                case StartupSource.MachineRun32: return "Run32";
                case StartupSource.UserFolder: case StartupSource.MachineFolder: return "StartupFolder";
                // Tasks and services get null; in this file Approval is only called for Run and
                // folder entries.
                default: return null;
            }
        }

        // Значение StartupApproved как есть: null — значения нет (включено), не двоичное — пустой
        // массив, то есть Unknown.
        public byte[] Approval(bool machine, StartupSource src, string name)
        {
            // A missing StartupApproved subkey gives k == null, which is treated like a missing
            // value and returns null.
            using (RegistryKey k = Open(machine, Approved + ApprovedSub(src), false))
            {
                object v = k == null ? null : k.GetValue(name);
                // ?? applies to the result of the as cast, so a value stored as a string becomes
                // an empty array, not null.
                return v == null ? null : v as byte[] ?? new byte[0];
            }
        }
    }

    // Живое хранилище: пишет только то, что UserCanChange разрешает, — пользовательский Run, пользовательскую
    // папку автозагрузки (через StartupApproved, как Диспетчер задач) и задачи планировщика.
    internal sealed class StartupWindowsStore : IStartupStore
    {
        private readonly StartupRegistry reg;
        private readonly string folder;

        public StartupWindowsStore(StartupRegistry reg, string userStartupFolder)
        {
            this.reg = reg;
            // A null folder becomes an empty string, so Exists can test Length without a null
            // check.
            folder = userStartupFolder ?? "";
        }

        /// <summary>
        /// Checks whether the entry is still present where the scan found it.
        /// </summary>
        public bool Exists(StartupItem it)
        {
            switch (it.Source)
            {
                // A user Run entry exists while the value with its name is still under the Run key
                // (or under the scratch copy of that key).
                case StartupSource.UserRun:
                    using (RegistryKey k = reg.Open(false, StartupRegistry.Run, false))
                        return k != null && k.GetValue(it.Name) != null;
                case StartupSource.UserFolder:
                    // Пустой путь — папки нет (так отвечает Mono).
                    return folder.Length > 0 && File.Exists(Path.Combine(folder, it.Name));
                // For tasks, Name holds the full scheduler path, which is what Find expects.
                case StartupSource.Task:
                    return StartupTasks.Find(it.Name) != null;
                // Machine, 32-bit, common folder and service entries are never checked by this
                // store.
                default:
                    throw new NotSupportedException(it.Source.ToString());
            }
        }

        public StartupState Read(StartupItem it, out byte[] raw)
        {
            // Set before anything else so the task branch returns with raw still null.
            raw = null;
            // Tasks keep their own Enabled flag and have no StartupApproved bytes.
            if (it.Source == StartupSource.Task)
                return StartupTasks.Enabled(StartupTasks.Find(it.Name)) ? StartupState.On : StartupState.Off;
            // Parse also gives the date an entry was turned off; Read keeps only the state.
            DateTime? off;
            // User(it) rejects machine and service entries before any registry access, and false
            // selects the user hive.
            raw = reg.Approval(false, User(it), it.Name);
            return StartupApproved.Parse(raw, out off);
        }

        public void Write(StartupItem it, bool on, out byte[] written)
        {
            written = null;
            // A task is switched by setting its Enabled property; no StartupApproved value is
            // written for it.
            if (it.Source == StartupSource.Task) { StartupTasks.SetEnabled(StartupTasks.Find(it.Name), on); return; }
            StartupSource src = User(it);
            // The bytes are built from the requested state and the current UTC time, stored, and
            // handed back through written.
            written = StartupApproved.Build(on, DateTime.UtcNow);
            // Opened with write, so a missing StartupApproved subkey is created before SetValue.
            using (RegistryKey k = reg.Open(false, StartupRegistry.Approved + StartupRegistry.ApprovedSub(src), true))
                k.SetValue(it.Name, written, RegistryValueKind.Binary);
        }

        // Записи уровня машины и службы сюда не доходят: для них только копируется команда.
        private static StartupSource User(StartupItem it)
        {
            // Only the two user-level sources pass; everything else throws before the registry is
            // touched.
            if (it.Source != StartupSource.UserRun && it.Source != StartupSource.UserFolder)
                throw new NotSupportedException(it.Source.ToString());
            return it.Source;
        }
    }

    // Планировщик заданий через COM «Schedule.Service» поздним связыванием. Отказ в доступе приходит
    // UnauthorizedAccessException или COMException 0x80070005 (StartupAction.Toggle понимает оба); вне
    // Windows GetTypeFromProgID бросает, и источник «задачи» попадает в Failed.
    internal static class StartupTasks
    {
        private static object Call(object o, string name, BindingFlags how, params object[] args)
        {
            // A TargetInvocationException is unwrapped and the inner COM error is rethrown with
            // its original stack, so callers can test HResult or catch
            // UnauthorizedAccessException; the trailing throw is never reached.
            try { return o.GetType().InvokeMember(name, how, null, o, args, CultureInfo.InvariantCulture); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }
        private static object Get(object o, string name, params object[] args) { return Call(o, name, BindingFlags.GetProperty, args); }
        private static object Do(object o, string name, params object[] args) { return Call(o, name, BindingFlags.InvokeMethod, args); }
        /// <summary>
        /// Scheduler collection counts come back as object and are converted to int here.
        /// </summary>
        private static int Count(object collection) { return Convert.ToInt32(Get(collection, "Count"), CultureInfo.InvariantCulture); }

        /// <summary>
        /// Creates and connects a new scheduler service on every call and returns the root folder
        /// "\"; each Find and each Read opens its own connection.
        /// </summary>
        private static object Root()
        {
            // The true argument makes a missing ProgID throw instead of returning null, which is
            // how a platform without a scheduler surfaces.
            object service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
            Do(service, "Connect");
            return Do(service, "GetFolder", "\\");
        }

        // Задача по полному пути; null — её нет (0x80070002 / 0x80070003).
        public static object Find(string path)
        {
            // Any error other than the two not-found codes propagates to the caller.
            try { return Do(Root(), "GetTask", path); }
            catch (Exception e) when (e.HResult == unchecked((int)0x80070002) || e.HResult == unchecked((int)0x80070003)) { return null; }
        }

        /// <summary>
        /// The late-bound property value is unboxed straight to bool.
        /// </summary>
        public static bool Enabled(object task) { return (bool)Get(task, "Enabled"); }
        /// <summary>
        /// Sets the Enabled property through the same unwrapping Call, so access errors surface
        /// unchanged.
        /// </summary>
        public static void SetEnabled(object task, bool on) { Call(task, "Enabled", BindingFlags.SetProperty, on); }

        // Задачи с запуском при загрузке или при входе, включая скрытые.
        public static List<StartupItem> Read()
        {
            var list = new List<StartupItem>();
            // Walks the folder tree from the root, appending every startup task to one shared
            // list.
            Folder(Root(), list);
            return list;
        }

        private static void Folder(object folder, List<StartupItem> list)
        {
            object tasks = Do(folder, "GetTasks", 1);                  // 1 — TASK_ENUM_HIDDEN
            // Scheduler collections are 1-based, so the index runs from 1 to Count inclusive.
            for (int i = 1; i <= Count(tasks); i++)
            {
                object t = Get(tasks, "Item", i);
                object def = Get(t, "Definition");
                object triggers = Get(def, "Triggers");
                bool startup = false;
                // The loop stops at the first boot or logon trigger; a task with neither is
                // skipped below.
                for (int j = 1; j <= Count(triggers) && !startup; j++)
                {
                    int type = Convert.ToInt32(Get(Get(triggers, "Item", j), "Type"), CultureInfo.InvariantCulture);
                    startup = type == 8 || type == 9;                  // TASK_TRIGGER_BOOT, TASK_TRIGGER_LOGON
                }
                if (!startup) continue;
                // Stays empty when the task has no exec action; the first exec action found
                // supplies the path.
                string exe = "";
                object actions = Get(def, "Actions");
                for (int j = 1; j <= Count(actions) && exe.Length == 0; j++)
                {
                    object a = Get(actions, "Item", j);
                    if (Convert.ToInt32(Get(a, "Type"), CultureInfo.InvariantCulture) == 0)   // TASK_ACTION_EXEC
                        exe = Get(a, "Path") as string ?? "";
                }
                // Автор вида «$(@%SystemRoot%\…,-600)» — ссылка на ресурс, а не имя.
                string author = Get(Get(def, "RegistrationInfo"), "Author") as string ?? "";
                // Name is the full task path that Find uses later; Display is the short task name.
                // The publisher set here may be replaced in StartupScan.Read by the program's
                // company name.
                list.Add(new StartupItem
                {
                    Source = StartupSource.Task,
                    Name = Get(t, "Path") as string ?? "",
                    Display = Get(t, "Name") as string ?? "",
                    Path = exe,
                    Publisher = author.StartsWith("$(", StringComparison.Ordinal) ? "" : author,
                    State = Enabled(t) ? StartupState.On : StartupState.Off,
                });
            }
            // Subfolders are visited after the tasks of this folder, depth-first.
            object folders = Do(folder, "GetFolders", 0);
            for (int i = 1; i <= Count(folders); i++)
            {
                object f = Get(folders, "Item", i);
                // Задачи самой Windows раздел не показывает.
                if (string.Equals(Get(f, "Path") as string, @"\Microsoft\Windows", StringComparison.OrdinalIgnoreCase)) continue;
                // Skipping \Microsoft\Windows also skips every folder beneath it, because the
                // recursion is never entered.
                Folder(f, list);
            }
        }
    }

    // Чтение всего списка. Источник, который не прочитался, называется в Failed, остальные показываются.
    internal static class StartupScan
    {
        /// <summary>
        /// Uses the real user, common and Windows folders and includes scheduled tasks.
        /// </summary>
        public static StartupSnapshot Read(StartupRegistry reg, IEnumerable<string> keep)
        {
            return Read(reg, keep, Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                Environment.GetFolderPath(Environment.SpecialFolder.Windows), true);
        }

        // Самопроверки передают свои папки и windir и обходятся без планировщика.
        internal static StartupSnapshot Read(StartupRegistry reg, IEnumerable<string> keep,
            string userFolder, string machineFolder, string windir, bool tasks)
        {
            // Each source is read in its own Source call, so one failure only adds its label to
            // Failed.
            var s = new StartupSnapshot();
            Source(s, UiText.T("реестр Run (вы)", "Run key (you)"), () => Run(reg, false, StartupRegistry.Run, StartupSource.UserRun));
            Source(s, UiText.T("папка автозагрузки", "Startup folder"), () => Folder(reg, false, userFolder, StartupSource.UserFolder));
            Source(s, UiText.T("реестр Run (все)", "Run key (all users)"), () => Run(reg, true, StartupRegistry.Run, StartupSource.MachineRun));
            Source(s, UiText.T("реестр Run (32 бит)", "Run key (32-bit)"), () => Run(reg, true, StartupRegistry.Run32, StartupSource.MachineRun32));
            Source(s, UiText.T("общая папка автозагрузки", "common Startup folder"), () => Folder(reg, true, machineFolder, StartupSource.MachineFolder));
            // With tasks false the scheduler is not touched at all, and no label is added to
            // Failed.
            if (tasks) Source(s, UiText.T("задачи планировщика", "scheduled tasks"), StartupTasks.Read);
            Source(s, UiText.T("службы", "services"), () => Services(reg, windir));

            // Runs once after all sources have been read, over the entries of every source.
            foreach (StartupItem it in s.Items)
            {
                // Run values and services whose display name was a resource reference fall back to
                // their Name here.
                if (it.Display.Length == 0) it.Display = it.Name;
                // Издатель — из сведений о файле программы, если он есть.
                string exe = StartupPaths.Exe(it.Path);
                // The publisher is replaced only when the program file exists and carries a
                // non-empty company name; otherwise a task author is kept.
                if (File.Exists(exe))
                {
                    string company = FileVersionInfo.GetVersionInfo(exe).CompanyName;
                    if (!string.IsNullOrEmpty(company)) it.Publisher = company.Trim();
                }
                // Computed last, after the publisher is final, from the entry, windir and the keep
                // list.
                it.Protect = StartupProtect.Reason(it, windir, keep);
            }
            return s;
        }

        /// <summary>
        /// AddRange runs only after read returns, so an exception mid-read leaves none of that
        /// source's entries in Items.
        /// </summary>
        private static void Source(StartupSnapshot s, string label, Func<List<StartupItem>> read)
        {
            try { s.Items.AddRange(read()); }
            catch (Exception) { s.Failed.Add(label); }
        }

        /// <summary>
        /// State and off date come from the StartupApproved value in the same hive as the entry.
        /// </summary>
        private static void Approve(StartupRegistry reg, bool machine, StartupItem it)
        {
            DateTime? off;
            it.State = StartupApproved.Parse(reg.Approval(machine, it.Source, it.Name), out off);
            it.OffSince = off;
        }

        private static List<StartupItem> Run(StartupRegistry reg, bool machine, string key, StartupSource src)
        {
            var list = new List<StartupItem>();
            using (RegistryKey k = reg.Open(machine, key, false))
            {
                // A missing Run key means no entries and is not counted as a failed source.
                if (k == null) return list;
                foreach (string name in k.GetValueNames())
                {
                    // Convert.ToString turns the value into text; a null result becomes an empty
                    // path.
                    var it = new StartupItem { Source = src, Name = name, Path = Convert.ToString(k.GetValue(name), CultureInfo.InvariantCulture) ?? "" };
                    Approve(reg, machine, it);
                    list.Add(it);
                }
            }
            return list;
        }

        private static List<StartupItem> Folder(StartupRegistry reg, bool machine, string dir, StartupSource src)
        {
            var list = new List<StartupItem>();
            // Пустой путь (так отвечает Mono) или нет папки — в ней ничего не запускается.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return list;
            // Only files directly in the folder are listed; subfolders are not scanned.
            foreach (string f in Directory.GetFiles(dir))
            {
                string name = Path.GetFileName(f);
                // desktop.ini лежит в каждой папке автозагрузки и ничего не запускает.
                if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                // Name keeps the extension because StartupApproved and Exists look entries up by
                // file name; Display drops it.
                var it = new StartupItem { Source = src, Name = name, Display = Path.GetFileNameWithoutExtension(f), Path = f };
                Approve(reg, machine, it);
                list.Add(it);
            }
            return list;
        }

        // Службы программ (свой или общий процесс) с автоматическим запуском — включены, с ручным — выключены
        // (так их выключает команда sc.exe). Службы самой Windows (из windir) раздел не показывает.
        private static List<StartupItem> Services(StartupRegistry reg, string windir)
        {
            var list = new List<StartupItem>();
            using (RegistryKey root = reg.Open(true, StartupRegistry.Services, false))
            {
                // A missing Services key gives an empty list, not a failure.
                if (root == null) return list;
                foreach (string name in root.GetSubKeyNames())
                    using (RegistryKey k = root.OpenSubKey(name))
                    {
                        if (k == null) continue;
                        // A missing or non-integer Type or Start becomes 0, which the next filter
                        // skips.
                        int type = k.GetValue("Type") as int? ?? 0, start = k.GetValue("Start") as int? ?? 0;
                        // Only types with a bit of 0x30 set and Start 2 or 3 are kept; for
                        // example, Start 4 is skipped whatever the type.
                        if ((type & 0x30) == 0 || (start != 2 && start != 3)) continue;
                        string path = k.GetValue("ImagePath") as string ?? "";
                        // The trailing backslash keeps a folder such as C:\WindowsApps from
                        // matching windir C:\Windows.
                        if (!string.IsNullOrEmpty(windir) && StartupPaths.Exe(path).StartsWith(
                                windir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                        // Имя вида «@файл,-101» — ссылка на ресурс; тогда показывается имя службы.
                        string display = k.GetValue("DisplayName") as string ?? "";
                        // Start 2 shows as on and Start 3 as off; Delayed is set only when
                        // DelayedAutostart equals 1.
                        list.Add(new StartupItem
                        {
                            Source = StartupSource.Service, Name = name, Path = path,
                            Display = display.StartsWith("@", StringComparison.Ordinal) ? name : display,
                            State = start == 2 ? StartupState.On : StartupState.Off,
                            Delayed = (k.GetValue("DelayedAutostart") as int? ?? 0) == 1,
                        });
                    }
            }
            return list;
        }
    }

    // Журнал переключений: строка «startup», которую читает «Что происходило» (TimelineModule.Event).
    internal static class StartupJournal
    {
        /// <summary>
        /// A null factory, or a factory that returns null, means nothing is written.
        /// </summary>
        internal static Func<JsonlLog> Of;

        /// <summary>
        /// The JSON line records time, direction, source, name, result text, reason and the old and
        /// new values.
        /// </summary>
        public static void Write(StartupItem it, bool on, StartupResult r)
        {
            JsonlLog log = Of == null ? null : Of();
            if (log == null) return;
            log.Write("{\"t\":" + Json.T(DateTime.UtcNow) + ",\"k\":\"startup\",\"op\":" + Json.S(on ? "enable" : "disable")
                + ",\"source\":" + Json.S(it.Source.ToString()) + ",\"name\":" + Json.S(it.Name)
                + ",\"result\":" + Json.S(Result(r.Outcome)) + ",\"why\":" + Json.S(r.Why)
                + ",\"old\":" + Json.S(r.OldHex) + ",\"new\":" + Json.S(r.NewHex) + "}");
        }

        // «ok» и «gone» история не считает неудачей.
        internal static string Result(StartupOutcome o)
        {
            // Done becomes "ok", and every other outcome its lowercased name, for example
            // TaskFailed becomes "taskfailed".
            return o == StartupOutcome.Done ? "ok" : o.ToString().ToLowerInvariant();
        }
    }

    internal static class StartupText
    {
        public static string Intro()
        {
            return UiText.T("Программы, которые запускаются вместе с Windows: кто их выпустил и включены ли они. Лишнее выключается одной кнопкой и так же возвращается — ничего не удаляется, Диспетчер задач покажет то же. Программы Windows, защиту и сам MemGuard раздел не трогает; то, что требует прав администратора, — через «Скопировать команду».",
                "Programs that start with Windows: who made them and whether they are on. Turn off what you do not need with one button and turn it back on the same way — nothing is removed, and Task Manager shows the same. Windows programs, security and MemGuard itself are left alone; what needs administrator rights goes through «Copy command».");
        }

        // Строка под названием: откуда запускается, кто выпустил, включено ли (и с какого дня выключено),
        // почему не трогаем.
        public static string Meta(StartupItem it)
        {
            // Parts are joined with " · "; the publisher is left out when empty and the protection
            // reason is added only for protected entries.
            var parts = new List<string> { Where(it) };
            if (it.Publisher.Length > 0) parts.Add(it.Publisher);
            parts.Add(State(it));
            if (it.Protected) parts.Add(UiText.T("не трогаем: ", "left alone: ") + it.Protect);
            return string.Join(" · ", parts);
        }

        private static string Where(StartupItem it)
        {
            switch (it.Source)
            {
                case StartupSource.UserRun: return UiText.T("реестр, только для вас", "registry, for you only");
                case StartupSource.UserFolder: return UiText.T("папка автозагрузки", "Startup folder");
                case StartupSource.MachineRun: return UiText.T("реестр, для всех пользователей", "registry, for all users");
                case StartupSource.MachineRun32: return UiText.T("реестр (32 бит), для всех пользователей", "registry (32-bit), for all users");
                case StartupSource.MachineFolder: return UiText.T("общая папка автозагрузки", "common Startup folder");
                case StartupSource.Task: return UiText.T("задача планировщика", "scheduled task");
                default: return it.Delayed ? UiText.T("служба, отложенный запуск", "service, delayed start") : UiText.T("служба", "service");
            }
        }

        private static string State(StartupItem it)
        {
            // On and Unknown are checked first; an off entry shows its date only when OffSince is
            // set.
            if (it.State == StartupState.On) return UiText.T("включено", "on");
            if (it.State == StartupState.Unknown) return UiText.T("состояние непонятно — не трогаем", "state unclear — left alone");
            if (it.OffSince == null) return UiText.T("выключено", "off");
            // The culture follows the interface language, not the process culture, so the month
            // name matches the surrounding text.
            return UiText.T("выключено с ", "off since ") + it.OffSince.Value.ToString(UiText.English ? "d MMM yyyy" : "dd.MM.yyyy",
                CultureInfo.GetCultureInfo(UiText.English ? "en-US" : "ru-RU"));
        }

        // Уровень машины, службы и задачи, в которых планировщик отказал, — только через команду. Защищённые
        // и непонятные — нет: StartupBody.Act спрашивает это раньше, чем UserCanChange.
        public static bool NeedsAdmin(StartupItem it)
        {
            // Protected and Unknown entries return false first, whatever their source.
            if (it.Protected || it.State == StartupState.Unknown) return false;
            switch (it.Source)
            {
                case StartupSource.MachineRun: case StartupSource.MachineRun32:
                case StartupSource.MachineFolder: case StartupSource.Service: return true;
                // A task needs the command route only after the scheduler refused it, as recorded
                // in TaskDenied.
                case StartupSource.Task: return it.TaskDenied;
                default: return false;
            }
        }

        public static string AdminNote(StartupItem it)
        {
            // The command requested is the one that turns an off entry on and an on entry off;
            // null means none could be built for this name.
            if (StartupCommand.For(it, it.State == StartupState.Off) == null)
                return UiText.T("нужны права администратора; для такого имени команду не составляем",
                                "needs administrator rights; no command is built for a name like this");
            return UiText.T("нужны права администратора — скопируйте команду и выполните её в PowerShell от администратора",
                            "needs administrator rights — copy the command and run it in PowerShell as administrator");
        }

        /// <summary>
        /// on is the direction that was requested, so Done and Already read differently for each
        /// direction.
        /// </summary>
        public static string Outcome(StartupResult r, bool on)
        {
            switch (r.Outcome)
            {
                case StartupOutcome.Done:
                    return on ? UiText.T("включено — запустится при следующем входе в Windows", "turned on — it starts at your next sign-in")
                              : UiText.T("выключено — при следующем входе в Windows не запустится", "turned off — it will not start at your next sign-in");
                case StartupOutcome.Already:
                    return on ? UiText.T("уже включено", "already on") : UiText.T("уже выключено", "already off");
                case StartupOutcome.Gone:
                    return UiText.T("этой записи уже нет — список перечитан", "this entry is gone — the list was re-read");
                case StartupOutcome.NotAllowed:
                    return UiText.T("не меняем: значение непонятное или элемент защищён", "not changed: the value is unclear or the item is protected");
                case StartupOutcome.Denied:
                    return UiText.T("нет доступа — нужны права администратора", "access denied — administrator rights are needed");
                case StartupOutcome.TaskFailed:
                    return UiText.T("планировщик вернул ошибку ", "Task Scheduler returned error ") + r.Why;
                // Covers Failed, the default of the enum, so an unset result reads as no change.
                default:
                    return UiText.T("не получилось — состояние не изменилось", "did not work — the state did not change");
            }
        }
    }
}
