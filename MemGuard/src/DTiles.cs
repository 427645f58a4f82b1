using System;
using System.Globalization;
using System.Linq;

namespace CynoRen.MemGuard {
// A TILE is the whole-panel unit: the few things a person looks at - processor, memory, video card,
// temperature, and the Windows drive. One compact strip can be read, inspected, and kept open next
// to another window without the full monitor opening.
internal sealed class DTile {
    public string Id = "";
    public string Caption = "";
    public string Number;            // small badge, bold, next to Caption: "24 %", "<1 %", "53 °C"; null = no badge number
    public string Text;              // row text shown when there is no Number
    public int Sev = -1, NumberSev = -2;   // colour only - -1/-2 means "show no colour", never "everything is on fire"
    public double Fraction = double.NaN;   // 0..1 used; NaN means "no reading"
    public bool Stale, ForeignSub;   // ForeignSub: Sub names another device, not the reading's own
    public DateTime ObservedUtc;
    public string Sub = "";          // secondary line
    public string Accessible = "", Full = "";   // Full = the longer text of the reading
    public string StateText = "";
    // Why: the reason this tile is the worst one - never a bare percentage.
    public string Reason = "";
    public int ReasonSev = -2;
    public string QualityText = "";  // the degradation SENTENCE - never a bare "Partial"/"Частично" label
    public SectionId Section = SectionId.Why;        // where a click scrolls to
}

internal static class DTiles {
    static string Pct(double v) { return Math.Round(v).ToString("0", CultureInfo.CurrentCulture) + "%"; }

    public static DTile[] From(DashboardSnapshot s) {
        // Each tile builder accepts a null snapshot and returns a "checking" or "no data" tile, so
        // the array always holds six tiles.
        var a = new[] { Cpu(s), Ram(s), Gpu(s, s == null ? null : s.Gpu1, 1), Gpu(s, s == null ? null : s.Gpu2, 2), Temp(s), Disk(s) };
        foreach (var t in a) {
            if (t.Stale) {
                t.StateText = UiText.T("Данные устарели", "Data is out of date");
                // Stale clears the badge colour and ForeignSub, and replaces Sub with the
                // reading's local time.
                t.NumberSev = -1;   // Stale on a tile = no badge colour, never silently a good value
                t.ForeignSub = false;
                // The temperature tile keeps its sensor name in front of the time of the reading.
                var stamp = t.ObservedUtc == DateTime.MinValue ? "" : t.ObservedUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.CurrentCulture);
                // For the temperature tile the sensor name stays in front of the time, e.g.
                // "Processor · 14:03:22"; the other tiles show only the time, or nothing if
                // ObservedUtc was never set.
                t.Sub = t.Id == "temp" && t.Sub.Length > 0 ? t.Sub + (stamp.Length == 0 ? "" : " · " + stamp) : stamp;
            } else if (t.StateText.Length == 0) t.StateText = Status(t.Sev, t.Text);
            // Empty and duplicate lines are dropped with ordinal comparison, so a Sub that repeats
            // the state text is read out only once.
            t.Accessible = string.Join("\n", new[] { t.Caption, t.Number ?? (t.Sev >= 0 ? t.Text : null) ?? "—", t.StateText, t.Sub, t.Reason, t.QualityText }
                .Where(line => !string.IsNullOrEmpty(line)).Distinct(StringComparer.Ordinal)) + "\n" + UiText.T("Нажмите, чтобы открыть показатели.", "Click to open the details.");
        }
        return a;
    }

    internal static string Status(int severity, string fallback) {
        // Both tile rendering and its pure grader use this order: critical, warning, normal,
        // and only then the local fallback.
        if (severity >= 2)
            return UiText.T("Критично", "Critical");
        if (severity == 1)
            return UiText.T("Внимание", "Attention");
        if (severity == 0)
            return UiText.T("Норма", "Normal");
        return fallback ?? UiText.T("Нет данных", "No data");
    }

