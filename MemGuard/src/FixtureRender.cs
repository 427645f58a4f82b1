/*
 * Renders the main or mini window from a JSON fixture into PNG files, for checking without the
 * shell. Run sets up optional log redirection and calls RunCore, which validates arguments, sets
 * cultures and state, loads the fixture and dispatches. Summary and Series both use Build, which
 * configures a DHost in a fixed order before rendering it with RenderTo. Series drives frames from
 * a WinForms timer and counts layout changes recorded by LayoutTrace after the build. The process
 * returns 0 on success, 2 for bad input, 3 for any exception and 4 when a series shows such
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CynoRen.MemGuard {
// Проверка без Проводника: /render-series и /render --fixture
// рисуют окно на растровый холст тем же DHost.RenderTo, что и живое окно.
internal static class FixtureRender
{
    private sealed class Args
    {
        public string Fixture, StateDir, Out, OutDir, Trace, Open, FontReport;
        public string Resource;
        public string Window = "summary", Lang = "ru", SourceCommit = "unknown";
        public float Scale = 1f;
        public int Width = 1024, Height = 768, Frames = 20, DurationMs = 30000;
        public int Select = -1;
        public bool Dark, Explain, License, Offer, Usage;
    }

    /// <summary>
    /// Scans from index 1 because argv[0] is the mode. A value option reads the next argument, or
    /// "" at the end, and skips it. Unknown arguments are ignored. A malformed number throws, and
    /// Run's catch turns that into exit code 3.
    /// </summary>
    private static Args Parse(string[] argv)
    {
        var a = new Args();
        for (int i = 1; i < argv.Length; i++)
        {
            string v = i + 1 < argv.Length ? argv[i + 1] : "";
            switch (argv[i])
            {
                case "--window": a.Window = v.ToLowerInvariant(); i++; break;
                case "--fixture": a.Fixture = v; i++; break;
                case "--state-dir": a.StateDir = v; i++; break;
                case "--out": a.Out = v; i++; break;
                case "--out-dir": a.OutDir = v; i++; break;
                case "--trace": a.Trace = v; i++; break;
                case "--font-report": a.FontReport = v; i++; break;
                case "--log": i++; break;   // уже разобран в Run
                // Any language other than "en" falls back to "ru".
                case "--lang": a.Lang = v.ToLowerInvariant() == "en" ? "en" : "ru"; i++; break;
                case "--open": a.Open = v; i++; break;
                case "--resource": a.Resource = v; i++; break;
                case "--source-commit": a.SourceCommit = v; i++; break;
                case "--scale": a.Scale = float.Parse(v, CultureInfo.InvariantCulture); i++; break;
                case "--width": a.Width = int.Parse(v, CultureInfo.InvariantCulture); i++; break;
                case "--height": a.Height = int.Parse(v, CultureInfo.InvariantCulture); i++; break;
                case "--frames": a.Frames = int.Parse(v, CultureInfo.InvariantCulture); i++; break;
                case "--duration-ms": a.DurationMs = int.Parse(v, CultureInfo.InvariantCulture); i++; break;
                case "--dark": a.Dark = true; break;
                case "--explain": a.Explain = true; break;
                case "--license": a.License = true; break;
                case "--memory-offer": a.Offer = true; break;
                // Selecting a memory row implies opening the memory offer.
                case "--memory-select":
                    a.Offer = true;
                    a.Select = int.Parse(v, CultureInfo.InvariantCulture);
                    i++;
                    break;
                case "--usage-explain": a.Usage = true; break;
            }
        }
        return a;
    }

    /// <summary>
    /// "/render-series" always qualifies; "/render" qualifies only together with a --fixture
    /// argument.
    /// </summary>
    public static bool Wants(string[] args)
    {
        if (args.Length == 0) return false;
        var m = args[0].ToLowerInvariant();
        return m == "/render-series" || (m == "/render" && Array.IndexOf(args, "--fixture") >= 0);
    }

    /// <summary>
    /// Reading Handle forces the window to be created so the DPI is real. The scale is DpiX / 96,
    /// so 144 DPI gives 1.5.
    /// </summary>
    private static float SystemScale()
    {
        using (var ctl = new Control())
        {
            IntPtr h = ctl.Handle;   // создать окно, чтобы получить DPI
            using (Graphics g = ctl.CreateGraphics()) return g.DpiX / 96f;
        }
    }

    // С --log stdout/stderr уходят в файл.
    public static int Run(string[] argv)
    {
        string log = null;
        // Scanned before Parse so logging covers parse failures too. The i + 1 bound makes sure a
        // value follows, and the last --log wins.
        for (int i = 1; i + 1 < argv.Length; i++)
            if (argv[i] == "--log") log = argv[i + 1];
        StreamWriter w = null;
        if (log != null)
        {
            // AutoFlush keeps the log complete even if the process ends abruptly. stdout and
            // stderr share one writer.
            w = new StreamWriter(log, false, new UTF8Encoding(false)) { AutoFlush = true };
            Console.SetOut(w); Console.SetError(w);
        }
        try { return RunCore(argv); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("fixture: FAIL " + ex.GetType().Name + ": " + ex.Message + Environment.NewLine + ex.StackTrace);
            return 3;
        }
        finally { if (w != null) w.Dispose(); }
    }

    private static int RunCore(string[] argv)
    {
        Args a = Parse(argv);
        // Checked in order: fixture and state folder, then the output matching the mode (--out-dir
        // for a series, --out otherwise), then that the fixture file exists. Each failure returns
        // 2.
        if (a.Fixture == null || a.StateDir == null)
        { Console.Error.WriteLine("fixture: нужны --fixture <json> и --state-dir <папка>"); return 2; }
        bool series = argv[0].ToLowerInvariant() == "/render-series";
        if (series && a.OutDir == null) { Console.Error.WriteLine("fixture: нужен --out-dir <папка>"); return 2; }
        if (!series && a.Out == null) { Console.Error.WriteLine("fixture: нужен --out <файл.png>"); return 2; }
        if (!File.Exists(a.Fixture)) { Console.Error.WriteLine("fixture: файл не найден: " + a.Fixture); return 2; }

        // This call throws InvalidOperationException once a window already exists; that case is
        // ignored.
        try { Application.SetCompatibleTextRenderingDefault(false); }
        catch (InvalidOperationException) { }
        // Both UI and formatting cultures follow --lang so text and number formatting match the
        // chosen language.
        Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(a.Lang == "en" ? "en-US" : "ru-RU");
        Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo(a.Lang == "en" ? "en-US" : "ru-RU");
        Directory.CreateDirectory(a.StateDir);
        // State must be loaded before Build writes ShellMode into it.
        UserState.Load(a.StateDir);
        BrandFonts.Init();

        Fixture fx;
        try { fx = Fixture.Load(a.Fixture); }
        catch (Exception ex) { Console.Error.WriteLine("fixture: " + ex.GetType().Name + ": " + ex.Message); return 2; }

        float system = SystemScale();
        // The scales count as equal within 0.01: a system scale of 1.5 with --scale 1.5 is
        // labelled native. Any other pair is reported as software emulation.
        bool native = Math.Abs(system - a.Scale) < 0.01f;
        if (a.FontReport != null) WriteFontReport(a.FontReport, a.Scale);
        if (argv[0].ToLowerInvariant() == "/render-series") return Series(a, fx, system, native);
        if (a.Window == "mini") return Mini(a, fx, system, native);
        return Summary(a, fx, system, native);
    }

    /// <summary>
    /// Order matters. ShellMode is written before the host is constructed. The control is created
    /// and laid out before details and the first frame, Frame(-1, 1), are applied. Sections,
    /// overlays and flags are opened last, over populated content.
    /// </summary>
    private static DHost Build(Args a, Fixture fx, FixtureActions actions)
    {
        Theme theme = Theme.Make(a.Dark || fx.Theme == "dark");
        UserState.TrySet("ShellMode", fx.Mode == "detailed" ? "expert" : "simple");
        actions.CleanupCase = fx.CleanupCase;
        actions.CleanupAtUtc = fx.ClockUtc;
        var host = new DHost(theme, a.Scale, actions) { Visible = true };
        // The process list sees the families of the same host, so actions act on the tree shown in
        // that frame.
        actions.Procs.Families = () => host.Families;   // снимок дерева того же кадра
        if (LayoutTrace.Enabled) LayoutTrace.Attach(host);
        host.Simple = fx.Mode != "detailed";
        // The client size is in device-independent units times scale: 1024×768 at scale 1.25
        // becomes 1280×960 pixels.
        host.Size = new Size((int)Math.Round(a.Width * a.Scale), (int)Math.Round(a.Height * a.Scale));
        host.CreateControl();
        host.Relayout("init");
        host.ApplyDetails(fx.Details);
        host.Apply(fx.Frame(-1, 1));

        // The command-line --open overrides the fixture's own section.
        string open = a.Open ?? fx.Open;
        SectionId sec;
        if (!string.IsNullOrEmpty(open) && Enum.TryParse(open, true, out sec))
            host.OpenSection(sec, "fixture:open");
        ResourceKey rk;
        if (!string.IsNullOrEmpty(a.Resource) && Enum.TryParse(a.Resource, true, out rk) && host.Indicator != null)
            host.Indicator.RestoreResource(rk);
        // The computer section renders asynchronously, so the render is awaited and layout redone
        // before capture. Find(...)[0] throws if the body is absent, which ends in exit code 3.
        if (host.Open == SectionId.Computer)
        {
            ((PcBody)host.Controls.Find("body-pc", true)[0]).WaitForRender(30000);
            host.Relayout("fixture:pc");
        }
        if (host.Open == SectionId.Startup)
        {
            var sb = (StartupBody)host.Controls.Find("body-startup", true)[0];
            // Fixture startup data, when present, replaces waiting for a live render.
            if (fx.Startup != null) StartupFixture.Apply(sb, fx.Startup);
            else { sb.WaitForRender(30000); host.Relayout("fixture:startup"); }
        }
        if (a.Offer || fx.MemoryOffer) host.OpenMemoryOffer();
        if (a.Select >= 0) ((MemoryBody)host.Controls.Find("body-memory", true)[0]).SelectForTest(a.Select);
        if (a.Explain || fx.Explain) host.ShowExplanation("fixture:explain");
        if (a.License || fx.License) host.ShowLicense();
        if (a.Usage || fx.UsageExplain) host.UsageExplain = true;   // бейдж «как считается»
        return host;
    }

    private static int Summary(Args a, Fixture fx, float system, bool native)
    {
        var facts = new FixtureActions();
        using (DHost host = Build(a, fx, facts))
        using (var img = new Bitmap(host.Width, host.Height, PixelFormat.Format32bppArgb))
        {
            // Resolution is 96 × scale DPI, so scale 1.5 gives 144.
            img.SetResolution(96 * a.Scale, 96 * a.Scale);
            host.RenderTo(img);
            img.Save(a.Out, ImageFormat.Png);
            // Prints one summary line with the effective scale, pixel size, DPI path, font state,
            // and the count of action attempts ending in ":blocked".
            Console.Out.WriteLine("summary " + fx.Name + " lang=" + a.Lang + " theme=" + (a.Dark ? "dark" : "light")
                + " scale=" + a.Scale.ToString(CultureInfo.InvariantCulture) + " dip=" + a.Width + "x" + a.Height
                + " px=" + img.Width + "x" + img.Height
                + " dpi-path=" + (native ? "native" : "software-emulation(system " + system.ToString("0.##", CultureInfo.InvariantCulture) + ")")
                + " brand=" + BrandFonts.Ready + " fallbacks=" + BrandFonts.Fallbacks.Count
                + " blocked-actions=" + facts.Attempts.Count(x => x.EndsWith(":blocked")));
            foreach (var f in BrandFonts.Fallbacks) Console.Out.WriteLine("fallback " + f);
        }
        return 0;
    }

    /// <summary>
    /// Renders the compact window straight from the first snapshot, without building a DHost.
    /// </summary>
    private static int Mini(Args a, Fixture fx, float system, bool native)
    {
        DashboardSnapshot snap = fx.Frame(-1, 1);
        MiniForm.RenderSnapshot(a.Out, snap, a.Dark || fx.Theme == "dark", a.Scale);
        Console.Out.WriteLine("mini " + fx.Name + " lang=" + a.Lang
            + " scale=" + a.Scale.ToString(CultureInfo.InvariantCulture) + " dip=640x260"
            + " dpi-path=" + (native ? "native" : "software-emulation(system " + system.ToString("0.##", CultureInfo.InvariantCulture) + ")")
            + " brand=" + BrandFonts.Ready);
        return 0;
    }

    /// <summary>
    /// Build runs with the cause "init". The baseline count taken after Build excludes build-time
    /// changes, so only changes seen during frames and idle periods count.
    /// </summary>
    private static int Series(Args a, Fixture fx, float system, bool native)
    {
        LayoutTrace.Enabled = true;
        LayoutTrace.Cause = "init";
        var fa = new FixtureActions();
        Directory.CreateDirectory(a.OutDir ?? ".");
        DHost host = Build(a, fx, fa);
        LayoutTrace.Cause = "idle";
        var shots = new List<string>();
        int frame = 0;
        // The interval spreads frames over the duration with a 50 ms floor. The default 30000 / 20
        // gives 1500 ms. Zero frames divides by 1 instead of 0.
        int interval = Math.Max(50, a.DurationMs / Math.Max(1, a.Frames));
        int validChanges = LayoutTrace.Violations();   // изменения при построении не считаются
        using (var timer = new System.Windows.Forms.Timer { Interval = interval })
        {
            timer.Tick += delegate
            {
                // The tick after the last frame stops the timer and ends the message loop that
                // Application.Run is blocking on.
                if (frame >= a.Frames)
                {
                    timer.Stop(); Application.ExitThread(); return;
                }
                // Frames cycle through the series by index modulo its length, or use -1 when the
                // series is empty. The second argument starts at 2 because Build already used 1.
                host.Apply(fx.Frame(fx.Series.Count == 0 ? -1 : frame % fx.Series.Count, frame + 2));
                LayoutTrace.Cause = "frame";
                using (var img = new Bitmap(host.Width, host.Height, PixelFormat.Format32bppArgb))
                {
                    img.SetResolution(96 * a.Scale, 96 * a.Scale);
                    host.RenderTo(img);
                    // Frames are numbered with two digits (frame-00.png), growing to three past
                    // 99.
                    string pth = Path.Combine(a.OutDir ?? ".", "frame-" + frame.ToString("00", CultureInfo.InvariantCulture) + ".png");
                    img.Save(pth, ImageFormat.Png);
                    shots.Add(pth);
                }
                LayoutTrace.Cause = "idle";
                frame++;
            };
            timer.Start();
            Application.Run(new ApplicationContext());
        }
        int changesAfter = LayoutTrace.Violations() - validChanges;
        if (a.Trace != null) WriteTrace(a, fx, host, shots, changesAfter, system, native);
        Console.Out.WriteLine("series " + fx.Name + " frames=" + shots.Count
            + " events=" + LayoutTrace.Events.Count + " sample-induced-geometry-or-font-changes=" + changesAfter);
        host.Dispose();
        // Any layout change caused by sample updates fails the run with code 4.
        return changesAfter == 0 ? 0 : 4;
    }

    private static string Q(string s) { return Json.S(s); }

    /// <summary>
    /// Builds the JSON by hand, passing every string through Q for escaping. The binary hash stays
    /// empty if the executable cannot be read.
    /// </summary>
    private static void WriteTrace(Args a, Fixture fx, DHost host, List<string> frames, int violations, float system, bool native)
    {
        string exe = Application.ExecutablePath;
        string sha = "";
        try { sha = BrandFonts.Sha(File.ReadAllBytes(exe)); } catch (Exception) { }
        // The working area in device-independent units is pixels divided by system scale: 2880 at
        // 1.5 gives 1920.
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        var sb = new StringBuilder();
        sb.Append("{\"schema\":\"memguard-091-layout-trace-1\",\"sourceCommit\":").Append(Q(a.SourceCommit))
          .Append(",\"binarySha256\":").Append(Q(sha))
          .Append(",\"fixture\":").Append(Q(fx.Name)).Append(",\"fixtureSha256\":").Append(Q(fx.Sha256))
          .Append(",\"culture\":").Append(Q(Thread.CurrentThread.CurrentUICulture.Name))
          .Append(",\"theme\":").Append(Q(a.Dark ? "dark" : "light"))
          .Append(",\"dpiX\":").Append((96 * a.Scale).ToString("0.##", CultureInfo.InvariantCulture))
          .Append(",\"dpiY\":").Append((96 * a.Scale).ToString("0.##", CultureInfo.InvariantCulture))
          .Append(",\"dpiPath\":").Append(Q(native ? "native" : "software-emulation"))
          .Append(",\"systemScale\":").Append(system.ToString("0.##", CultureInfo.InvariantCulture))
          .Append(",\"workingAreaDip\":").Append(Q(((int)(wa.Width / system)) + "x" + ((int)(wa.Height / system))))
          .Append(",\"clientDip\":").Append(Q(a.Width + "x" + a.Height))
          .Append(",\"bodyHeightPx\":").Append(host.BodyHeight)
          .Append(",\"frames\":").Append(frames.Count)
          .Append(",\"sampleInducedChanges\":").Append(violations)
          .Append(",\"brandReady\":").Append(BrandFonts.Ready ? "true" : "false")
          .Append(",\"fallbacks\":[").Append(string.Join(",", BrandFonts.Fallbacks.Select(Q))).Append("]")
          .Append(",\"events\":[");
        bool first = true;
        foreach (LayoutTrace.Event e in LayoutTrace.Events)
        {
            if (!first) sb.Append(",");
            first = false;
            sb.Append("{\"frameMs\":").Append(e.FrameMs.ToString("0.0", CultureInfo.InvariantCulture))
              .Append(",\"sampleSequence\":").Append(e.Sequence)
              .Append(",\"controlId\":").Append(Q(e.Control))
              .Append(",\"kind\":").Append(Q(e.Kind))
              .Append(",\"eventCause\":").Append(Q(e.Cause))
              .Append(",\"bounds\":").Append(Q(e.Bounds))
              .Append(",\"font\":").Append(Q(e.Font))
              .Append(",\"focus\":").Append(Q(e.Focus))
              .Append(",\"openSection\":").Append(Q(e.Open)).Append("}");
        }
        sb.Append("]}");
        File.WriteAllText(a.Trace, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Always records font loading and coverage. Role probes, rendering hashes and role sizes are
    /// added only when the brand fonts are ready.
    /// </summary>
    public static void WriteFontReport(string path, float scale)
    {
        var sb = new StringBuilder("{\"schema\":\"memguard-091-font-report-1\"");
        sb.Append(",\"ready\":").Append(BrandFonts.Ready ? "true" : "false");
        sb.Append(",\"error\":").Append(Q(BrandFonts.Error));
        sb.Append(",\"resources\":[").Append(string.Join(",", BrandFonts.Resources.Select(Q))).Append("]");
        sb.Append(",\"gdiFontsAdded\":").Append(BrandFonts.GdiFontsAdded);
        sb.Append(",\"cmapCodepoints\":").Append(BrandFonts.CmapCount);
        sb.Append(",\"coversRussianAndAscii\":").Append(BrandFonts.Covers("АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя ABCxyz0123456789%°—·…«»") ? "true" : "false");
        sb.Append(",\"coversCjk\":").Append(BrandFonts.Covers("中") ? "true" : "false");
        sb.Append(",\"installedCopies\":[").Append(string.Join(",", BrandFonts.InstalledCopies().Select(Q))).Append("]");
        if (BrandFonts.Ready)
        {
            sb.Append(",\"pfcFamilies\":[").Append(Q(BrandFonts.Regular.Name)).Append(",").Append(Q(BrandFonts.SemiBold.Name)).Append("]");
            using (var kit = new FontKit(scale))
            {
                sb.Append(",\"gdi\":[");
                sb.Append(string.Join(",", kit.Roles().Select(r => {
                    BrandFonts.GdiFace f = BrandFonts.ProbeGdi(r.Key, r.Value);
                    return "{\"role\":" + Q(f.Role) + ",\"requested\":" + Q(f.Requested) + ",\"actualFace\":" + Q(f.Actual) +
                        ",\"bytes\":" + f.Bytes + ",\"sha256\":" + Q(f.Sha) + ",\"verdict\":" + Q(f.Verdict) + "}";
                })));
                sb.Append("]");

                string sample = "Память Memory 0123456789";
                string hR = Hash(kit.Body, sample), hS = Hash(kit.Section, sample), hT = Hash(kit.Title, sample);
                string hSeg;
                // Segoe UI at the body size serves as a reference to detect whether the brand font
                // actually rendered.
                using (var seg = new Font("Segoe UI", kit.Body.Size, FontStyle.Regular, GraphicsUnit.Pixel))
                    hSeg = Hash(seg, sample);
                // "distinct" compares regular with semibold, semibold with bold, and regular with
                // Segoe UI; regular and bold are not compared directly.
                sb.Append(",\"gdiplusControl\":{\"regular\":").Append(Q(hR)).Append(",\"semibold\":").Append(Q(hS))
                  .Append(",\"bold\":").Append(Q(hT)).Append(",\"segoe\":").Append(Q(hSeg))
                  .Append(",\"distinct\":").Append((hR != hS && hS != hT && hR != hSeg) ? "true" : "false").Append("}");

                sb.Append(",\"roles\":[").Append(string.Join(",", kit.Roles().Select(r =>
                    "{\"role\":" + Q(r.Key) + ",\"family\":" + Q(r.Value.FontFamily.Name) +
                    ",\"style\":" + Q(r.Value.Style.ToString()) + ",\"px\":" + r.Value.Size.ToString("0.##", CultureInfo.InvariantCulture) + "}")))
                  .Append("]");
            }
        }
        sb.Append("}");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Fingerprints how a font renders by hashing the pixels of the drawn text. Only the part of
    /// the text that fits in 600×80 affects the result.
    /// </summary>
    private static string Hash(Font f, string text)
    {
        using (var bmp = new Bitmap(600, 80, PixelFormat.Format32bppArgb))
        {
            // The Graphics is disposed before LockBits, so drawing is finished before the pixels
            // are read.
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.DrawString(text, f, Brushes.Black, 2, 2);
            }
            BitmapData d = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            // The copy includes each row's stride padding, so the hash covers the raw buffer
            // exactly as laid out.
            byte[] bytes = new byte[d.Stride * d.Height];
            Marshal.Copy(d.Scan0, bytes, 0, bytes.Length);
            bmp.UnlockBits(d);
            // Only the first 16 characters of the digest are kept.
            return BrandFonts.Sha(bytes).Substring(0, 16);
        }
    }
}
}
