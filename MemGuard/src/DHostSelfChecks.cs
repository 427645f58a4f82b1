/*
 * Runs the dashboard window's self-checks and reports each one to a caller-supplied callback as a
 * description plus a pass flag. Small builders (Reading, Ad, TooltipSnapshot) produce fixed
 * monitor readings, adapters and snapshots. The model checks feed these through DSnapshotBuilder
 * and DTiles and compare the tile text. The window checks build DHost instances across cultures,
 * scales, themes and modes, then inspect control bounds, accessible names and rendered pixels. Run
 * sets the UI culture to Russian for the whole pass, because most expected strings are Russian
 * literals, and restores the caller's culture at the end. Some checks write files under the
 * supplied directory or the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CynoRen.MemGuard {
    /// <summary>Самопроверки окна: шрифты, плитки и их подсказки, плановая очистка, дни использования,
    /// раскладка, содержимое разделов, отклик настроек и чужие строки обновлений.</summary>
    internal static class DHostSelfChecks {
        /// <summary>
        /// Builds a reading at time t with fixed values so the expected tile text can be worked out
        /// by hand: physical memory is (32 - 24) / 32 = 25% used, commit is 51.2 / 64 = 80%, and
        /// the system drive is 5.36870912e11 / 2^30 = 500 GiB total with 1.2884901888e11 / 2^30 =
        /// 120 GiB free.
        /// </summary>
        private static MonitorReading Reading(DateTime t, params GpuReading[] gpus) {
            MonitorReading r = new MonitorReading {
                Utc = t, CpuPct = 9d, CpuTempC = 55d, MemOk = true, InventoryKnown = true, InventoryOk = true,
                SystemRoot = "C:\\", SystemTotalBytes = 5.36870912e+11, SystemFreeBytes = 1.2884901888e+11
            };
            r.Mem = new Sample { TotalGiB = 32d, AvailGiB = 24d, Pct = 80d, CommitGiB = 51.2, LimitGiB = 64d, Utc = t };
            // Freshness is resumed 60 s before t and then each core key is marked ok at t, so
            // every core metric counts as just refreshed; sysdisk gets 10 as its second argument
            // and the others get 2.
            r.Fresh.Resume(t.AddSeconds(-60d));
            foreach (string key in new[] { "cpu", "cputemp", "mem", "sysdisk" })
                r.Fresh.Ok(key, key == "sysdisk" ? 10d : 2d, t);
            r.Gpus.AddRange(gpus);
            foreach (GpuReading g in gpus) {
                // Only adapters that report values get a "gpu:" + Key freshness entry, so a GPU
                // with no values stays without one.
                if (g.HasValues) r.Fresh.Ok("gpu:" + g.Key, 2d, t);
            }
            return r;
        }

        /// <summary>
        /// Builds an inventory adapter; Software is true exactly when the vendor is 0x1414, which
        /// is how DSnapshotBuilder.Order can tell which entry to drop.
        /// </summary>
        private static Dxgi.Adapter Ad(string luid, uint vendor, double dedicated, string name) {
            return new Dxgi.Adapter { Luid = luid, Vendor = vendor, DedicatedGiB = dedicated, Name = name, Software = vendor == 0x1414u };
        }

        /// <summary>
        /// Runs every check in a fixed order; dir is the writable root for the usage, state and
        /// image files, and cfg is passed to the snapshot builder. Fonts runs first and calls
        /// BrandFonts.Init before any window or rendering check.
        /// </summary>
        public static void Run(Action<string, bool> check, Config cfg, string dir) {
            // Several checks below set CurrentUICulture on each loop pass and do not restore it,
            // so this saved value is what the finally block puts back, even when a check throws.
            CultureInfo ui = Thread.CurrentThread.CurrentUICulture;
            try {
                // Russian is required because Model, Purge and the icon checks compare against
                // Russian literals such as "Нет данных".
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("ru-RU");
                Fonts(check);
                Model(check, cfg);
                TileTooltips(check);
                Purge(check);
                Usage(check, dir);
                Layout(check, cfg, dir);
                SectionContents(check);
                BatterySelfChecks.Run(check);
                PcSelfChecks.Run(check);
                CoolingSelfChecks.Run(check);
                StartupSelfChecks.Run(check);
                byte[] icon = SelfInstall.IconBytes();
                // The message appends the icon byte count, or "нет" when IconBytes returns null;
                // the check passes on any non-null result.
                check.Invoke("4538: иконка вшита ресурсом MemGuard.Icon.ico (заголовок ICO) — ярлык «Пуск» берёт её из Root\\memguard.ico · " + (icon == null ? "нет" : icon.Length + " Б"), icon != null);
                // A new GUID-named folder per run keeps repeated runs from seeing each other's
                // files.
                string tmp = Path.Combine(Path.GetTempPath(), "mg-icon-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tmp);
                bool atomic = false;
                try {
                    string first = SelfInstall.EnsureIconFile(tmp);
                    string second = SelfInstall.EnsureIconFile(tmp);
                    byte[] bytes = SelfInstall.IconBytes();
                    // The check passes only if both calls return the same path, the written bytes
                    // equal the embedded icon, and the folder holds exactly one file, so no
                    // temporary file is left behind by the write.
                    atomic = bytes != null && first != null && first == second && UpdateFiles.Equal(File.ReadAllBytes(first), bytes) && Directory.GetFiles(tmp).Length == 1;
                } finally {
                    // Only IOException is swallowed, so a locked file does not fail the run; any
                    // other exception from Delete still propagates.
                    try {
                        Directory.Delete(tmp, true);
                    } catch (IOException) {
                    }
                }
                check.Invoke("4538: Root\\memguard.ico пишется атомарно, повторный вызов ничего не меняет, временных файлов нет", atomic);
                string witnesses;
                // The out string is a short summary that is appended to the message whether the
                // check passes or fails.
                bool witnessesOk = LegacyLauncherWitnesses.SelfCheck(out witnesses);
                check.Invoke("4538: каталог свидетельств запускателя — 27 записей, каждая подписана ключом выпуска, первые семь неизменны · " + witnesses, witnessesOk);
                SettingSaveFeedback(check);
                ForeignUpdateLine(check);
            } finally {
                Thread.CurrentThread.CurrentUICulture = ui;
            }
        }

        /// <summary>
        /// For each language and each of six snapshot kinds, compares every tile's Accessible text
        /// line for line against the expected list joined with "\n". Both CurrentUICulture and
        /// CurrentCulture are switched, because the decimal separator (57,6 against 57.6) and the
        /// time string come from CurrentCulture; both are restored in finally.
        /// </summary>
        internal static void TileTooltips(Action<string, bool> check) {
            Thread thread = Thread.CurrentThread;
            CultureInfo ui = thread.CurrentUICulture;
            CultureInfo culture = thread.CurrentCulture;
            try {
                foreach (bool english in new[] { false, true }) {
                    CultureInfo lang = CultureInfo.GetCultureInfo(english ? "en-US" : "ru-RU");
                    thread.CurrentUICulture = lang;
                    thread.CurrentCulture = lang;
                    // tr picks the Russian or English form from the current pass, so one set of
                    // expectations serves both languages.
                    Func<string, string, string> tr = (ru, en) => english ? en : ru;
                    string click = tr("Нажмите, чтобы открыть показатели.", "Click to open the details.");
                    string normal = tr("Норма", "Normal");
                    string noData = tr("Нет данных", "No data");
                    string stale = tr("Данные устарели", "Data is out of date");
                    string[] names = english
                        ? new[] { "Processor", "Memory", "Graphics card", "Graphics card 2", "Temperature", "Drive" }
                        : new[] { "Процессор", "Память", "Видеокарта", "Видеокарта 2", "Температура", "Диск" };
                    foreach (string kind in new[] { "valid", "collecting", "unavailable", "stale", "partial", "partial-warning" }) {
                        // Only "stale" and "unavailable" map to their own states; "valid",
                        // "collecting" and both "partial" kinds all use Valid.
                        MetricState state = kind == "stale" ? MetricState.Stale : (kind == "unavailable" ? MetricState.Unavailable : MetricState.Valid);
                        // "collecting" passes a null snapshot, so its expectations describe the
                        // tiles before any data exists; that is also why observed falls back to an
                        // empty string.
                        DashboardSnapshot snap = kind == "collecting" ? null : TooltipSnapshot(state);
                        // TooltipSnapshot sets CommitAlarmKnown to true for Valid, so both partial
                        // kinds turn it off here to reach the "some data is unavailable" text.
                        if (kind.StartsWith("partial", StringComparison.Ordinal)) snap.Memory.CommitAlarmKnown = false;
                        if (kind == "partial-warning") {
                            // With 6.8719476736e9 bytes (6.4 GiB) available out of 64 GiB, used
                            // memory is 57.6 GiB, which is the "57,6 из 64 ГБ" line expected below
                            // alongside the 90% warning.
                            snap.Memory.UsedPct.Value = 90d;
                            snap.Memory.AvailBytes = 6.8719476736e+09;
                        }
                        DTile[] tiles = DTiles.From(snap);
                        // The observation time is shown in local time as HH:mm:ss in the current
                        // culture, and only the stale expectations use it.
                        string observed = snap != null ? snap.ObservedUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.CurrentCulture) : "";
                        // Indices follow the names array: 0 CPU, 1 memory, 2 and 3 the two
                        // graphics cards, 4 temperature, 5 drive.
                        string[][] expected = new string[6][];
                        if (kind == "collecting") {
                            for (int p = 0; p < 6; p++) {
                                // While collecting, the two graphics slots say they are checking
                                // graphics cards and every other tile says only "checking".
                                string checking = p == 2 || p == 3 ? tr("Проверяем видеокарты", "Checking graphics cards") : tr("Проверяем", "Checking");
                                expected[p] = new[] { names[p], "—", checking, click };
                            }
                            // The memory tile is overwritten after the loop because, while
                            // collecting, it carries an extra no-data line that the loop does not
                            // produce.
                            expected[1] = new[] { names[1], "—", tr("Проверяем", "Checking"), noData, click };
                        } else if (kind == "unavailable") {
                            expected[0] = new[] { names[0], "—", noData, "Test CPU", click };
                            expected[1] = new[] { names[1], "—", noData, click };
                            expected[2] = new[] { names[2], "—", noData, "Test GPU 1", click };
                            expected[3] = new[] { names[3], "—", noData, "Test GPU 2", click };
                            expected[4] = new[] { names[4], "—", noData, tr("Датчик температуры недоступен", "Temperature sensor unavailable"), click };
                            expected[5] = new[] { names[5], "—", noData, click };
                        } else if (kind == "stale") {
                            // Stale tiles keep their last number, show the stale state, and add
                            // the observation time; the temperature tile joins its source and time
                            // on one line with " · ".
                            expected[0] = new[] { names[0], "27%", stale, observed, click };
                            expected[1] = new[] { names[1], "25%", stale, observed, tr("Физическая память: нет данных", "Physical memory: no data"), click };
                            expected[2] = new[] { names[2], "31%", stale, observed, click };
                            expected[3] = new[] { names[3], "0%", stale, observed, click };
                            expected[4] = new[] { names[4], "55\u00A0°C", stale, tr("Процессор", "Processor") + " · " + observed, click };
                            expected[5] = new[] { names[5], "153\u00A0" + tr("ГБ", "GB"), stale, observed, click };
                        } else {
                            // Worked values from TooltipSnapshot: memory is 64 GiB total with 48
                            // GiB available, so 16 of 64 are in use; the drive is
                            // 1.023275958272e12 / 2^30 = 953 GiB with 153 GiB free, and 153 / 953
                            // gives 16% free.
                            expected[0] = new[] { names[0], "27%", normal, "Test CPU", click };
                            expected[1] = new[] { names[1], "25%", normal, tr("16 из 64\u00A0ГБ", "16 of 64\u00A0GB"), click };
                            expected[2] = new[] { names[2], "31%", normal, "Test GPU 1", click };
                            // A second card at exactly 0% carries the extra "resting" line; the
                            // first card at 31% does not.
                            expected[3] = new[] { names[3], "0%", normal, "Test GPU 2", tr("Отдыхает", "Resting"), click };
                            expected[4] = new[] { names[4], "55\u00A0°C", normal, tr("Процессор", "Processor"), click };
                            expected[5] = new[] { names[5], "153\u00A0" + tr("ГБ", "GB"), normal, tr("свободно из 953", "free of 953"), tr("Свободно 16%", "16% free"), click };
                            if (kind == "partial") {
                                expected[1] = new[] { names[1], "25%", tr("Часть данных недоступна", "Some data is unavailable"), tr("16 из 64\u00A0ГБ", "16 of 64\u00A0GB"), click };
                            }
                            if (kind == "partial-warning") {
                                expected[1] = new[] {
                                    names[1], "90%", tr("Внимание", "Attention"), tr("57,6 из 64\u00A0ГБ", "57.6 of 64\u00A0GB"),
                                    tr("Занята физическая память 90%", "Physical memory in use 90%"), tr("Часть данных недоступна", "Some data is unavailable"), click
                                };
                            }
                        }
                        // Equality is exact, so an extra, missing or reordered line fails that
                        // tile; the tile Id in the message identifies which one failed.
                        for (int q = 0; q < 6; q++) {
                            check.Invoke("0.9.4 V3 " + (english ? "EN" : "RU") + " " + kind + " " + tiles[q].Id + ": exact visible lines, values and one action",
                                tiles[q].Accessible == string.Join("\n", expected[q]));
                        }
                    }
                }
            } finally {
                thread.CurrentUICulture = ui;
                thread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Builds one snapshot in which CPU, temperature, memory, both GPU loads and the drive all
        /// share the given state and observation time. CommitSignal is always Valid, and
        /// CommitAlarmKnown is true only for Valid and Stale. The two GPU metrics are set as slots
        /// and also added to the Gpus list.
        /// </summary>
        private static DashboardSnapshot TooltipSnapshot(MetricState state) {
            DateTime at = new DateTime(2026, 11, 4, 6, 0, 0, DateTimeKind.Utc);
            DashboardSnapshot snap = new DashboardSnapshot(0L, 0L, at, 0L) { CpuName = "Test CPU", Inventory = InventoryState.Valid };
            snap.Cpu = new MetricValue { State = state, Value = 27d, ObservedUtc = at };
            snap.CpuTemperature = new MetricValue { State = state, Value = 55d, ObservedUtc = at };
            snap.Memory.TotalBytes = 6.8719476736e+10;
            snap.Memory.AvailBytes = 5.1539607552e+10;
            snap.Memory.UsedPct = new MetricValue { State = state, Value = 25d, ObservedUtc = at };
            snap.Memory.CommitAlarmKnown = state == MetricState.Valid || state == MetricState.Stale;
            snap.Memory.CommitSignal = new MetricValue { State = MetricState.Valid, Value = 20d, ObservedUtc = at };
            snap.Memory.CommitAlarm = Level.Normal;
            snap.Gpu1 = new GpuMetric { AdapterKey = "test-1", DisplayName = "Test GPU 1", Load = new MetricValue { State = state, Value = 31d, ObservedUtc = at } };
            snap.Gpu2 = new GpuMetric { AdapterKey = "test-2", DisplayName = "Test GPU 2", Load = new MetricValue { State = state, Value = 0d, ObservedUtc = at } };
            snap.Gpus.Add(snap.Gpu1);
            snap.Gpus.Add(snap.Gpu2);
            snap.SystemDisk = new DiskMetric { State = state, TotalBytes = 1.023275958272e+12, FreeBytes = 1.64282499072e+11, ObservedUtc = at };
            return snap;
        }

        /// <summary>
        /// Checks the Settings and Updates bodies at 2 cultures × 6 scales × 2 themes × 2 modes × 2
        /// sections, which gives 96 results. Each result requires every child control to lie inside
        /// the body, no two children to overlap, every wrapped label to be tall enough for its
        /// measured text, and the rewards strip to be hidden.
        /// </summary>
        private static void SectionContents(Action<string, bool> check) {
            foreach (string culture in new[] { "ru-RU", "en-US" }) {
                foreach (float scale in new[] { 1f, 1.25f, 1.5f, 1.75f, 2f, 2.5f }) {
                    foreach (bool dark in new[] { false, true }) {
                        Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(culture);
                        // The window size follows the scale from a 520×640 base; at 1.75 it is
                        // Math.Round(910) × Math.Round(1120).
                        using (DHost host = new DHost(Theme.Make(dark), scale, new FixtureActions()) { Size = new Size((int)Math.Round(520f * scale), (int)Math.Round(640f * scale)) }) {
                            // CreateControl creates the handles before any section is opened, so
                            // the bounds read below come from a created window.
                            host.CreateControl();
                            foreach (bool simple in new[] { true, false }) {
                                foreach (SectionId section in new[] { SectionId.Settings, SectionId.Updates }) {
                                    host.Simple = simple;
                                    host.OpenSection(section, "selftest:section-content");
                                    // Find searches all descendants, and Single throws when the
                                    // name is missing or appears twice, which aborts the run
                                    // instead of reporting false.
                                    Control body = host.Controls.Find(section == SectionId.Settings ? "body-settings" : "body-updates", true).Single();
                                    Control[] children = body.Controls.Cast<Control>().ToArray();
                                    bool inside = children.All(c => body.ClientRectangle.Contains(c.Bounds));
                                    // Pairwise test; Rectangle.IntersectsWith uses strict
                                    // comparisons, so controls that only share an edge do not
                                    // count as overlapping.
                                    bool overlap = children.Any(a => children.Any(b => a != b && a.Bounds.IntersectsWith(b.Bounds)));
                                    Control rewards = host.Controls.Find("rewards-strip", true).Single();
                                    bool fullText;
                                    using (Graphics g = DHost.Measure()) {
                                        // Width is clamped to at least 1 so a collapsed label is
                                        // still measured; the extra pixel allows for rounding
                                        // between measured and laid-out height.
                                        fullText = children.OfType<DLabel>().Where(l => l.Wrap).All(l => l.Height + 1 >= l.TextHeight(g, Math.Max(1, l.Width)));
                                    }
                                    check.Invoke("0.10 F2/F3: " + culture + " scale=" + scale.ToString(CultureInfo.InvariantCulture) + " dark=" + dark + " simple=" + simple + " " + section + " full text/controls, no overlap, rewards absent",
                                        inside && !overlap && fullText && !rewards.Visible);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a long update line of twelve repeats of a Latin word, a CJK character and a
        /// supplementary-plane code point, then " END". Across 2 cultures × 6 scales × 2 themes × 2
        /// modes (48 results), it expects the state label to be marked Foreign, the brand fonts to
        /// report at least one unsupported run, the drawn text to stay within the label's height,
        /// and the label to stay inside the body.
        /// </summary>
        private static void ForeignUpdateLine(Action<string, bool> check) {
            string line = string.Join(" ", Enumerable.Repeat("Update 中 " + char.ConvertFromUtf32(0xF0000), 12)) + " END";
            foreach (string culture in new[] { "ru-RU", "en-US" }) {
                foreach (float scale in new[] { 1f, 1.25f, 1.5f, 1.75f, 2f, 2.5f }) {
                    foreach (bool dark in new[] { false, true }) {
                        foreach (bool simple in new[] { true, false }) {
                            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(culture);
                            using (DHost host = new DHost(Theme.Make(dark), scale, new FixtureActions()) { Size = new Size((int)Math.Round(520f * scale), (int)Math.Round(640f * scale)), Simple = simple }) {
                                host.CreateControl();
                                host.ApplyDetails(new DHostDetails { UpdateLine = line });
                                host.OpenSection(SectionId.Updates, "selftest:foreign-update");
                                Control body = host.Controls.Find("body-updates", true).Single();
                                DLabel state = (DLabel)host.Controls.Find("updates-state", true).Single();
                                bool spills = false;
                                // The canvas is the label's width and its height plus
                                // host.D(640f), so text that would overflow the label lands in the
                                // extra band below it.
                                using (Bitmap canvas = new Bitmap(state.Width, state.Height + host.D(640f), PixelFormat.Format32bppArgb)) {
                                    using (Graphics g = Graphics.FromImage(canvas))
                                    using (StringFormat format = new StringFormat(StringFormat.GenericTypographic) { Trimming = StringTrimming.EllipsisWord }) {
                                        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                                        // The canvas starts as the card colour, so any pixel below
                                        // the label's height that differs from it means text
                                        // spilled.
                                        g.Clear(host.Th.Card);
                                        TilePainter.Text(g, state.Text, state.FontOf(host.Fk), state.ColorOf(host.Th), new RectangleF(0f, 0f, canvas.Width, canvas.Height), format, true, state.Name, host.Th.Muted);
                                    }
                                    // Each 32bpp ARGB pixel is one int; Stride is in bytes, so
                                    // dividing by 4 gives the row length in ints, and indexing by
                                    // it stays correct even if rows are padded.
                                    BitmapData data = canvas.LockBits(new Rectangle(0, 0, canvas.Width, canvas.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                                    try {
                                        int stride = data.Stride / 4;
                                        int[] pixels = new int[stride * canvas.Height];
                                        Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                                        int card = host.Th.Card.ToArgb();
                                        // Scanning starts at the first row below the label's
                                        // height; the inner break and the !spills test in the
                                        // outer condition stop at the first differing pixel.
                                        for (int y = state.Height; y < canvas.Height && !spills; y++) {
                                            for (int x = 0; x < canvas.Width; x++) {
                                                if (pixels[y * stride + x] != card) {
                                                    spills = true;
                                                    break;
                                                }
                                            }
                                        }
                                    } finally {
                                        // UnlockBits runs in finally, so the bitmap is released
                                        // even if the copy throws.
                                        canvas.UnlockBits(data);
                                    }
                                }
                                bool unsupported = BrandFonts.Runs(line, "selftest:updates-state").Any(r => r.Unsupported);
                                check.Invoke("0.9.3 updates-state: foreign runs fully visible " + culture + " scale=" + scale.ToString(CultureInfo.InvariantCulture) + " dark=" + dark + " simple=" + simple,
                                    state.Foreign && unsupported && !spills && body.ClientRectangle.Contains(state.Bounds));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each of the two setting buttons at every culture, scale and theme, the first click
        /// must show a save error that fits its label and lies inside the body. The second click,
        /// made after Succeeds is set to true, must clear the text and collapse the label to zero
        /// height. A new SettingResultActions per pass makes each first click start with Succeeds
        /// false.
        /// </summary>
        private static void SettingSaveFeedback(Action<string, bool> check) {
            foreach (string culture in new[] { "ru-RU", "en-US" }) {
                foreach (float scale in new[] { 1f, 1.25f, 1.5f, 1.75f, 2f, 2.5f }) {
                    foreach (bool dark in new[] { false, true }) {
                        foreach (string id in new[] { "settings-theme-dark", "settings-mini" }) {
                            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(culture);
                            SettingResultActions actions = new SettingResultActions();
                            using (DHost host = new DHost(Theme.Make(dark), scale, actions) { Size = new Size((int)Math.Round(520f * scale), (int)Math.Round(640f * scale)) }) {
                                host.CreateControl();
                                host.OpenSection(SectionId.Settings, "selftest:settings-feedback");
                                Control body = host.Controls.Find("body-settings", true).Single();
                                DLabel error = (DLabel)host.Controls.Find("settings-error", true).Single();
                                Control button = host.Controls.Find(id, true).Single();
                                // OnClick is protected on Control, so it is invoked through
                                // reflection to run the button's click handling without
                                // synthesized input.
                                MethodInfo click = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
                                click.Invoke(button, new object[] { EventArgs.Empty });
                                bool fits;
                                using (Graphics g = DHost.Measure()) {
                                    // The width limit makes MeasureString wrap, so the height
                                    // compared here is the wrapped height, with one pixel of
                                    // tolerance.
                                    SizeF size = g.MeasureString(error.Text, error.FontOf(host.Fk), error.Width, StringFormat.GenericTypographic);
                                    fits = error.Height + 1 >= size.Height;
                                }
                                string tag = culture + " scale=" + scale.ToString(CultureInfo.InvariantCulture) + " dark=" + dark + " " + id;
                                check.Invoke("0.9.3 F3: SaveFailed immediately visible " + tag, error.Text.Length > 0 && fits && body.ClientRectangle.Contains(error.Bounds));
                                actions.Succeeds = true;
                                click.Invoke(button, new object[] { EventArgs.Empty });
                                check.Invoke("0.9.3 F3: success immediately clears error " + tag, error.Text.Length == 0 && error.Height == 0);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expects four embedded font resources, at least three GDI registrations, a regular family
        /// with bold and a separate SemiBold family with a regular style, glyph coverage for
        /// Cyrillic, ASCII and the listed symbols but not CJK, and role fonts taken from those
        /// families. The fallback check needs a trace entry with the "selftest:cjk|cmap-miss|中|"
        /// prefix and accepts a null face but not an empty one.
        /// </summary>
        private static void Fonts(Action<string, bool> check) {
            BrandFonts.Init();
            check.Invoke("0.9.1 M2: четыре ресурса Brygada/OFL в exe, SHA совпали, частная регистрация GDI и GDI+",
                BrandFonts.Ready && BrandFonts.Resources.Count == 4 && BrandFonts.GdiFontsAdded >= 3u);
            check.Invoke("0.9.1 A8: семейства «Brygada 1918» (Regular/Bold) и «Brygada 1918 SemiBold» (600 как Regular), без слитного имени",
                BrandFonts.Ready && BrandFonts.Regular.Name == "Brygada 1918" && BrandFonts.Regular.IsStyleAvailable(FontStyle.Bold) &&
                BrandFonts.SemiBold.Name == "Brygada 1918 SemiBold" && BrandFonts.SemiBold.IsStyleAvailable(FontStyle.Regular));
            check.Invoke("0.9.1 M2: cmap покрывает русские буквы, ASCII и нужные знаки; 中 — нет (нужен явный запасной путь)",
                BrandFonts.Covers("ЁёАаЯяЖжЩщЪъЭэ ABCxyz0123456789%°—·…«»") && !BrandFonts.Covers("Программа 中"));
            using (FontKit kit = new FontKit(1f)) {
                check.Invoke("0.9.1 A4: роли собраны из коллекции процесса, SemiBold — стиль Regular (не синтетический Bold)",
                    kit.Brand && kit.Section.FontFamily.Name == "Brygada 1918 SemiBold" && kit.Section.Style == FontStyle.Regular &&
                    kit.Title.Style == FontStyle.Bold && kit.Title.FontFamily.Name == "Brygada 1918");
            }
            string face = BrandFonts.FallbackFace("selftest:cjk", "Программа 中");
            check.Invoke("0.9.1 D10 foreign_name_cjk: запасная гарнитура только для чужого имени, с отметкой в trace",
                BrandFonts.Fallbacks.Any(f => f.StartsWith("selftest:cjk|cmap-miss|中|", StringComparison.Ordinal)) && (face == null || face.Length > 0));
        }

        /// <summary>
        /// Feeds fixed readings through DSnapshotBuilder and DTiles and checks the tile text for
        /// each case: two GPUs, an unmeasured GPU, stale loads, a single GPU, unknown or failed
        /// inventory, adapter ordering, a missing temperature, drive and RAM edge cases, GiB
        /// formatting, and reading clones. Cases that must not share slot state get their own
        /// builder.
        /// </summary>
        private static void Model(Action<string, bool> check, Config cfg) {
            DateTime t0 = new DateTime(2026, 11, 2, 9, 0, 0, DateTimeKind.Utc);
            DSnapshotBuilder builder = new DSnapshotBuilder();
            GpuReading intel = new GpuReading { Key = "dx:luid_a", Luid = "luid_a", Name = "Intel(R) Iris(R) Xe Graphics", LoadPct = 0d, LoadMeasured = true, SharedMemory = true };
            GpuReading nvidia = new GpuReading { Key = "nv:0", Luid = "luid_b", Name = "NVIDIA GeForce RTX 3060 Laptop GPU", Nvidia = true, LoadPct = 0.4, LoadMeasured = true, TempC = 54d };
            // The inventory lists luid_b before luid_a, so the slot check below shows that the
            // order comes from the builder and not from the inventory list.
            MonitorReading normal = Reading(t0, intel, nvidia);
            normal.Inventory.Add(Ad("luid_b", 0x10DEu, 6d, "NVIDIA GeForce RTX 3060 Laptop GPU"));
            normal.Inventory.Add(Ad("luid_a", 0x8086u, 0.1, "Intel(R) Iris(R) Xe Graphics"));
            DashboardSnapshot snap = builder.Build(cfg, normal, null, t0, 0L);
            DTile[] tiles = DTiles.From(snap);
            // The tile shows 25% from physical RAM, while CommitPct must be the 80% derived from
            // 51.2 / 64 and appears only in the details.
            check.Invoke("0.9.1 physical-vs-commit: плитка «Память» 25% по физической RAM, commit 80% только в подробностях",
                tiles[1].Number == "25%" && Math.Abs(snap.Memory.CommitPct - 80d) < 1e-09 && tiles[1].Caption == "Память");
            // Loads of 0 and 0.4 should read "Отдыхает" and "Меньше 1%" respectively, and the
            // vendor strings fix which adapter sits in slot 1.
            check.Invoke("0.9.1 normal-two-gpu: Intel и NVIDIA обе, встроенная первой; 0 — «Отдыхает», 0,4 — «Меньше 1%»",
                snap.Gpu1 != null && snap.Gpu1.Vendor == "Intel" && snap.Gpu2 != null && snap.Gpu2.Vendor == "NVIDIA" &&
                tiles[2].Number == "0%" && tiles[2].Reason == "Отдыхает" && tiles[3].Text == "Меньше 1%");

            // A separate builder keeps slot assignments from the first case out of this one; the
            // second adapter has a temperature but no measured load.
            DSnapshotBuilder missingBuilder = new DSnapshotBuilder();
            GpuReading unmeasured = new GpuReading { Key = "dx:luid_b", Luid = "luid_b", Name = "NVIDIA", Nvidia = true, LoadPct = 0d, LoadMeasured = false, TempC = 50d };
            MonitorReading missing = Reading(t0, intel, unmeasured);
            missing.Inventory.AddRange(normal.Inventory);
            DashboardSnapshot missingSnap = missingBuilder.Build(cfg, missing, null, t0.AddSeconds(10d), 0L);
            DTile[] missingTiles = DTiles.From(missingSnap);
            check.Invoke("0.9.1 gpu-load-missing: непокрытый LUID — «Нет данных», не «Отдыхает»; температура отдельно",
                missingTiles[3].Text == "Нет данных" && missingSnap.Gpu2.Temperature.HasNumber);

            // Reuses the first builder 20 s later with both loads unmeasured and NaN. The second
            // slot is expected to keep its earlier number ("0%" from 0.4), show the stale text,
            // carry the earlier observation time, and have a neutral severity of -1.
            MonitorReading staleReading = Reading(t0.AddSeconds(20d),
                new GpuReading { Key = "dx:luid_a", Luid = "luid_a", LoadMeasured = false, LoadPct = double.NaN },
                new GpuReading { Key = "nv:0", Luid = "luid_b", Nvidia = true, LoadMeasured = false, LoadPct = double.NaN }).With(normal.Inventory);
            DashboardSnapshot staleSnap = builder.Build(cfg, staleReading, null, t0.AddSeconds(20d), 0L);
            DTile[] staleTiles = DTiles.From(staleSnap);
            check.Invoke("0.9.1 gpu-stale: устаревшее значение — прежнее число и «Данные устарели», без зелёного покоя",
                staleTiles[3].Number == "0%" && staleTiles[3].Stale && staleTiles[3].StateText == "Данные устарели" &&
                staleTiles[3].ObservedUtc == staleSnap.Gpu2.Load.ObservedUtc && staleTiles[3].Sev == -1);
            // After two builds on the same builder, exactly one slot assignment is expected, and
            // the slot keys are the LUIDs rather than the reading keys ("nv:0" becomes "luid_b").
            check.Invoke("0.9.1 M6: слоты назначены один раз, порядок не меняется на каждом такте",
                builder.SlotAssignments == 1 && staleSnap.Gpu1.AdapterKey == "luid_a" && staleSnap.Gpu2.AdapterKey == "luid_b");

            // Three fresh builders cover one card, inventory not yet known (InventoryKnown false)
            // and inventory failed (InventoryOk false); each expects its own text on the graphics
            // tiles.
            MonitorReading single = Reading(t0, intel);
            single.Inventory.Add(Ad("luid_a", 0x8086u, 0.1, "Intel"));
            DTile[] singleTiles = DTiles.From(new DSnapshotBuilder().Build(cfg, single, null, t0, 0L));
            MonitorReading cold = Reading(t0);
            cold.InventoryKnown = false;
            DTile[] coldTiles = DTiles.From(new DSnapshotBuilder().Build(cfg, cold, null, t0, 0L));
            MonitorReading failed = Reading(t0);
            failed.InventoryOk = false;
            DTile[] failedTiles = DTiles.From(new DSnapshotBuilder().Build(cfg, failed, null, t0, 0L));
            check.Invoke("0.9.1 single-gpu / inventory: одна карта — «Вторая видеокарта не обнаружена»; холодный старт — «Проверяем видеокарты»; сбой состава — «Не удалось получить список видеокарт»",
                singleTiles[3].Text == "Вторая видеокарта не обнаружена" && coldTiles[2].Text == "Проверяем видеокарты" &&
                coldTiles[3].Text == "Проверяем видеокарты" && failedTiles[3].Text == "Не удалось получить список видеокарт");

            // luid_a is expected first, then luid_c and luid_z in LUID order, even though luid_z
            // has more dedicated memory; luid_s, which Ad marks Software, is expected to be
            // dropped.
            List<Dxgi.Adapter> ordered = DSnapshotBuilder.Order(new[] {
                Ad("luid_z", 0x10DEu, 8d, "B"), Ad("luid_c", 0x1002u, 4d, "A"), Ad("luid_a", 0x8086u, 0.1, "I"), Ad("luid_s", 0x1414u, 0d, "Basic Render") });
            check.Invoke("0.9.1 >2 GPU: порядок встроенная → дискретные по ключу, программный адаптер исключён",
                string.Join(",", ordered.Select(a => a.Luid)) == "luid_a,luid_c,luid_z");

            // Temperature is NaN with a note, and the custom freshness leaves out "cputemp", so
            // the tile must show no data with the sensor text at neutral severity.
            MonitorReading noTemp = Reading(t0, intel);
            noTemp.CpuTempC = double.NaN;
            noTemp.CpuTempNote = "Температура: датчик Windows не сообщает";
            noTemp.Inventory.Add(Ad("luid_a", 0x8086u, 0.1, "Intel"));
            Freshness fresh = new Freshness();
            fresh.Resume(t0.AddSeconds(-60d));
            foreach (string key in new[] { "cpu", "mem", "sysdisk" }) fresh.Ok(key, 2d, t0);
            noTemp.Fresh = fresh;
            DTile temp = DTiles.From(new DSnapshotBuilder().Build(cfg, noTemp, null, t0, 0L))[4];
            check.Invoke("0.9.1 no-temperature: «Нет данных» и «Датчик температуры недоступен», нейтрально",
                temp.Text == "Нет данных" && temp.Sub == "Датчик температуры недоступен" && temp.Sev == -1);

            // Zero free bytes with a known total must show a real "0 ГБ". A freshness record
            // without "sysdisk" must show no data instead of zero.
            MonitorReading fullDisk = Reading(t0);
            fullDisk.SystemFreeBytes = 0d;
            DTile zeroDisk = DTiles.From(new DSnapshotBuilder().Build(cfg, fullDisk, null, t0, 0L))[5];
            MonitorReading silentDisk = Reading(t0);
            silentDisk.Fresh = new Freshness();
            silentDisk.Fresh.Resume(t0.AddSeconds(-60d));
            silentDisk.Fresh.Ok("cpu", 2d, t0);
            silentDisk.Fresh.Ok("mem", 2d, t0);
            DTile noDisk = DTiles.From(new DSnapshotBuilder().Build(cfg, silentDisk, null, t0, 0L))[5];
            check.Invoke("0.9.1 диск: настоящий 0 при известном объёме; отсутствие ответа не становится нулём",
                zeroDisk.Number == "0\u00A0ГБ" && noDisk.Text == "Нет данных");
            // With 2^30 as the divisor, 1073741824 bytes shows as "1", 1610612736 as "1,5" (comma
            // from the Russian culture), and 549755813888 as "512 ГБ".
            check.Invoke("0.9.1 M3: одна единица ГБ и делитель 1 073 741 824",
                Units.Number(1.073741824e+09) == "1" && Units.Number(1.610612736e+09) == "1,5" &&
                Units.WithUnit(5.49755813888e+11) == "512\u00A0ГБ" && Units.Tip.Contains("1 073 741 824"));

            // A sample with zero total memory must give a dash, neutral severity and the no-data
            // state, not 0%.
            MonitorReading noRam = Reading(t0);
            noRam.Mem = new Sample { TotalGiB = 0d, AvailGiB = 0d, Utc = t0 };
            DTile ram = DTiles.From(new DSnapshotBuilder().Build(cfg, noRam, null, t0, 0L))[1];
            check.Invoke("0.9.1 RAM: TotalPhys ≤ 0 — «Нет данных», не 0%",
                ram.Number == "—" && ram.NumberSev == -1 && ram.StateText == "Нет данных");

            // Clone is taken before live is changed; the check passes only if the copy keeps CPU
            // 9, GPU load 0 and a cpu freshness time of t0 after the original's CPU, GPU list item
            // and freshness are all modified.
            MonitorReading live = Reading(t0, intel);
            MonitorReading published = live.Clone();
            live.CpuPct = 99d;
            live.Gpus[0].LoadPct = 77d;
            live.Fresh.Ok("cpu", 2d, t0.AddSeconds(30d));
            check.Invoke("0.9.1 B1: опубликованная копия не меняется вместе с объектом чтения",
                published.CpuPct == 9d && published.Gpus[0].LoadPct == 0d && published.Fresh.LastOk("cpu") == t0);
        }

        /// <summary>
        /// Adds the inventory to the same reading and returns it, so a reading can be built and
        /// filled in one expression.
        /// </summary>
        private static MonitorReading With(this MonitorReading m, List<Dxgi.Adapter> inv) {
            m.Inventory.AddRange(inv);
            return m;
        }

        /// <summary>
        /// Parses status JSON against a fixed "now". A check two minutes earlier with enabled true
        /// should read as scheduled; enabled false should read as off; sixteen minutes earlier as
        /// stale; five minutes in the future as unknown; truncated JSON and a non-date value as
        /// read errors; and a path under a random, absent folder as no data.
        /// </summary>
        private static void Purge(Action<string, bool> check) {
            DateTime now = new DateTime(2026, 11, 2, 9, 0, 0, DateTimeKind.Utc);
            PurgeStatus running = PurgeStatus.Parse("{\n  \"checked_utc\": \"2026-11-02T08:58:00Z\",\n  \"enabled\": true,\n  \"last_purge_utc\": null\n}", now);
            PurgeStatus off = PurgeStatus.Parse("{\"checked_utc\":\"2026-11-02T08:58:00Z\",\"enabled\":false}", now);
            PurgeStatus old = PurgeStatus.Parse("{\"checked_utc\":\"2026-11-02T08:44:00Z\",\"enabled\":true}", now);
            PurgeStatus future = PurgeStatus.Parse("{\"checked_utc\":\"2026-11-02T09:05:00Z\",\"enabled\":true}", now);
            PurgeStatus broken = PurgeStatus.Parse("{\"checked_utc\":", now);
            PurgeStatus badDate = PurgeStatus.Parse("{\"checked_utc\":\"вчера\",\"enabled\":true}", now);
            PurgeStatus noFile = PurgeStatus.Read(Path.Combine(Path.GetTempPath(), "memguard-no-such-" + Guid.NewGuid().ToString("N"), "purge-state.json"), now);
            check.Invoke("0.9.1 B11 purge: «работает по расписанию» только при enabled и свежей проверке; выкл/старо/будущее/битое/нет файла — честные состояния без установщика",
                running.State == PurgeView.Scheduled && off.State == PurgeView.Off && old.State == PurgeView.Stale && future.State == PurgeView.Unknown &&
                broken.State == PurgeView.ReadError && badDate.State == PurgeView.ReadError && noFile.State == PurgeView.NoData &&
                running.Text() == "Очистка кэша Windows: работает по расписанию" && noFile.Text() == "Нет данных о плановой очистке");
        }

        /// <summary>
        /// Records days of use in a usage folder and checks how days are counted, persisted,
        /// recovered and protected. The first observation and the ones two minutes and three days
        /// later must return true, while the one 30 s after the first must return false, leaving 3
        /// days. An observation five days earlier still adds a fourth day and sets the ClockBack
        /// state.
        /// </summary>
        private static void Usage(Action<string, bool> check, string dir) {
            string usageDir = Path.Combine(dir, "usage");
            Directory.CreateDirectory(usageDir);
            DateTime t0 = new DateTime(2026, 11, 2, 23, 59, 0, DateTimeKind.Utc);
            UsageDays days = new UsageDays(usageDir, "00000000-0000-0000-0000-000000000000", "0.9.1-selftest");
            days.Load();
            bool first = days.Observe(t0);
            bool sameDay = days.Observe(t0.AddSeconds(30d));
            bool afterMidnight = days.Observe(t0.AddMinutes(2d));
            bool afterGap = days.Observe(t0.AddDays(3d));
            int count = days.Count;
            days.Observe(t0.AddDays(-5d));
            check.Invoke("0.9.1 local days: день пишется один раз, полночь — новый день, пропуск не достраивается, часы назад — история цела",
                first && !sameDay && afterMidnight && afterGap && count == 3 && days.Count == 4 && days.State == UsageDays.Health.ClockBack);

            // A fresh instance with a different version string must load the same four days with
            // an Ok state.
            UsageDays reread = new UsageDays(usageDir, "00000000-0000-0000-0000-000000000000", "0.9.1");
            reread.Load();
            check.Invoke("0.9.1 local days: перечитанный файл — та же история (атомарная замена, без reset)",
                reread.Count == 4 && reread.State == UsageDays.Health.Ok);

            UsageDays failing = new UsageDays(usageDir, "00000000-0000-0000-0000-000000000000", "0.9.1");
            failing.Load();
            // FailWrite always returning true makes every save fail; Observe must return false and
            // the day must not be counted in memory, so Count stays 4.
            failing.FailWrite = p => true;
            bool written = failing.Observe(t0.AddDays(10d));
            check.Invoke("0.9.1 local days: ошибка записи — видимое состояние, память не выдаётся за диск",
                !written && failing.State == UsageDays.Health.SaveError && failing.Count == 4);

            // The main file is overwritten with broken JSON, and loading must fall back to the
            // last good copy with at least three days.
            File.WriteAllText(Path.Combine(usageDir, "usage-days.v1.json"), "{broken", new UTF8Encoding(false));
            UsageDays recovered = new UsageDays(usageDir, "00000000-0000-0000-0000-000000000000", "0.9.1");
            recovered.Load();
            check.Invoke("0.9.1 usage-recovery: повреждённый основной файл — история из последней корректной копии",
                recovered.State == UsageDays.Health.Recovered && recovered.Count >= 3);

            string futureDir = Path.Combine(dir, "usage-future");
            Directory.CreateDirectory(futureDir);
            // A file declaring schema version 2 must load as read-only, and Observe must leave its
            // text byte-for-byte unchanged.
            string futureJson = "{\"schemaVersion\":2,\"observedDays\":[\"2026-10-01\"]}";
            File.WriteAllText(Path.Combine(futureDir, "usage-days.v1.json"), futureJson, new UTF8Encoding(false));
            UsageDays future = new UsageDays(futureDir, "00000000-0000-0000-0000-000000000000", "0.9.1");
            future.Load();
            future.Observe(t0);
            check.Invoke("0.9.1 local days: неизвестная схема — чтение без перезаписи",
                future.State == UsageDays.Health.ReadOnlySchema && File.ReadAllText(Path.Combine(futureDir, "usage-days.v1.json")) == futureJson);
            // Reads the .bak copy left by the earlier saves and requires that it never contains
            // "reward".
            check.Invoke("0.9.1 local days: файл не содержит денег и имён программ",
                !File.ReadAllText(Path.Combine(usageDir, "usage-days.v1.json.bak")).Contains("reward"));
        }

        /// <summary>
        /// Checks UserState writes, how the resource tab selection reacts to snapshots and keys,
        /// the tab accessibility, the absence of layout shifts while values change, the Info panel
        /// and Escape, blocked manual actions, and the Mini image size and transparency. UserState
        /// is loaded from a state folder under dir before the windows are created.
        /// </summary>
        private static void Layout(Action<string, bool> check, Config cfg, string dir) {
            string stateDir = Path.Combine(dir, "state");
            Directory.CreateDirectory(stateDir);
            UserState.Load(stateDir);
            check.Invoke("0.9.1 C13: UserState.TrySet сообщает результат записи", UserState.TrySet("SelfTest", "1") && UserState.Get("SelfTest", "") == "1");
            FixtureActions fx = new FixtureActions();
            DateTime t0 = new DateTime(2026, 11, 2, 9, 0, 0, DateTimeKind.Utc);
            UserState.Load(stateDir);
            using (DHost calm = new DHost(Theme.Make(true), 1f, fx) { Size = new Size(1024, 768) })
            using (DHost measuring = new DHost(Theme.Make(true), 1f, fx) { Size = new Size(1024, 768) })
            using (DHost keyed = new DHost(Theme.Make(true), 1f, fx) { Size = new Size(1024, 768) }) {
                // Read before any Apply, so it captures the default selection: Memory, with the
                // explanation panel closed.
                bool firstMemory = calm.Indicator.SelectedResource == ResourceKey.Memory && !calm.ExplainOpen;
                calm.Apply(DashboardSnapshot.ForFixture(OverallState.Ok, 0L, 0L, null, 0L));
                measuring.Apply(DashboardSnapshot.ForFixture(OverallState.Collecting, 0L, 0L, null, 0L));
                bool collectingMemory = measuring.Indicator.SelectedResource == ResourceKey.Memory;
                measuring.Apply(DashboardSnapshot.ForFixture(OverallState.Critical, 0L, 0L, null, 0L));
                keyed.Apply(DashboardSnapshot.ForFixture(OverallState.Improve, 0L, 0L, null, 0L));
                // After this key, the selection is expected to be Temperature, and the later
                // Critical snapshot must not move it.
                keyed.Indicator.HandleNavigation(Keys.Control | Keys.D6);
                keyed.Apply(DashboardSnapshot.ForFixture(OverallState.Critical, 0L, 0L, null, 0L));
                calm.Apply(DashboardSnapshot.ForFixture(OverallState.Critical, 0L, 0L, null, 0L));
                check.Invoke("0.10 D: первая вкладка — «Память»; warning/critical и замер не меняют выбранный ресурс",
                    firstMemory && calm.Indicator.SelectedResource == ResourceKey.Memory && collectingMemory &&
                    measuring.Indicator.SelectedResource == ResourceKey.Memory && keyed.Indicator.SelectedResource == ResourceKey.Temperature);
                // Opening sections must not be persisted, either through UserState or as text in
                // the ini file.
                check.Invoke("0.9.1 D: выбор раздела не пишется в ini",
                    UserState.Get("DOpen", "none") == "none" && !File.ReadAllText(Path.Combine(stateDir, "memguard-user.ini")).Contains("DOpen"));
            }

            // Tracing starts with an empty event list; Attach is called only after the initial
            // Relayout, so startup layout is not counted.
            LayoutTrace.Enabled = true;
            LayoutTrace.Events.Clear();
            LayoutTrace.Cause = "init";
            using (DHost host = new DHost(Theme.Make(true), 1f, fx) { Size = new Size(1024, 768), Visible = true }) {
                host.CreateControl();
                host.Relayout("init");
                host.UserChose = true;
                LayoutTrace.Attach(host);
                AccessibleObject tabs = host.Indicator.AccessibilityObject;
                // Requires the indicator to be a tab stop with exactly six PageTab children, and
                // the row controls for SectionId values 0 to 5 (names lowercased) to be hidden so
                // they stay out of the Tab order.
                bool oneView = host.Indicator.TabStop &&
                    Enumerable.Range(0, tabs.GetChildCount()).Select(i => tabs.GetChild(i)).Count(c => c.Role == AccessibleRole.PageTab) == 6 &&
                    Enumerable.Range(0, 6).All(i => !host.Controls.Find("row-" + ((SectionId)i).ToString().ToLowerInvariant(), true).Single().Visible);
                check.Invoke("0.10 C7: единый фокусируемый вид, шесть доступных вкладок; старые строки не входят в Tab", oneView);
                host.OpenSection(SectionId.Why, "user:open");
                host.OpenSection(SectionId.Memory, "user:open");
                // Violations counted before the replay loop are subtracted afterwards, so only
                // changes caused by the new values count.
                int before = LayoutTrace.Violations();
                DSnapshotBuilder builder = new DSnapshotBuilder();
                Dxgi.Adapter[] adapters = {
                    Ad("luid_a", 0x8086u, 0.1, "Intel(R) Iris(R) Xe Graphics"),
                    Ad("luid_b", 0x10DEu, 6d, "NVIDIA GeForce RTX 3060 Laptop GPU with a very long marketing name 中")
                };
                // Six ticks 2 s apart drive the CPU and first GPU through 9, 10, 100, 0, 0.4 and
                // no value; the long adapter name with a CJK character tests width stability.
                double[] loads = { 9d, 10d, 100d, 0d, 0.4, double.NaN };
                for (int t = 0; t < loads.Length; t++) {
                    MonitorReading reading = Reading(t0.AddSeconds(2 * t),
                        new GpuReading { Key = "dx:luid_a", Luid = "luid_a", LoadPct = loads[t], LoadMeasured = !double.IsNaN(loads[t]) },
                        new GpuReading { Key = "nv:0", Luid = "luid_b", Nvidia = true, LoadPct = 5d, LoadMeasured = true, TempC = 60d });
                    reading.CpuPct = loads[t];
                    // On the NaN tick, a fresh Freshness with no entries means no metric counts as
                    // refreshed, which gives the switch from no data to a number.
                    if (double.IsNaN(loads[t])) reading.Fresh = new Freshness();
                    reading.Inventory.AddRange(adapters);
                    host.Apply(builder.Build(cfg, reading, null, t0.AddSeconds(2 * t), 0L));
                    // Each tick is rendered to a bitmap so painting runs and any font or bounds
                    // change during drawing is traced.
                    using (Bitmap frame = new Bitmap(host.Width, host.Height)) {
                        host.RenderTo(frame);
                    }
                }
                host.ApplyDetails(new DHostDetails {
                    WhyPending = false,
                    Families = new List<DFamily> { new DFamily { Name = "Chrome", Bytes = 3.221225472e+09, Count = 20 } },
                    Timeline = new List<string>()
                });
                int moved = LayoutTrace.Violations() - before;
                check.Invoke("0.9.1 D4: 9→10→100%, «Нет данных»→число, длинное имя GPU — ноль изменений Bounds/Font от замера", moved == 0);
                check.Invoke("0.10 D4: Settings/History открываются явным действием; замер не меняет выбранный ресурс",
                    host.Open == SectionId.Memory && host.Indicator.SelectedResource == ResourceKey.Memory && moved == 0);
                // Both values are read before ShowExplanation, so the check can show that opening
                // Info writes neither of them.
                bool helpSeen = UserState.Get("HelpSeen", "0") == "1";
                string notice = UserState.Get("ReleaseNoticeSeen", "");
                Func<string[]> tabNames = () => {
                    AccessibleObject acc = host.Indicator.AccessibilityObject;
                    return Enumerable.Range(0, acc.GetChildCount()).Select(i => acc.GetChild(i))
                        .Where(c => c.Role == AccessibleRole.PageTab).Select(c => c.Name).ToArray();
                };
                string[] namesBefore = tabNames();
                host.ShowExplanation("user:explain");
                string[] namesAfter = tabNames();
                check.Invoke("0.10 C3: Info — встроенная панель, шесть вкладок остаются, HelpSeen и ReleaseNoticeSeen не записываются",
                    !helpSeen && !fx.Attempts.Contains("explanation-shown") && host.ExplainOpen && namesBefore.Length == 6 &&
                    namesBefore.SequenceEqual(namesAfter) && UserState.Get("ReleaseNoticeSeen", "") == notice);
                // The && order performs the Escapes in sequence: the first closes Info and keeps
                // Memory open, the second closes the section, and the third must return false
                // because nothing is left open.
                check.Invoke("0.10 C7: Escape закрывает Info и возвращает выбранный ресурс без старого release-слоя (0.25: сначала в раздел, откуда открыто)",
                    host.Escape() && !host.ExplainOpen && host.Open == SectionId.Memory && host.Indicator.SelectedResource == ResourceKey.Memory &&
                    host.Escape() && host.Open == SectionId.None && !host.ExplainOpen && !host.Escape());
                // The family list is replaced with a soft-closable entry, and then one soft and
                // one trim run are made; the check expects exactly three attempts ending in
                // ":blocked".
                fx.Procs.Families = () => new List<DFamily> { new DFamily { Name = "Chrome", Bytes = 1.073741824e+09, Count = 2, CanSoftClose = true } };
                fx.Manual.Select("Chrome");
                fx.Manual.Run(ManualKind.Soft);
                fx.Manual.Select("Chrome");
                fx.Manual.Run(ManualKind.Trim);
                check.Invoke("0.9.1 D4: fixture-действия не имеют эффекта — только запись попытки",
                    fx.Procs.Attempts.Count(a => a.EndsWith(":blocked")) == 3);
                string png = Path.Combine(dir, "mini-091.png");
                // Writes the Mini image into dir and reopens it: at scale 1 it must be 449×48,
                // with alpha 0 at the corner and above 200 at the centre.
                MiniForm.RenderSnapshot(png, host.Snap, true, 1f);
                using (Bitmap mini = new Bitmap(png)) {
                    check.Invoke("0.10: плашка Mini 449×48 DIP при масштабе 1", mini.Size == new Size(449, 48));
                    check.Invoke("A5: прозрачный угол и непрозрачная область плиток Mini",
                        mini.GetPixel(0, 0).A == 0 && mini.GetPixel(mini.Width / 2, mini.Height / 2).A > 200);
                }
            }
            // Tracing is switched off and cleared so later checks do not record layout events.
            LayoutTrace.Enabled = false;
            LayoutTrace.Events.Clear();
        }

        /// <summary>Действия окна, где смена темы и Mini сообщают заданный результат сохранения.</summary>
        private sealed class SettingResultActions : IDHostActions {
            private readonly FixtureActions fixture = new FixtureActions();
            /// <summary>
            /// Starts false, so the first click in SettingSaveFeedback reports a failed save until
            /// the check sets it to true.
            /// </summary>
            public bool Succeeds;

            public ManualFlow Manual { get { return fixture.Manual; } }
            public PurgeInstallView CleanupView { get { return fixture.CleanupView; } }
            public bool SetTheme(string mode) { return Succeeds; }
            public bool ToggleMini() { return Succeeds; }
            public bool SetLanguage(string language) { return fixture.SetLanguage(language); }
            public bool SetSimple(bool simple) { return fixture.SetSimple(simple); }
            public bool MiniOn { get { return fixture.MiniOn; } }
            public bool LegacyAvailable { get { return false; } }
            public void RefreshData() { fixture.RefreshData(); }
            public void ShowLegacy(int section) { fixture.ShowLegacy(section); }
            public void ExplanationShown() { fixture.ExplanationShown(); }
            public void InstallCleanup() { fixture.InstallCleanup(); }
            public void CheckCleanup() { fixture.CheckCleanup(); }
        }
    }
}