    static void State(DTile t, MetricValue v) {
        // One shared Invalid-as-absence rule for every tile: NaN / infinite / outside 0..100
        // is "no device", exactly like Unavailable.
        if (v == null || v.State == MetricState.Collecting) { t.Text = UiText.T("Проверяем", "Checking"); return; }
        // Text is left null only for a usable reading; callers test Text == null to decide whether
        // to fill the number.
        if (v.State == MetricState.Unavailable || double.IsNaN(v.Value) || double.IsInfinity(v.Value) || v.Value < 0 || v.Value > 100) { t.Text = UiText.T("Нет данных", "No data"); return; }
        t.Stale = v.State == MetricState.Stale; t.ObservedUtc = v.ObservedUtc;
    }

    static DTile Cpu(DashboardSnapshot s) {
        var t = new DTile { Id = "cpu", Caption = UiText.T("Процессор", "Processor"), Section = SectionId.Why };
        var m = s == null ? null : s.Cpu; State(t, m);
        if (t.Text == null) {
            t.Number = Pct(m.Value); t.Fraction = m.Value / 100.0;
            // The processor tile never goes past severity 1: load of 95 or more is Attention,
            // never Critical.
            t.Sev = t.Stale ? -1 : (m.Value >= 95 ? 1 : 0);
        }
        t.Sub = s == null ? "" : s.CpuName; t.ForeignSub = true;
        return t;
    }

    static DTile Ram(DashboardSnapshot s) {
        var t = new DTile { Id = "ram", Caption = UiText.T("Память", "Memory"), Section = SectionId.Memory };
        var m = s == null ? null : s.Memory;
        MetricValue p = m == null ? null : m.UsedPct;
        bool numberValid = p != null && p.HasNumber && !double.IsInfinity(p.Value) && p.Value >= 0 && p.Value <= 100;
        bool numberTrusted = numberValid && p.State == MetricState.Valid;
        // The commit alarm counts only when its signal is Valid, finite, within 0..100, and the
        // alarm value is 0, 1 or 2; anything else leaves commitSev at -1.
        bool commitValid = m != null && m.CommitAlarmKnown && m.CommitSignal.State == MetricState.Valid && m.CommitSignal.HasNumber
            && !double.IsInfinity(m.CommitSignal.Value) && m.CommitSignal.Value >= 0 && m.CommitSignal.Value <= 100
            && (int)m.CommitAlarm >= 0 && (int)m.CommitAlarm <= 2;
        t.Number = numberValid ? Pct(p.Value) : "—";
        // Severity grading uses the snapshot's own CritPct and WarnPct, critical checked first; a
        // percentage that is out of range or not Valid (including Stale) gets -1, no colour.
        t.NumberSev = numberTrusted ? (p.Value >= m.CritPct ? 2 : (p.Value >= m.WarnPct ? 1 : 0)) : -1;
        int commitSev = commitValid ? (int)m.CommitAlarm : -1;
        int badgeSev = Math.Max(t.NumberSev, commitSev);
        // An invalid physical percentage never names or approves memory. A valid percentage is
        // authoritative and never degrades merely because the commit signal is missing/stale.
        t.Sev = numberTrusted && commitValid != false ? badgeSev : (badgeSev >= 1 ? badgeSev : -1);
        t.Stale = numberValid && p.State == MetricState.Stale;
        if (numberValid) t.ObservedUtc = p.ObservedUtc;
        // Fraction and the used-of-total line need only a number, so a Stale reading still fills
        // the bar.
        if (m != null && p != null && p.HasNumber) {
            t.Fraction = p.Value / 100.0;
            t.Sub = Units.Number(m.TotalBytes - m.AvailBytes) + UiText.T(" из ", " of ") + Units.WithUnit(m.TotalBytes);
            t.Full = UiText.T("Занято ", "") + t.Sub + UiText.T("", " in use");
        }
        if (commitSev >= 1) {
            t.ReasonSev = commitSev;
            // The threshold matches the commit severity: above it the reason quotes the commit
            // percentage, below it the alarm is reported as still active rather than as a number
            // that contradicts it.
            double level = commitSev >= 2 ? m.CritPct : m.WarnPct;
            bool commitValueValid = m.CurrentCommit.State == MetricState.Valid && m.CurrentCommit.HasNumber;
            t.Reason = !commitValueValid ? UiText.T("Выделено программам: нет данных", "Committed to programs: no data")
                : m.CurrentCommit.Value >= level ? UiText.T("Выделено программам ", "Committed to programs ") + Math.Round(m.CurrentCommit.Value).ToString("0", CultureInfo.CurrentCulture) + UiText.T(" %", "%")
                : UiText.T("Предупреждение по выделенной памяти ещё действует", "Committed-memory warning still active");
        }
        // Physical usage only names the tile by itself when the committed-memory argument did not.
        if (numberTrusted && t.NumberSev >= 1 && commitSev < 1) {
            t.ReasonSev = t.NumberSev; t.Reason = UiText.T("Занята физическая память ", "Physical memory in use ") + Pct(p.Value);
        }
        if (!numberTrusted || !commitValid) {
            // Three outcomes: percentage missing but commit fine, percentage fine but commit
            // missing, or both missing.
            t.QualityText = !numberTrusted && commitValid != false ? UiText.T("Физическая память: нет данных", "Physical memory: no data")
                : numberTrusted ? UiText.T("Часть данных недоступна", "Some data is unavailable") : UiText.T("Нет данных", "No data");
            // The quality sentence becomes the state text only when no severity was assigned, so a
            // real warning is never replaced.
            if (t.Sev < 0) t.StateText = t.QualityText;
        }
        // A missing snapshot overrides everything above, since every branch would otherwise report
        // "no data".
        if (s == null) t.StateText = UiText.T("Проверяем", "Checking");
        return t;
    }

