/*
 * Runs headless checks of the dashboard shell and reports each one as a named pass or fail through
 * the caller's check callback. Run saves the four Modules slots and the UI culture, then clears
 * the modules. It repeats one block of checks under Russian and then English, building a fresh
 * Dashboard each time around a single live sample. The block covers section routing, copy routing,
 * receipt and moment formatting, and status text from MiniForm.StatusOf. It also covers the Why
 * section, fed by the three nested stub IInsight classes swapped into Modules.Insight in turn. A
 * finally block restores the saved modules and culture whatever the checks throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    // Проверки оболочки без показа окна: разделы сводки, Ctrl+C, квитанции,
    // строка состояния, исторический момент и раздел «Почему» на двух языках.
    internal static class ShellSelfChecks
    {
        // Сам элемент и все его потомки, в глубину, в порядке коллекции Controls.
        static IEnumerable<Control> All(Control root)
        {
            yield return root;
            foreach (Control child in root.Controls)
                foreach (Control c in All(child)) yield return c;
        }

        // Модули на время проверок снимаются и в конце возвращаются вместе с языком интерфейса.
        public static void Run(Action<string, bool> check, Config cfg, string directory)
        {
            // Each slot is captured before anything changes, so the finally block can put back the
            // exact instances even when a check throws midway.
            IInsight savedInsight = Modules.Insight;
            ITimeline savedTimeline = Modules.Timeline;
            IReceipts savedReceipts = Modules.Receipts;
            IUpdater savedUpdater = Modules.Updater;
            // Проверки переключают язык интерфейса; сбой не должен оставить процесс на чужом языке.
            System.Globalization.CultureInfo savedUi = System.Globalization.CultureInfo.CurrentUICulture;
            try
            {
            // All four modules stay cleared for the whole run, except while the Why checks install
            // a stub into Insight.
            Modules.Insight = null;
            Modules.Timeline = null;
            Modules.Receipts = null;
            Modules.Updater = null;
            // One real sample is taken once and shared by both cultures. The snapshot built from
            // it has an empty family report and Normal level, and the Dashboard getter hands back
            // this same object.
            Sample measured = Probe.Take();
            Snapshot mp = new Snapshot
            {
                S = measured, R = new FamilyReport(), At = measured.Utc,
                Smooth = measured.Pct, Lv = Level.Normal
            };
            // Каждая проверка проходит на обоих языках интерфейса.
            foreach (string culture in new[] { "ru-RU", "en-US" })
            {
            // Expected texts below are built with UiText.T under the culture set here, so each
            // check compares against what that call gives for the current language instead of
            // fixed strings.
            System.Globalization.CultureInfo.CurrentUICulture =
                System.Globalization.CultureInfo.GetCultureInfo(culture);
            const double scale = 2.5;
            // Пустые действия: проверка ничего не открывает.
            using (var form = new Dashboard(() => mp, cfg,
                       () => { }, () => { }))
            {
            form.Prepare(mp, Theme.Make(false), (float)scale, 0, -1);
            // Простой режим открывает раздел 3; старые маршруты 0/1/2
            // по-прежнему переключают раздел.
            form.SetSimple(true);
            // Passes only when SetSimple(true) both lands on section 3 and reports SimpleMode.
            check.Invoke("Сводка: простой режим открывает3/" + culture,
                form.Section == 3 && form.SimpleMode);
            // Each result is captured right after its own ShowSection call because the next call
            // overwrites Section; only section 2 is read directly in the check.
            form.ShowSection(0); bool openedImpact = form.Section == 0;
            form.ShowSection(1); bool openedHealth = form.Section == 1;
            form.ShowSection(2);
            check.Invoke("Сводка: старые маршруты0/1/2 сохранены/" + culture,
                openedImpact && openedHealth && form.Section == 2);
            // Returning to section 3 in simple mode hands the palette checks the same state the
            // first check confirmed.
            form.ShowSection(3);
            form.SetSimple(true);
            CommandPalette.SelfChecks(form, check);
            // Ctrl+C: выделенный текст в TextBox остаётся за ним; иначе первым
            // идёт обработчик раздела, и только потом общее копирование.
            int copied = 0, sectionCalled = 0;
            using (TextBox search = new TextBox { Text = "selected query" })
            {
                // Selects the first eight characters, "selected", so the last assertion can
                // confirm the selection itself was left intact.
                search.Select(0, 8);
                bool textHandled = Dashboard.RouteCopy(search,
                    () => { sectionCalled++; return false; },
                    () => copied++);
                check.Invoke("Ctrl+C: выделение TextBox не перехватывается сводкой/" + culture,
                    !textHandled && copied == 0 && sectionCalled == 0
                    && search.SelectedText == "selected");
            }
            // A null control stands for no text box. The section handler returns true, so the
            // expected counts are one section call and zero general copies.
            bool commandHandled = Dashboard.RouteCopy(null,
                () => { sectionCalled++; return true; }, () => copied++);
            check.Invoke("Ctrl+C: обработчик поиска раздела имеет приоритет/" + culture,
                commandHandled && copied == 0 && sectionCalled == 1);
            // The first reason is 500 characters so that checking it appears whole catches any
            // truncation. The second carries a unique marker and a partial result whose localized
            // text must show.
            var receipts = new List<ReceiptView>
            {
                new ReceiptView { Target = "first", Reason = new string('x', 500), State = "done", Result = "done" },
                new ReceiptView { Target = "second", Reason = "LAST_REASON", State = "unknown", Result = "partial" }
            };
            string shownReceipts = ShellHomeView.FormatReceipts(receipts);
            check.Invoke("Квитанции: две полные причины сохраняются, статусы понятны/" + culture,
                shownReceipts.Contains(new string('x', 500)) && shownReceipts.Contains("second")
                && shownReceipts.Contains("LAST_REASON")
                && shownReceipts.Contains(UiText.ReceiptResult("partial")));
            // An empty list must yield the localized no-receipts text, and an unrecognized state
            // code must still appear inside its display text rather than vanish.
            check.Invoke("Квитанции: пусто не выглядит поломкой, будущий код не теряется/" + culture,
                ShellHomeView.FormatReceipts(new List<ReceiptView>())
                    .Contains(UiText.T("Квитанций пока нет", "No receipts yet"))
                && UiText.ReceiptState("future-state").Contains("future-state"));
            // Carries only a reason with unknown state and result. IsReceipt must reject it, and
            // FormatReceipts must render it as the history prefix followed by the reason and
            // nothing else.
            ReceiptView synthetic = new ReceiptView { Reason = "HISTORY_PARTIAL", State = "unknown", Result = "unknown" };
            string syntheticLine = ShellHomeView.FormatReceipts(
                new List<ReceiptView> { synthetic });
            check.Invoke("Квитанции: заглушка истории — уведомление без замеров и состояния/" + culture,
                !ShellHomeView.IsReceipt(synthetic) && syntheticLine
                    == UiText.T("История квитанций: ", "Receipt history: ") + "HISTORY_PARTIAL");
            // One notice plus four real receipts: the expected text keeps the first three
            // receipts, drops the fourth and still shows the notice, so the notice does not use up
            // one of the three slots.
            var mixed = new List<ReceiptView>
            {
                synthetic,
                new ReceiptView { ActionId = "one" }, new ReceiptView { Target = "two" },
                new ReceiptView { Target = "three" }, new ReceiptView { Target = "four" }
            };
            string mixedLine = ShellHomeView.FormatReceipts(mixed);
            check.Invoke("Квитанции: уведомление не занимает место трёх действий/" + culture,
                mixed.Count(ShellHomeView.IsReceipt) == 4 && mixedLine.Contains("one")
                && mixedLine.Contains("two") && mixedLine.Contains("three")
                && !mixedLine.Contains("four") && mixedLine.Contains("HISTORY_PARTIAL"));
            // Свежий замер: память около 60 %, процессор 86 °C. Уровень «Внимание»,
            // причина переводится, неизвестный текст причины остаётся как есть.
            DateTime clockNow = DateTime.UtcNow;
            // 38.4 of 64 GiB is exactly 60 percent, matching Pct here and Smooth in the snapshot.
            Sample bExact = new Sample
            {
                Utc = clockNow, Pct = 60.0, CommitGiB = 38.4,
                LimitGiB = 64.0
            };
            Snapshot snapSym = new Snapshot
            {
                At = clockNow, S = bExact, R = new FamilyReport(),
                Smooth = 60.0, Lv = Level.Normal
            };
            var healthyLive = new MonitorReading
            {
                Utc = clockNow, CpuPct = 20, CpuTempC = 86, MemOk = true,
                Mem = bExact
            };
            // Resume and three Ok calls at clockNow register cpu, cputemp and mem with Fresh, so
            // the expected status follows from the values rather than from absent readings.
            healthyLive.Fresh.Resume(clockNow);
            healthyLive.Fresh.Ok("cpu", 2, clockNow);
            healthyLive.Fresh.Ok("cputemp", 2, clockNow);
            healthyLive.Fresh.Ok("mem", 2, clockNow);
            string symText, symDetail;
            // StatusOf's own label and detail are expected in Russian under both cultures; only
            // UiText.StatusReason is expected to localize the detail.
            int symLevel = MiniForm.StatusOf(healthyLive, snapSym, cfg,
                clockNow, out symText, out symDetail);
            check.Invoke("Сводка: общая температурная тревога переведена без смены уровня/" + culture,
                symLevel == 1 && symText == "Внимание" && symDetail == "процессор 86 °C"
                && UiText.StatusReason(symDetail) == UiText.T("процессор 86 °C", "CPU 86 °C"));
            // A compound reason must keep its temperature, extra count and stale count through
            // translation, while text StatusReason does not recognize must come back unchanged.
            check.Invoke("Сводка: температура сохраняет число, застылость и неизвестный текст/" + culture,
                UiText.StatusReason("видеокарта NVIDIA 96 °C и ещё 2 · застыло: 1")
                    == UiText.T("видеокарта NVIDIA 96 °C и ещё 2 · застыло: 1", "NVIDIA GPU 96 °C and 2 more · stale: 1")
                && UiText.StatusReason("FUTURE_REASON") == "FUTURE_REASON");
            // Замер памяти старше на 40 секунд и на три минуты: статус «застыло»
            // с возрастом в понятных единицах.
            int[] staleRamAges = { 40, 180 };
            // Only the snapshot time moves back by the age; the live reading stays at clockNow
            // with a 50 degree CPU, so memory age alone drives the expected result.
            for (int si = 0; si < staleRamAges.Length; si++)
            {
                DateTime staleNow = clockNow.AddSeconds(-staleRamAges[si]);
                Snapshot staleSnap = new Snapshot
                {
                    At = staleNow, S = bExact, R = new FamilyReport(),
                    Smooth = 60.0, Lv = Level.Normal
                };
                var staleLive = new MonitorReading
                {
                    Utc = clockNow, CpuPct = 20, CpuTempC = 50, MemOk = true,
                    Mem = bExact
                };
                staleLive.Fresh.Resume(clockNow);
                staleLive.Fresh.Ok("cpu", 2, clockNow);
                staleLive.Fresh.Ok("cputemp", 2, clockNow);
                staleLive.Fresh.Ok("mem", 2, clockNow);
                // A new Config with SampleSeconds 2 replaces cfg, so the outcome does not depend
                // on the caller's settings; the expected level is -1.
                int ramLevel = MiniForm.StatusOf(staleLive, staleSnap,
                    new Config { SampleSeconds = 2 }, clockNow,
                    out string ramText, out string ramDet);
                // The English units follow the age: 40 becomes "40 s" and 180 becomes "3 min". The
                // Russian detail must equal "память " plus Tiers.StaleLabel of the same age.
                string age = staleRamAges[si] == 40 ? "40 s" : "3 min";
                string ramReason = "memory stale · " + age;
                check.Invoke("Сводка: застывшая память из StatusOf сохраняет возраст и единицы/" + staleRamAges[si] + "/" + culture,
                    ramLevel == -1 && ramDet == "память " + Tiers.StaleLabel(staleRamAges[si])
                    && UiText.StatusReason(ramDet) == UiText.T(ramDet, ramReason));
            }
            // Исторический момент показывает процент, возраст и семьи;
            // при Known=false нулевой замер не подставляется.
            var bMoment = new TimelineMoment
            {
                Known = true, CommitPct = 75.0,
                SampleUtc = clockNow.AddSeconds(-5),
                Families = new List<FamilyRow>
                {
                    new FamilyRow { Name = "Chrome", Bytes = 2147483648UL, Count = 3 }
                }
            };
            // Expected pieces are 75 percent, 2147483648 bytes shown as 2.00 in the current
            // culture's number format, a count of 3 and an age of 5 seconds; only the digits are
            // searched, not their units.
            string momText = ShellHomeView.FormatMoment(bMoment, clockNow);
            check.Invoke("Момент: память, возраст и семьи из исторического DTO видны/" + culture,
                momText.Contains("75") && momText.Contains("Chrome")
                && momText.Contains((2.0).ToString("0.00",
                    System.Globalization.CultureInfo.CurrentCulture))
                && momText.Contains("3") && momText.Contains("5"));
            // Summary holds a marker so any fallback that prints it for an unknown moment makes
            // the check fail.
            check.Invoke("Момент: Known=false не подставляет нулевой замер/" + culture,
                !ShellHomeView.FormatMoment(new TimelineMoment { Known = false,
                    CommitPct = 0.0, Summary = "WRONG_ZERO" }, clockNow)
                    .Contains("WRONG_ZERO"));
            // Раздел «Почему» с подменёнными модулями: нет данных, сбой модуля
            // и здоровье, у которого известно одно слагаемое из четырёх.
            form.SetSimple(false);
            // Leaving simple mode and opening Why through the page places the why-reason and
            // why-detail controls; Single requires exactly one of each, so a missing or duplicated
            // control throws.
            form.DView.Page.OpenSection(SectionId.Why, "user:selftest-module-details");
            // The lambda rereads both texts on every call, so it reflects whatever the latest
            // PrepareShellModulesForRender produced.
            Func<string> reasonAndDetail = () => String.Join("\n",
                new[] { "why-reason", "why-detail" }.Select(name =>
                    form.DView.Page.Controls.Find(name, true).Single().Text));
            // Each stub is installed before PrepareShellModulesForRender so that render picks it
            // up; the sequence goes from no data, to an exception, to partial coverage.
            Modules.Insight = new UnknownInsight();
            form.PrepareShellModulesForRender();
            string unknownReason = reasonAndDetail();
            check.Invoke("Сводка: Known=false показывает причину, не спокойствие или100/100/" + culture,
                !unknownReason.Contains("WRONG_CALM") && 
                !unknownReason.Contains("100/100") && unknownReason.Contains("Not enough observations"));
            // Both of BrokenInsight's readers throw. The check expects a localized section error
            // and no score; an exception escaping here would instead end Run through the finally
            // block.
            Modules.Insight = new BrokenInsight();
            form.PrepareShellModulesForRender();
            unknownReason = reasonAndDetail();
            check.Invoke("Сводка: исключение модуля — явная ошибка, без балла/" + culture,
                unknownReason.Contains(UiText.T("Ошибка раздела", "Section error")) && !unknownReason.Contains("100/100"));
            // Одно известное слагаемое: балл 100, но покрытие 1 из 4.
            Modules.Insight = new PartialInsight();
            // PartialInsight reports a known score of 100 with only one of four parts known, so
            // the text must show both 100/100 and the one-of-four coverage.
            form.PrepareShellModulesForRender();
            unknownReason = reasonAndDetail();
            check.Invoke("Здоровье: 100 при одном известном слагаемом имеет покрытие1из4/" + culture,
                unknownReason.Contains("100/100")
                && unknownReason.Contains(UiText.T("измерено 1 из 4", "measured 1 of 4")));
            // Cleared before the form is disposed, so the second culture starts with no insight
            // module, just as the first did.
            Modules.Insight = null;
            }
            }
            } finally { Modules.Insight = savedInsight; Modules.Timeline = savedTimeline;
                // Runs even when a check or the form throws, so neither the stubs nor the last
                // tested culture stay in place.
                Modules.Receipts = savedReceipts; Modules.Updater = savedUpdater;
                System.Globalization.CultureInfo.CurrentUICulture = savedUi; }
        }

        // Модуль без данных, который при этом пытается выглядеть спокойным.
        sealed class UnknownInsight : IInsight
        {
            public void Observe(Snapshot mem, MonitorReading live, DateTime nowUtc) { }
            public InsightReport Why(Snapshot mem, MonitorReading live,
                string logDir, DateTime nowUtc)
            {
                // Known is false while Calm and the WRONG_CALM summary claim calm, so the check
                // catches a Why section that trusts Calm or Summary over Known.
                return new InsightReport { Known = false, Calm = true,
                    Summary = "WRONG_CALM", Reason = "Not enough observations" };
            }
            public HealthScore Health(Snapshot mem, MonitorReading live,
                string logDir, DateTime nowUtc)
            {
                // A score of 100 with Known false lets the check catch a 100/100 drawn from an
                // unknown score.
                return new HealthScore { Known = false, Score = 100 };
            }
        }

        // Модуль, чтение которого всегда падает.
        sealed class BrokenInsight : IInsight
        {
            /// <summary>
            /// Observe does nothing, so only the two readers fail, each with the same
            /// InvalidOperationException.
            /// </summary>
            public void Observe(Snapshot mem, MonitorReading live, DateTime nowUtc) { }
            public InsightReport Why(Snapshot mem, MonitorReading live,
                string logDir, DateTime nowUtc)
            { throw new InvalidOperationException("synthetic read error"); }
            public HealthScore Health(Snapshot mem, MonitorReading live,
                string logDir, DateTime nowUtc)
            { throw new InvalidOperationException("synthetic read error"); }
        }

        // Причина ещё неизвестна, а здоровье 100 держится на одном известном
        // слагаемом из четырёх.
        sealed class PartialInsight : IInsight
        {
            public void Observe(Snapshot mem, MonitorReading live, DateTime nowUtc) { }
            public InsightReport Why(Snapshot mem, MonitorReading live,
                string logDir, DateTime nowUtc)
            { return new InsightReport { Known = false, Reason = "Warming up" }; }
            public HealthScore Health(Snapshot mem, MonitorReading live,
                string logDir, DateTime nowUtc)
            {
                // Known and Score are set directly; nothing here derives 100 from the parts, which
                // carry only Known flags, one true and three false.
                return new HealthScore { Known = true, Score = 100,
                    Parts = new List<HealthPart>
                    {
                        new HealthPart { Known = true },
                        new HealthPart { Known = false },
                        new HealthPart { Known = false },
                        new HealthPart { Known = false }
                    } };
            }
        }

    }

}
