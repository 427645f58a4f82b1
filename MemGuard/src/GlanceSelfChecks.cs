/*
 * Runs a sequence of self-checks on the monitor's display logic and reports each one through the
 * supplied check callback as a description plus a pass flag. Each block builds its own fixture,
 * such as synthetic readings, a hand-written JSONL history file, a purge-state file, off-screen
 * dashboards and mini windows. It then compares what the code produces against exact expected
 * values. Files are written under dir (logs, purge, PNG renders, a navigation diagnostic), and
 * later blocks reuse the shared cfg, the memory sample and the snapshot built earlier. The hotkey
 * block needs a free global Ctrl+Alt+Shift+F11; when registration fails with Win32 error 1409, it
 * prints a SKIP line instead of reporting a result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CynoRen.MemGuard {
  static class GlanceSelfChecks {
    public static void Run(Action<string, bool> check, Config cfg, string dir) {
      CultureInfo.GetCultureInfo("ru-RU");

      // --- Мини-графики ---
      var sp = new Spark();
      // A fixed UTC origin keeps the sparkline slot arithmetic independent of the clock; points
      // 0..29 land at t0+0 s through t0+58 s.
      var t0 = new DateTime(2026, 11, 1, 12, 0, 0, DateTimeKind.Utc);
      for (var i = 0; i < 30; i++) sp.Add(i, t0.AddSeconds(i * 2)); // момент каждые 2 с
      // Asked at t0+58 s, the minute view should hold all 30 points in order, so slot 0 is 0 and
      // slot 29 is 29.
      var day = sp.Minute(t0.AddSeconds(58)); // минута до t0 заполнена целиком
      // Twenty seconds later the window slides by 10 slots: point 10 (at t0+20 s) becomes slot 0,
      // point 29 becomes slot 19, and the newest slot has no point, so it must be NaN rather than
      // a repeated value.
      var part = sp.Minute(t0.AddSeconds(78)); // текущая минута заполнена на одну точку
      // The hour view averages the minute into its last slot: the mean of 0..29 is 14.5, and the
      // other 59 slots stay NaN; five minutes on, the minute view must be all gaps, so ring-buffer
      // leftovers must not reappear.
      check("пункт 5: мини-графики — минута по 2 с, час по минутам, пропуск — разрыв, старое по кругу не возвращается",
        day.All(v => !double.IsNaN(v)) && day[0] == 0 && day[29] == 29
        && double.IsNaN(part[29]) && part[19] == 29 && part[0] == 10
        && Math.Abs(sp.Hour(t0.AddSeconds(58))[59] - 14.5) < 1e-9
        && sp.Hour(t0.AddSeconds(58)).Take(59).All(double.IsNaN)
        && sp.Minute(t0.AddMinutes(5)).All(double.IsNaN));

      // --- История температур ---
      var log = Path.Combine(dir, "logs");
      Directory.CreateDirectory(log);
      // One line per minute from now-59 min to now; index 40 is now-19 min, which is where the
      // expected CPU peak sits.
      var now = new DateTime(2026, 1, 2, 12, 0, 0, DateTimeKind.Utc);
      {
        var lines = new System.Collections.Generic.List<string>();
        for (var i = 0; i < 60; i++) {
          var at = now.AddMinutes(-59 + i);
          // PassivePct 60 only at index 40 gives exactly one overheat minute; throttle bit 0x2 at
          // indices 41..43 gives three power minutes, while LimitPct 89 on every line without that
          // bit must not count.
          var rd = new PlatformReading { CpuCounters = true, ZoneCounters = true,
            PerfPct = 80, LimitPct = 89, PassivePct = i == 40 ? 60 : 100,
            ThrottleReasons = (i >= 41 && i <= 43) ? 2 : 0 };
          // Only the peak minute carries a process list, so PeakTop can only come from that line.
          var procs = i == 40
            ? new List<KeyValuePair<string, double>> {
                new KeyValuePair<string, double>("Codex", 35.2),
                new KeyValuePair<string, double>("Chrome", 12) }
            : new List<KeyValuePair<string, double>>();
          // CPU is 55..59 except 93 at index 40, so the peak is unambiguous; GPU is NaN for the
          // first 30 minutes, then 60, with 78 at index 50, which checks that NaN gaps do not
          // spoil the GPU peak.
          lines.Add(TempHistoryStore.Line(at, i == 40 ? 93 : 55 + (i % 5),
            i < 30 ? double.NaN : 60 + (i == 50 ? 18 : 0), rd, procs));
        }
        // The file name carries the day of now so that Load with the same now and a 120-minute
        // window picks it up; UTF-8 without a BOM keeps the first line parseable as JSON.
        File.WriteAllLines(Path.Combine(log, "memguard-2026-01-02.jsonl"), lines, new UTF8Encoding(false));
      }
      var hs = TempHistoryStore.Load(log, 0, now, 120);
      // The memory loader reads the same folder, and the file holds only temperature lines, so
      // zero memory samples are expected.
      var pm = HistoryStore.Load(log, 0, now, 120); // памяти за эти сутки нет
      check("пункт 6: история температур — пик 93 °C в нужную минуту, видеокарта 78 °C, перегрев 1 мин, питание 3 мин (предел без бита 0x2 не считается), в пик — Codex 35%",
        hs.Samples == 60 && hs.CpuPeak == 93 && hs.CpuPeakUtc == now.AddMinutes(-19)
          && hs.GpuPeak == 78 && hs.ThermalMinutes == 1 && hs.PowerMinutes == 3
          && hs.PeakTop.Count == 2 && hs.PeakTop[0].Key == "Codex" && Math.Abs(hs.PeakTop[0].Value - 35.2) < 0.01
          && (pm.Samples == 0));

      // --- Горячая клавиша ---
      uint hm, hk, am, ak, xm, xk; string hms;
      // Modifier bits follow the Win32 RegisterHotKey values (Alt 1, Ctrl 2, Shift 4), and 0x7B is
      // the F12 virtual key; parsing must be case- and space-insensitive and reject a bare key,
      // modifiers alone, or two keys.
      var parsed = HotkeySpec.Parse("Ctrl+Shift+M", out hm, out hk, out hms) && hm == (4 | 2) && hk == 'M'
          && !HotkeySpec.Parse("M", out xm, out xk, out hms)
          && hms.Contains("модификатор")
          && HotkeySpec.Parse("alt + f12", out am, out ak, out hms) && ak == 0x7B && am == 1
          && !HotkeySpec.Parse("Ctrl+Shift", out xm, out xk, out hms)
          && !HotkeySpec.Parse("Ctrl+Q+W", out xm, out xk, out hms)
          && HotkeySpec.Off("off") && HotkeySpec.Off("");
      var reg = false;
      var cleanOccupied = false;
      var delivered = false;
      UserState.Load(dir);
      // Both delegates and the data source are no-ops; only the window handle and HotkeyPressed
      // matter here.
      using (var dashboard = new Dashboard(() => null, cfg, () => { }, () => { })) {
        using (var f = new Form()) {
          dashboard.HotkeyPressed = () => delivered = true;
          var mod = 1u | 2u | 4u; uint vk = 0x7A; // Ctrl+Alt+Shift+F11
          var dbHandle = dashboard.Handle;
          // Id 77 on the dashboard handle; if another program already owns the combination,
          // registration fails and rc keeps the error for the skip decision below.
          reg = HotkeySpec.RegisterHotKey(dbHandle, 77, mod, vk);
          var rc = reg ? 0 : Marshal.GetLastWin32Error();
          try {
            if (reg) {
              // A second registration of the same combination from a different window must fail,
              // proving the combination is exclusive while the dashboard holds it.
              cleanOccupied = !HotkeySpec.RegisterHotKey(f.Handle, 78, mod, vk);
              HotkeySpec.PostMessage(dbHandle, 0x0312, new IntPtr(77), IntPtr.Zero); // WM_HOTKEY
              // The posted message is handled only when the message loop runs, so the loop pumps
              // events for up to 20×10 ms and stops as soon as the handler has run.
              for (var i = 0; i < 20 && !delivered; i++) { Application.DoEvents(); Thread.Sleep(10); }
            }
          } finally {
            // Unregistering in finally releases the global combination even if pumping throws, so
            // a later run can register it again.
            if (reg) HotkeySpec.UnregisterHotKey(dbHandle, 77);
          }
          // Error 1409 on registration means the combination is taken by someone else, so none of
          // the three conditions can be judged and no result is reported.
          if (!reg && rc == 1409) Console.WriteLine("SKIP пункт 11: Ctrl+Alt+Shift+F11 занято; регистрация, busy и delivery не проверены (Win32 1409).");
          else check("пункт 11: Ctrl+Alt+Shift+F11 — занятое сочетание не перехватывается, WM_HOTKEY доставлен",
            reg && cleanOccupied && delivered);
        }
      }
      // Сырой WM_CLOSE от другой программы прячет окно, а не уничтожает его.
      bool closeHides;
      // A second off-screen dashboard receives WM_CLOSE through PostMessage, as another process
      // would send it, rather than through Form.Close.
      using (var d2 = new Dashboard(() => null, cfg, () => { }, () => { })) {
        var d2Handle = d2.Handle;
        HotkeySpec.PostMessage(d2Handle, Native.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        // Pumping for up to 100 ms lets the close message be processed before the form's state is
        // inspected.
        for (var i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(5); }
        // Expected result: the form still exists and has its handle but is hidden.
        closeHides = !d2.IsDisposed && d2.IsHandleCreated && !d2.Visible;
      }
      check("окно: сырой WM_CLOSE от другой программы прячет окно MemGuard, а не уничтожает его (иначе /stop и значок остаются без окна)", closeHides);
      check("пункт 11: разбор горячей клавиши (Ctrl+Shift+M, Alt+F12; без модификатора — нет)", parsed);

      // --- Значок отражает состояние ---
      var sample = new Sample { Pct = 87, CommitGiB = 56, LimitGiB = 64, AvailGiB = 4.2, TotalGiB = 32,
        StandbyGiB = 2.5, ListsKnown = true, Utc = DateTime.UtcNow };
      // 87% in Warn should name the crossed 85% threshold; 82% in Warn is the hold state waiting
      // to fall below 80%; all three tips must fit in 63 characters.
      var warnTip = MemoryText.Tray(Level.Warn, 87, sample, cfg);
      var waitTip = MemoryText.Tray(Level.Warn, 82, sample, cfg);
      var normalTip = MemoryText.Tray(Level.Normal, 71, sample, cfg);
      check("пункт 13: значок — цвет по состоянию, в подсказке причина («Внимание: выделено 87% > 85%»), не длиннее 63 знаков",
        TrayApp.IconColor(Level.Normal) == Theme.Green && TrayApp.IconColor(Level.Warn) == Theme.Amber
        && TrayApp.IconColor(Level.Critical) == Theme.Red
        && warnTip.Contains("Внимание: выделено 87% > 85%") && waitTip.Contains("ждёт < 80%") && normalTip.Contains("Норма")
        && warnTip.Length <= 63 && waitTip.Length <= 63 && normalTip.Length <= 63);

      // --- Причина рядом с плашкой ---
      var monitor = new MonitorReading();
      // A single timestamp is used for resume, both Ok marks and WorstOf, so neither source counts
      // as stale.
      var stamp = DateTime.UtcNow;
      monitor.Fresh.Resume(stamp);
      monitor.Disks.Add(new DiskReading { Name = "C:", FreeGiB = 300, TotalGiB = 1000 });
      // F: has 5 of 100 GiB free (5%), C: has 300 of 1000 (30%), so F: alone must drive the
      // warning and its text.
      monitor.Disks.Add(new DiskReading { Name = "F:", FreeGiB = 5, TotalGiB = 100 });
      monitor.Fresh.Ok("diskspace", 10, stamp);
      // LimitPct 89 with no throttle reasons must give severity 0, so a platform limit with no
      // reason is not an alarm.
      monitor.Platform = new PlatformReading { CpuCounters = true, ZoneCounters = true, PerfPct = 75,
        BaseMHz = 2020, LimitPct = 89, PassivePct = 100, ThrottleReasons = 0 };
      monitor.Fresh.Ok("platform", 10, stamp);
      int worstA, worstB; string worstReason;
      var worst = MonitorView.WorstOf(monitor, stamp, out worstA, out worstB, out worstReason);
      check("пункты 4 и 9: причина рядом с плашкой — «на F: свободно 5%»; «выделено 87% — выше порога 85%»; ожидание сброса названо; предел без причины — не тревога",
        worst == 1 && worstReason == "на F: свободно 5%"
        && MemoryText.Reason(Level.Warn, 87, cfg) == "выделено 87% — выше порога 85%"
        && MemoryText.Reason(Level.Warn, 82, cfg).Contains("снимется")
        && MemoryText.Reason(Level.Normal, 50, cfg) == ""
        && PlatformText.Severity(monitor.Platform) == 0);

      // --- Навигация и очистка ---
      var report = new FamilyReport { CommitBytes = 60129542144UL, VisibleBytes = 42949672960UL, Total = 300 };
      report.Rows.Add(new FamilyRow { Name = "Chrome", Bytes = 6442450944UL, Count = 40,
        Top = { new ProcItem { Name = "chrome.exe", Pid = 9001, Bytes = 1073741824UL, Created = 5 } } });
      report.Rows.Add(new FamilyRow { Name = "Codex", Bytes = 12884901888UL, Count = 300 });
      var snap = new Snapshot { S = sample, R = report, Lv = Level.Warn, Smooth = 87, At = sample.Utc,
        PurgeCopy = "0.4.1", AutoUnload = "Разгрузка фона: вкл", AutoPurge = "Очистка кэша: работает" };
      var hitsA = new List<string>();
      var hitsB = new List<string>();
      var familyHits = new List<string>();
      var nativeNav = false;
      var cleanupAdmission = false;
      var actualScale = 0f;
      using (var probe = new Dashboard(() => snap, cfg, () => { }, () => { }))
      using (var canvas = new Bitmap(470, 1600, PixelFormat.Format32bppArgb))
      using (var gr = Graphics.FromImage(canvas)) {
        // The probe is prepared and rendered into an off-screen 470×1600 bitmap, so hit regions
        // and child buttons exist without showing a window.
        probe.Prepare(snap, Theme.Make(false), 1f, 0, -1);
        probe.PrepareSection(0, 0, null, false);
        probe.MiniToggle = () => { };
        probe.Render(gr, 470, 1600);
        var helpButton = probe.Controls.Find("shell-help", true).OfType<Button>().SingleOrDefault();
        var miniButton = probe.Controls.Find("shell-mini", true).OfType<Button>().SingleOrDefault();
        // Help and mini buttons must be real, enabled, tab-reachable controls with accessible
        // names, not only drawn areas.
        nativeNav = helpButton != null && miniButton != null && helpButton.Enabled && miniButton.Enabled
          && helpButton.TabStop && miniButton.TabStop
          && helpButton.AccessibleName.Length > 0 && miniButton.AccessibleName.Length > 0;
        // Hit values from the first render are kept before any scrolling changes them.
        hitsA.AddRange(probe.hits.Select(x => x.Value));

        var checkedAt = DateTime.UtcNow;
        // Facts describe an installer that matches and a readable task and script, with the copy
        // at 0.4.1 against the installer's 0.26.0; fixed 64-character hashes stand in the SHA-256
        // slots.
        var facts = new PurgeInstallRead { ReadUtc = checkedAt, Guard = PurgeGuardQuality.Absent,
          Task = PurgeTaskQuality.Readable, TaskMatches = true, Script = PurgeScriptQuality.Readable,
          InstallerSourceMatches = true,
          Source = new PurgeExeFact { ReadQuality = PurgeCopyQuality.Match,
            Version = PurgeInstallIntent.VersionOf("0.26.0"), Sha256 = new string('a', 64) },
          Copy = new PurgeExeFact { ReadQuality = PurgeCopyQuality.Match, Version = "0.4.1", Sha256 = new string('b', 64) } };
        var readCount = 0;
        var saveCount = 0;
        // The save callback counts calls and reports failure, so a click can be seen to save once
        // without leaving an intent behind.
        var flow = new PurgeInstallFlow(null, "0.26.0", value => { saveCount++; return false; }, null, null);
        flow.Observe(facts, checkedAt, false);
        // The reader counts every facts read; the launcher throws, so the check fails loudly if a
        // click ever tries to start the installer.
        var runtime = new PurgeInstallRuntime("0.26.0", boot => { readCount++; return facts; },
          start => { throw new InvalidOperationException("Fixture cannot launch the installer"); },
          () => checkedAt);
        // The scheduling delegates run their work inline, so each click and refresh finishes
        // before the next line inspects counters.
        var coordinator = new PurgeInstallCoordinator(flow, runtime, () => true,
          done => done(), runFixture => runFixture(), () => checkedAt, false, null);
        probe.AttachCleanup(coordinator);
        // Buttons with these names can occur more than once; only those inside the legacy cleanup
        // clip are the ones under test.
        Func<Button, bool> inLegacyClip = button => button.Parent != null && button.Parent.Parent != null
          && button.Parent.Parent.Name == "legacy-cleanup-clip";
        var installButton = probe.Controls.Find("cleanup-install", true).OfType<Button>().FirstOrDefault(inLegacyClip);
        var checkButton = probe.Controls.Find("cleanup-check", true).OfType<Button>().FirstOrDefault(inLegacyClip);
        var ok = installButton != null && checkButton != null && checkButton.Enabled && installButton.Enabled
          && probe.CleanupView.ShowInstall && installButton.Width > 0 && installButton.Height > 0
          && !string.IsNullOrEmpty(installButton.AccessibleName);
        if (ok) {
          // OnClick is protected, so it is called through reflection to simulate a click without
          // real mouse input.
          var onClick = typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
          var readsBefore = readCount;
          onClick.Invoke(installButton, new object[] { EventArgs.Empty });
          // The first admitted click must do exactly one fresh read and one save, and the failed
          // save must leave no pending intent.
          var firstClick = readCount == readsBefore + 1 && saveCount == 1 && flow.Intent == null;
          // Marking the script missing and refreshing withdraws admission; the second click must
          // then do no read and no save, and the install button must be disabled while check stays
          // enabled.
          facts.Script = PurgeScriptQuality.Missing;
          coordinator.Refresh();
          readsBefore = readCount;
          onClick.Invoke(installButton, new object[] { EventArgs.Empty });
          cleanupAdmission = firstClick && !installButton.Enabled && checkButton.Enabled
            && readCount == readsBefore && saveCount == 1;
        }
        // Wheel delta -120 is one notch down; up to 40 notches are scrolled, each followed by a
        // re-render, until the Chrome kill target appears among the hits.
        var onWheel = typeof(Dashboard).GetMethod("OnMouseWheel", BindingFlags.Instance | BindingFlags.NonPublic);
        for (var n = 0; n < 40 && !probe.hits.Any(hit => hit.Value == "famkill:Chrome"); n++) {
          onWheel.Invoke(probe, new object[] { new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120) });
          probe.Render(gr, 470, 1600);
        }
        familyHits.AddRange(probe.hits.Select(x => x.Value));
        // After Codex is selected, scrolling continues until its family row is hit-testable; the
        // check then expects no kill target for Codex.
        probe.SelectFamily("Codex");
        probe.Render(gr, 470, 1600);
        for (var n = 0; n < 40 && !probe.hits.Any(hit => hit.Value == "fam:Codex"); n++) {
          onWheel.Invoke(probe, new object[] { new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120) });
          probe.Render(gr, 470, 1600);
        }
        hitsB.AddRange(probe.hits.Select(x => x.Value));
        actualScale = probe.k;
      }
      // The diagnostic is written whether or not the checks pass, so a failing navigation check
      // leaves the collected flags and hit lists on disk.
      var diagnostic = Path.Combine(dir, "memory-navigation-diagnostic.txt");
      File.WriteAllLines(diagnostic, new[] {
        "nativeNav=" + nativeNav,
        "actualScale=" + actualScale.ToString(CultureInfo.InvariantCulture),
        "cleanupAdmission=" + cleanupAdmission,
        "hitsA=" + string.Join(",", hitsA),
        "familyHits=" + string.Join(",", familyHits),
        "hitsB=" + string.Join(",", hitsB) });
      // Section actions must not appear under the gauge, and at least two tooltip targets are
      // required.
      check("пункты 7–9 и 14: доступные «Справка» и «Мини-окно» в полосе разделов, кнопок разделов под шкалой нет; подсказки к «выделено (commit)» и «кэш Windows»; «Снять» — у Chrome, у Codex нет; кнопка обновления задачи доступна при допуске и отключается без установщика",
        nativeNav && !hitsA.Contains("act:monitor") && !hitsA.Contains("act:tasks")
        && hitsA.Count(h => h.StartsWith("tip:", StringComparison.Ordinal)) >= 2
        && familyHits.Contains("famkill:Chrome") && !hitsB.Contains("famkill:Codex") && hitsB.Contains("fam:Codex")
        && cleanupAdmission);

      // --- Предложение снять ---
      var offer = TrayApp.OfferFor(report, cfg);
      // Neither a 9 GiB Claude family nor a 3 GiB svchost.exe should be offered, so OfferFor must
      // return null.
      var nothingToOffer = new FamilyReport();
      nothingToOffer.Rows.Add(new FamilyRow { Name = "Claude", Bytes = 9663676416UL });
      nothingToOffer.Rows.Add(new FamilyRow { Name = "svchost.exe", Bytes = 3221225472UL });
      check("пункт 12: уведомление предлагает снять Chrome, а не Codex; если снимать нечего — без предложения",
        offer != null && offer.Name == "Chrome" && TrayApp.OfferFor(nothingToOffer, cfg) == null);

      // --- Версия копии очистки ---
      var pdir = Path.Combine(dir, "purge"); Directory.CreateDirectory(Path.Combine(pdir, "logs"));
      // PurgeDir points at a scratch folder, so only the purge-state file written here is read.
      var cfgP = new Config { PurgeDir = pdir, BaseDir = dir };
      File.WriteAllText(Path.Combine(pdir, "logs", "purge-state.json"),
        "{\"checked_utc\":\"2026-11-01T10:00:00Z\",\"enabled\":true,\"version\":\"0.4.1\"}", new UTF8Encoding(false));
      // A state file with a version other than 0.26.0 yields that version; once rewritten with
      // 0.26.0, CopyVersion returns null and Describe, one minute after the checked time, must not
      // ask for an update.
      var oldCopy = PurgeState.CopyVersion(cfgP);
      File.WriteAllText(Path.Combine(pdir, "logs", "purge-state.json"),
        "{\"checked_utc\":\"2026-11-01T10:00:00Z\",\"enabled\":true,\"version\":\"0.26.0\"}", new UTF8Encoding(false));
      check("пункт 8: копия очистки кэша другой версии — плашка «обновите задачу»; той же версии — без плашки",
        oldCopy == "0.4.1" && PurgeState.CopyVersion(cfgP) == null
        && !PurgeState.Describe(cfgP, new DateTime(2026, 11, 1, 10, 1, 0,
          DateTimeKind.Utc)).Contains("обновите"));

      // --- Застывшие датчики в мини-окне ---
      var t1 = DateTime.UtcNow.AddMinutes(-1);
      // Stale sources are last marked Ok at t1 while memory is marked at tn, 60 seconds later, so
      // only memory is fresh at tn.
      var tn = t1.AddSeconds(60);
      var memS = new Sample { Pct = 60, CommitGiB = 39, LimitGiB = 65, AvailGiB = 12, TotalGiB = 32, Utc = tn };
      // The same stale fixture is built with a calm 60 °C and an alarming 96 °C CPU temperature to
      // compare the two statuses.
      Func<double, MonitorReading> staleReading = tempC => {
        var sr = new MonitorReading { Utc = tn, CpuPct = 20, CpuTempC = tempC, NetRxBps = 1000, NetTxBps = 100,
          DiskBusyMax = 5, MemOk = true, Mem = memS };
        sr.DiskBusy["C:"] = 5;
        sr.Gpus.Add(new GpuReading { Key = "g", Title = "Видеокарта NVIDIA", Nvidia = true, LoadPct = 10, TempC = 50 });
        sr.Fresh.Resume(t1);
        foreach (var cls in new[] { "cpu", "cputemp", "gpu:g", "diskact", "net" }) sr.Fresh.Ok(cls, 2, t1);
        sr.Fresh.Ok("mem", 2, tn);
        return sr;
      };
      var calm = new Snapshot { S = memS, R = new FamilyReport(), Lv = Level.Normal, Smooth = 60, At = tn };
      var stale = staleReading(60);
      string staleStatus, staleReason, hotStatus, hotReason, freshStatus, freshReason;
      // Stale calm sensors should give level -1 with a status starting with "застыло"; at 96 °C
      // the level should be 2 with the stale mark in the reason.
      var staleLevel = MiniForm.StatusOf(stale, calm, cfg, tn, out staleStatus, out staleReason);
      var hotLevel = MiniForm.StatusOf(staleReading(96), calm, cfg, tn, out hotStatus, out hotReason);
      // No cputemp mark is ever recorded and the temperature is NaN, so a sensor that never
      // reported must not make the status stale.
      var fresh = new MonitorReading { Utc = tn, CpuPct = 20, CpuTempC = double.NaN, MemOk = true, Mem = memS };
      fresh.Fresh.Resume(tn);
      fresh.Fresh.Ok("cpu", 2, tn);
      fresh.Fresh.Ok("mem", 2, tn);
      var freshLevel = MiniForm.StatusOf(fresh, calm, cfg, tn, out freshStatus, out freshReason);
      var sparks = new Sparks();
      // Fed stale data, the CPU, GPU, disk and network graphs must get a gap in the newest slot,
      // while RAM and commit, which are fresh, must get a value.
      sparks.Feed(stale);
      var gapped = double.IsNaN(sparks.Cpu.Minute(tn)[29]) && double.IsNaN(sparks.GpuOf("g").Minute(tn)[29])
        && double.IsNaN(sparks.Disk.Minute(tn)[29]) && double.IsNaN(sparks.NetRx.Minute(tn)[29])
        && !double.IsNaN(sparks.Ram.Minute(tn)[29]) && !double.IsNaN(sparks.Commit.Minute(tn)[29]);
      bool tilesMarked;
      using (var host = new Control())
      using (var feed = new MonitorFeed(host))
      using (var miniForm = new MiniForm(cfg, feed, () => calm)) {
        // Tiles 0, 3, 4 and 5 must carry an age because their sources are stale; tiles 1 and 2
        // come from fresh memory and must not.
        var tiles = miniForm.Tiles(stale, calm, false, tn);
        tilesMarked = !double.IsNaN(tiles[0].Age) && !double.IsNaN(tiles[3].Age) && !double.IsNaN(tiles[4].Age)
          && !double.IsNaN(tiles[5].Age) && double.IsNaN(tiles[1].Age) && double.IsNaN(tiles[2].Age)
          && tiles[0].Sub.StartsWith("застыло", StringComparison.Ordinal);
      }
      check("ревью 10844 R4: застывшие CPU, видеокарта, диск и сеть при свежей памяти — мини-окно не «Норма» («застыло»), плитки помечены, графики — разрыв; застывшая тревога 96 °C — «Опасно»; датчика, которого не было, не требует",
        staleLevel == -1 && staleStatus.StartsWith("застыло", StringComparison.Ordinal) && staleStatus != "Норма"
        && tilesMarked && gapped && hotLevel == 2 && hotStatus == "Опасно"
        && hotReason.Contains("процессор 96") && hotReason.Contains("застыло")
        && freshLevel == 0 && freshStatus == "Норма");

      // --- Старый снимок памяти при свежем высоком замере ---
      var high = new Sample { Pct = 98, CommitGiB = 63.7, LimitGiB = 65, AvailGiB = 0.8, TotalGiB = 32, Utc = tn };
      // Every source, memory included, is marked Ok at tn, so the live reading is fresh throughout
      // and shows memory at 98%.
      var live = new MonitorReading { Utc = tn, CpuPct = 20, CpuTempC = 50, NetRxBps = 1000, NetTxBps = 100,
        DiskBusyMax = 5, MemOk = true, Mem = high };
      live.DiskBusy["C:"] = 5;
      live.Gpus.Add(new GpuReading { Key = "g", Title = "Видеокарта NVIDIA", Nvidia = true, LoadPct = 10, TempC = 50 });
      live.Fresh.Resume(t1);
      foreach (var cls in new[] { "cpu", "cputemp", "gpu:g", "diskact", "net", "mem" }) live.Fresh.Ok(cls, 2, tn);
      // Both snapshots date from t1, a minute before the reading: one is calm at 60%, the other
      // already Critical at 98%.
      var oldCalm = new Snapshot {
        S = new Sample { Pct = 60, CommitGiB = 39, LimitGiB = 65, AvailGiB = 12, TotalGiB = 32, Utc = t1 },
        R = new FamilyReport(), Lv = Level.Normal, Smooth = 60, At = t1 };
      var oldAlarm = new Snapshot { S = high, R = new FamilyReport(), Lv = Level.Critical, Smooth = 98, At = t1 };
      string oldStatus, oldReason, alarmStatus, alarmReason;
      // A calm but old memory snapshot against a fresh 98% reading must not read as normal: level
      // -1, with memory named stale in the reason.
      var oldLevel = MiniForm.StatusOf(live, oldCalm, cfg, tn, out oldStatus, out oldReason);
      var alarmLevel = MiniForm.StatusOf(live, oldAlarm, cfg, tn, out alarmStatus, out alarmReason);
      bool memoryMarked;
      using (var host = new Control())
      using (var feed = new MonitorFeed(host))
      using (var miniForm = new MiniForm(cfg, feed, () => oldCalm)) {
        var tiles = miniForm.Tiles(live, oldCalm, false, tn);
        // Here the memory tiles 1 and 2 are marked stale, and tiles 0 and 3, which are fresh, are
        // not.
        memoryMarked = !double.IsNaN(tiles[1].Age) && !double.IsNaN(tiles[2].Age)
          && tiles[1].Sub.StartsWith("застыло", StringComparison.Ordinal)
          && double.IsNaN(tiles[0].Age) && double.IsNaN(tiles[3].Age);
      }
      check("ревью 10850 R4b: старый нормальный снимок памяти при свежем высоком замере — не «Норма»: «Выделено» и RAM помечены «застыло», статус «застыло» с памятью в причине; застывшая тревога памяти — «Опасно» с пометкой",
        oldLevel == -1 && oldStatus.StartsWith("застыло", StringComparison.Ordinal) && oldReason.Contains("память застыло")
        && memoryMarked && alarmLevel == 2 && alarmStatus == "Опасно" && alarmReason.Contains("застыло"));

      // --- Мини-окно: отрисовка и положение ---
      var collapsedPng = Path.Combine(dir, "mini-collapsed.png");
      var expandedPng = Path.Combine(dir, "mini-expanded.png");
      using (var host = new Control())
      using (var feed = new MonitorFeed(host)) {
        // Collapsed and expanded mini windows are rendered straight to PNG files, which are then
        // read back to check pixels and sizes.
        MiniForm.RenderTo(collapsedPng, cfg, feed, snap, false, false, 1f);
        MiniForm.RenderTo(expandedPng, cfg, feed, snap, true, true, 1f);
      }
      bool cornersClear, sizesRight;
      using (var collapsed = new Bitmap(collapsedPng))
      using (var expanded = new Bitmap(expandedPng)) {
        // A transparent top-left (or bottom-right) pixel shows the rounded corner is cut out, and
        // a center alpha of at least 120 shows the backing is semi-opaque rather than invisible.
        cornersClear = collapsed.GetPixel(0, 0).A == 0
          && collapsed.GetPixel(collapsed.Width / 2, collapsed.Height / 2).A >= 120
          && expanded.GetPixel(expanded.Width - 1, expanded.Height - 1).A == 0;
        sizesRight = collapsed.Size == new Size(449, 48) && expanded.Width == 576 && expanded.Height >= 669;
      }
      check("A5: Mini, прозрачные скруглённые углы и полупрозрачная подложка", cornersClear);
      check("0.10 Mini: плашка 449×48 и раскрытие шириной 576 DIP, высота по обязательным состояниям514, без уменьшения шрифта", sizesRight);
      // Work area 1366×728: a point at (1900, -40) with width 449 is pulled to X = 1366 - 449 =
      // 917 and Y = 0, while a point already inside stays put.
      var workArea = new Rectangle(0, 0, 1366, 728);
      var clamped = MiniForm.ClampTo(new Point(1900, -40), new Size(449, 48), workArea);
      check("0.9.1 A5 mini_monitor_change: сохранённое положение с другого экрана прижимается к рабочей области",
        clamped.X == 917 && clamped.Y == 0
        && MiniForm.ClampTo(new Point(100, 100), new Size(449, 48), workArea) == new Point(100, 100));
    }
  }
}