    static DTile Gpu(DashboardSnapshot s, GpuMetric g, int slot) {
        var t = new DTile { Id = "gpu" + slot, Caption = UiText.T("Видеокарта", "Graphics card") + (slot == 2 ? " 2" : ""), Section = SectionId.Why };
        // One enumeration result cannot become two first-adapter answers: a failed read has no rows
        // at all, and even a retained row stays untrusted until the producer marks the pipeline valid.
        if (s != null && s.Inventory == InventoryState.Unavailable && (g == null || g.AdapterKey.Length == 0)) {
            t.Text = s.Gpus.Count > 0 ? UiText.T("Нет данных о видеокарте", "Graphics card data unavailable") : UiText.T("Не удалось получить список видеокарт", "Could not read the graphics card list");
            return t;
        }
        // An absent adapter with no key is still "checking" until the inventory is marked Valid.
        if (s == null || s.Inventory == InventoryState.Collecting || (g != null && !g.Present && g.AdapterKey.Length == 0 && s.Inventory != InventoryState.Valid)) {
            t.Text = s != null && s.Inventory == InventoryState.Unavailable ? UiText.T("Нет данных о видеокарте", "Graphics card data unavailable") : UiText.T("Проверяем видеокарты", "Checking graphics cards"); return t;
        }
        if (g == null) {
            // Slot 2 on a PROVEN one-card inventory is an empty slot, named as such. Never inferred
            // from a failed enumeration - that stays the inventory sentence above.
            t.Text = slot == 2 && s.SecondSlotEmpty ? UiText.T("Вторая видеокарта не обнаружена", "No second graphics card detected") : UiText.T("Нет данных о видеокарте", "Graphics card data unavailable"); return t;
        }
        t.Sub = g.DisplayName; t.ForeignSub = true;
        MetricValue v = g.Load;
        if (v.State == MetricState.Collecting) { t.Text = UiText.T("Проверяем", "Checking"); return t; }
        if (v.State == MetricState.Unavailable || double.IsNaN(v.Value) || double.IsInfinity(v.Value) || v.Value < 0 || v.Value > 100) { t.Text = UiText.T("Нет данных", "No data"); return t; }
        t.Stale = v.State == MetricState.Stale; t.ObservedUtc = v.ObservedUtc;
        // A Stale load keeps its number but no severity or reason, so the tile cannot pass as
        // healthy.
        if (t.Stale) { t.Number = Pct(v.Value); t.Fraction = v.Value / 100.0; return t; }
        // Exactly 0 shows "0%" with a Resting reason; values between 0 and 1 exceed zero but would
        // round to "0%", so they get a text instead.
        if (v.Value == 0) { t.Number = "0%"; t.Reason = UiText.T("Отдыхает", "Resting"); t.Sev = 0; return t; }
        if (v.Value < 1) { t.Text = UiText.T("Меньше 1%", "Less than 1%"); t.Sev = 0; return t; }   // "<", never "0%"
        t.Number = Pct(v.Value); t.Fraction = v.Value / 100.0; t.Sev = 0; return t;
    }

