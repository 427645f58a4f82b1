using System;
using System.Collections.Generic;
using System.Globalization;

namespace CynoRen.MemGuard {

/// <summary>
/// Частота и ограничение. Тревога — только перегрев: пассивный предел термозоны ниже 100% или бит
/// 0x1 причин троттлинга. Бит 0x2 — питание; предел производительности без причины не считается.
/// </summary>
internal static class PlatformText {
    static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public static bool Thermal(PlatformReading p) {
        return p != null && ((!double.IsNaN(p.PassivePct) && p.PassivePct < 100)
            || (p.ThrottleReasons >= 0 && (p.ThrottleReasons & 0x1) != 0));
    }

    public static bool Power(PlatformReading p) {
        return p != null && p.ThrottleReasons >= 0 && (p.ThrottleReasons & 0x2) != 0;
    }

    /// <summary>1 — частота снижена перегревом, иначе 0.</summary>
    public static int Severity(PlatformReading p) { return Thermal(p) ? 1 : 0; }

    public static string Describe(PlatformReading p) {
        if (p == null) return "Частота: нет данных";
        string f = "Частота " + (p.HasFrequency ? p.CurrentGHz.ToString("0.0", Ru) + " ГГц" : "—");
        if (Thermal(p)) return f + " · снижена: перегрев";
        if (Power(p)) return f + " · ограничена питанием";
        if (p.HasLimit) return f + " · без ограничения";
        return f + (p.CpuCounters || p.ZoneCounters ? " · ограничение: нет данных" : " · счётчиков частоты в Windows нет");
    }

    /// <summary>Raw figures behind Describe, one per line; unknown ones are left out.</summary>
    public static IEnumerable<string> Details(PlatformReading p) {
        var lines = new List<string>();
        if (p == null) return lines;
        if (!double.IsNaN(p.PerfPct)) lines.Add(string.Format(Ru, "Производительность: {0:0}% от номинала", p.PerfPct));
        if (!double.IsNaN(p.LimitPct)) lines.Add(string.Format(Ru, "Гарантированная производительность: {0:0}%", p.LimitPct));
        if (!double.IsNaN(p.PassivePct)) lines.Add(string.Format(Ru, "Пассивный предел термозоны: {0:0}%", p.PassivePct));
        if (p.ThrottleReasons >= 0) {
            var why = new List<string>();
            if ((p.ThrottleReasons & 0x1) != 0) why.Add("перегрев");
            if ((p.ThrottleReasons & 0x2) != 0) why.Add("питание");
            if ((p.ThrottleReasons & ~0x3) != 0) why.Add("другие");
            lines.Add("Причины троттлинга: 0x" + p.ThrottleReasons.ToString("X", CultureInfo.InvariantCulture)
                + (why.Count > 0 ? " (" + string.Join(", ", why) + ")" : " (нет)"));
        }
        if (p.LimitFlags >= 0) lines.Add("Флаги ограничения Windows: 0x" + p.LimitFlags.ToString("X", CultureInfo.InvariantCulture));
        return lines;
    }
}

/// <summary>
/// Текст тревоги памяти (commit). Фразы причины совпадают с заменами UiText.Reason; уровень держится,
/// пока выделено не пробудет ClearMinutes ниже ClearPct.
/// </summary>
internal static class MemoryText {
    static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    static string N(double v) { return v.ToString("0", CultureInfo.InvariantCulture); }

    public static string Reason(Level lv, double smooth, Config cfg) {
        if (lv == Level.Normal) return "";
        if (lv == Level.Critical && smooth >= cfg.CritPct) return "выделено " + N(smooth) + "% — выше предела " + N(cfg.CritPct) + "%";
        if (lv == Level.Warn && smooth >= cfg.WarnPct) return "выделено " + N(smooth) + "% — выше порога " + N(cfg.WarnPct) + "%";
        return "выделено " + N(smooth) + "%; снимется, когда " + cfg.ClearMinutes.ToString(CultureInfo.InvariantCulture)
            + " мин будет ниже " + N(cfg.ClearPct) + "%";
    }

    /// <summary>Подсказка значка в трее, не длиннее 63 знаков.</summary>
    public static string Tray(Level lv, double smooth, Sample s, Config cfg) {
        string tip;
        if (lv == Level.Normal)
            tip = "Норма: выделено " + N(smooth) + "%" + (s.TotalGiB > 0 ? string.Format(Ru, " · RAM свободно {0:0.0} ГиБ", s.AvailGiB) : "");
        else {
            double edge = lv == Level.Critical ? cfg.CritPct : cfg.WarnPct;
            tip = (lv == Level.Critical ? "На пределе" : "Внимание") + ": выделено " + N(smooth) + "%"
                + (smooth >= edge ? " > " + N(edge) + "%" : ", ждёт < " + N(cfg.ClearPct) + "%");
        }
        return tip.Length <= 63 ? tip : tip.Substring(0, 63);
    }
}
}
