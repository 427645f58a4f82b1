using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CynoRen.MemGuard
{
    // The cooling block: the guard's log, the window's own readings.
    static class CoolingSelfChecks
    {
        public static void Run(Action<string, bool> check)
        {
            // Both cultures are saved before anything changes, so the finally block can put the
            // thread back exactly as the caller had it, even if a check throws.
            var uo = System.Threading.Thread.CurrentThread.CurrentUICulture;
            var co = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                // CurrentCulture is set to ru-RU and left there for the whole run, including the
                // English pass. That way any number parsing or formatting that wrongly follows
                // CurrentCulture rather than the UI language shows up as a comma decimal or a
                // mixed-language line.
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
                Matrix(check, "ru");
                // Journal runs once, under the Russian culture. Its checks compare data rather
                // than display text, so a second pass would add nothing, and the parsing of values
                // like 77.1 must not depend on a comma-decimal culture.
                Journal(check);
                // Only the UI culture switches to English; CurrentCulture stays ru-RU on purpose,
                // as set above.
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
                Matrix(check, "en");
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = uo;
                System.Threading.Thread.CurrentThread.CurrentCulture = co;
            }
        }

        /// <summary>
        /// TempState is forced to "ok" whenever a temperature is given. The tempState argument only
        /// matters when t is null, where it picks between "none" and "error". The two service names
        /// are the keys the display and the alarm checks look up.
        /// </summary>
        static CoolingSample Sample(DateTime at, double? t, string tempState, string svc1, string svc2)
        {
            var s = new CoolingSample { AtUtc = at, TempC = t, TempState = t != null ? "ok" : tempState };
            s.Services["GCUService"] = svc1;
            s.Services["GCUBridge"] = svc2;
            return s;
        }

        static void Matrix(Action<string, bool> check, string tag)
        {
            bool ru = tag == "ru";
            // A fixed UTC instant keeps every age in these checks exact, such as "40 s ago" and "7
            // min ago", independent of the real clock.
            var now = new DateTime(2026, 11, 13, 4, 0, 0, DateTimeKind.Utc);
            check("0.22 cooling " + tag + ": журнала сторожа нет — блока нет",
                CoolingText.Lines(CoolingView.None, now).Count == 0);
            // Fresh reading: zone in °C with its own age (its probe time, not the run time), both services, RPM row not readable.
            var lines = CoolingText.Lines(new CoolingView { Sample = Sample(now.AddSeconds(-40), 77.1, "ok", "none", "running") }, now);
            // Expects exactly four lines: the zone, one line per service in the order GCUService
            // then GCUBridge, and the RPM/Fan Boost row.
            check("0.22 cooling " + tag + ": свежее — зона ACPI с числом и «40 с назад», две службы и строка оборотов",
                lines.Count == 4 && lines[0].Contains("77 °C") && lines[0].Contains(ru ? "40 с назад" : "40 s ago") &&
                lines[0].StartsWith(ru ? "Зона ACPI" : "ACPI zone"));
            check("0.22 cooling " + tag + ": службы — «работает» и «нет службы»",
                lines[1].Contains("GCUService") && lines[1].Contains(ru ? "нет службы" : "no such service") &&
                lines[2].Contains("GCUBridge") && lines[2].Contains(ru ? "работает" : "running"));
            check("0.22 cooling " + tag + ": обороты и Fan Boost — «не читается на этой модели», без цифр",
                lines[3].Contains("Fan Boost") &&
                lines[3].Contains(ru ? "не читается на этой модели" : "not readable on this model") &&
                !lines[3].Any(char.IsDigit));
            check("0.22 cooling " + tag + ": свежий снимок не серый",
                !CoolingText.Stale(Sample(now.AddSeconds(-40), 77.1, "ok", "none", "running"), now));
            // Past two minutes — minutes, not seconds.
            var old = CoolingText.Lines(new CoolingView { Sample = Sample(now.AddMinutes(-7), 70, "ok", "running", "running") }, now);
            // Ages over two minutes switch to whole minutes: 7 minutes is "7 min", not "420 s".
            check("0.22 cooling " + tag + ": возраст больше двух минут — в минутах",
                old[0].Contains(ru ? "7 мин назад" : "7 min ago"));
            // Two missed runs: greyed AND say so, on every line carrying data.
            var stale = Sample(now.AddMinutes(-25), 91.4, "ok", "stopped", "running");
            var s = CoolingText.Lines(new CoolingView { Sample = stale }, now);
            // Only the first three lines carry measured data. The fourth, the RPM row, has nothing
            // to go out of date, so it is not required to carry the stale note.
            check("0.22 cooling " + tag + ": два пропуска (старше 11 мин) — серым и «данные устарели» на каждой строке данных",
                CoolingText.Stale(stale, now) && s.Take(3).All(l => l.Contains(ru ? "данные устарели" : "data is out of date")));
            // The stale boundary is inclusive: an age of exactly 11 minutes (two missed
            // five-minute runs plus a margin) is still fresh, and one more second turns it stale.
            check("0.22 cooling " + tag + ": граница — ровно 11 мин ещё свежее, 11 мин 1 с — устарело",
                !CoolingText.Stale(Sample(now.AddMinutes(-11), 70, "ok", "running", "running"), now) &&
                CoolingText.Stale(Sample(now.AddMinutes(-11).AddSeconds(-1), 70, "ok", "running", "running"), now));
            // A stopped service is said plainly.
            check("0.22 cooling " + tag + ": остановленная служба — «служба охлаждения остановлена»",
                s[1].Contains(ru ? "служба охлаждения остановлена" : "cooling service is stopped"));
            // No sensor: ACPI thermal zones can be absent — «не читается», no zero.
            var none = CoolingText.Lines(new CoolingView { Sample = Sample(now.AddSeconds(-10), null, "none", "running", "running") }, now);
            check("0.22 cooling " + tag + ": датчика нет — «не читается на этой модели», без нуля",
                none[0].Contains(ru ? "не читается на этой модели" : "not readable on this model") && !none[0].Any(char.IsDigit));
            // Services that could not be read this run: "не удалось прочитать", no fake zero °C.
            var svcErr = CoolingText.Lines(new CoolingView { Sample = Sample(now.AddSeconds(-10), null, "error", "error", "stopped") }, now);
            check("0.22 cooling " + tag + ": ошибка чтения датчика и службы — «не удалось прочитать», без нуля °C",
                svcErr[0].Contains(ru ? "не удалось прочитать" : "could not read") && !svcErr[0].Contains("°C") &&
                svcErr[1].Contains(ru ? "не удалось прочитать" : "could not read"));
            // An unreadable journal: one line, the window keeps standing.
            var fail = CoolingText.Lines(new CoolingView { ReadFailed = true }, now);
            check("0.22 cooling " + tag + ": журнал не прочитался — одна строка «не удалось прочитать», окно не падает",
                fail.Count == 1 && fail[0].Contains(ru ? "не удалось прочитать" : "could not read"));
            // No mixed line in either language.
            check("0.22 cooling " + tag + ": строки на одном языке (нет кириллицы в EN, нет «running» в RU)",
                ru ? lines.All(l => !l.Contains("running") && !l.Contains("ago"))
                   : lines.Concat(s).Concat(svcErr).All(l => !l.Any(c => (c >= 'А' && c <= 'я') || c == 'Ё' || c == 'ё')));
            // The zone line too is age-checked: no sensor AND an old journal — grey with its own age.
            var both = CoolingText.Lines(new CoolingView { Sample = Sample(now.AddMinutes(-30), null, "none", "running", "running") }, now);
            check("0.22 cooling " + tag + ": устарело и датчика нет — строка зоны тоже с «данные устарели»",
                both[0].Contains(ru ? "не читается на этой модели" : "not readable on this model") &&
                both[0].Contains(ru ? "данные устарели" : "data is out of date"));
            // Clock correction: the guard may have written with a wrong clock and the user set it right —
            // the journal's date is in the future then. Not "0 s ago": data no newer than now is stale.
            check("0.22 cooling " + tag + ": снимок из будущего (часы сдвинуты) — устарел, а не «0 с назад»",
                CoolingText.Stale(Sample(now.AddMinutes(5), 70, "ok", "running", "running"), now) &&
                !CoolingText.Stale(Sample(now.AddSeconds(30), 70, "ok", "running", "running"), now));
            // The dashboard tile: one compact line over the sample (Indicator.cs, Cooling.Lines).
            var tile = CoolingText.Summarize(new CoolingView { Sample = Sample(now.AddSeconds(40), 77.1, "ok", "none", "running") }, now.AddSeconds(80));
            check("0.22 cooling " + tag + ": плитка — служба работает, «40 с назад», зелёный тон",
                tile.Value == (ru ? "работает" : "running") &&
                tile.Note == (ru ? "77 °C · 40 с назад" : "77 °C · 40 s ago") && tile.Severity == 0);
            var tileStop = CoolingText.Summarize(new CoolingView { Sample = Sample(now.AddSeconds(-40), 77.1, "ok", "stopped", "running") }, now);
            // When services disagree, a stopped one outranks a running one on the tile. Severity 2
            // is the alarm tone, 0 the normal tone, and -1 grey.
            check("0.22 cooling " + tag + ": плитка — остановленная служба важнее работающей, тон тревоги",
                tileStop.Value == (ru ? "остановлена" : "stopped") && tileStop.Severity == 2);
            var tileOld = CoolingText.Summarize(new CoolingView { Sample = Sample(now.AddMinutes(-25), 77.1, "ok", "none", "running") }, now);
            check("0.22 cooling " + tag + ": плитка — устарело серым, «данные устарели»",
                tileOld.Severity == -1 && tileOld.Note == (ru ? "77 °C · данные устарели" : "77 °C · data is out of date"));
            // A service that could not be read this run: "—" (right), reason on the second line, and the zone number stays.
            var tileSvc = CoolingText.Summarize(new CoolingView { Sample = Sample(now.AddSeconds(-40), null, "error", "error", "running") }, now);
            // An unreadable service gives the placeholder "—" and grey, not a normal tone, and the
            // empty temperature adds no "0 °C".
            check("0.22 cooling " + tag + ": плитка — сбой чтения службы: «—», «службы не прочитаны» и возраст, без нуля",
                tileSvc.Value == "—" &&
                tileSvc.Note == (ru ? "службы не прочитаны · 40 с назад" : "services not read · 40 s ago") &&
                tileSvc.Severity == -1);
            // A service that simply is not there is the same "—" with its own word, not an error.
            var tileNone = CoolingText.Summarize(new CoolingView { Sample = Sample(now.AddSeconds(-40), null, "none", "none", "none") }, now);
            check("0.22 cooling " + tag + ": плитка — служб нет: «—» и «нет службы»",
                tileNone.Value == "—" && tileNone.Note == (ru ? "нет службы · 40 с назад" : "no such service · 40 s ago"));
            // A known zone temperature survives a service read failure: the number is not dropped.
            var tileZone = CoolingText.Summarize(new CoolingView { Sample = Sample(now.AddSeconds(-40), 77.1, "ok", "error", "running") }, now);
            // The zone figure is kept ahead of the service note when the services failed, joined
            // with " · " separators.
            check("0.22 cooling " + tag + ": плитка — службы не прочитаны, а °C есть: «77 °C · службы не прочитаны · 40 с назад»",
                tileZone.Value == "—" && tileZone.Note == (ru ? "77 °C · службы не прочитаны · 40 с назад" : "77 °C · services not read · 40 s ago"));
            var tileNoneZone = CoolingText.Summarize(new CoolingView { Sample = Sample(now.AddSeconds(-40), 77.1, "ok", "none", "none") }, now);
            check("0.22 cooling " + tag + ": плитка — служб нет, а °C есть: число не пропадает",
                tileNoneZone.Note.StartsWith("77 °C · ", StringComparison.Ordinal));
            // A transitional word (stopping / starting) is neither a stop nor a start — greyed, as a mid-sample read.
            var tileStopping = CoolingText.Summarize(new CoolingView { Sample = Sample(now.AddSeconds(-40), 77.1, "ok", "none", "stopping") }, now);
            var tileStarting = CoolingText.Summarize(new CoolingView { Sample = Sample(now.AddSeconds(-40), 77.1, "ok", "starting", "running") }, now);
            // Transitional states are neither normal nor alarm, so they are greyed.
            check("0.22 cooling " + tag + ": переход службы — «останавливается» / «запускается», серым: не норма и не тревога",
                tileStopping.Value == (ru ? "останавливается" : "stopping") && tileStopping.Severity == -1 &&
                tileStarting.Value == (ru ? "запускается" : "starting") && tileStarting.Severity == -1);
            // Each probe has its own time: ACPI two minutes older than the newest, both services ten seconds fresher.
            var mixed = Sample(now.AddSeconds(-40), 77.1, "ok", "none", "running");
            // Per-probe times override the sample time. The zone probe is 20 minutes old (stale)
            // while the services are 30 s old, so the zone line goes stale, the service line shows
            // "30 s ago", and the tile follows the oldest probe.
            mixed.TempAtUtc = now.AddMinutes(-20); mixed.SvcAtUtc = now.AddSeconds(-30);
            var ml = CoolingText.Lines(new CoolingView { Sample = mixed }, now);
            var mt = CoolingText.Summarize(new CoolingView { Sample = mixed }, now);
            check("0.22 cooling " + tag + ": у каждой пробы своя свежесть — зона устарела, службы «30 с назад»; плитка по самой старой — устарело",
                ml[0].Contains(ru ? "данные устарели" : "data is out of date") &&
                ml[2].Contains(ru ? "30 с назад" : "30 s ago") && mt.Severity == -1 &&
                mt.Note.EndsWith(ru ? "данные устарели" : "data is out of date", StringComparison.Ordinal));
            // A foreign probe time later than the last run: grey, never negative age, never "a fresh reading".
            var ahead = Sample(now.AddSeconds(-40), 77.1, "ok", "none", "running");
            // Only the service time is ahead by 5 minutes, yet the whole tile goes grey. Any shown
            // probe from the future counts, even when the other probe is fresh.
            ahead.TempAtUtc = now.AddSeconds(-40); ahead.SvcAtUtc = now.AddMinutes(5);
            var ta = CoolingText.Summarize(new CoolingView { Sample = ahead }, now);
            check("0.22.2 cooling " + tag + ": плитка серая, если хоть один показанный замер из будущего (ACPI свежий, службы +5 мин)",
                ta.Severity == -1 && ta.Note.EndsWith(ru ? "данные устарели" : "data is out of date", StringComparison.Ordinal));
            // A fresh probe is never visually downgraded by a foreign stale time: ACPI ahead (honour policy wins), services fresh.
            var zoneAhead = Sample(now.AddSeconds(-40), 77.1, "ok", "none", "running");
            zoneAhead.TempAtUtc = now.AddMinutes(5); zoneAhead.SvcAtUtc = now.AddSeconds(-30);
            var two = Sample(now.AddSeconds(-40), 77.1, "ok", "none", "running");
            // With both probes fresh, the tile keeps the normal tone and reports the older age, 50
            // s, not the newer 20 s.
            two.TempAtUtc = now.AddSeconds(-50); two.SvcAtUtc = now.AddSeconds(-20);
            var ltZone = CoolingText.Summarize(new CoolingView { Sample = zoneAhead }, now);
            var lt = CoolingText.Summarize(new CoolingView { Sample = two }, now);
            check("0.23 cooling " + tag + ": ACPI из будущего при свежих службах — серым; два свежих замера — обычный цвет и возраст по старшему (50 с)",
                ltZone.Severity == -1 && lt.Severity == 0 && lt.Note.EndsWith(ru ? "50 с назад" : "50 s ago", StringComparison.Ordinal));
            // Alarm policy: stopping for two runs in a row is not an alarm.
            var tr = new Dictionary<string, DateTime>();
            // "stopping" never raises an alarm, even on two consecutive runs; only "stopped"
            // counts.
            check("0.22 cooling " + tag + ": «останавливается» два прогона подряд — не тревога",
                !Cooling.AlarmStep(tr, "GCUBridge", "stopping", now) && !Cooling.AlarmStep(tr, "GCUBridge", "stopping", now.AddMinutes(5)));
            var tileFail = CoolingText.Summarize(new CoolingView { ReadFailed = true }, now);
            check("0.22 cooling " + tag + ": плитка — журнал не прочитался: «не удалось прочитать»",
                tileFail.Value == "—" && tileFail.Note == (ru ? "не удалось прочитать" : "could not read"));
            // CoolingView.None is the "no guard journal" state. It produces no lines, no visible
            // tile and an empty report section, which is different from ReadFailed, which still
            // shows one line.
            check("0.22 cooling " + tag + ": плитки нет без журнала сторожа", !CoolingView.None.Visible);
            // The support copy gains the «Охлаждение» section — the same lines, one language, or nothing.
            var bg = new CoolingView { Sample = Sample(now.AddSeconds(-40), 77.1, "ok", "none", "running"), AtUtc = now, Frozen = true };
            // The view is Frozen at now, and the section is still expected to say "40 s ago" when
            // asked five hours later. A frozen view keeps its own AtUtc instead of the time passed
            // in.
            var sec = PcText.CoolingSection(bg, now.AddHours(5));
            // The section is fed through SafeCopy to confirm that the support copy keeps the
            // service names and the Fan Boost row.
            var report = PcText.SafeCopy("MemGuard x" + sec, "nobody-user-xyz");
            check("0.22.2 cooling " + tag + ": копия для поддержки — раздел «Охлаждение» со строками окна; без журнала сторожа раздела нет",
                sec.Contains(ru ? "[Охлаждение]" : "[Cooling]") && sec.Contains("77 °C") &&
                sec.Contains(ru ? "40 с назад" : "40 s ago") && sec.Contains("GCUBridge") &&
                PcText.CoolingSection(CoolingView.None, now) == "" && report.Contains("GCUBridge") && report.Contains("Fan Boost"));
            Tile(check, tag, ru);
        }

        static void Tile(Action<string, bool> check, string tag, bool ru)
        {
            // The dashboard tile itself, assertable through the window's own renderer (Indicator.cs).
            var t = new DateTime(2026, 11, 4, 10, 0, 0, DateTimeKind.Utc);
            Func<CoolingView, string[]> texts = cv =>
            {
                // A real IndicatorView is built and disposed per call, so each view reads only its
                // own cooling callback. The temperature tab is restored before the visible texts
                // are collected, because the tile lives on that tab.
                using (var v = new IndicatorView(Theme.Make(false), 1f)
                { Size = new System.Drawing.Size(900, 640), TooltipsEnabled = false, Cooling = () => cv })
                {
                    v.Apply(DashboardFixtures.RenderListFixture());
                    v.CreateControl();
                    v.RestoreResource(ResourceKey.Temperature);
                    return v.VisibleTexts().ToArray();
                }
            };
            var s = Sample(t.AddSeconds(-40), 77.1, "ok", "none", "running");
            var on = texts(new CoolingView { Sample = s, AtUtc = t, Frozen = true });
            var off = texts(CoolingView.None);
            string title = ru ? "Охлаждение" : "Cooling";
            check("0.22 cooling " + tag + ": окно-индикатор, вкладка «Температура» — плитка «Охлаждение» с °C зоны и возрастом",
                on.Any(x => x.StartsWith(title, StringComparison.Ordinal) && x.Contains("77 °C") &&
                    x.Contains(ru ? "40 с назад" : "40 s ago")));
            check("0.22 cooling " + tag + ": без журнала сторожа плитки «Охлаждение» нет",
                !off.Any(x => x.StartsWith(title, StringComparison.Ordinal)));
        }

        /// <summary>
        /// DateTime.MinValue for both probe times stands for "no separate probe time", as the guard
        /// writes it for one run.
        /// </summary>
        static string LogF(double? temp, string state, Dictionary<string, string> svc)
        {
            // One run's sample, the way the guard writes it: every probe and its own time.
            return Cooling.LogFields(temp, state, DateTime.MinValue, svc, DateTime.MinValue);
        }

        static void Journal(Action<string, bool> check)
        {
            // The alarm policy: a row only after two running runs in a row with the service stopped.
            var alarms = new Dictionary<string, DateTime>();
            var t0 = new DateTime(2026, 11, 13, 4, 0, 0, DateTimeKind.Utc);
            // Alarm rule checked here: the second consecutive "stopped" run alarms; "running"
            // resets the count, so the next "stopped" does not. A "stopped" run 30 minutes later
            // does not alarm either, so the two runs must be adjacent rather than merely
            // consecutive in the log. "none" never alarms.
            bool a1 = Cooling.AlarmStep(alarms, "GCUBridge", "stopped", t0);
            bool a2 = Cooling.AlarmStep(alarms, "GCUBridge", "stopped", t0.AddMinutes(5));
            bool a3 = Cooling.AlarmStep(alarms, "GCUBridge", "running", t0.AddMinutes(10));
            bool a4 = Cooling.AlarmStep(alarms, "GCUBridge", "stopped", t0.AddMinutes(15));
            bool a5 = Cooling.AlarmStep(alarms, "GCUBridge", "stopped", t0.AddMinutes(45));
            bool b1 = Cooling.AlarmStep(alarms, "GCUService", "none", t0);
            bool b2 = Cooling.AlarmStep(alarms, "GCUService", "none", t0.AddMinutes(5));
            check("0.22 cooling: тревога — второй подряд прогон с остановленной службой; перезапуск (один прогон) и «нет службы» не тревожат",
                !a1 && a2 && !a3 && !a4 && !a5 && !b1 && !b2);
            // Win32_Service.State mapping: "Paused" counts as stopped, the pending states get
            // their own words, and anything unrecognised, including null, becomes "error".
            check("0.22 cooling: Win32_Service.State → running / stopped / error",
                Cooling.ServiceState("Running") == "running" && Cooling.ServiceState("Stopped") == "stopped" &&
                Cooling.ServiceState("Stop Pending") == "stopping" && Cooling.ServiceState("Start Pending") == "starting" &&
                Cooling.ServiceState("Paused") == "stopped" && Cooling.ServiceState("Unknown") == "error" &&
                Cooling.ServiceState(null) == "error");
            var svc = new Dictionary<string, string> { { "GCUService", "none" }, { "GCUBridge", "running" } };
            var src = "{\"t\":\"2026-11-13T03:57:01Z\",\"v\":\"0.22.0\"," + LogF(77.1, "ok", svc) + "}";
            var s = Cooling.Parse(src);
            check("0.22 cooling: запись сторожа читается окном (время, температура, службы)",
                s != null && s.AtUtc == new DateTime(2026, 11, 13, 3, 57, 1, DateTimeKind.Utc) &&
                s.TempC == 77.1 && s.TempState == "ok" && s.Services["GCUService"] == "none" &&
                s.Services["GCUBridge"] == "running");
            // A null service dictionary makes every known service read back as "error", and a
            // missing temperature stays null rather than becoming 0.
            var none = Cooling.Parse("{\"t\":\"2026-11-13T03:57:01Z\",\"v\":\"0.22.0\"," + LogF(null, "none", null) + "}");
            check("0.22 cooling: без температуры — null, не 0; служб нет в пробе — «не удалось прочитать»",
                none != null && none.TempC == null && none.TempState == "none" && none.Services["GCUBridge"] == "error");
            // Each probe keeps its own time in the sample: ACPI from run start, services measured after.
            var n2 = new DateTime(2026, 11, 13, 3, 57, 3, DateTimeKind.Utc);
            var t2 = new DateTime(2026, 11, 13, 3, 57, 5, DateTimeKind.Utc);
            // The probe times are 2 s and 4 s after the run time, so the check can tell each
            // probe's own time apart from the run time "t".
            var both = Cooling.Parse("{\"t\":\"2026-11-13T03:57:01Z\",\"v\":\"0.22.0\"," + Cooling.LogFields(77.1, "ok", n2, svc, t2) + "}");
            check("0.22 cooling: у каждой пробы своё время (temp_t, svc_t), а не время начала прогона",
                both != null && CoolingText.TempAt(both) == n2 && CoolingText.SvcAt(both) == t2 &&
                both.AtUtc == new DateTime(2026, 11, 13, 3, 57, 1, DateTimeKind.Utc));
            // A 0.22.0 record without a probe time: the run's time stands for both.
            var legacy = Cooling.Parse("{\"t\":\"2026-11-13T03:57:01Z\",\"v\":\"0.22.0\",\"k\":\"cooling\",\"temp_c\":77.1," +
                "\"temp_state\":\"ok\",\"svc_GCUService\":\"none\",\"svc_GCUBridge\":\"running\"}");
            check("0.22.1 cooling: запись без temp_t и svc_t — время каждой пробы = время прогона",
                legacy != null && CoolingText.TempAt(legacy) == legacy.AtUtc && CoolingText.SvcAt(legacy) == legacy.AtUtc &&
                legacy.Services["GCUBridge"] == "running");
            // Only cooling records ("k":"cooling") parse; a "run" line with a temperature returns
            // null.
            check("0.22 cooling: строка run — не снимок охлаждения",
                Cooling.Parse("{\"t\":\"2026-11-13T03:57:01Z\",\"k\":\"run\",\"temp_c\":77.1}") == null);
            // Each run gets a unique temp directory, so leftovers from an earlier run cannot feed
            // Load.
            var dir = Path.Combine(Path.GetTempPath(), "mg-cooling-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                Directory.CreateDirectory(dir);
                var now = new DateTime(2026, 11, 13, 4, 0, 0, DateTimeKind.Utc);
                check("0.22 cooling: журнала нет — null (блок не показывается)", Cooling.Load(dir, now) == null);
                // Tail reading: the last whole sample survives a torn last line; run lines are skipped over.
                var sb = new StringBuilder();
                sb.Append("{\"t\":\"2026-11-13T03:52:01Z\",\"v\":\"0.22.0\"," + LogF(70, "ok", svc) + "}\n");
                sb.Append("{\"t\":\"2026-11-13T03:57:01Z\",\"v\":\"0.22.0\"," + LogF(77.1, "ok", svc) + "}\n");
                sb.Append("{\"t\":\"2026-11-13T03:57:02Z\",\"v\":\"0.22.0\",\"k\":\"run\",\"temp_c\":77.1}\n");
                // The trailing line has no closing brace or newline, the way a write cut off
                // partway leaves it. Load must skip this line and the "run" line and return the
                // 03:57:01 sample.
                sb.Append("{\"t\":\"2026-11-13T03:58:00Z\",\"k\":\"cool"); // a write torn off mid-line
                File.WriteAllText(Path.Combine(dir, "guard-2026-11.jsonl"), sb.ToString(), new UTF8Encoding(false));
                var found = Cooling.Load(dir, now);
                check("0.22 cooling: из журнала берётся последний целый снимок, оборванная строка пропускается",
                    found != null && found.TempC == 77.1 &&
                    found.AtUtc == new DateTime(2026, 11, 13, 3, 57, 1, DateTimeKind.Utc));
                // Month boundary: at the start of a month the guard has written nothing yet — the last snapshot
                // of the month before must still show, with its true age and greyed if those runs never came.
                var prev = Path.Combine(dir, "prev");
                Directory.CreateDirectory(prev);
                File.WriteAllText(Path.Combine(prev, "guard-2026-10.jsonl"),
                    "{\"t\":\"2026-10-31T23:58:00Z\",\"v\":\"0.22.0\"," + LogF(60, "ok", svc) + "}\n", new UTF8Encoding(false));
                // One minute into the new month the only journal is the previous month's. Its
                // sample, three minutes old, must load and count as fresh.
                var newMonth = new DateTime(2026, 11, 1, 0, 1, 0, DateTimeKind.Utc); // the guard's first run is not due yet
                var lastMonth = Cooling.Load(prev, newMonth);
                check("0.22 cooling: в начале месяца без нового журнала — снимок прошлого месяца, 3 минуты назад, свежий",
                    lastMonth != null && lastMonth.AtUtc == new DateTime(2026, 10, 31, 23, 58, 0, DateTimeKind.Utc) &&
                    lastMonth.TempC == 60 && !CoolingText.Stale(lastMonth, newMonth));
                // Clean up the previous month's journal.
                try { File.Delete(Path.Combine(prev, "guard-2026-10.jsonl")); Directory.Delete(prev); } catch { }
                // A journal that exists but does not read must not become "the guard wrote nothing".
                // Probed on a file we hold exclusive (a credential-free way to get one access denial), never a real locked file.
                bool unreadable = false, absent = false;
                // FileShare.None on our own handle makes Load's open fail with a sharing error.
                // The check requires that failure to surface as an exception, never as a null that
                // reads as "no journal".
                using (new FileStream(Path.Combine(dir, "guard-2026-11.jsonl"), FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    try { absent = Cooling.Load(dir, now) == null; }
                    catch (IOException) { unreadable = true; }
                    catch (UnauthorizedAccessException) { unreadable = true; }
                }
                check("0.22 cooling: журнал есть, но не читается — ошибка чтения, а не «журнала нет»", unreadable && !absent);
                // GuardLogDir: the ini readout, and the fallback to LogDir when the key is absent.
                string iniPath = Path.Combine(dir, "memguard-test.ini");
                // With GuardLogDir set to an absolute path, Abs returns it unchanged. With the key
                // removed, the expected value is an empty string, which makes the window fall back
                // to its LogDir.
                File.WriteAllText(iniPath, "LogDir=logs\r\nGuardLogDir=" + dir + "\r\n", new UTF8Encoding(false));
                var cfg = Config.Load(Path.Combine(dir, "bin"), iniPath);
                File.WriteAllText(iniPath, "LogDir=logs\r\n", new UTF8Encoding(false));
                var cfg2 = Config.Load(Path.Combine(dir, "bin"), iniPath);
                check("0.22.1 cooling: GuardLogDir читается из ini; пусто — окно читает свой LogDir, как раньше",
                    cfg.GuardLogDir == dir && cfg.Abs(cfg.GuardLogDir) == dir &&
                    cfg2.GuardLogDir == "" && Cooling.Load(cfg.Abs(cfg.GuardLogDir), now) != null);
                try { File.Delete(iniPath); } catch { }
            }
            finally { try { foreach (var f in Directory.GetFiles(dir, "guard-*.jsonl")) File.Delete(f); Directory.Delete(dir); } catch { } }
        }
    }
}
