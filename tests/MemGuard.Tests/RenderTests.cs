/*
 * Runs the program's /render and /render-series jobs as child processes, with MEMGUARD_TOOL_ROOT
 * pointing at a temporary folder made fresh for each test instance. The tests then open the PNGs
 * those jobs write and check their sizes, how many colours they hold, or how far right their dark
 * pixels reach. Other tests call Fixture.Load and UiText directly to check how a fixture JSON
 * becomes a DashboardSnapshot and how bilingual text is split. xUnit builds a new instance for
 * each test, so every test gets its own root, and Dispose deletes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CynoRen.MemGuard;
using Xunit;

namespace MemGuard.Tests
{
    /// <summary>The /render jobs: each window and dashboard section drawn to PNG through the program's start.</summary>
    public class RenderTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps tests that run in parallel from sharing a root or its
        /// state files.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "mg-render-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Climbs three folders from the test output to reach the fixtures folder, so it depends on
        /// how deep the build output lies.
        /// </summary>
        static readonly string FixtureFile = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "fixtures", "dashboard.json"));

        public RenderTests() { Directory.CreateDirectory(root); }

        /// <summary>
        /// An IOException during cleanup is swallowed, so a folder left behind cannot fail a test
        /// that passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

        ProgramRun Render(params string[] args)
        {
            // Every render shares the two-minute limit and keeps its output and state under this
            // instance's root.
            return ProgramRun.Start(info => info.EnvironmentVariables["MEMGUARD_TOOL_ROOT"] = root, 120000, args);
        }

        string Out(string name) { return Path.Combine(root, name); }

        /// <summary>Opens the PNG, checks its size when given, and that the region holds a drawn picture.</summary>
        static void AssertPicture(string path, int width, int height, Rectangle region)
        {
            Assert.True(File.Exists(path), path);
            using (var bmp = new Bitmap(path))
            {
                // A width or height of 0 skips that check, as the tray and mini pictures do.
                if (width > 0) Assert.Equal(width, bmp.Width);
                if (height > 0) Assert.Equal(height, bmp.Height);
                // Clipping keeps GetPixel inside the bitmap when the region is larger than the
                // picture, as the 400-pixel-tall window regions can be.
                region.Intersect(new Rectangle(0, 0, bmp.Width, bmp.Height));
                var colours = new HashSet<int>();
                // Sampling every second pixel in both directions reads about a quarter of the
                // region; more than 8 distinct ARGB values counts as a drawn picture rather than a
                // blank or flat fill.
                for (int y = region.Top; y < region.Bottom; y += 2)
                    for (int x = region.Left; x < region.Right; x += 2)
                        colours.Add(bmp.GetPixel(x, y).ToArgb());
                Assert.True(colours.Count > 8, path + ": " + colours.Count + " colours in " + region);
            }
        }

        [Fact]
        public void DefaultRenderDrawsTheMemoryWindowHelpAndTrayAndKeepsItsStateInTheToolRoot()
        {
            // With no --window, one /render writes x.png and also x-help.png and x-tray.png, named
            // from the --out path.
            ProgramRun r = Render("/render", "--out", Out("x.png"));
            Assert.True(r.Code == 0, r.Err);
            AssertPicture(Out("x.png"), 1175, 2450, new Rectangle(0, 300, 1175, 1000));
            AssertPicture(Out("x-help.png"), 1300, 2450, new Rectangle(0, 0, 1300, 800));
            AssertPicture(Out("x-tray.png"), 0, 0, new Rectangle(0, 0, 200, 64));
            // The state folder lies in the tool root and is readable, so the render saved its
            // period there; an unreadable (refused) state takes no write and shows a warning.
            string[] state = Directory.GetFiles(Path.Combine(root, "MemGuard-tools"), "memguard-user.ini", SearchOption.AllDirectories);
            // Exactly one state file must exist anywhere under the tool root's MemGuard-tools
            // folder.
            Assert.Single(state);
            Assert.Equal("memguard-render-state", Path.GetFileName(Path.GetDirectoryName(state[0])));
            Assert.Contains("HistoryPeriod=0", File.ReadAllText(state[0]));
        }

        [Theory]
        [InlineData("summary", 560, 800, "--scale|1|--lang|en", "WindowViewV2=compact")]
        [InlineData("monitor", 1950, 1750, "--dark", "Показатели ПК")]
        [InlineData("tasks", 2400, 1750, "--search|mono|--lang|en", "Процессов ")]
        [InlineData("confirm", 1250, 0, "", "Снять")]
        [InlineData("mini", 1440, 0, "--expanded|--lang|en", "mini expanded light")]
        public void EachWindowRendersWithLiveFigures(string window, int width, int height, string extra, string printed)
        {
            var args = new List<string> { "/render", "--out", Out(window + ".png"), "--window", window };
            // The extra arguments are packed with '|' as separator; an empty string adds nothing,
            // because Split would otherwise add one empty argument.
            if (extra.Length > 0) args.AddRange(extra.Split('|'));
            ProgramRun r = Render(args.ToArray());
            Assert.True(r.Code == 0, r.Err);
            // The summary prints nothing; it keeps the compact view it shows in its render state.
            Assert.Contains(printed, r.Out + string.Concat(Directory.GetFiles(root, "memguard-user.ini",
                SearchOption.AllDirectories).Select(File.ReadAllText)));
            // The region is 400 pixels tall and clipped to the picture; confirm and mini pass a
            // height of 0, so their height is not checked.
            AssertPicture(Out(window + ".png"), width, height, new Rectangle(0, 0, width, 400));
        }

        // lineEnd: where the first line the section writes at the top of its body ends; with no
        // section open the overview stands there instead, its line ending at 180.
        [Theory]
        [InlineData("Memory", 433)]
        [InlineData("Why", 252)]
        [InlineData("Temperature", 263)]
        [InlineData("Timeline", 231)]
        [InlineData("Updates", 233)]
        [InlineData("Settings", 554)]
        [InlineData("Battery", 298)]
        [InlineData("Computer", 935)]
        [InlineData("Startup", 963)]
        public void EachDashboardSectionRendersFromTheFixture(string section, int lineEnd)
        {
            // Fixture renders need their own --state-dir; the section is opened with --open, and
            // English is forced so the text widths are fixed.
            ProgramRun r = Render("/render", "--fixture", FixtureFile, "--state-dir", Out("state"),
                "--out", Out(section + ".png"), "--open", section, "--lang", "en");
            Assert.True(r.Code == 0, r.Err);
            // The first line of output records the language, theme, scale and both sizes, so a
            // change in any of them fails here before the pixel check.
            Assert.StartsWith("summary dashboard lang=en theme=light scale=1 dip=1024x768 px=1024x768", r.Out);
            // Stays 0 if the band holds no dark pixel.
            int end = 0;
            using (var bmp = new Bitmap(Out(section + ".png")))
                for (int y = 236; y < 262; y++)
                    for (int x = 16; x < 1008; x++)
                    {
                        Color c = bmp.GetPixel(x, y);
                        // A pixel counts as dark when its channels sum below 450 of 765; the scan
                        // keeps the rightmost such x within rows 236 to 261 and columns 16 to
                        // 1007, which is 433 for Memory.
                        if (c.R + c.G + c.B < 450) end = Math.Max(end, x);
                    }
            Assert.Equal(lineEnd, end);
        }

        [Fact]
        public void FixtureMiniBarAndSeriesRender()
        {
            // The mini bar is drawn from the fixture in the dark theme, and only its top-left
            // 560×48 area is checked.
            ProgramRun mini = Render("/render", "--fixture", FixtureFile, "--state-dir", Out("state"),
                "--out", Out("mini.png"), "--window", "mini", "--dark");
            Assert.True(mini.Code == 0, mini.Err);
            AssertPicture(Out("mini.png"), 0, 0, new Rectangle(0, 0, 560, 48));

            // The series renders three frames over 600 ms into their own output folder and state
            // folder, and writes a JSON trace.
            ProgramRun series = Render("/render-series", "--fixture", FixtureFile, "--state-dir", Out("state2"),
                "--out-dir", Out("series"), "--frames", "3", "--duration-ms", "600", "--trace", Out("trace.json"));
            // 0: no frame changed the layout or a font.
            Assert.True(series.Code == 0, series.Out + series.Err);
            Assert.Contains("frames=3", series.Out);
            // Exactly three frame files must exist, and frame-02.png must be a full 1024×768
            // picture with drawing in its body band.
            Assert.Equal(3, Directory.GetFiles(Out("series"), "frame-*.png").Length);
            AssertPicture(Path.Combine(Out("series"), "frame-02.png"), 1024, 768, new Rectangle(16, 230, 1000, 300));
            Assert.Contains("\"frames\":3", File.ReadAllText(Out("trace.json")));
        }

        [Fact]
        public void RenderRefusesMissingOutputUnknownWindowsAndBadFixtures()
        {
            // Without --out the render is refused with code 2.
            Assert.Equal(2, Render("/render", "--window", "tasks").Code);
            ProgramRun unknown = Render("/render", "--out", Out("u.png"), "--window", "nonsense");
            Assert.Equal(2, unknown.Code);
            Assert.Contains("--window", unknown.Err);
            // Here the tool root variable is removed rather than set, so the fixture render is
            // refused and the error names the variable.
            ProgramRun noRoot = ProgramRun.Start(info => info.EnvironmentVariables.Remove("MEMGUARD_TOOL_ROOT"), 120000,
                "/render", "--fixture", FixtureFile, "--state-dir", Out("state"), "--out", Out("f.png"));
            Assert.Equal(2, noRoot.Code);
            Assert.Contains("MEMGUARD_TOOL_ROOT", noRoot.Err);
            File.WriteAllText(Out("v2.json"), "{\"schemaVersion\":2}");
            ProgramRun v2 = Render("/render", "--fixture", Out("v2.json"), "--state-dir", Out("state"), "--out", Out("f.png"));
            Assert.Equal(2, v2.Code);
            Assert.Contains("schemaVersion", v2.Err);
            Assert.False(File.Exists(Out("f.png")));
        }

        // ---- the rules the fixture screens rest on ----

        Fixture Load(string snapshotJson, string seriesJson = "[]")
        {
            // A random name inside the root, so each fixture is deleted along with it.
            string path = Out(Guid.NewGuid().ToString("N") + ".json");
            // Wraps the snapshot and series in schemaVersion 1 with a fixed clock of 09:00:00 UTC;
            // the series defaults to an empty array.
            File.WriteAllText(path, "{\"schemaVersion\":1,\"clockUtc\":\"2026-11-02T09:00:00Z\",\"snapshot\":" + snapshotJson +
                ",\"series\":" + seriesJson + "}");
            return Fixture.Load(path);
        }

        /// <summary>
        /// Warn at 85 %, critical at 92 %, clear below 80 %, samples every 2 s, and 10 minutes to
        /// clear.
        /// </summary>
        const string Thresholds = "\"thresholds\":{\"warnPct\":85,\"critPct\":92,\"clearPct\":80,\"sampleSeconds\":2,\"clearMinutes\":10}";

        [Fact]
        public void FixtureMemoryIsDerivedFromOneSnapshotAndCheckedForRangeAgeAndThresholds()
        {
            // 16 total and 4 available bytes give (16 − 4) / 16 = 75 % used, compared to 6
            // decimals; in these tests Frame(-1, 1) returns the base snapshot.
            DashboardSnapshot ok = Load("{\"memory\":{\"state\":\"valid\",\"totalBytes\":16,\"availBytes\":4," +
                "\"raw\":{\"state\":\"valid\",\"value\":87},\"smooth\":87,\"alarm\":{\"state\":\"valid\",\"value\":87,\"level\":\"warn\"}," + Thresholds + "}}").Frame(-1, 1);
            Assert.Equal(75, ok.Memory.UsedPct.Value, 6);
            Assert.Equal(MetricState.Valid, ok.Memory.CurrentCommit.State);
            Assert.True(ok.Memory.CommitAlarmKnown);
            Assert.Equal(Level.Warn, ok.Memory.CommitAlarm);

            // Available above total, a commit reading 9 s old, and a quoted threshold.
            DashboardSnapshot bad = Load("{\"memory\":{\"state\":\"valid\",\"totalBytes\":16,\"availBytes\":17," +
                "\"raw\":{\"state\":\"valid\",\"value\":87,\"ageSeconds\":9},\"smooth\":87,\"alarm\":{\"state\":\"valid\",\"value\":87,\"level\":\"warn\"}," +
                Thresholds.Replace("\"warnPct\":85", "\"warnPct\":\"85\"") + "}}").Frame(-1, 1);
            // 17 available bytes against 16 total is out of range, so UsedPct becomes Unavailable
            // with code ram-range.
            Assert.Equal(MetricState.Unavailable, bad.Memory.UsedPct.State);
            Assert.Equal("ram-range", bad.Memory.UsedPct.ErrorCode);
            // An ageSeconds of 9 on the commit reading makes it Stale rather than Valid.
            Assert.Equal(MetricState.Stale, bad.Memory.CurrentCommit.State);
            // The quoted "85" leaves the thresholds unknown, so the alarm is not taken as known
            // even though its JSON says warn.
            Assert.True(bad.Memory.FixtureThresholdsUnknown);
            Assert.False(bad.Memory.CommitAlarmKnown);

            // A commit reading of 101 % lies above 100 and makes the commit Unavailable.
            DashboardSnapshot outOfRange = Load("{\"memory\":{\"raw\":{\"state\":\"valid\",\"value\":101}}}").Frame(-1, 1);
            Assert.Equal(MetricState.Unavailable, outOfRange.Memory.CurrentCommit.State);
        }

        [Fact]
        public void FixtureSeriesFramesOverlayTheBaseSnapshotEveryOneAndAHalfSeconds()
        {
            Fixture fx = Load("{\"cpu\":{\"state\":\"valid\",\"value\":10},\"cpuName\":\"base\"}",
                "[{\"cpu\":{\"state\":\"valid\",\"value\":20}},{\"cpu\":{\"state\":\"stale\",\"value\":30}}]");
            // Frame(1, 3) lays series entry 1 (cpu 30, stale) over the base; cpuName is missing
            // from that entry, so the base's "base" stays.
            DashboardSnapshot first = fx.Frame(-1, 1), second = fx.Frame(1, 3);
            Assert.Equal(10, first.Cpu.Value);
            Assert.Equal(30, second.Cpu.Value);
            Assert.Equal(MetricState.Stale, second.Cpu.State);
            Assert.Equal("base", second.CpuName);
            // The observed time is 1.5 s after the fixture clock.
            Assert.Equal(new DateTime(2026, 11, 2, 9, 0, 1, 500, DateTimeKind.Utc), second.Cpu.ObservedUtc);
            Assert.Throws<InvalidDataException>(() =>
            {
                // A file with only a snapshot, and no schemaVersion or clockUtc, is refused when
                // it loads.
                File.WriteAllText(Out("none.json"), "{\"snapshot\":{}}");
                Fixture.Load(Out("none.json"));
            });
        }

        [Fact]
        public void FixtureCoolingWithNoAgeLoadsWithAnUnusableSampleTime()
        {
            // A cooling block with a temperature but no age still loads, and its sample time is
            // DateTime.MinValue.
            File.WriteAllText(Out("cooling.json"), "{\"schemaVersion\":1,\"clockUtc\":\"2026-11-02T09:00:00Z\",\"cooling\":{\"temp_c\":54}}");
            Assert.Equal(DateTime.MinValue, Fixture.Load(Out("cooling.json")).Details.Cooling.Sample.AtUtc);
        }

        [Fact]
        public void TheLanguageFollowsTheUiCultureAndBilingualTextsSplitAtTheSlash()
        {
            // The UI culture is saved and restored in finally, so later tests on this thread keep
            // their own culture.
            CultureInfo saved = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("ru-RU");
                Assert.False(UiText.English);
                // Under ru-RU, Pick returns the part before " / ".
                Assert.Equal("Память", UiText.Pick("Память / Memory"));
                Assert.Equal("Настройки", UiText.SectionTitle(SectionId.Settings));
                // en-US, de-DE and the invariant culture all choose English and the part after the
                // slash.
                foreach (string name in new[] { "en-US", "de-DE", "" })
                {
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(name);
                    Assert.True(UiText.English, name);
                    Assert.Equal("Memory", UiText.Pick("Память / Memory"));
                }
                // Text with no slash comes back whole.
                Assert.Equal("one text", UiText.Pick("one text"));
            }
            finally { Thread.CurrentThread.CurrentUICulture = saved; }
        }
    }
}