    static DTile Temp(DashboardSnapshot s) {
        var t = new DTile { Id = "temp", Caption = UiText.T("Температура", "Temperature"), Section = SectionId.Temperature };
        if (s == null) { t.Text = UiText.T("Проверяем", "Checking"); return t; }
        MetricValue v = s.CpuTemperature;
        string name = UiText.T("Процессор", "Processor"); double warn = 85, crit = 95;
        // If the processor has no reading, the first graphics card with a temperature is used,
        // with lower limits of 80/90 instead of 85/95.
        if (!v.HasNumber) {
            // CPU die not exposed (common on laptops/Intel): a card sensor is REAL data and is named as such.
            GpuMetric g = new[] { s.Gpu1, s.Gpu2 }.FirstOrDefault(x => x != null && x.Temperature.HasNumber);
            if (g != null) { v = g.Temperature; name = g.DisplayName; warn = 80; crit = 90; t.ForeignSub = true; }
        }
        if (!v.HasNumber) {
            // A reading still being collected is not a missing sensor.
            bool pending = v.State == MetricState.Collecting;
            t.Text = pending ? UiText.T("Проверяем", "Checking") : UiText.T("Нет данных", "No data");
            t.Sub = pending ? "" : UiText.T("Датчик температуры недоступен", "Temperature sensor unavailable"); return t;
        }
        t.Stale = v.State == MetricState.Stale;
        t.Number = Math.Round(v.Value).ToString("0", CultureInfo.CurrentCulture) + "\u00A0°C";
        t.Sev = t.Stale ? -1 : SystemMonitor.Severity(v.Value, warn, crit); t.Sub = name; t.ObservedUtc = v.ObservedUtc;
        return t;
    }

    static DTile Disk(DashboardSnapshot s) {
        var t = new DTile { Id = "disk", Caption = UiText.T("Диск", "Drive"), Section = SectionId.Why };
        DiskMetric m = s == null ? null : s.SystemDisk;
        if (m == null || m.State == MetricState.Collecting) { t.Text = UiText.T("Проверяем", "Checking"); return t; }
        // Readings are rejected when total is not positive (the negated test also catches NaN), or
        // free is negative or larger than total.
        if (m.State == MetricState.Unavailable || !(m.TotalBytes > 0) || double.IsInfinity(m.TotalBytes) || double.IsNaN(m.FreeBytes) || double.IsInfinity(m.FreeBytes) || m.FreeBytes < 0 || m.FreeBytes > m.TotalBytes) { t.Text = UiText.T("Нет данных", "No data"); return t; }
        t.Stale = m.State == MetricState.Stale; t.ObservedUtc = m.ObservedUtc;
        t.Number = Units.WithUnit(m.FreeBytes);
        // Example: 50 GB free of 200 GB gives freePct 25 and Fraction 0.75.
        double freePct = 100.0 * m.FreeBytes / m.TotalBytes;
        t.Fraction = 1.0 - freePct / 100.0;   // fill follows USED, so a filling drive fills
        if (!t.Stale) t.Reason = UiText.T("Свободно ", "") + Pct(freePct) + UiText.T("", " free");
        // Clamped at 0, so the drive tile always takes a colour once the reading is current.
        t.Sev = t.Stale ? -1 : Math.Max(0, SystemMonitor.FreeSeverity(freePct));
        t.Sub = UiText.T("свободно из ", "free of ") + Units.Number(m.TotalBytes);
        t.Full = UiText.T("Свободно ", "") + Units.Number(m.FreeBytes) + UiText.T(" из ", " of ") + Units.Number(m.TotalBytes) + "\u00A0" + Units.Unit + UiText.T("", " free");
        return t;
    }

}
}
