/*
 * Entry point of a Windows memory-monitor tray program that dispatches on its command line. Main
 * checks the MEMGUARD_UPDATE_TRIAL environment variable: if it is set, AdmitTrial validates the
 * launch and attaches an update trial before the shared body runs; otherwise RunMain runs
 * directly. RunMain handles install and uninstall, picks the data folder and loads memguard.ini,
 * then serves console modes and exits. With no mode, /startup, /monitor or /tasks, it takes a
 * single-instance mutex and runs the tray UI, or signals the instance already running. Render and
 * RenderMini draw live probe data into PNG files, and the static Instance suffix feeds every
 * kernel object name built by Name.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    internal static class Program
    {
        /// <summary>
        /// Empty by default; RunMain sets it from --instance, keeping at most 32 letters or digits.
        /// Name appends it, so two instances with different suffixes get separate mutex and event
        /// names.
        /// </summary>
        internal static string Instance = "";
        /// <summary>
        /// Printed by /version and written into the /once JSON. InstallBaseRelease normalizes it
        /// through ReleaseVersion.Normalize, while AdmitTrial passes it to UpdateStore as is.
        /// </summary>
        public const string Version = "0.26.0";
        /// <summary>
        /// Assignable hook that RunMain calls to create the data folder; the default simply calls
        /// Directory.CreateDirectory.
        /// </summary>
        internal static Action<string> CreateDataDir = path => Directory.CreateDirectory(path);
        /// <summary>
        /// Main admits an update trial only through this hook and runs the program only through
        /// MainBody, so either can be reassigned.
        /// </summary>
        internal static Func<string[], string, UpdateTrial> TrialAdmission = AdmitTrial;
        internal static Func<string[], int> MainBody = RunMain;

        /// <summary>
        /// Builds an UpdateStore over root, using StableInstallationId(root) and the normalized
        /// current version, then installs the release folder as the base. The store is handed back
        /// so the caller can report DirectoryFor(manifest.Version).
        /// </summary>
        internal static UpdateManifest InstallBaseRelease(string root, string release, string publicKey,
            out UpdateStore store)
        {
            string normalized = ReleaseVersion.Normalize(Version);
            store = new UpdateStore(root, "", publicKey,
                UpdateStore.StableInstallationId(root), normalized);
            return store.InstallBase(release);
        }


        /// <summary>
        /// The Local\ prefix puts the object in the session-local namespace. For example,
        /// Name("Stop") gives Local\CynoRen.MemGuard.Stop with an empty Instance, and
        /// Local\CynoRen.MemGuard.Stop.dev2 with Instance "dev2".
        /// </summary>
        public static string Name(string what)
        {
            return @"Local\CynoRen.MemGuard." + what + (Instance.Length > 0 ? "." + Instance : "");
        }

        /// <summary>
        /// Each module is built through MakeModule, so a constructor that throws leaves only that
        /// Modules slot null and the rest still load. The updater slot is set to null when updater
        /// is false, and log may be null, as the summary render passes.
        /// </summary>
        internal static void InstallModules(Config cfg, JsonlLog log, bool updater)
        {
            Modules.Insight = MakeModule<Insight>(log, "insight", () => new Insight(cfg));
            Modules.Timeline = MakeModule<TimelineModule>(log, "timeline",
                () => new TimelineModule(() => UiText.English));
            Modules.Receipts = MakeModule<ReceiptModule>(log, "receipts", () => new ReceiptModule(log));
            Modules.Updater = updater ? MakeModule<LocalUpdater>(log, "updater",
                () => new LocalUpdater(cfg.UpdateSource)) : null;
        }

        /// <summary>
        /// Runs the factory and turns any exception into a null result. If a log is given, it
        /// records the error as "module-" plus the name and swallows any failure of the logging
        /// itself, so callers must treat every module as possibly null.
        /// </summary>
        private static T MakeModule<T>(JsonlLog log, string what, Func<T> create) where T : class
        {
            try { return create(); }
            catch (Exception e)
            {
                if (log != null) { try { log.Error("module-" + what, e); } catch (Exception) { } }
                return null;
            }
        }

        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread, so Main carries STAThread.
        /// </summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            // A missing or empty token means a normal launch with no trial. With a token, any
            // exception from admission, Attach or the body itself makes Main return 8, and the
            // finally block disposes the trial whenever one was entered.
            string token = Environment.GetEnvironmentVariable("MEMGUARD_UPDATE_TRIAL");
            if (string.IsNullOrEmpty(token)) return MainBody(args);
            UpdateTrial trial = null;
            try
            {
                trial = TrialAdmission(args, token);
                UpdateEffects.Attach(trial);
                return MainBody(args);
            }
            catch { return 8; }
            finally
            {
                if (trial != null) trial.Dispose();
            }
        }

        /// <summary>
        /// Rules for a trial launch: the token must be a GUID in "N" form, which is 32 hex digits
        /// with no dashes. At most one argument is allowed, and only /startup, /monitor or /tasks;
        /// for example, ["/once"] or ["/tasks","x"] throws InvalidDataException. The current user
        /// token must also pass UserTokenAdmission.
        /// </summary>
        internal static UpdateTrial AdmitTrial(string[] args, string token)
        {
            Guid parsed;
            if (!Guid.TryParseExact(token, "N", out parsed) ||
                args.Length > 1 ||
                (args.Length == 1 && args[0] != "/startup" && args[0] != "/monitor" && args[0] != "/tasks"))
                throw new InvalidDataException("Invalid trial entry");
            if (!UserTokenAdmission.CurrentIsAllowed()) throw new InvalidOperationException("Trial user token refused");
            // The store reads the existing installation id under UpdateTrust.Root and uses the
            // same embedded key string that /install-base passes to InstallBaseRelease.
            UpdateStore footing = new UpdateStore(UpdateTrust.Root,
                "", "RUNTMSAAAABMIhD4QhKVgEGId728FMNzzrxrbPYkGcp+j5GWeKmaevgOwQ2oQxGVkLP77npEoPkS/" +
                "VomMBXpy36V48/IXeuM", UpdateStore.ExistingInstallationId(UpdateTrust.Root), Program.Version);
            // The singleton name is written out in full and carries no Instance suffix, so it
            // matches Name("Single") only while Instance is empty. The trial gets 120000 ms and an
            // exit callback that ends the process with code 8.
            return UpdateTrial.Enter(footing, token, Assembly.GetEntryAssembly().Location,
                "Local\\CynoRen.MemGuard.Single", 120000, () => Environment.Exit(8));
        }

        /// <summary>
        /// Checks run in a fixed order: self-install commands, then data folder and tool profile,
        /// then fixture render, argument parsing, config load, console modes, and finally the
        /// single-instance UI. Exit codes are 0 on success, 2 for usage, config or profile errors,
        /// and 3 for a rejected /install-base.
        /// </summary>
        private static int RunMain(string[] args)
        {
            // Единственное условие /uninstall — точное /uninstall.
            if (args.Length == 1 && args[0] == "/uninstall") return SelfInstall.RunUninstall();
            // Needs exactly these three arguments in this order and returns RunCheck's code for
            // the given root, before any data folder or config is touched.
            if (args.Length == 3 && args[0] == "/install-self" && args[1] == "--install-root")
                return SelfInstall.RunCheck(args[2]);
            // Only a plain launch outside a trial captures the referral ticket and asks
            // SelfInstall.Handle whether to finish here. A non-null result becomes the exit code,
            // and null means startup continues.
            if (args.Length == 0 && UpdateEffects.Trial == null)
            {
                ReferralTicket.Capture(Assembly.GetEntryAssembly().Location, ReferralTicket.StorePath());
                int? code = SelfInstall.Handle();
                if (code != null) return code.Value;
            }
            // The length test comes first, so args[0] is read only when it exists; the entry
            // version is synced only for plain or /startup launches that are allowed to write.
            if (UpdateEffects.MayWrite && (args.Length == 0 || args[0] == "/startup")) SelfInstall.SyncEntryVersion();
            String exeDir = DataDir(AppDomain.CurrentDomain.BaseDirectory,
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            String dir;
            // Outside a trial, ToolProfile.Prepare may choose a different folder from the
            // arguments; a trial always uses the exe-derived folder. On failure the message goes
            // to the parent console, since -1 asks AttachConsole for the parent process's console,
            // and RunMain returns 2.
            try { dir = UpdateEffects.Trial == null ? ToolProfile.Prepare(args, exeDir) : exeDir; }
            catch (Exception error)
            {
                Native.AttachConsole(-1);
                Console.Error.WriteLine("Tool profile: " + error.Message);
                return 2;
            }

            // Fixture rendering is served before the data folder is created and before
            // memguard.ini is loaded, so it does not depend on either.
            if (FixtureRender.Wants(args))
            {
                if (args.Length > 0) Native.AttachConsole(-1);
                Native.MakeDpiAware();
                return FixtureRender.Run(args);
            }
            // Creation failures are ignored here; if the folder really is unusable, Config.Load
            // below reports the problem.
            if (UpdateEffects.MayWrite) { try { CreateDataDir(dir); } catch { } }
            // Only a first argument starting with "/" counts as a mode, lowercased; "/ONCE"
            // becomes "/once", and "--out x" gives "".
            String mode = args.Length > 0 && args[0].StartsWith("/", StringComparison.Ordinal) ? args[0].ToLowerInvariant() : "";

            String outPath = null; uint selectPid = 0;
            // The bound i + 1 < args.Length skips a final flag that has no value, and later
            // repeats win. For example, --instance "a-b.c" becomes "abc". With NumberStyles.None,
            // --select accepts digits only, and a failed TryParse sets selectPid back to 0.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--out") outPath = args[i + 1];
                if (args[i] == "--instance")
                    Instance = new string(args[i + 1].Where(char.IsLetterOrDigit).Take(32).ToArray());
                if (args[i] == "--select") uint.TryParse(args[i + 1],
                        NumberStyles.None, CultureInfo.InvariantCulture, out selectPid);
            }
            String invocationError;
            // A non-null ArgumentError from ParseIntent ends the run with code 2; the write is
            // guarded because the process may have no usable console.
            LaunchIntent intent = LaunchArgs.ParseIntent(args);
            invocationError = intent.ArgumentError;
            if (invocationError != null)
            {
                Native.AttachConsole(-1);
                try { Console.Error.WriteLine("MemGuard: " + invocationError); } catch (Exception) { }
                return 2;
            }

            // Консольные режимы печатают в наследуемую консоль вызывающей командной строки.
            if (mode != "" && UpdateEffects.Trial == null) Native.AttachConsole(-1);
            // DPI awareness is declared here, before any form or message box is created.
            Native.MakeDpiAware();
            Config cfg;
            // A trial fails silently with 2; the GUI launch shows a message box, and console modes
            // write to stderr, also returning 2.
            try { cfg = Config.Load(dir, Path.Combine(dir, "memguard.ini")); }
            catch (Exception e)
            {
                if (UpdateEffects.Trial != null) return 2;
                if (mode == "") MessageBox.Show("Ошибка memguard.ini: " + e.Message, "MemGuard");
                else Console.Error.WriteLine("memguard.ini: " + e.Message);
                return 2;
            }

            // Остановка — независимо от mutex и блокировки данных.
            EventWaitHandle evStopOut;
            // Opens the running instance's Stop event through Name, so --instance picks which
            // instance to stop. Setting it returns 0; if no such event exists, /stop returns 1.
            if (mode == "/stop" && EventWaitHandle.TryOpenExisting(Name("Stop"), out evStopOut))
            {
                evStopOut.Set(); return 0;
            }
            if (mode == "/stop") return 1;
            if (mode == "/version")
            {
                Console.Out.WriteLine(Version);
                return 0;
            }

            // Accepted forms are /install-base <folder> or /install-base <folder> --install-root
            // <folder>; any other count, or a value starting with "-", returns 2. For example,
            // ["/install-base","D:\rel","--install-root","E:\r"] installs into E:\r instead of
            // UpdateTrust.Root.
            if (mode == "/install-base")
            {
                if (args.Length < 2 || args[1].StartsWith("-", StringComparison.Ordinal))
                {
                    Console.Error.WriteLine("Нужна папка выпуска: /install-base <папка> [--install-root <папка>]");
                    return 2;
                }
                String installRoot = UpdateTrust.Root;
                if (args.Length == 4)
                {
                    if (args[2] != "--install-root" || args[3].StartsWith("-", StringComparison.Ordinal))
                    {
                        Console.Error.WriteLine("Неизвестные аргументы /install-base; допустимо только " +
                            "--install-root <папка>");
                        return 2;
                    }
                    installRoot = args[3];
                }
                else if (args.Length != 2)
                {
                    Console.Error.WriteLine("Неизвестные аргументы /install-base; допустимо только " +
                        "--install-root <папка>");
                    return 2;
                }
                try
                {
                    UpdateStore store;
                    // An exception from InstallBaseRelease is printed and turned into exit code 3;
                    // success prints the version and its directory and returns 0.
                    UpdateManifest installed = InstallBaseRelease(installRoot, args[1],
                        "RUNTMSAAAABMIhD4QhKVgEGId728FMNzzrxrbPYkGcp+j5GWeKmaevgOwQ2oQxGVkLP77npEoPkS/" +
                        "VomMBXpy36V48/IXeuM", out store);
                    Console.Out.WriteLine("Установлена базовая версия " + installed.Version + ": " +
                        store.DirectoryFor(installed.Version));
                    return 0;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Первая установка отклонена: " + e.Message);
                    return 3;
                }
            }

            // Rendering needs an --out path; without one the mode returns 2.
            if (mode == "/render")
            {
                if (outPath != null) return Render(cfg, args, outPath);
                return 2;
            }

            // --token takes the last value given and is empty if absent.
            if (mode == "/dummy-hang")
            {
                string token = "";
                for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "--token") token = args[i + 1];
                return HungScenario.DummyHang(token);
            }
            if (mode == "/scenario-hung")
            {
                // --render names a frame for the scenario; output goes to the --out file or to
                // stdout.
                String scenarioFrame = null;
                for (int i = 0; i + 1 < args.Length; i++)
                    if (args[i] == "--render") scenarioFrame = args[i + 1];
                // The file is written as UTF-8 without a BOM, and only a writer created here is
                // disposed, never Console.Out.
                TextWriter w = outPath != null
                    ? new StreamWriter(outPath, false, new UTF8Encoding(false)) : Console.Out;
                try
                {
                    return HungScenario.Run(cfg, w, scenarioFrame, args.Contains("--dark"));
                }
                finally
                {
                    if (outPath != null) w.Dispose();
                }
            }
            // The four modes share one output writer; /selftest, /purge and /guard return their
            // own codes, and the remaining /once prints a single JSON line and returns 0.
            if (mode == "/once" || mode == "/selftest" || mode == "/purge" || mode == "/guard")
            {
                TextWriter w = outPath != null
                    ? new StreamWriter(outPath, false, new UTF8Encoding(false)) : Console.Out;
                try
                {
                    if (mode == "/selftest") return SelfTest.Run(cfg, w);
                    if (mode == "/purge") return Purge.Run(cfg, args.Contains("--dry-run"),
                        args.Contains("--auto"), w);
                    if (mode == "/guard") return Guard.Run(cfg, args.Contains("--dry-run"), w);
                    Sample s = Probe.Take();
                    FamilyReport f = Probe.Families(s);
                    // Standby, modified and free are written as null when the sample's ListsKnown
                    // is false. visible_gib converts bytes with Probe.GiB, and 15 is passed to
                    // Json.Families as its count argument.
                    w.WriteLine("{\"t\":" + Json.T(s.Utc) + ",\"commit_gib\":" + Json.N(s.CommitGiB) +
                        ",\"limit_gib\":" + Json.N(s.LimitGiB) + ",\"pct\":" + Json.N(s.Pct) +
                        ",\"avail_gib\":" + Json.N(s.AvailGiB) + ",\"total_gib\":" + Json.N(s.TotalGiB) +
                        ",\"cache_gib\":" + Json.N(s.CacheGiB) +
                        ",\"standby_gib\":" + (s.ListsKnown ? Json.N(s.StandbyGiB) : "null") +
                        ",\"modified_gib\":" + (s.ListsKnown ? Json.N(s.ModifiedGiB) : "null") +
                        ",\"free_gib\":" + (s.ListsKnown ? Json.N(s.FreeGiB) : "null") +
                        ",\"version\":" + Json.S(Program.Version) +
                        ",\"visible_gib\":" + Json.N(f.VisibleBytes / Probe.GiB) +
                        ",\"system_other_gib\":" + Json.N(f.SystemGiB) +
                        ",\"processes\":" + f.Total + ",\"denied\":" + f.Denied + ",\"ms\":" + f.ElapsedMs +
                        ",\"families\":" + Json.Families(f, 15) + "}");
                    return 0;
                }
                finally
                {
                    if (outPath != null) w.Dispose();
                }
            }
            // 1 opens on the monitor, 2 on the tasks view; this value picks both the TrayApp start
            // page and the show event sent to a running instance.
            int monitorStart = mode == "/monitor" ? 1 : mode == "/tasks" ? 2 : -1; // -1: не /monitor
            // Only no mode, /startup, /monitor and /tasks get past this point to the UI; any other
            // mode is rejected with 2.
            if (mode != "" && mode != "/startup" && monitorStart < 0)
            {
                Console.Error.WriteLine("Неизвестный режим: " + mode);
                return 2;
            }

            Mutex mutex = null; bool owned = false;
            try
            {
                // WaitOne(0) tests the mutex without blocking. AbandonedMutexException means the
                // previous owner ended without releasing it, and ownership passes to this thread,
                // so that counts as owned. In a trial the mutex stays null and ownership comes
                // from the trial.
                if (UpdateEffects.Trial == null)
                {
                    mutex = new Mutex(false, Name("Single"));
                    try { owned = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { owned = true; }
                }
                else
                {
                    owned = UpdateEffects.Trial.OwnsSingleton;
                }
                // Another instance is running. A Windows-startup launch just exits; otherwise
                // AllowSetForegroundWindow(-1) lets any process take the foreground, and the
                // mode's show event is tried before falling back to plain Show. The result is 0
                // whether or not an event was found.
                if (!owned)
                {
                    if (intent.Kind == LaunchKind.WindowsStartup) return 0;
                    Native.AllowSetForegroundWindow(-1);
                    EventWaitHandle evShow;
                    String waitName = monitorStart == 2 ? "ShowTasks" : monitorStart == 1 ? "ShowMonitor" : "Show";
                    if (EventWaitHandle.TryOpenExisting(Name(waitName), out evShow)
                        || EventWaitHandle.TryOpenExisting(Name("Show"), out evShow))
                    {
                        evShow.Set(); evShow.Dispose();
                    }
                    return 0;
                }

                // A manual-reset event under Name("Stop"), which /stop sets; it is created only
                // while this process holds the singleton and is passed to TrayApp.
                using (EventWaitHandle ev = new EventWaitHandle(false, EventResetMode.ManualReset, Name("Stop")))
                {
                    SelfInstall.StartUi();
                    TrayApp app = new TrayApp(cfg, ev, monitorStart, intent);
                    // A --select pid matters only when the UI opens on the tasks view.
                    if (selectPid != 0 && monitorStart == 2) app.SelectTask(selectPid);
                    // Application.Run blocks until the tray app closes; the brand fonts are shut
                    // down only after that.
                    Application.Run(app);
                    BrandFonts.Shutdown();
                }
            }
            finally
            {
                // ReleaseMutex is called only when the mutex is owned, because a thread that does
                // not own it gets an exception. Dispose runs in every case, and in a trial there
                // is no mutex to release.
                if (mutex != null) { if (owned) mutex.ReleaseMutex(); mutex.Dispose(); }
            }
            return 0;
        }

        /// <summary>
        /// Reads render flags with invariant-culture parsing, so a malformed number throws out of
        /// Render. Defaults are scale 2.5 and height 980, and some flags set static render switches
        /// on MiniForm and TasksView.
        /// </summary>
        private static int Render(Config cfg, string[] args, string outPath) {
            BrandFonts.Init();
            float scale = 2.5f; int height = 980; int period = 0; int dw = 0;
            int sample = 0; double hoverY = -1;
            bool dark = args.Contains("--dark");
            string window = null, logs = null, family = null, search = null, action = null;
            uint selectPid = 0;
            for (int i = 0; i + 1 < args.Length; i++) {
                if (args[i] == "--scale") scale = float.Parse(args[i + 1], CultureInfo.InvariantCulture);
                if (args[i] == "--height") height = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                if (args[i] == "--width") dw = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                if (args[i] == "--period") period = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                if (args[i] == "--hover") hoverY = double.Parse(args[i + 1], CultureInfo.InvariantCulture);
                if (args[i] == "--logs") cfg.LogDir = args[i + 1];
                if (args[i] == "--window") window = args[i + 1].ToLowerInvariant();
                if (args[i] == "--tab") MiniForm.RenderTab = (ResourceKey)Enum.Parse(typeof(ResourceKey), args[i + 1], true);
                if (args[i] == "--card") MiniForm.RenderCard = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                if (args[i] == "--select") selectPid = uint.Parse(args[i + 1], CultureInfo.InvariantCulture);
                if (args[i] == "--search") search = args[i + 1];
                if (args[i] == "--action") action = args[i + 1].ToLowerInvariant();
                if (args[i] == "--family") family = args[i + 1];
                // Clamped to 0–120 seconds; for example, 300 becomes 120 and -5 becomes 0.
                if (args[i] == "--sample") sample = Math.Max(0, Math.Min(120,
                    int.Parse(args[i + 1], CultureInfo.InvariantCulture)));
                if (args[i] == "--max-height") TasksView.MaxHeightDip =
                    int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                // "en" in any case selects en-US; every other value selects ru-RU.
                if (args[i] == "--lang") Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(
                    args[i + 1].ToLowerInvariant() == "en" ? "en-US" : "ru-RU");
            }
            TasksView.ScrollEnd = args.Contains("--scroll-end") ? 1 : 0;
            // The confirm window returns before the MiniForm switches below are set and before
            // --families is checked.
            if (window == "confirm") return TasksView.RenderConfirm(cfg, dark, scale, outPath, selectPid, action, family);
            MiniForm.RenderInfo = args.Contains("--info");
            MiniForm.RenderRows = args.Contains("--rows");
            MiniForm.RenderCardOpen = args.Contains("--card-open");
            // --families writes the family dump and returns without drawing any image.
            for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "--families")
            { Probe.DumpFamilies(args[i + 1]); return 0; }
            if (window == "mini") return RenderMini(cfg, dark, scale, outPath, args.Contains("--expanded"), sample);
            if (window == "summary") {
                // Modules are installed with no log and no updater. Receipts is then replaced by
                // one logging to cfg.Abs(cfg.LogDir), which --logs may have changed. Default size
                // is 560 wide and 800 high unless --width or --height is given.
                InstallModules(cfg, null, false);
                Modules.Receipts = MakeModule<ReceiptModule>(null, "receipts",
                    () => new ReceiptModule(new JsonlLog(cfg.Abs(cfg.LogDir)), null, 15, _ => { }));
                return ShellRender.RenderSummary(cfg, outPath, dark, scale, args.Contains("--expert"),
                    dw > 0 ? dw : 560, args.Contains("--height") ? height : 800);
            }
            // "memory", "dashboard" and no --window all map to the dashboard, 0; any other unknown
            // name returns 2.
            int win = window == "monitor" ? 1 : window == "tasks" ? 2 : 0;
            if (window != null && win == 0 && window != "memory" && window != "dashboard") {
                Console.Error.WriteLine("--window: summary, memory, monitor, tasks, confirm или mini");
                return 2;
            }

            // UserState is loaded from a memguard-render-state folder under ToolProfile.Root,
            // created if missing.
            String renderState = Path.Combine(ToolProfile.Root, "memguard-render-state");
            Directory.CreateDirectory(renderState);
            UserState.Load(renderState);
            Sample s = Probe.Take();
            FamilyReport f = Probe.Families(s);
            // Level comes from the live percentage; with WarnPct 80 and CritPct 90, a Pct of 85
            // gives Warn. The unload text is formatted in ru-RU with 0.#, so 1.5 prints as "1,5"
            // and 2 as "2".
            Snapshot snap = new Snapshot { S = s, R = f,
                Lv = s.Pct >= cfg.CritPct ? Level.Critical : s.Pct >= cfg.WarnPct ? Level.Warn : Level.Normal,
                Smooth = s.Pct, At = s.Utc, Close = CloseAdvisor.Candidates(f, cfg),
                AutoUnload = string.Format(CultureInfo.GetCultureInfo("ru-RU"),
                    "Разгрузка фона: вкл · срабатывает, когда свободной RAM меньше {0:0.#} ГиБ; " +
                    "пока не требовалась", cfg.UnloadMinAvailGiB),
                AutoPurge = PurgeState.Describe(cfg, s.Utc), PurgeCopy = PurgeState.CopyVersion(cfg) };
            // --alert forces Warn whatever the sampled level.
            if (args.Contains("--alert")) snap.Lv = Level.Warn;
            // The dashboard always reads this one fixed snapshot, and its two callbacks do
            // nothing.
            Dashboard dash = new Dashboard(() => snap, cfg, () => { }, () => { });
            try {
                dash.Prepare(snap, Theme.Make(dark), scale, period, -1);
                dash.PrepareSection(win, selectPid, search, args.Contains("--stale"), sample);
                if (win == 0 && family != null) dash.SelectFamily(family);
                for (int i = 0; i + 1 < args.Length; i++)
                    if (args[i] == "--hover-id") dash.hover = args[i + 1];
                // Width is --width or 960, 780 or 470 DIP for tasks, monitor and dashboard, times
                // scale; tasks at 2.5 gives 2400 px. Height is --height, or 980 by default for the
                // dashboard and 700 for the other views; monitor at 2.5 gives 1750.
                int bw = (int)((dw > 0 ? dw : win == 2 ? 960 : win == 1 ? 780 : 470) * scale);
                int dh = (int)((args.Contains("--height") || win == 0 ? height : 700) * scale);
                using (Bitmap bmp = new Bitmap(bw, dh, PixelFormat.Format32bppArgb)) {
                    // Setting 96 × scale DPI, 240 at scale 2.5, makes the bitmap's DPI match the
                    // drawing scale.
                    bmp.SetResolution(96 * scale, 96 * scale);
                    using (Graphics g = Graphics.FromImage(bmp)) {
                        dash.RenderWithHover(g, bw, dh, hoverY);
                        // For tasks, the first pass lays out the list so EnsureSelectedVisible can
                        // scroll to the selection; the second pass, with no hover, draws the
                        // scrolled view onto the same bitmap.
                        if (win == 2) {
                            dash.Tasks.EnsureSelectedVisible();
                            dash.RenderWithHover(g, bw, dh, -1);
                        }
                    }
                    bmp.Save(outPath, ImageFormat.Png);
                }
                // Monitor and tasks also print a text summary on stdout, then return without
                // drawing the help or tray images.
                if (win == 1) Console.Out.WriteLine(dash.Monitor.Summary());
                if (win == 2) Console.Out.WriteLine(dash.Tasks.Status());
            } finally { dash.Dispose(); }
            if (win != 0) return 0;

            // The dashboard render also produces a help image, 520 × max(640, height) DIP times
            // scale, saved beside the output; for example, shot.png gets shot-help.png.
            HelpForm help = new HelpForm(cfg);
            try
            {
                help.PrepareRender(Theme.Make(dark), scale);
                int hw = (int)(520 * scale), hh = (int)(Math.Max(640, height) * scale);
                using (Bitmap bmp = new Bitmap(hw, hh, PixelFormat.Format32bppArgb))
                {
                    bmp.SetResolution(96 * scale, 96 * scale);
                    using (Graphics g = Graphics.FromImage(bmp)) help.Render(g, hw, hh);
                    bmp.Save(Path.ChangeExtension(outPath, null) + "-help.png", ImageFormat.Png);
                }
            }
            finally { help.Dispose(); }

            // Icon size comes from the system small-icon metric, at least 16. The sheet has six
            // columns of trSize + 16 px, three at system size and three at 16 px, and two rows:
            // light on top, dark strip below. With trSize 20 the sheet is 232 × 72.
            int trSize = Math.Max(16, Native.GetSystemMetrics(Native.SM_CXSMICON));
            var trStates = new[] { Tuple.Create(72, Theme.Green), Tuple.Create(87, Theme.Amber),
                Tuple.Create(95, Theme.Red) };
            using (Bitmap trBmp = new Bitmap((trSize + 16) * 6 + 16, (trSize + 16) * 2, PixelFormat.Format32bppArgb))
            using (Graphics trG = Graphics.FromImage(trBmp))
            {
                trG.Clear(Color.FromArgb(243, 243, 243));
                using (var dk = new SolidBrush(Color.FromArgb(32, 32, 32))) trG.FillRectangle(dk, 0, trSize + 16, trBmp.Width, trSize + 16);
                // Each of the three value and colour pairs is drawn in column c at system size and
                // in column c + 3 at 16 px, with an 8 px inset in every cell.
                for (int row = 0; row < 2; row++) for (int c = 0; c < trStates.Length; c++)
                {
                    using (Bitmap ico = TrayApp.DrawTrayBitmap(trSize, trStates[c].Item1, trStates[c].Item2))
                        trG.DrawImage(ico, 8 + c * (trSize + 16), row * (trSize + 16) + 8);
                    using (Bitmap ico16 = TrayApp.DrawTrayBitmap(16, trStates[c].Item1, trStates[c].Item2))
                        trG.DrawImage(ico16, 8 + (c + 3) * (trSize + 16), row * (trSize + 16) + 8);
                }
                trBmp.Save(Path.ChangeExtension(outPath, null) + "-tray.png", ImageFormat.Png);
            }
            return 0;
        }

        /// <summary>
        /// Samples the live monitor before drawing: after one read 1 s after Open, it reads again
        /// every 2 s until t reaches sample. For example, sample 5 adds reads at t = 0, 2 and 4,
        /// about 7 s in all. Each read also feeds the sparklines.
        /// </summary>
        private static int RenderMini(Config cfg, bool dark, float scale, string outPath,
            bool expanded, int sample) {
            String state = Path.Combine(ToolProfile.Root, "memguard-render-state");
            Directory.CreateDirectory(state);
            UserState.Load(state);
            Sample s = Probe.Take();
            FamilyReport f = Probe.Families(s);
            Snapshot snap = new Snapshot { S = s, R = f,
                Lv = s.Pct >= cfg.CritPct ? Level.Critical : s.Pct >= cfg.WarnPct ? Level.Warn : Level.Normal,
                Smooth = s.Pct, At = s.Utc };
            // The host control is given to MonitorFeed and disposed in the finally block after the
            // feed.
            Control host = new Control();
            try
            {
                using (MonitorFeed feed = new MonitorFeed(host))
                {
                    using (SystemMonitor mon = new SystemMonitor())
                    {
                        mon.Open();
                        Thread.Sleep(1000);
                        feed.Data = mon.Read(false, true);
                        feed.Sparks.Feed(feed.Data);
                        for (int t = 0; t < sample; t += 2)
                        {
                            Thread.Sleep(2000);
                            feed.Data = mon.Read(false, true);
                            feed.Sparks.Feed(feed.Data);
                        }
                    }
                    MiniForm.RenderTo(outPath, cfg, feed, snap, dark, expanded, scale);
                }
            }
            finally { host.Dispose(); }
            // Prints one summary line, such as "mini collapsed dark sample=0s".
            Console.Out.WriteLine("mini " + (expanded ? "expanded" : "collapsed") + " " + (dark ? "dark" : "light")
                    + " sample=" + sample + "s");
            return 0;
        }

        /// <summary>
        /// Maps the executable folder to the data folder. A build running from under
        /// LocalAppData\CynoRen\MemGuard\versions\ shares one data folder, root\data\, so data
        /// outlives a version switch; any other location keeps data beside the exe. The prefix test
        /// is case-insensitive and both sides end in a separator, so "versions2\" never matches
        /// "versions\".
        /// </summary>
        internal static string DataDir(string exeDir, string localAppData) {
            string sep = Path.DirectorySeparatorChar.ToString();
            string root = Path.Combine(localAppData, "CynoRen", "MemGuard");
            string versions = Path.Combine(root, "versions") + sep;
            // GetFullPath resolves relative and mixed-separator input before the prefix test, but
            // a folder outside versions is returned exactly as given.
            string probe = Path.GetFullPath(exeDir);
            // With the trailing separator, exeDir equal to the versions folder itself also
            // matches; for example, localAppData C:\L with exeDir
            // C:\L\CynoRen\MemGuard\versions\0.26.0 returns C:\L\CynoRen\MemGuard\data\.
            if (!probe.EndsWith(sep, StringComparison.Ordinal)) probe += sep;
            if (!probe.StartsWith(versions, StringComparison.OrdinalIgnoreCase)) return exeDir;
            return Path.Combine(root, "data") + sep;
        }
    }
}
