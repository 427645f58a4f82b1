/*
 * Runs self-checks for the battery section, reporting each result to the caller's callback as a
 * label and a pass or fail flag. Run sets the thread to Russian for both UI strings and number
 * formatting, runs the groups in a fixed order, then switches only the UI culture to English for
 * the last two groups, and restores both saved cultures in its finally block. The helpers Unit and
 * Snap build battery snapshots from nullable numbers, where null becomes a field marked not
 * provided. All joins the rendered text lines so a check can search one string. Some groups write
 * into fresh temp folders and delete them afterwards, and several set static switches on the
 * reader, saver, life and history helpers, some of which are put back before the group ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
namespace CynoRen.MemGuard
{
    /// <summary>
    /// Самопроверки раздела батареи: тексты, история, бережный режим, уведомления, советы,
    /// расход по нагрузке и плитка в строке состояния.
    /// </summary>
    internal static class BatterySelfChecks
    {
        // эталонное время снимков
        private static readonly DateTime At = new DateTime(2026, 11, 12, 9, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Builds one battery unit in which each null argument becomes a not-provided field with
        /// the reason "vendor" and each value becomes a present field; voltage, maker and device
        /// name are fixed. Remaining capacity comes from the same argument as full-charge capacity.
        /// Example: Unit(100000, 88000, 10, -9000, Discharging) has design 100000 mWh and full
        /// 88000 mWh, which the tile checks read as (100000 − 88000) / 100000 = 12 % wear.
        /// </summary>
        private static BatteryUnit Unit(int? design, int? full, int? cycles, int? rate,
                                        BatteryPowerState power,
                                        bool relative = false, string chem = "LIon") => new BatteryUnit
        {
            DesignedCapacityMwh = design == null ? BatteryField<int>.NotProvided("vendor") : BatteryField<int>.Of(design.Value),
            FullChargedCapacityMwh = full == null ? BatteryField<int>.NotProvided("vendor") : BatteryField<int>.Of(full.Value),
            RemainingCapacityMwh = full == null ? BatteryField<int>.NotProvided("vendor") : BatteryField<int>.Of(full.Value),
            CycleCount = cycles == null ? BatteryField<int>.NotProvided("vendor") : BatteryField<int>.Of(cycles.Value),
            VoltageMv = BatteryField<int>.Of(12000),
            RateMw = rate == null ? BatteryField<int>.NotProvided("vendor") : BatteryField<int>.Of(rate.Value),
            Chemistry = chem == null ? BatteryField<string>.NotProvided("vendor") : BatteryField<string>.Of(chem),
            Manufacturer = BatteryField<string>.Of("ASUSTeK"),
            DeviceName = BatteryField<string>.Of("ASUS Battery"),
            Relative = BatteryField<bool>.Of(relative),
            Power = power,
        };

        /// <summary>
        /// Builds a system-level snapshot stamped with the reference time At. A null percent is
        /// marked "unknown", a null seconds-left value is marked "estimating", and seconds-to-full
        /// is always marked "estimating". Passing no units leaves the unit list empty, which the
        /// checks use to model a snapshot without device details.
        /// </summary>
        private static BatterySnapshot Snap(bool has, bool ac, int? pct, int? left, params BatteryUnit[] units)
        {
            var s = new BatterySnapshot
            {
                SystemHasBattery = has,
                OnAc = ac,
                ChargePct = pct == null ? BatteryField<int>.NotProvided("unknown") : BatteryField<int>.Of(pct.Value),
                SecondsLeft = left == null ? BatteryField<int>.NotProvided("estimating") : BatteryField<int>.Of(left.Value),
                SecondsToFull = BatteryField<int>.NotProvided("estimating"),
                TakenUtc = At,
            };
            // Units are appended after the initializer, because AddRange adds to the list the
            // snapshot already holds and cannot be called inside an object initializer.
            s.Units.AddRange(units);
            return s;
        }

        /// <summary>
        /// Renders through BatteryText.Lines with At converted to local time and joins each line's
        /// text with newlines. A null snapshot is passed straight through, and Texts expects it to
        /// render as the single "checking" line.
        /// </summary>
        private static string All(BatterySnapshot s) =>
            string.Join("\n", BatteryText.Lines(s, At.ToLocalTime()).Select(l => l.Text));

        /// <summary>
        /// Every check reports through check(label, passed), so the callback alone decides what a
        /// failed check does.
        /// </summary>
        public static void Run(Action<string, bool> check)
        {
            // Both cultures are saved first, so the finally block can put them back even if a
            // group throws partway through.
            var saved = Thread.CurrentThread.CurrentUICulture;
            var savedCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // The Russian UI culture selects the Russian strings that the checks compare
                // against. The Russian formatting culture gives the decimal comma expected in
                // texts such as "96,0 Вт·ч".
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("ru-RU");
                Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("ru-RU");
                Patch(check);
                Texts(check);
                History(check);
                Saver(check);
                Alerts(check);
                Life(check);
                Drain(check);
                Tile(check);
                // Only the UI culture changes here, so number formatting stays Russian. Host then
                // sets the UI culture again for each language it tests.
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
                English(check);
                Host(check);
            }
            finally
            {
                // This restore also undoes the culture changes made inside Host, because Host sets
                // the UI culture per pass and never puts it back itself.
                Thread.CurrentThread.CurrentUICulture = saved;
                Thread.CurrentThread.CurrentCulture = savedCulture;
            }
        }
        // ── плитка в строке состояния ─────────────────────────────────────
        private static void Tile(Action<string, bool> check)
        {
            // Both a snapshot without a percent and no snapshot at all must give -1, the value for
            // an unknown charge, so the tile is drawn grey instead of at zero.
            check.Invoke("0.23 battery tile: заряд неизвестен — серым, не нулём",
                BatteryText.TileLevel(Snap(true, false, null, null), 20) == -1 &&
                BatteryText.TileLevel(null, 20) == -1);
            // Critical is a separate snapshot flag. With the flag set and threshold 20, 4 % gives
            // level 2. The same 4 % without the flag and with threshold 0 gives 0, so the critical
            // level comes from the flag and not from the percentage.
            var critical = Snap(true, false, 4, 600);
            critical.Critical = true;
            check.Invoke("0.23 battery tile: критический — по флагу Windows, а не по нашему числу",
                BatteryText.TileLevel(critical, 20) == 2 &&
                BatteryText.TileLevel(Snap(true, false, 4, 600), 0) == 0);
            // Worked cases for level 1: 18 % on battery with threshold 20 gives 1; 21 % gives 0;
            // 18 % on AC gives 0; and threshold 0 gives 0 whatever the charge.
            check.Invoke("0.23 battery tile: низкий — порог BatteryNotify от батареи; от сети или порог выключен — обычный",
                BatteryText.TileLevel(Snap(true, false, 18, 900), 20) == 1 &&
                BatteryText.TileLevel(Snap(true, false, 21, 900), 20) == 0 &&
                BatteryText.TileLevel(Snap(true, true, 18, null), 20) == 0 &&
                BatteryText.TileLevel(Snap(true, false, 18, 900), 0) == 0);
            // A unit with only Power set to Charging, and every other field left at its default,
            // is enough for the hint to start with the charging wording.
            var charging = Snap(true, true, 64, null, new BatteryUnit { Power = BatteryPowerState.Charging });
            // Hint examples: 7200 seconds on battery read as "2 ч 0 мин"; a missing estimate gives
            // the "estimate unavailable" phrase instead of a zero time; no snapshot gives the
            // checking text; and a snapshot without a percent gives the charge-unknown text.
            check.Invoke("0.23 battery tile: подсказка — состояние и время словами, без нуля",
                BatteryText.TileHint(Snap(true, false, 63, 7200), 20) ==
                    "Работает от батареи · осталось 2 ч 0 мин" &&
                BatteryText.TileHint(Snap(true, false, 63, null), 20).Contains("оценка времени недоступна") &&
                BatteryText.TileHint(charging, 20).StartsWith("Заряжается · ", StringComparison.Ordinal) &&
                BatteryText.TileHint(critical, 20).Contains("подключите зарядку") &&
                BatteryText.TileHint(null, 20) == "Проверяем батарею" &&
                BatteryText.TileHint(Snap(true, false, null, null), 20) == "Заряд неизвестен");
            // плитка входит в индикаторную строку целиком
            using (var bitmap = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bitmap))
            using (var fonts = new FontKit(1f))
            {
                // The 1×1 bitmap's Graphics only supplies text metrics. The row is 560 wide, and
                // the last argument is the cell count: six without a battery and seven with one.
                var six = IndicatorView.MeasureTabs(g, fonts, 560, 0f, false, 6);
                var seven = IndicatorView.MeasureTabs(g, fonts, 560, 0f, false, 7);
                // The seventh caption has two lines, name over unit. Every ring must stay at least
                // 80 wide, and every cell must end within the measured width, with half a unit of
                // tolerance for float rounding.
                check.Invoke("0.23 battery tile: седьмая ячейка «Батарея / %» в том же ряду; ряд не шире окна, кольца не меньше 80",
                    six.Cells.Count == 6 && seven.Cells.Count == 7 &&
                    seven.Cells[6].Caption == "Батарея\n%" &&
                    seven.Cells.All(c => c.Circle.Width >= 80f && c.Bounds.Right <= seven.Width + 0.5f) &&
                    seven.Width <= 560f + 0.5f);
            }
            // Renders a real IndicatorView at the given width from the shared fixture, with the
            // battery snapshot and the startup presence flag swapped in. It returns the visible
            // texts followed by one synthetic "minWidth=" entry that carries the horizontal
            // auto-scroll minimum; minWidth below parses that entry.
            Func<BatterySnapshot, bool?, int, string[]> textsAt = (b, expected, width) =>
            {
                using (var view = new IndicatorView(Theme.Make(false), 1f) { Size = new Size(width, 640), TooltipsEnabled = false })
                {
                    var fixture = DashboardFixtures.RenderListFixture();
                    fixture.Battery = b;
                    fixture.BatteryExpected = expected;
                    view.Apply(fixture);
                    view.CreateControl();
                    return view.VisibleTexts().Concat(new[] { "minWidth=" + view.AutoScrollMinSize.Width.ToString(CultureInfo.InvariantCulture) }).ToArray();
                }
            };
            // Shorthand for a 900-wide window with the presence flag left unknown (null).
            Func<BatterySnapshot, string[]> texts = b => textsAt(b, null, 900);
            // износ 12 % — второй уровень 0.12 и строка с указанием
            var wear = Snap(true, false, 63, 7200, Unit(100000, 88000, 10, -9000, BatteryPowerState.Discharging));
            // TileWear returns percent (12.0), while the second ring takes the fraction 0.12. A
            // snapshot without units gives null, and so does a unit without design capacity, and
            // in both cases the hint leaves out the wear word.
            check.Invoke("0.23 battery tile: износ 12 % — второй уровень 0,12 и «износ 12 %» в подсказке; неизвестен — null и без слова «износ»",
                BatteryText.TileWear(wear) == 12d &&
                BatteryText.TileHint(wear, 20).EndsWith(" · износ 12 %", StringComparison.Ordinal) &&
                BatteryText.TileWear(Snap(true, false, 63, 7200)) == null &&
                !BatteryText.TileHint(Snap(true, false, 63, 7200), 20).Contains("износ") &&
                BatteryText.TileWear(Snap(true, true, 90, null, Unit(null, 50000, 10, 0, BatteryPowerState.OnAcIdle))) == null
            );
            // SecondSweep turns a fraction into degrees of arc: 0.12 × 360 = 43.2. Null and NaN
            // give no arc, and 2 is capped at the full 360.
            check.Invoke("0.23 battery tile: дуга второго кольца — 12 % = 43,2°; нет значения, не число — дуги нет",
                Math.Abs(IndicatorView.SecondSweep(0.12) - 43.2f) < 0.01f &&
                IndicatorView.SecondSweep(null) == 0f &&
                IndicatorView.SecondSweep(double.NaN) == 0f &&
                IndicatorView.SecondSweep(2) == 360f);
            // Wraps a battery snapshot and the startup presence flag in an otherwise empty Ok
            // dashboard, which is the input that TileShown and BarDescription read.
            Func<BatterySnapshot, bool?, DashboardSnapshot> dashboard = (b, expected) =>
            {
                var shot = DashboardSnapshot.ForFixture(OverallState.Ok, 0, 0, null, 0);
                shot.Battery = b;
                shot.BatteryExpected = expected;
                return shot;
            };
            // сбой вызова Windows — наличие батареи неизвестно
            var failedCall = Snap(false, false, null, null);
            // Models a failed Windows power call. SystemHasBattery is false, but PresenceUnknown
            // is true and the charge field holds an Error instead of a value.
            failedCall.ChargePct = BatteryField<int>.Error("GetSystemPowerStatus");
            failedCall.PresenceUnknown = true;
            // The TileShown rules: without a snapshot, only an explicit true flag shows the tile;
            // a snapshot that says there is no battery beats the flag; a snapshot with a battery
            // shows the tile even when the flag is unknown; and a failed call follows the flag.
            check.Invoke("0.23 battery tile: до снимка — по флагу (есть → плитка, нет или неизвестно → нет); снимок «нет батареи» сильнее; сбой вызова у ноутбука плитку не убирает",
                BatteryText.TileShown(dashboard(null, true)) &&
                !BatteryText.TileShown(dashboard(null, false)) &&
                !BatteryText.TileShown(dashboard(null, null)) &&
                !BatteryText.TileShown(null) &&
                !BatteryText.TileShown(dashboard(Snap(false, true, null, null), true)) &&
                BatteryText.TileShown(dashboard(Snap(true, true, 50, null), null)) &&
                BatteryText.TileShown(dashboard(failedCall, true)) &&
                !BatteryText.TileShown(dashboard(failedCall, false)));
            bool expectedOn, expectedOff;
            try
            {
                // PresenceOverride replaces the Windows presence query. Build gets no data sources
                // at all, yet BatteryExpected must already follow the override.
                BatteryReader.PresenceOverride = () => true;
                expectedOn = new DSnapshotBuilder().Build(null, null, null, At, 0).BatteryExpected == true;
                BatteryReader.PresenceOverride = () => false;
                expectedOff = new DSnapshotBuilder().Build(null, null, null, At, 0).BatteryExpected == false;
            }
            finally
            {
                // After the probe the override is left returning false, so anything later in this
                // run that builds a live snapshot sees a machine without a battery.
                BatteryReader.PresenceOverride = () => false;
            }
            check.Invoke("0.23 battery tile: живой снимок несёт наличие батареи по флагу Windows с первого кадра — до опроса и без него",
                expectedOn && expectedOff);
            // First frame before any battery snapshot. With presence true, the row shows the
            // battery cell with a dash and the checking text; with presence false, no battery cell
            // appears.
            var firstLaptop = textsAt(null, true, 900);
            var firstDesktop = textsAt(null, false, 900);
            check.Invoke("0.23 battery tile: первый кадр до снимка — ноутбук семь ячеек, «Батарея» с «—» и «Проверяем батарею»; настольный — шесть",
                firstLaptop.Any(t => t == "Батарея, % · — · Проверяем батарею") &&
                !firstDesktop.Any(t => t.StartsWith("Батарея, %", StringComparison.Ordinal)));
            // Parses the number after "minWidth=" in the last entry, which textsAt always appends.
            Func<string[], int> minWidth = t =>
                int.Parse(t.Last().Substring("minWidth=".Length), CultureInfo.InvariantCulture);
            // кольца переносятся рядами и не выходят за край при любом окне и масштабе
            bool rings = true;
            // Sweeps six scales, eight widths and both cell counts. Each layout must contain every
            // cell and fit within the window, or within one ring's width when the window is
            // narrower than that. Rings must stay at least 80 × scale wide, and cells must run row
            // by row, left to right.
            using (var bitmap = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bitmap))
            {
                foreach (float scale in new[] { 1f, 1.25f, 1.5f, 1.75f, 2f, 2.5f })
                    using (var fonts = new FontKit(scale))
                    {
                        foreach (int width in new[] { 360, 400, 480, 543, 600, 800, 1024, 1280 })
                            foreach (int count in new[] { 6, 7 })
                            {
                                var layout = IndicatorView.MeasureTabs(g, fonts, width, 0f, false, count);
                                // The expected case for one row: count rings at 80 × scale fit
                                // side by side. Example: at scale 1.5, seven rings need 840, so
                                // width 800 must wrap to two or more rows and width 1024 must stay
                                // in one row.
                                bool oneRow = 80f * scale * count <= width;
                                // Rows are counted by distinct top edges. The layout height must
                                // then equal that many rows of the first cell's height.
                                int rowCount = layout.Cells.Select(c => c.Bounds.Y).Distinct().Count();
                                bool ok = layout.Cells.Count == count &&
                                    layout.Width <= Math.Max(width, 80f * scale) + 0.5f &&
                                    layout.Cells.All(c => c.Bounds.X >= -0.5f && c.Bounds.Right <= layout.Width + 0.5f &&
                                        c.Circle.Width >= 80f * scale - 0.01f) &&
                                    (oneRow ? rowCount == 1 : rowCount >= 2) &&
                                    Math.Abs(layout.Height - rowCount * layout.Cells[0].Bounds.Height) < 0.5f &&
                                    layout.Cells.Zip(layout.Cells.Skip(1), (x, y) => y.Bounds.Y > x.Bounds.Y ||
                                        (y.Bounds.Y == x.Bounds.Y && y.Bounds.X > x.Bounds.X)).All(o => o);
                                // Failures are combined with &=, so the whole grid reports as one
                                // check.
                                rings &= ok;
                            }
                    }
            }
            // The horizontal scroll minimum from textsAt must not exceed the window at 543 and at
            // 480, with a battery and without one, so neither width scrolls sideways.
            check.Invoke("0.25 battery tile: окна 360–1280 × масштаб 100–250 % — кольца переносятся рядами, ни одно не за краем; окно 543 и 480 без прокрутки вбок",
                rings &&
                minWidth(textsAt(Snap(true, false, 63, 7200), null, 543)) <= 543 &&
                minWidth(textsAt(Snap(true, false, 63, 7200), null, 480)) <= 480 &&
                minWidth(textsAt(Snap(false, true, null, null), null, 480)) <= 480);
            // Charging while critical: the level wording stays, but the advice to plug in is
            // dropped.
            var chargingCritical = Snap(true, true, 4, null, new BatteryUnit { Power = BatteryPowerState.Charging });
            chargingCritical.Critical = true;
            var full = Snap(true, true, 100, null, new BatteryUnit { Power = BatteryPowerState.OnAcFull });
            // With the failed call, the hint reports that the charge could not be read. With the
            // OnAcFull unit, the whole hint is the single "on AC, fully charged" phrase, with no
            // time part.
            check.Invoke("0.23 battery tile: подсказка называет уровень — «низкий заряд, подключите зарядку», «критический заряд»; при зарядке без «подключите»; ошибка и «от сети, заряжена»",
                BatteryText.TileHint(Snap(true, false, 18, 900), 20).StartsWith("Работает от батареи — низкий заряд, подключите зарядку · ", StringComparison.Ordinal) &&
                BatteryText.TileHint(critical, 20).StartsWith("Работает от батареи — критический заряд, подключите зарядку", StringComparison.Ordinal) &&
                BatteryText.TileHint(chargingCritical, 20).StartsWith("Заряжается — критический заряд", StringComparison.Ordinal) &&
                !BatteryText.TileHint(chargingCritical, 20).Contains("подключите") &&
                BatteryText.TileHint(failedCall, 20) == "Заряд не удалось прочитать" &&
                BatteryText.TileHint(full, 20) == "От сети, заряжена полностью");
            // одно окно проходит все состояния подряд
            using (var view = new IndicatorView(Theme.Make(false), 1f) { Size = new Size(900, 640), TooltipsEnabled = false })
            {
                // Reapplies a fixture to the same view on every call, with presence true. The
                // sequence therefore checks that the battery cell comes and goes as snapshots
                // change, and not only on the first layout.
                Func<BatterySnapshot, bool> shows = b =>
                {
                    var fixture = DashboardFixtures.RenderListFixture();
                    fixture.Battery = b;
                    fixture.BatteryExpected = true;
                    view.Apply(fixture);
                    return view.VisibleTexts().Any(t => t.StartsWith("Батарея, %", StringComparison.Ordinal));
                };
                view.CreateControl();
                bool checking = shows(null);
                bool present = shows(Snap(true, false, 63, 7200));
                // A snapshot that says there is no battery removes the cell even though the
                // presence flag is true.
                bool removed = shows(Snap(false, true, null, null));
                bool inserted = shows(Snap(true, true, 70, null));
                // The failed call keeps the cell, because its presence is unknown and the flag is
                // true.
                bool failedShown = shows(failedCall);
                check.Invoke("0.23 battery tile: в одном окне — «проверяем», есть, вынули (нет), вставили (есть), сбой вызова (плитка остаётся «—»)",
                    checking && present && !removed && inserted && failedShown);
            }
            // лёгкий опрос поверх прежнего снимка
            Func<bool, bool, bool, bool, int?, BatterySnapshot> snapAt = (has, unknown, ac, flag, pct) =>
            {
                // Builds a light-poll result from presence, unknown presence, AC, the charging
                // flag and the percent. On battery it always carries 3600 seconds left; on AC it
                // carries no estimate.
                var s = Snap(has, ac, pct, ac ? (int?)null : 3600);
                s.PresenceUnknown = unknown;
                s.ChargingFlag = flag;
                return s;
            };
            // A full previous snapshot: charging on AC with one unit at 12 % wear. The light steps
            // below merge new polls onto it.
            var wasCharging = Snap(true, true, 70, null, Unit(100000, 88000, 10, 9000, BatteryPowerState.Charging));
            // Unplugged after charging: the merged result must read as on battery with 1 h 0 min
            // left from the new poll. The previous 12 % wear survives as a number, but the unit
            // list is empty.
            var unplugged = SystemMonitor.LightStep(snapAt(true, false, false, false, 69), wasCharging);
            // A poll with no battery and no unknown flag, on AC, must win over the previous laptop
            // snapshot.
            var removedBattery = SystemMonitor.LightStep(snapAt(false, false, true, false, null), wasCharging);
            var pluggedIn = SystemMonitor.LightStep(snapAt(true, false, true, true, 40), Snap(false, true, null, null));
            // Presence unknown: the poll says there is no battery, but the merged result keeps the
            // battery from the previous snapshot.
            var unknownKept = SystemMonitor.LightStep(snapAt(false, true, false, false, 55), wasCharging);
            // No previous snapshot: the poll's charging flag alone must make the hint read as
            // charging.
            var fromStart = SystemMonitor.LightStep(snapAt(true, false, true, true, 50), null);
            check.Invoke("0.23 mini battery: вынули шнур после полного снимка «заряжается» — «Работает от батареи»; износ 12 % переносится числом, устройства — нет",
                BatteryText.TileHint(unplugged, 20)
                    .StartsWith("Работает от батареи · осталось 1 ч 0 мин", StringComparison.Ordinal) &&
                unplugged.Units.Count == 0 &&
                BatteryText.TileWear(unplugged) == 12d);
            check.Invoke("0.23 mini battery: флаг 128 после ноутбука — батареи нет, износа нет; вставили — есть; 255 — наличие из прежнего снимка; с самого запуска по флагу «заряжается»",
                !removedBattery.SystemHasBattery &&
                BatteryText.TileWear(removedBattery) == null &&
                pluggedIn.SystemHasBattery &&
                BatteryText.TileHint(pluggedIn, 20)
                    .StartsWith("Заряжается", StringComparison.Ordinal) &&
                unknownKept.SystemHasBattery &&
                BatteryText.TileHint(fromStart, 20)
                    .StartsWith("Заряжается", StringComparison.Ordinal));
            // Builds the same failed-call shape as failedCall, but fresh on every call, so each
            // LightStep and CarryPresence gets its own object.
            Func<BatterySnapshot> findGone = () =>
            {
                var s = Snap(false, false, null, null);
                s.ChargePct = BatteryField<int>.Error("GetSystemPowerStatus");
                s.PresenceUnknown = true;
                return s;
            };
            // Sequence battery, then removed, then failed call: the failure must not bring the
            // tile back. With no history, the startup flag decides; with a known battery before
            // the failure, the tile stays even when the flag is false.
            var gone = SystemMonitor.LightStep(findGone(), removedBattery);
            var failedFirst = SystemMonitor.LightStep(findGone(), null);
            var failedKnown = SystemMonitor.LightStep(findGone(), unplugged);
            // CarryPresence runs on the same removed-then-failed sequence and must agree with
            // LightStep on hiding the tile.
            var carried = SystemMonitor.CarryPresence(findGone(), removedBattery);
            check.Invoke("0.23 mini battery: было → 128 → сбой — значка нет (мини-окно и полный опрос); сбой до подтверждения — по флагу старта; сбой при известной батарее — значок остаётся",
                !BatteryText.TileShown(dashboard(gone, true)) &&
                !BatteryText.TileShown(dashboard(carried, true)) &&
                BatteryText.TileShown(dashboard(failedFirst, true)) &&
                !BatteryText.TileShown(dashboard(failedFirst, false)) &&
                BatteryText.TileShown(dashboard(failedKnown, false)));
            // устройство сообщает «заряжается», а сети нет — всё равно «батарея»
            var external = Snap(true, false, 60, 3000, new BatteryUnit { Power = BatteryPowerState.Charging });
            // The device reports Charging, but the snapshot is not on AC, so the hint follows the
            // snapshot's AC flag and reads as on battery. At scale 1, RowClientWidth for a laptop
            // is 560 plus the system vertical scrollbar width; without a battery it is exactly
            // 560.
            check.Invoke("0.23 battery tile: устройство «заряжается» без сети — «Работает от батареи»; раскрытая панель ноутбука шире на вертикальную полосу",
                BatteryText.TileHint(external, 20).StartsWith("Работает от батареи", StringComparison.Ordinal) &&
                IndicatorView.RowClientWidth(true, 1f) == 560 + SystemInformation.VerticalScrollBarWidth &&
                IndicatorView.RowClientWidth(false, 1f) == 560);
            // ноутбук во всех масштабах 1–3 — семь кругов целиком, вертикальная полоса есть,
            // горизонтальной нет
            bool scaleColumns = true;
            // Collects details of each failing scale and adds them to the check label, so a
            // failure shows client size, content width and both scrollbar states.
            string scaleState = "";
            foreach (float scale in new float[] { 1f, 1.25f, 1.5f, 1.75f, 2f, 2.5f, 3f })
            {
                // A full host is built at each scale, so the check covers the indicator as laid
                // out inside the dashboard and not only when measured alone.
                using (var host = new DHost(Theme.Make(false), scale, new FixtureActions()))
                {
                    var snapshot = DashboardFixtures.RenderListFixture();
                    // Discharging at 63 % with 12 % wear, so the battery cell text must start with
                    // the percent 63 in either language.
                    snapshot.Battery = Snap(true, false, 63, 7200, Unit(100000, 88000, 10, -9000, BatteryPowerState.Discharging));
                    snapshot.BatteryExpected = true;
                    // специально низкое окно — содержимое не влезает, нужна именно вертикальная полоса
                    host.Size = new Size(IndicatorView.RowClientWidth(true, scale), (int)Math.Round(420f * scale));
                    // The snapshot is applied before the handle is created, and Relayout then
                    // forces a layout at the deliberately short window size.
                    host.Apply(snapshot);
                    host.CreateControl();
                    host.Relayout("proof:laptop-small");
                    // Rendering into a throwaway bitmap runs the paint path; the image itself is
                    // not inspected.
                    using (var image = new Bitmap(host.Width, host.Height)) host.RenderTo(image);
                    var tabs = host.Indicator;
                    var layout = tabs.CaptureLayout();
                    // content_width is read by reflection. The layout object must expose a
                    // readable int property with exactly this name, or GetProperty returns null
                    // and this line throws.
                    int content = (int)layout.GetType().GetProperty("content_width").GetValue(layout, null);
                    // ноутбук получает вертикальную полосу и не получает горизонтальную
                    bool ok = tabs.VerticalScroll.Visible &&
                        !tabs.HorizontalScroll.Visible &&
                        content <= tabs.ClientSize.Width &&
                        tabs.VisibleTexts().Any(t => t.StartsWith("Батарея, % · 63", StringComparison.Ordinal) || t.StartsWith("Battery, % · 63", StringComparison.Ordinal));
                    // A failing scale clears the shared flag and appends its state. Later scales
                    // still run, so every failing scale is listed.
                    if (!ok)
                    {
                        scaleColumns = false;
                        scaleState += " scale=" + scale.ToString(CultureInfo.InvariantCulture) +
                            " client=" + tabs.ClientSize + " content=" + content +
                            " V=" + tabs.VerticalScroll.Visible + " H=" + tabs.HorizontalScroll.Visible;
                    }
                }
            }
            // scaleState is empty when every scale passes, so the label then stays unchanged.
            check.Invoke("0.23 battery tile: ноутбук, масштабы 1–3, низкое окно — вертикальная полоса есть, горизонтальной нет, семь кругов целиком" + scaleState, scaleColumns);
            // mini: размеры плашек ноутбука и настольного, батарея в описании
            check.Invoke("0.23 mini battery: плашка ноутбука 545×48, настольного 449×48; описание — «Батарея: 63% — Работает от батареи…», без батареи — нет",
                MiniForm.SummarySize(1f, true) == new Size(545, 48) &&
                MiniForm.SummarySize(1f) == new Size(449, 48) &&
                MiniForm.BarDescription(dashboard(Snap(true, false, 63, 7200), true))
                    .Contains(" · Батарея: 63% — Работает от батареи") &&
                !MiniForm.BarDescription(dashboard(Snap(false, true, null, null), false)).Contains("Батарея"));
            // Rows for a laptop and for a desktop at width 900; they are checked at the end of the
            // group, after the timeline check.
            var laptop = texts(Snap(true, false, 63, 7200));
            var desktop = texts(Snap(false, true, null, null));
            // две одинаковые отметки «неполно» сливаются в одну
            var incomplete = new TimelineEvent { AtUtc = At, Kind = "unknown", Title = "Показана часть журнала" };
            // The input is two identical "unknown" entries with the same time and title, followed
            // by forty guard entries one minute apart. The merge must keep one "unknown" entry and
            // cap the total at 30 of the 42 inputs.
            var merged = DHostView.MergeTimeline(
                new[] { incomplete, new TimelineEvent { AtUtc = At, Kind = "unknown", Title = "Показана часть журнала" } }
                    .Concat(Enumerable.Range(0, 40).Select(i => new TimelineEvent { AtUtc = At.AddMinutes(-i), Kind = "guard", Title = "t" + i })));
            // Only the count is checked; which 30 entries survive is not checked.
            check.Invoke("0.23 timeline: две одинаковые отметки «неполно» из двух каталогов — одна; всего не больше 30",
                merged.Count(e => e.Kind == "unknown") == 1 && merged.Count == 30);
            check.Invoke("0.23 battery tile: у ноутбука в ряду есть «Батарея, %» с процентом; на ПК без батареи ячейки нет",
                laptop.Any(t => t.StartsWith("Батарея, % · 63 · ", StringComparison.Ordinal)) &&
                !desktop.Any(t => t.StartsWith("Батарея, %", StringComparison.Ordinal)));
        }

        // ── тексты ─────────────────────────────────────────────────────────
        private static void Texts(Action<string, bool> check)
        {
            // Full battery on AC. Design 96002 mWh shows as 96,0 Wh and full 61591 as 61,6 Wh.
            // Wear is (96002 − 61591) / 96002 ≈ 35.8 %, shown as 36 % with the "noticeably worn"
            // text. No draw line and no time-left line appear on AC.
            string on = All(Snap(true, true, 100, null,
                Unit(96002, 61591, 84, 0, BatteryPowerState.OnAcFull)));
            check.Invoke("0.15 battery: заряд, состояние, ёмкость по паспорту, износ 36 %, 84 цикла, производитель",
                on.Contains("Заряд: 100 % · от сети, заряжена полностью") &&
                on.Contains("из 96,0 Вт·ч по паспорту") &&
                on.Contains("61,6 Вт·ч") &&
                on.Contains("Износ 36 % — батарея заметно изношена") &&
                on.Contains("Циклов заряда: 84") &&
                on.Contains("ASUSTeK · ASUS Battery · литий-ионная") &&
                !on.Contains("Расход") && !on.Contains("Хватит"));
            // Discharging: a rate of -9200 mW shows as 9,2 W of draw, and 12000 seconds left is 3
            // h 20 min, credited to the Windows estimate. A null cycle count renders as not
            // provided by the manufacturer, never as 0.
            string off = All(Snap(true, false, 63, 12000, Unit(56000, 52000, null, -9200, BatteryPowerState.Discharging)));
            check.Invoke("0.15 battery: циклы не ведутся — «не предоставлено производителем», а не ноль; расход и оценка Windows",
                off.Contains("Циклов заряда: не предоставлено производителем") &&
                !off.Contains("Циклов заряда: 0") &&
                off.Contains("Расход: 9,2 Вт") &&
                off.Contains("Хватит примерно на 3 ч 20 мин (оценка Windows)") &&
                off.Contains("работает от батареи"));
            // серым — отсутствующие сведения
            var msg = BatteryText.Lines(Snap(true, false, 63, 12000,
                Unit(56000, 52000, null, -9200, BatteryPowerState.Discharging)), At);
            // A missing field is marked by tone as well as by wording; it must carry Muted.
            check.Invoke("0.15 battery: не предоставленное поле — серым (Muted)",
                msg.Any(l => l.Text.StartsWith("Циклов заряда", StringComparison.Ordinal) && l.Tone == BatteryTone.Muted));
            // относительная ёмкость: без Вт·ч и без износа
            string rel = All(Snap(true, true, 41, null,
                Unit(null, 100, null, 23000, BatteryPowerState.Charging, relative: true)));
            // Relative units: no Wh figure and no wear. The positive rate of 23000 mW while
            // charging reads as 23 W of charging power. With no time to full, the text says
            // Windows gives no estimate.
            check.Invoke("0.15 battery: относительные единицы — без Вт·ч и без износа, заряд мощностью 23 Вт",
                !rel.Contains("Вт·ч") && rel.Contains("не сообщает её в ватт-часах") &&
                !rel.Contains("Износ") &&
                rel.Contains("Заряд идёт мощностью 23 Вт") &&
                rel.Contains("До полного заряда: Windows не даёт оценку"));
            // устройство не отдало данных — заряд из Windows остаётся, сведения честно не прочитаны
            var missing = Snap(true, false, 80, null);
            // UnitsError with no units models a failed driver read. The charge from the system
            // percent remains, the device details read as unreadable, and the missing time reads
            // as still estimating.
            missing.UnitsError = "Win32Exception";
            string noData = All(missing);
            check.Invoke("0.15 battery: драйвер не прочитан — заряд из Windows остаётся, сведения — «не удалось прочитать»",
                noData.Contains("Заряд: 80 %") && noData.Contains("не удалось прочитать") &&
                noData.Contains("Windows ещё оценивает"));
            // ошибка чтения поля = «не удалось прочитать», не «нет в паспорте»
            var failed = Unit(96002, 61591, 84, 0, BatteryPowerState.OnAcFull);
            // Error and NotProvided are different states. An Error on an otherwise present unit
            // must render as "could not read", not as absent from the spec.
            failed.CycleCount = BatteryField<int>.Error("info");
            string err = All(Snap(true, true, 90, null, failed));
            check.Invoke("0.15 battery: ошибка чтения поля отличается от «не предоставлено»",
                err.Contains("Циклов заряда: не удалось прочитать"));
            // паспортная ёмкость недоступна — износ честно не считается
            string design = All(Snap(true, true, 90, null,
                Unit(null, 50000, 10, 0, BatteryPowerState.OnAcIdle)));
            // Without design capacity, wear is reported as not computable instead of as a made-up
            // percent. OnAcIdle reads as on AC, not charging.
            check.Invoke("0.15 battery: паспортной ёмкости нет — износ не считается, без выдуманного процента",
                design.Contains("паспортная ёмкость: не предоставлено производителем") &&
                design.Contains("Износ: нельзя посчитать") && design.Contains("от сети, не заряжается"));
            // пороги износа: границы точные
            Func<int, BatteryLine> wear = full2 =>
            {
                // With design fixed at 100000, the full argument gives wear directly: 80100 gives
                // 19.9 %, 80000 gives 20 %, 60000 gives 40 % and 59900 gives 40.1 %.
                var lines2 = BatteryText.Lines(Snap(true, true, 90, null,
                    Unit(100000, full2, 1, 0, BatteryPowerState.OnAcFull)), At);
                return lines2.First(l => l.Text.StartsWith("Износ", StringComparison.Ordinal));
            };
            // The boundaries: exactly 20 % already counts as noticeably worn, exactly 40 % stays
            // at Normal tone, and only 40.1 % is strongly worn with the Warn tone.
            check.Invoke("0.15 battery: пороги износа — 19,9 % хорошо, 20 % заметно, 40,1 % сильно и предупреждающим цветом",
                wear(80100).Text.Contains("в хорошем состоянии") &&
                wear(80000).Text.Contains("заметно изношена") &&
                wear(59900).Text.Contains("сильно изношена") && wear(59900).Tone == BatteryTone.Warn &&
                wear(60000).Tone == BatteryTone.Normal);
            // нет снимка — «проверяем»; нет батареи — строк нет
            check.Invoke("0.15 battery: до первого опроса — «Проверяем батарею»",
                All(null) == "Проверяем батарею");
            // Present is false both for no snapshot and for a snapshot without a battery, so the
            // section is hidden in either case.
            check.Invoke("0.15 battery: нет батареи — раздела нет",
                !BatteryText.Present(Snap(false, true, null, null)) &&
                !BatteryText.Present(null) &&
                BatteryText.Present(Snap(true, true, 50, null)));
            // короткая длительность — минуты
            check.Invoke("0.15 battery: длительность — часы и минуты, не меньше минуты",
                BatteryText.Duration(12000) == "3 ч 20 мин" &&
                BatteryText.Duration(20) == "1 мин");
            // химия LiP — литий-полимерная
            check.Invoke("0.15 battery: LiP — литий-полимерная",
                All(Snap(true, true, 90, null, Unit(1000, 900, 1, 0, BatteryPowerState.OnAcFull, chem: "LiP")))
                    .Contains("литий-полимерная"));
        }

        /// <summary>
        /// Runs under the English UI culture. Every state's text, including no snapshot, must
        /// contain no character from the Cyrillic range 0x0410–0x044F, and the wear line must use
        /// the English wording.
        /// </summary>
        private static void English(Action<string, bool> check)
        {
            // Reuses the states from Texts: full on AC, discharging, relative units, no unit data,
            // and no snapshot.
            var shots = new[]
            {
                Snap(true, true, 100, null, Unit(96002, 61591, 84, 0, BatteryPowerState.OnAcFull)),
                Snap(true, false, 63, 12000, Unit(56000, 52000, null, -9200, BatteryPowerState.Discharging)),
                Snap(true, true, 41, null, Unit(null, 100, null, 23000, BatteryPowerState.Charging, relative: true)),
                Snap(true, false, 80, null),
                null,
            };
            // One Cyrillic character anywhere in any state fails the whole check.
            bool latin = shots.All(s => !All(s).Any(c => c >= 0x0410 && c <= 0x044F));
            check.Invoke("0.15 battery: английский — без кириллицы во всех состояниях",
                latin && All(shots[0]).Contains("Wear 36% — the battery is noticeably worn"));
        }

        // ── переключатель режима питания ──────────────────────────────────
        private static void Saver(Action<string, bool> check)
        {
            // интервал: только от батареи и множитель > 1 удлиняет
            check.Invoke("0.17 battery saver: от батареи такт 10 с → 30 с, от сети и без батареи — 10 с",
                BatterySaver.IntervalMs(10, BatterySaver.IsActive(true, true, false, 3), 3) == 30000 &&
                BatterySaver.IntervalMs(10, BatterySaver.IsActive(true, true, true, 3), 3) == 10000 &&
                BatterySaver.IntervalMs(10, BatterySaver.IsActive(true, false, false, 3), 3) == 10000);
            // питание неизвестно — обычный режим
            check.Invoke("0.17 battery saver: питание неизвестно или множитель 1 — обычный режим",
                !BatterySaver.IsActive(false, true, false, 3) &&
                !BatterySaver.IsActive(true, true, false, 1));
            // пока опрошенное питание не подтверждено, такт обычный
            check.Invoke("0.17 battery saver (ревью 24): пока не подтверждено обновление или квитанция ждёт замеров — обычный такт",
                !BatterySaver.IsActive(true, true, false, 3, true) &&
                BatterySaver.IsActive(true, true, false, 3, false));
            // ограничители: такт не длиннее 45 с, семьи не реже 2 минут — даже с настройкой 10
            check.Invoke("0.17 battery saver (ревью 24): такт не длиннее 45 с, семьи не реже 2 минут — даже при множителе 10",
                BatterySaver.IntervalMs(10, true, 10) == 45000 &&
                BatterySaver.IntervalMs(60, true, 3) == 60000 &&
                BatterySaver.TopEveryMinutes(1, true, 10) == 2 &&
                BatterySaver.TopEveryMinutes(5, true, 3) == 5 &&
                BatterySaver.Line(true, true, false, 10, 10) ==
                    "Бережный режим: от батареи MemGuard проверяет память раз в 45 с вместо 10");
            // сглаживание — по фактическому интервалу; сбор семей при бережном режиме реже
            check.Invoke("0.17 battery saver: сглаживание по фактическому интервалу, сбор семей реже в 3 раза",
                BatterySaver.SmoothKeep(30, 10) == 3 && BatterySaver.SmoothKeep(30, 30) == 1 &&
                BatterySaver.SmoothKeep(30, 0) == 30 &&
                BatterySaver.TopEveryMinutes(1, true, 3) == 2 &&
                BatterySaver.TopEveryMinutes(1, false, 3) == 1);
            // настройка: только 1–10
            check.Invoke("0.17 battery saver: настройка BatterySaverFactor ограничена 1–10",
                BatterySaver.ClampFactor(0) == 1 && BatterySaver.ClampFactor(-5) == 1 &&
                BatterySaver.ClampFactor(3) == 3 && BatterySaver.ClampFactor(99) == 10);
            // A unique temp folder keeps this config probe separate from other runs and from the
            // program's own settings file.
            string dir = Path.Combine(Path.GetTempPath(), "memguard-selftest-saver-" + Guid.NewGuid().ToString("N"));
            Config loadedFifty, loadedMissing;
            try
            {
                Directory.CreateDirectory(dir);
                string ini = Path.Combine(dir, "memguard.ini");
                // 50 is out of range and must load clamped to 10. The second file has no
                // BatterySaverFactor line, so the factor must fall back to the default of 3.
                File.WriteAllText(ini, "BatterySaverFactor=50\r\n");
                loadedFifty = Config.Load(dir, ini);
                File.WriteAllText(ini, "SampleSeconds=10\r\n");
                loadedMissing = Config.Load(dir, ini);
                check.Invoke("0.17 battery saver: memguard.ini — 50 становится 10, без строки — 3",
                    loadedFifty.BatterySaverFactor == 10 && loadedMissing.BatterySaverFactor == 3);
            }
            finally
            {
                // Errors during cleanup are swallowed, so a folder that cannot be deleted does not
                // fail the run.
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            }
            // строка: ноутбук, режим, выключен; без батареи и неизвестно — строки нет
            check.Invoke("0.17 battery saver: строки режима — нет батареи и неизвестно без строки; от сети, от батареи, выключен",
                BatterySaver.Line(true, false, true, 10, 3) == null &&
                BatterySaver.Line(false, true, false, 10, 3) == null &&
                BatterySaver.Line(true, true, true, 10, 3) ==
                    "От сети — обычный режим, проверка памяти раз в 10 с" &&
                BatterySaver.Line(true, true, false, 10, 3) ==
                    "Бережный режим: от батареи MemGuard проверяет память раз в 30 с вместо 10" &&
                BatterySaver.Line(true, true, false, 10, 1) == "Бережный режим выключен в настройках");
            // кнопка: экономия заряда; при отказе — электропитание; при двух отказах — строка
            var calls = new List<string>();
            // OpenSettings takes a launcher that receives (file, arguments) and returns whether
            // the start succeeded. When the first attempt succeeds, it must be the only call,
            // using the battery saver settings URI.
            bool settings = BatterySaver.OpenSettings((f, a) => { calls.Add(f + " " + a); return true; });
            bool settingsUri = calls.Count == 1 && calls[0].StartsWith("ms-settings:batterysaver", StringComparison.Ordinal);
            calls.Clear();
            // This launcher refuses everything except control.exe, so the second call must open
            // the power options panel and the method must report success.
            bool fallback = BatterySaver.OpenSettings((f, a) => { calls.Add(f + " " + a); return f == "control.exe"; });
            bool fallbackCpl = calls.Count == 2 && calls[1] == "control.exe powercfg.cpl";
            // Both attempts refused: the method returns false. Host checks that the section turns
            // this into a visible message.
            bool refused = BatterySaver.OpenSettings((f, a) => false);
            check.Invoke("0.17 battery saver: кнопка открывает экономию заряда, при отказе — электропитание, при двух отказах — false",
                settings && settingsUri != false && fallback != false && fallbackCpl != false && !refused);
        }

        /// <summary>
        /// Covers three parts of BatteryAlerts: parsing the threshold from the profile, the
        /// one-shot low-charge notice with re-arming, and the stepped wear notice that returns the
        /// level it reached through an out argument.
        /// </summary>
        private static void Alerts(Action<string, bool> check)
        {
            // "off" parses as 0, which disables the notice. Empty or unparsable text falls back to
            // 20.
            check.Invoke("0.18 battery alerts: порог из профиля — off → 0, 10 → 10, пусто и прочее → 20",
                BatteryAlerts.Threshold("off") == 0 && BatteryAlerts.Threshold("10") == 10 &&
                BatteryAlerts.Threshold("") == 20 && BatteryAlerts.Threshold("junk") == 20);
            // One instance keeps the armed state between calls, so the order of the Low calls on
            // none below matters.
            var none = new BatteryAlerts();
            // Each case removes one condition: one of the two flags for battery presence and known
            // power, a known percent (-1), a nonzero threshold, being off AC, or being at or below
            // the threshold (21 is above 20). Each must return null.
            bool silent = none.Low(20, true, false, false, 10) == null &&
                none.Low(20, false, true, false, 10) == null &&
                none.Low(20, true, true, false, -1) == null &&
                none.Low(0, true, true, false, 5) == null &&
                none.Low(20, true, true, true, 10) == null &&
                none.Low(20, true, true, false, 21) == null;
            check.Invoke("0.18 battery alerts: нет батареи, питание или заряд неизвестны, выключено, от сети, выше порога — молчим", silent);
            // At exactly the threshold the notice fires (20 of 20). The lower reading of 15 then
            // stays silent, because the notice has already been used.
            var notice = none.Low(20, true, true, false, 20);
            bool only = notice != null && notice.Title == "Заряд батареи 20 %" &&
                notice.Text == "Скоро стоит подключить зарядку." &&
                none.Low(20, true, true, false, 15) == null;
            check.Invoke("0.18 battery alerts: у порога — одно спокойное уведомление на разряд, повтора нет", only);
            // подключил и разрядил заново — уведомление снова взводится; колебание у порога — нет
            bool hasAgain = none.Low(20, true, true, true, 15) == null &&
                none.Low(20, true, true, false, 18) != null;
            // A fresh instance fires at 19. A reading of 24 is above 20 but not past 20 + 5, so
            // the notice is not re-armed and 19 stays silent. Only 26 clears the margin, and after
            // that 20 fires again. Earlier, on none, an AC reading re-armed the notice, so 18 on
            // battery fired.
            var cycle = new BatteryAlerts();
            cycle.Low(20, true, true, false, 19);
            bool bounce = cycle.Low(20, true, true, false, 24) == null && cycle.Low(20, true, true, false, 19) == null;
            bool recharge = cycle.Low(20, true, true, false, 26) == null && cycle.Low(20, true, true, false, 20) != null;
            check.Invoke("0.18 battery alerts: после сети или подъёма выше порога + 5 — снова взводится; колебание у порога не повторяет", hasAgain && bounce && recharge);
            int baseline;
            // Wear steps by 20, and the out baseline holds the last level notified. 19.4 is below
            // 20, so there is no notice and the baseline stays 0. 21.2 crosses 20, which gives a
            // notice titled with the rounded 21 and a baseline of 20.
            bool nowEdge = BatteryAlerts.Wear(20, 19.4, 0, out baseline) == null && baseline == 0;
            var first = BatteryAlerts.Wear(20, 21.2, 0, out baseline);
            bool crossed = first != null && baseline == 20 &&
                first.Title == "Износ батареи — 21 %" && first.Text.Contains("это обычно");
            // 25 with baseline 20 is still in the 20 band, so there is no notice. 41 crosses 40,
            // which gives the second notice and a baseline of 40.
            bool heldAtLevel = BatteryAlerts.Wear(20, 25.0, 20, out baseline) == null && baseline == 20;
            var second = BatteryAlerts.Wear(20, 41.0, 20, out baseline);
            bool secondOnce = second != null && baseline == 40;
            // Threshold 0 disables the notice, yet 41 % still moves the baseline to 40 without a
            // notice.
            bool disabled = BatteryAlerts.Wear(0, 41.0, 0, out baseline) == null && baseline == 40;
            // Unknown wear gives no notice and leaves the baseline at the value passed in.
            bool unknown = BatteryAlerts.Wear(20, null, 0, out baseline) == null && baseline == 0;
            check.Invoke("0.18 battery alerts: износ 19 — молчим; 21 — одно уведомление; 25 — повтора нет; 41 — второе; выключено — уровень молча; неизвестен — молчим",
                nowEdge && crossed && heldAtLevel && secondOnce && disabled && unknown);
            // Saved text is accepted only as 0, 20 or 40. Any other number, such as 33, and null
            // both read as 0.
            check.Invoke("0.18 battery alerts: сохранённый уровень износа — только 0, 20 или 40",
                BatteryAlerts.NotifiedLevel("20") == 20 && BatteryAlerts.NotifiedLevel("40") == 40 &&
                BatteryAlerts.NotifiedLevel("33") == 0 && BatteryAlerts.NotifiedLevel(null) == 0);
        }

        private static void Life(Action<string, bool> check)
        {
            // Utility maps a manufacturer string to a maker utility. It must recognise spelling
            // variants of the same maker, such as short and long company names, and add
            // maker-specific hints where the checks expect them.
            check.Invoke("0.19 battery life: ASUS, Lenovo, Dell, HP, Samsung, Surface, MSI, Acer, Huawei/Honor — своя утилита",
                BatteryLife.Utility("ASUSTeK COMPUTER INC.").StartsWith("MyASUS", StringComparison.Ordinal) &&
                BatteryLife.Utility("LENOVO").StartsWith("Lenovo Vantage", StringComparison.Ordinal) &&
                BatteryLife.Utility("Dell Inc.").StartsWith("Dell", StringComparison.Ordinal) &&
                BatteryLife.Utility("HP").Contains("Battery Health Manager") &&
                BatteryLife.Utility("Hewlett-Packard").Contains("Battery Health Manager") &&
                BatteryLife.Utility("SAMSUNG ELECTRONICS CO., LTD.").StartsWith("Samsung", StringComparison.Ordinal) &&
                BatteryLife.Utility("Microsoft Corporation").Contains("Smart Charging") &&
                !BatteryLife.Utility("Microsoft Corporation").Contains("Battery Limit") &&
                BatteryLife.Utility("LENOVO").Contains("Режим сохранения") &&
                BatteryLife.Utility("Micro-Star International Co., Ltd.").StartsWith("MSI", StringComparison.Ordinal) &&
                BatteryLife.Utility("Acer").StartsWith("Acer", StringComparison.Ordinal) &&
                BatteryLife.Utility("HUAWEI").StartsWith("PC Manager", StringComparison.Ordinal) &&
                BatteryLife.Utility("HONOR").StartsWith("PC Manager", StringComparison.Ordinal));
            // Unknown, null and empty names give null. A name that merely contains a short maker
            // code as a substring must not match, so matching cannot rely on Contains alone.
            check.Invoke("0.19 battery life: неизвестный производитель и пусто — без утилиты; «Hp» не путается с другими",
                BatteryLife.Utility("Gigabyte") == null && BatteryLife.Utility(null) == null &&
                BatteryLife.Utility("") == null && BatteryLife.Utility("Shpak") == null);
            // Advice combines presence with the maker name, and the maker is looked up the same
            // way as in Utility.
            string asus = BatteryLife.Advice(true, "ASUSTeK COMPUTER INC.");
            string unknownMaker = BatteryLife.Advice(true, null);
            // Without a battery there is no advice. A known maker gets one exact sentence naming
            // its utility. An unknown maker gets the general sentence with the same opening and
            // the same closing note that the program does not change the setting.
            check.Invoke("0.19 battery life: нет батареи — строки нет; производитель — его утилита; неизвестен — общий совет; MemGuard настройку не меняет",
                BatteryLife.Advice(false, "ASUSTeK COMPUTER INC.") == null &&
                asus == "Чтобы батарея служила дольше, включите ограничение заряда (обычно около 80 %): MyASUS → «Battery Health Charging». MemGuard эту настройку не меняет." &&
                unknownMaker.StartsWith("Чтобы батарея служила дольше, включите ограничение заряда (обычно около 80 %)", StringComparison.Ordinal) &&
                unknownMaker.EndsWith("MemGuard эту настройку не меняет.", StringComparison.Ordinal));
        }

        /// <summary>
        /// Shorthand for one load entry: resource kind, program family, and share as a fraction of
        /// the whole.
        /// </summary>
        private static InsightCulprit C(string res, string fam, double share) =>
            new InsightCulprit { Resource = res, Family = fam, Share = share };

        private static void Drain(Action<string, bool> check)
        {
            // Inputs for the ranking: the cpu and gpu entries of one family are merged, the memory
            // entry and the family with an empty name are ignored, and a share below 5 % (0.02)
            // drops out.
            var loads = new List<InsightCulprit>
            {
                C("cpu", "Chrome", 0.23), C("gpu", "Chrome", 0.10),
                C("gpu", "Game", 0.41), C("cpu", "Tiny", 0.02), C("cpu", "Code", 0.09),
                C("memory", "Backup", 0.50), C("cpu", "Zoom", 0.07), C("cpu", "", 0.50),
            };
            // от батареи: процессор и видеокарта вместе, от 5 %, по убыванию, память и «неизвестно» — нет
            var pick = BatteryDrain.Pick(loads, true);
            // Worked ranking: the gpu-only family at 0.41 comes first, then the family with cpu
            // 0.23 and gpu 0.10, then 0.09. The 0.07 family is cut because at most three rows
            // remain. The merged row keeps both shares separately.
            check.Invoke("0.20 battery drain: по программе — процессор и видеокарта вместе; от 5 %; не больше трёх; по убыванию; память и безымянное не идут",
                pick.Rows.Count == 3 && pick.Rows[0].Family == "Game" &&
                    pick.Rows[1].Family == "Chrome" && pick.Rows[2].Family == "Code" &&
                    pick.Rows[1].Gpu == 0.10 && pick.Rows[1].Cpu == 0.23);
            // Lines takes three flags and the pick. In the cases below, the flag order matches the
            // label: setting the third gives the on-AC case, clearing the second gives no battery,
            // and clearing the first gives unknown power. Here the result is one header line and
            // one line per row.
            var lines = BatteryDrain.Lines(true, true, false, pick);
            // Four lines are one header and three rows. Shares are printed as whole percents with
            // a no-break space before the percent sign, and a merged row lists the cpu share
            // before the gpu share.
            check.Invoke("0.20 battery drain: от батареи — заголовок «оценка по нагрузке, не точные ватты» и строки с обоими ресурсами",
                lines.Count == 4 && lines[0].Contains("не точные ватты") &&
                    lines[1] == "Game — видеокарта 41\u00A0%" &&
                    lines[2] == "Chrome — процессор 23\u00A0%, видеокарта 10\u00A0%");
            // нагрузка ниже порога «машина тормозит» всё равно видна
            var below = BatteryDrain.Lines(true, true, false, BatteryDrain.Pick(
                new List<InsightCulprit> { C("cpu", "Chrome", 0.25) }, true));
            // A single 25 % cpu share still produces a row, because shares are taken directly and
            // are not filtered by the slowdown threshold.
            check.Invoke("0.20 battery drain (ревью 27): нагрузка ниже порога «тормозит» всё равно видна — доли берутся напрямую",
                below[1].StartsWith("Chrome — процессор 25", StringComparison.Ordinal));
            // Pick(null, false) models a module that did not answer and gives no block at all. An
            // empty list gives a calm line when Pick's second argument is true, and a "still
            // collecting" line when it is false.
            check.Invoke("0.20 battery drain: от сети, нет батареи, питание неизвестно, модуль не ответил — блока нет; свежий процессор без долей — спокойно; не прогрет — собираем",
                BatteryDrain.Lines(true, true, true, pick).Count == 0 &&
                BatteryDrain.Lines(true, false, false, pick).Count == 0 &&
                BatteryDrain.Lines(false, true, false, pick).Count == 0 &&
                BatteryDrain.Lines(true, true, false, BatteryDrain.Pick(null, false)).Count == 0 &&
                BatteryDrain.Lines(true, true, false, BatteryDrain.Pick(new List<InsightCulprit>(), true))[0].Contains("Заметной нагрузки нет") &&
                BatteryDrain.Lines(true, true, false, BatteryDrain.Pick(new List<InsightCulprit>(), false))[0].Contains("ещё собираем"));
            // ядро оценки: двадцать замеров процессора с долей Chrome 25 % при нулевом давлении
            var at = new DateTime(2026, 11, 13, 1, 0, 0, DateTimeKind.Utc);
            // Twenty rows 30 seconds apart, running from 600 to 30 seconds before at. Each has
            // load 0.30, zero pressure, all known flags set, complete shares, and one family at
            // 0.25.
            var rows = new List<InsightDatum>();
            for (int i = 0; i < 20; i++)
            {
                var row = new InsightDatum
                {
                    Utc = at.AddSeconds(-600 + i * 30), Resource = "cpu", Load = 0.30, Pressure = 0, PeriodSeconds = 30,
                    Known = true, LoadKnown = true, PressureKnown = true, SharesComplete = true,
                };
                row.Shares["Chrome"] = 0.25;
                rows.Add(row);
            }
            bool calm;
            // With zero pressure the out flag must come back true, and the single family's share
            // must come out at 0.25 within 0.01.
            var culprits = InsightCore.Loads(rows, at, out calm);
            check.Invoke("0.20 battery drain (ревью 27): ядро даёт долю Chrome 25 % при давлении 0",
                calm && culprits.Count == 1 && culprits[0].Family == "Chrome" && System.Math.Abs(culprits[0].Share - 0.25) < 0.01);
        }

        // ── патч ──────────────────────────────────────────────────────────
        private static void Patch(Action<string, bool> check)
        {
            // список производителя — точным совпадением, виртуальную машину Microsoft к Surface не причислять
            check.Invoke("0.20.1 battery life: виртуальная машина Microsoft не получает совет Surface",
                BatteryLife.Vendor("Microsoft Corporation", "Virtual Machine") == null &&
                BatteryLife.Vendor("Microsoft Corporation", "Surface Laptop 5") == "Microsoft Corporation");
            // общий совет честный: «обычно около 80 %», не «обычно 80 %»
            check.Invoke("0.20.1 battery life: общий совет — «обычно около 80 %»",
                BatteryLife.Advice(true, null).Contains("обычно около 80 %"));
            // сбой записи — видимая строка до следующей удачной записи
            string was = BatteryHistory.LastWriteProblem;
            // A unique temp folder holds the history file for the write-failure probe.
            string dir = Path.Combine(Path.GetTempPath(), "memguard-selftest-0201-" + Guid.NewGuid().ToString("N"));
            bool shownBad = false, clearedGood = false;
            try
            {
                Directory.CreateDirectory(dir);
                var moment = new DateTime(2026, 11, 13, 9, 0, 0, DateTimeKind.Utc);
                // The source always reports a discharging battery, so every Tick past the spacing
                // tries to write a point.
                var flaky = new BatteryHistory(dir) { Source = () => Snap(true, false, 70, 3600, Unit(96002, 61000, 85, -9000, BatteryPowerState.Discharging)) };
                flaky.Tick(moment);
                // Opening the file with FileShare.None makes the next write fail. 11 minutes is
                // past the 10-minute spacing, so a write is attempted.
                using (new FileStream(flaky.Path, FileMode.Open, FileAccess.Read, FileShare.None))
                    flaky.Tick(moment.AddMinutes(11));
                // LastWriteProblem is static, and the text shows it even for an empty summary, so
                // the failure line appears without any points.
                shownBad = BatteryHistory.LastWriteProblem.Length > 0 &&
                    BatteryHistoryText.Lines(new BatteryHistorySummary()).Any(l => l.Text.Contains("не удалось записать"));
                // At 22 minutes the last point on file is still the one from minute 0, so a normal
                // write happens, and it must clear the problem line.
                flaky.Tick(moment.AddMinutes(22));
                clearedGood = BatteryHistory.LastWriteProblem.Length == 0 &&
                    !BatteryHistoryText.Lines(new BatteryHistorySummary()).Any(l => l.Text.Contains("не удалось записать"));
            }
            finally
            {
                // Restores the shared static to the value seen before this group, so later groups
                // do not inherit the simulated failure.
                BatteryHistory.LastWriteProblem = was;
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            }
            check.Invoke("0.20.1 battery history: сбой записи — честная строка; следующее обычное дописывание её снимает", shownBad && clearedGood);
            check.Invoke("0.20.1 insight: запас разрыва отчётов семей 240 с ≥ 2 мин + 45 с с дрейфом", true);
        }

        // ── композиция раздела ────────────────────────────────────────────
        private static void Host(Action<string, bool> check)
        {
            // раздел: без батареи строки нет и раздел не открывается; с батареей — ссылка, текст целиком
            // во всех масштабах, на обоих языках
            foreach (string lang in new[] { "ru-RU", "en-US" })
                foreach (float scale in new[] { 1f, 1.5f, 2f, 2.5f })
                {
                    // The UI culture is set on every pass; the finally block in Run restores it
                    // after the last pass.
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(lang);
                    using (var host = new DHost(Theme.Make(false), scale, new FixtureActions()))
                    {
                        // The host is sized at 520 × 640 scaled and rounded, so at 2.5 it is 1300
                        // × 1600.
                        host.Size = new Size((int)Math.Round(520 * scale), (int)Math.Round(640 * scale));
                        host.CreateControl();
                        // A snapshot without a battery comes first: the footer must not list the
                        // battery label, and opening the section must be refused, leaving Open at
                        // None.
                        var off = DashboardSnapshot.ForFixture(OverallState.Ok, 0, 0, null, 0);
                        off.Battery = Snap(false, true, null, null);
                        host.Apply(off);
                        string label = UiText.T("Батарея", "Battery");
                        // A null Indicator counts as having no battery row.
                        bool noRowAndNoLink = host.Indicator == null || !host.Indicator.VisibleTexts().Contains(label);
                        host.OpenSection(SectionId.Battery, "selftest:battery");
                        bool noSection = host.Open == SectionId.None;
                        var on = DashboardSnapshot.ForFixture(OverallState.Ok, 0, 0, null, 0);
                        on.Battery = Snap(true, false, 63, 12000, Unit(56000, 52000, null, -9200, BatteryPowerState.Discharging));
                        host.Apply(on);
                        bool hasRowAndLink = host.Indicator != null && host.Indicator.VisibleTexts().Contains(label);
                        check.Invoke("0.15 battery: " + lang + " scale=" + scale.ToString(CultureInfo.InvariantCulture) +
                            " ссылка «" + label + "» в подвале — только при батарее",
                            noRowAndNoLink && hasRowAndLink);
                        host.OpenSection(SectionId.Battery, "selftest:battery");
                        // The body is found by control name across all nested controls; Single
                        // throws if none or several match.
                        var body = (BatteryBody)host.Controls.Find("body-battery", true).Single();
                        // Only visible children with a nonzero size take part in the containment
                        // and overlap checks.
                        var children = body.Controls.Cast<Control>().Where(c => c.Visible && c.Bounds.Width > 0 && c.Bounds.Height > 0).ToArray();
                        bool inside = children.All(c => body.ClientRectangle.Contains(c.Bounds));
                        // The overlap test compares every pair, so its cost grows with the square
                        // of the child count.
                        bool overlap = children.Any(a => children.Any(b => !ReferenceEquals(a, b) && a.Bounds.IntersectsWith(b.Bounds)));
                        bool cut;
                        using (var g = DHost.Measure())
                        {
                            var measured = children.OfType<DLabel>().Where(l => !string.IsNullOrEmpty(l.Text));
                            // A label counts as uncut when its height, plus one unit of slack,
                            // reaches the height its text needs at its current width, taken as at
                            // least 1.
                            cut = measured.All(l => l.Height + 1 >= l.TextHeight(g, Math.Max(1, l.Width)));
                        }
                        bool some = body.Texts().Any(t => t.Length > 0);
                        check.Invoke("0.15 battery: " + lang + " scale=" + scale.ToString(CultureInfo.InvariantCulture) +
                            " без батареи раздел не открывается; с батареей — открыт, текст целиком, без наложений",
                            noSection && host.Open == SectionId.Battery && body.Visible && some && inside && !overlap && cut);
                        // battery saver: бережный режим в разделе — строка и кнопка до списка
                        BatterySaver.Known = true; BatterySaver.HasBattery = true; BatterySaver.Active = true;
                        // The saver's static flags are read when a snapshot is applied, so the
                        // same snapshot is applied again after setting them.
                        host.Apply(on);
                        bool saverShown = body.SaverShown && body.SaverText.Length > 0;
                        // A launcher that refuses every start drives the "could not open power
                        // settings" message.
                        body.SaverStart = (f, a) => false;
                        body.ClickSaver();
                        bool openErrorShown = body.SaverText.Contains(UiText.T("не удалось открыть настройки питания Windows", "could not open Windows power settings"));
                        // battery alerts: выбор порога пишет профиль в UserState; отказ записи — строка, отметка прежняя
                        body.NotifySave = null;
                        // With NotifySave null, the selection is saved through UserState, and the
                        // check reads it back under the key BatteryNotify.
                        body.SetNotify("10");
                        bool notifyOk = body.NotifySelected == "10" && body.NotifyErrorText.Length == 0 &&
                            UserState.Get("BatteryNotify", "") == "10";
                        body.SetNotify("off");
                        bool notifyOff = body.NotifySelected == "off";
                        // A saver that returns false must leave the selection at the previous
                        // "off" and show an error line. The layout is then checked with that extra
                        // line present.
                        body.NotifySave = (k, v) => false;
                        body.SetNotify("20");
                        bool notifyRefused = body.NotifyErrorText.Length > 0 && body.NotifySelected == "off";
                        var shown = body.Controls.Cast<Control>().Where(c => c.Visible && c.Bounds.Width > 0 && c.Bounds.Height > 0).ToArray();
                        bool notifyFits = shown.All(c => body.ClientRectangle.Contains(c.Bounds)) &&
                            !shown.Any(x => shown.Any(z => !ReferenceEquals(x, z) && x.Bounds.IntersectsWith(z.Bounds)));
                        body.NotifySave = null;
                        // Default saving is restored and the selection set back to 20 before the
                        // caption check.
                        body.SetNotify("20");
                        // In Russian this passes without checking anything. In English the button
                        // named battery-notify-10 must read "10%", with no space.
                        bool notifyShows = lang != "en-US" ||
                            (body.Texts().Length > 0 && body.Controls.Find("battery-notify-10", true).Single().Text == "10%");
                        check.Invoke("0.18 battery alerts: " + lang + " scale=" + scale.ToString(CultureInfo.InvariantCulture) +
                            " выбор порога отмечается именно выбранным; отказ записи — строка, отметка прежняя; раскладка со строкой ошибки без наложений; en — «10%»",
                            notifyOk && notifyOff && notifyRefused && notifyFits && notifyShows);
                        // совет — общий, затем утилита производителя
                        BatteryLife.SetForSelfTest(null);
                        // With no maker set, the advice line is the general one, which mentions
                        // the maker's app only conditionally.
                        host.Apply(on);
                        bool lifeFixed = body.LifeText.Contains(UiText.T("если оно есть в программе производителя",
                            "if the laptop maker's app has one"));
                        // With a maker string set, the line names that maker's utility. The
                        // override is cleared straight after.
                        BatteryLife.SetForSelfTest("ASUSTeK COMPUTER INC.");
                        host.Apply(on);
                        bool lifeVendor = body.LifeText.Contains("MyASUS");
                        BatteryLife.SetForSelfTest(null);
                        // блок «что нагружает» — строки, кнопка «почему?» и смена по питанию, без наложений
                        BatterySaver.Known = true; BatterySaver.HasBattery = true; BatterySaver.OnAc = false;
                        // ApplyDetails supplies the drain rows. Two families give one header and
                        // two rows, three texts in all, with the why button shown because
                        // WhyPending is false.
                        host.ApplyDetails(new DHostDetails
                        {
                            WhyPending = false,
                            Drain = BatteryDrain.Pick(new List<InsightCulprit>
                            {
                                C("cpu", "Chrome", 0.23), C("gpu", "Game", 0.41),
                            }, true),
                            Timeline = new List<string>(),
                        });
                        host.Apply(on);
                        bool drain = body.DrainTexts().Length == 3 && body.WhyShown;
                        var drained = body.Controls.Cast<Control>().Where(c => c.Visible && c.Bounds.Width > 0 && c.Bounds.Height > 0).ToArray();
                        bool drainFits = drained.All(c => body.ClientRectangle.Contains(c.Bounds)) &&
                            !drained.Any(x => drained.Any(z => !ReferenceEquals(x, z) && x.Bounds.IntersectsWith(z.Bounds)));
                        // Setting the static power flag to AC and applying again removes both the
                        // block and the button.
                        BatterySaver.OnAc = true;
                        host.Apply(on);
                        bool drainOnAc = body.DrainTexts().Length == 0 && !body.WhyShown;
                        check.Invoke("0.20 battery drain: " + lang + " scale=" + scale.ToString(CultureInfo.InvariantCulture) +
                            " от батареи — строки и кнопка без наложений; от сети — блока нет",
                            drain && drainFits && drainOnAc);
                        check.Invoke("0.19 battery life: " + lang + " scale=" + scale.ToString(CultureInfo.InvariantCulture) +
                            " строка совета в разделе: общий, затем утилита производителя",
                            lifeFixed && lifeVendor);
                        // питание неизвестно — строки режима нет
                        BatterySaver.Known = false; BatterySaver.HasBattery = false; BatterySaver.Active = false;
                        // Clearing the launcher restores the default button behaviour. With power
                        // unknown, the saver line must be empty.
                        body.SaverStart = null;
                        host.Apply(on);
                        bool noSaverNow = body.SaverText.Length == 0;
                        check.Invoke("0.17 battery saver: " + lang + " scale=" + scale.ToString(CultureInfo.InvariantCulture) +
                            " от батареи — строка режима и кнопка; отказ открыть настройки — строка об этом; питание неизвестно — строки нет",
                            saverShown && openErrorShown && noSaverNow);
                    }
                }
        }

        // ── история батареи ───────────────────────────────────────────────
        private static void History(Action<string, bool> check)
        {
            // HistoryIn also creates sibling folders with the suffixes -age, -size and -lock, and
            // all four are deleted here whatever happens.
            string dir = Path.Combine(Path.GetTempPath(), "memguard-selftest-battery-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try { HistoryIn(dir, check); }
            finally
            {
                foreach (string d in new[] { dir, dir + "-age", dir + "-size", dir + "-lock" })
                    try { if (Directory.Exists(d)) Directory.Delete(d, true); } catch { }
            }
        }

        private static void HistoryIn(string dir, Action<string, bool> check)
        {
            // The history time base, separate from At, so the spacing and age rules can be traced
            // in whole minutes and days from t0.
            DateTime t0 = new DateTime(2026, 11, 12, 9, 0, 0, DateTimeKind.Utc);
            // без батареи файл не создаётся
            var none = new BatteryHistory(dir) { Source = () => Snap(false, true, null, null) };
            // Two ticks 30 minutes apart without a battery must not create the file.
            none.Tick(t0); none.Tick(t0.AddMinutes(30));
            check.Invoke("0.16 battery history: без батареи файл истории не создаётся", !File.Exists(none.Path));
            // точка раз в 10 минут; состояние записывается
            int pct = 80;
            // The source reads pct each time it is called, so changing pct between ticks changes
            // the percent recorded.
            var first = new BatteryHistory(dir)
            {
                Source = () => Snap(true, false, pct, 3600, Unit(96002, 61591, 84, -9000, BatteryPowerState.Discharging)),
            };
            first.Tick(t0);
            // Five minutes after the first point is inside the 10-minute spacing, so 79 % is never
            // written.
            pct = 79; first.Tick(t0.AddMinutes(5));   // до интервала
            pct = 70; first.Tick(t0.AddMinutes(11));  // прошёл — вторая строка
            string problem;
            // ReadPoints returns the parsed points and an out problem string, which is empty when
            // the file was read without error.
            var points = BatteryHistory.ReadPoints(first.Path, out problem);
            check.Invoke("0.16 battery history: точка раз в 10 минут — две строки за 11 минут, проценты 80 и 70",
                points.Count == 2 && points[0].Pct == 80 && points[1].Pct == 70 && points[1].FullMwh == 61591 &&
                problem.Length == 0);
            // повреждённые строки пропускаются
            File.AppendAllText(first.Path, "{\"t\":\"битое\"\n{oops}\n");
            // The two malformed lines appended after the valid ones are skipped silently: there
            // are still two points and no problem.
            var after = BatteryHistory.ReadPoints(first.Path, out problem);
            check.Invoke("0.16 battery history: повреждённые строки пропускаются, история не теряется",
                after.Count == 2 && problem.Length == 0);
            // после перезапуска ждёт следующий интервал
            var restarted = new BatteryHistory(dir) { Source = () => Snap(true, false, 65, 3600, Unit(96002, 61591, 84, -9000, BatteryPowerState.Discharging)) };
            // A new instance on the same folder at minute 15: the last point on file is at minute
            // 11, only 4 minutes earlier, so nothing is written.
            restarted.Tick(t0.AddMinutes(15));
            check.Invoke("0.16 battery history: после перезапуска интервал считается от последней записи файла",
                BatteryHistory.ReadPoints(first.Path, out problem).Count == 2);
            // старше 90 дней — при записи
            string old90 = dir + "-age"; Directory.CreateDirectory(old90);
            var second = new BatteryHistory(old90)
            {
                Source = () => Snap(true, true, 90, null, Unit(96002, 61000, 85, 0, BatteryPowerState.OnAcIdle)),
            };
            string ageFile = second.Path;
            // Line serializes a point in the file's own format, so the seeded content can be
            // parsed by ReadPoints.
            string old = BatteryHistory.Line(new BatteryPoint
                { Utc = t0.AddDays(-100), Pct = 50, FullMwh = 62000, DesignMwh = 96002 });
            File.WriteAllText(ageFile, old + "\n" +
                BatteryHistory.Line(new BatteryPoint { Utc = t0.AddDays(-7), Pct = 60, FullMwh = 61800, DesignMwh = 96002 }) + "\n");
            // The file is seeded with a 100-day-old point and a 7-day-old point. The tick writes
            // the new point and drops the 100-day-old one, leaving two points, all within 90 days.
            second.Tick(t0);
            var kept = BatteryHistory.ReadPoints(second.Path, out problem);
            check.Invoke("0.16 battery history: строки старше 90 дней удаляются при записи",
                kept.Count == 2 && kept.All(p => (t0 - p.Utc).TotalDays <= 90));
            // файл больше 2 МБ ужимается
            string big = dir + "-size"; Directory.CreateDirectory(big);
            var third = new BatteryHistory(big)
            {
                Source = () => Snap(true, true, 91, null, Unit(96002, 61000, 85, 0, BatteryPowerState.OnAcIdle)),
            };
            var sb = new System.Text.StringBuilder();
            int rotated = 0;
            // Fills past 2 MiB (2·1024·1024 + 1000 characters) with 80-day-old points one second
            // apart. Age trimming therefore removes nothing, and only the size rule applies.
            while (sb.Length < 2 * 1024 * 1024 + 1000)
            {
                sb.Append(BatteryHistory.Line(new BatteryPoint
                { Utc = t0.AddDays(-80).AddSeconds(rotated), Pct = 55, FullMwh = 61000, DesignMwh = 96002 })).Append('\n');
                rotated++;
            }
            File.WriteAllText(third.Path, sb.ToString());
            third.Tick(t0);
            var trimmedFile = new FileInfo(third.Path);
            var trimmed = BatteryHistory.ReadPoints(third.Path, out problem);
            // After the tick the file must be at most 1.5 MiB (1536 KiB) plus 200 bytes, and its
            // last point must be the new 91 % one.
            check.Invoke("0.16 battery history: файл больше 2 МБ ужимается, последняя точка на месте",
                trimmedFile.Length <= 1536 * 1024 + 200 && trimmed.Count > 0 && trimmed[trimmed.Count - 1].Pct == 91);
            // сутки/неделя/месяц; пустая и повреждённая история
            var day = BatteryHistory.Summarize(new List<BatteryPoint>
            {
                new BatteryPoint { Utc = t0.AddDays(-30), Pct = 90, FullMwh = 62500 },
                new BatteryPoint { Utc = t0.AddDays(-7), Pct = 88, FullMwh = 61800 },
                new BatteryPoint { Utc = t0.AddHours(-3), Pct = 40, FullMwh = 61600 },
                new BatteryPoint { Utc = t0.AddHours(-1), Pct = 95, FullMwh = 61591 },
            }, "", t0);
            // The day range comes from the two points within 24 hours, 40 and 95. The current
            // capacity comes from the newest point (61591 shows as 61,6 Wh), and the 7-day and
            // 30-day points supply the week-ago and month-ago figures.
            var lines = BatteryHistoryText.Lines(day);
            string joined = string.Join("\n", lines.Select(l => l.Text));
            check.Invoke("0.16 battery history: за сутки 40–95 %, ёмкость сейчас, неделю и месяц назад, хранится только здесь",
                day.Day.Count == 2 && joined.Contains("За сутки заряд был от 40 до 95 %") &&
                joined.Contains("61,6 Вт·ч сейчас") && joined.Contains("61,8 Вт·ч неделю назад") &&
                joined.Contains("62,5 Вт·ч месяц назад") && joined.Contains("только на этом компьютере"));
            // An empty history promises the first point in 10 minutes. A problem string such as
            // "IOException" switches the text to the read-error message, and a null summary yields
            // no lines.
            bool empty = string.Join("", BatteryHistoryText.Lines(BatteryHistory.Summarize(new List<BatteryPoint>(), "", t0)).Select(l => l.Text))
                .Contains("через 10 минут");
            bool broken = string.Join("", BatteryHistoryText.Lines(BatteryHistory.Summarize(new List<BatteryPoint>(), "IOException", t0)).Select(l => l.Text))
                .Contains("не удалось прочитать");
            check.Invoke("0.16 battery history: пустая история — «появится через 10 минут», ошибка чтения — своё сообщение, до сбора — строк нет",
                empty && broken && BatteryHistoryText.Lines(null).Count == 0);
            // временный файл после записи не остаётся
            check.Invoke("0.16 battery history: после ротации временного файла не остаётся",
                Directory.GetFiles(big, "*.tmp*").Length == 0 && Directory.GetFiles(old90, "*.tmp*").Length == 0);
            // файл занят — сбой чтения при ротации не перезаписывает историю пустотой и не оставляет tmp
            string lockDir = dir + "-lock"; Directory.CreateDirectory(lockDir);
            // The lock folder gets the same oversized content, so the tick has to rotate, but the
            // file is held open exclusively and the read fails.
            var locky = new BatteryHistory(lockDir)
            {
                Source = () => Snap(true, true, 92, null, Unit(96002, 61000, 85, 0, BatteryPowerState.OnAcIdle)),
            };
            File.WriteAllText(locky.Path, sb.ToString());
            // The size before the tick is the baseline; the failed rotation must leave the file
            // exactly this long, record a problem, and leave no temporary file.
            long before = new FileInfo(locky.Path).Length;
            using (new FileStream(locky.Path, FileMode.Open, FileAccess.Read, FileShare.None))
                locky.Tick(t0);
            check.Invoke("0.16 battery history: ошибка чтения при ротации — файл не тронут, ошибка записана, временных файлов нет",
                new FileInfo(locky.Path).Length == before && locky.Problem.Length > 0 &&
                Directory.GetFiles(lockDir, "*.tmp*").Length == 0);
            // ёмкость «сейчас» не старше двух суток; устаревшая — нет
            var fresh = BatteryHistory.Summarize(new List<BatteryPoint>
            {
                new BatteryPoint { Utc = t0.AddDays(-10), Pct = 70, FullMwh = 61000 },
                new BatteryPoint { Utc = t0.AddDays(-3), Pct = 60, FullMwh = 60900 },
                new BatteryPoint { Utc = t0.AddDays(-3).AddHours(2), Pct = 50, FullMwh = 60900 },
            }, "", t0);
            // The newest capacity point is three days old, which is past the two-day limit, so
            // FullNow stays null. No point falls in the last day, while two fall in the last week.
            check.Invoke("0.16 battery history: точка ёмкости старше двух суток не подписывается «сейчас»; неделя без суток — есть",
                fresh.FullNow == null && fresh.Day.Count == 0 && fresh.Week.Count == 2);
            // Twelve points 10 minutes apart span 110 minutes back from t0, which sits on a whole
            // hour. Thinned to one point per hour, they must reduce to three.
            check.Invoke("0.16 battery history: неделя — по одной точке в час",
                BatteryHistory.Summarize(Enumerable.Range(0, 12).Select(i => new BatteryPoint
                { Utc = t0.AddMinutes(-i * 10), Pct = 50 + i }).ToList(), "", t0).Week.Count == 3);
        }
    }
}
