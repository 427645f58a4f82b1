using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CynoRen.MemGuard
{
    internal static class BatteryText
    {
        private static BatteryLine L(string text, BatteryTone tone = BatteryTone.Normal)
        {
            return new BatteryLine { Text = text, Tone = tone };
        }

        internal static string Wh(int mwh)
        {
            return (mwh / 1000.0).ToString("0.0", CultureInfo.CurrentCulture) + UiText.T(" Вт·ч", " Wh");
        }

        private static string W(int mw)
        {
            return (Math.Abs(mw) / 1000.0).ToString("0.#", CultureInfo.CurrentCulture) + UiText.T(" Вт", " W");
        }

        /// <summary>Why a field has no value: it failed to read, Windows is still estimating, or the maker does not provide it.</summary>
        private static string Missing<T>(BatteryField<T> f)
        {
            if (f != null && f.Failed) return UiText.T("не удалось прочитать", "could not be read");
            if (f != null && f.Reason == "estimating") return UiText.T("Windows ещё оценивает", "Windows is still estimating");
            return UiText.T("не предоставлено производителем", "not provided by the manufacturer");
        }

        private static bool Has<T>(BatteryField<T> f) { return f != null && f.Known; }

        /// <summary>
        /// The power state: on battery whenever Windows says there is no mains power, even if the
        /// unit reports charging; on mains it is charging, full or idle.
        /// </summary>
        private static BatteryPowerState State(BatterySnapshot s)
        {
            if (!s.OnAc) return BatteryPowerState.Discharging;
            BatteryUnit u = s.Units.FirstOrDefault();
            if (s.ChargingFlag || (u != null && u.Power == BatteryPowerState.Charging)) return BatteryPowerState.Charging;
            if (u != null && (u.Power == BatteryPowerState.OnAcFull || u.Power == BatteryPowerState.OnAcIdle)) return u.Power;
            return Has(s.ChargePct) && s.ChargePct.Value >= 100 ? BatteryPowerState.OnAcFull : BatteryPowerState.OnAcIdle;
        }

        private static string StateText(BatteryPowerState p)
        {
            switch (p)
            {
                case BatteryPowerState.Charging: return UiText.T("заряжается", "charging");
                case BatteryPowerState.OnAcFull: return UiText.T("от сети, заряжена полностью", "on mains, fully charged");
                case BatteryPowerState.OnAcIdle: return UiText.T("от сети, не заряжается", "on mains, not charging");
                default: return UiText.T("работает от батареи", "running on battery");
            }
        }

        private static string Chemistry(string code)
        {
            switch ((code ?? "").Trim().ToUpperInvariant())
            {
                case "LION": case "LI-I": case "LI-ION": return UiText.T("литий-ионная", "lithium-ion");
                case "LIP": case "LI-P": case "LIPO": return UiText.T("литий-полимерная", "lithium-polymer");
                case "NIMH": return UiText.T("никель-металлгидридная", "nickel-metal hydride");
                default: return code;
            }
        }

        public static List<BatteryLine> Lines(BatterySnapshot s, DateTime nowLocal)
        {
            var r = new List<BatteryLine>();
            if (s == null) { r.Add(L(UiText.T("Проверяем батарею", "Checking the battery"), BatteryTone.Muted)); return r; }
            if (!s.SystemHasBattery) return r;
            BatteryPowerState state = State(s);
            string charge = Has(s.ChargePct) ? s.ChargePct.Value.ToString(CultureInfo.CurrentCulture) + UiText.T(" %", "%")
                : s.ChargePct != null && s.ChargePct.Failed ? UiText.T("не удалось прочитать", "could not be read") : UiText.T("неизвестен", "unknown");
            r.Add(L(UiText.T("Заряд: ", "Charge: ") + charge + " · " + StateText(state), s.Critical ? BatteryTone.Warn : BatteryTone.Normal));
            foreach (BatteryUnit u in s.Units)
            {
                bool relative = u.Relative.Known && u.Relative.Value;
                if (relative)
                    r.Add(L(UiText.T("Ёмкость: батарея не сообщает её в ватт-часах", "Capacity: the battery does not report it in watt-hours"), BatteryTone.Muted));
                else
                {
                    string full = UiText.T("Ёмкость при полном заряде: ", "Full-charge capacity: ") +
                        (Has(u.FullChargedCapacityMwh) ? Wh(u.FullChargedCapacityMwh.Value) : Missing(u.FullChargedCapacityMwh));
                    full += Has(u.DesignedCapacityMwh)
                        ? UiText.T(" из ", " of ") + Wh(u.DesignedCapacityMwh.Value) + UiText.T(" по паспорту", " by design")
                        : UiText.T("; паспортная ёмкость: ", "; design capacity: ") + Missing(u.DesignedCapacityMwh);
                    r.Add(L(full, Has(u.FullChargedCapacityMwh) && Has(u.DesignedCapacityMwh) ? BatteryTone.Normal : BatteryTone.Muted));
                    double? wear = u.WearPct;
                    if (wear == null)
                        r.Add(L(UiText.T("Износ: нельзя посчитать", "Wear: cannot be calculated"), BatteryTone.Muted));
                    else
                    {
                        // Bands use the raw value: below 20 good, 20 to 40 noticeable, above 40 heavy.
                        string n = Math.Round(wear.Value).ToString("0", CultureInfo.CurrentCulture);
                        string band = wear.Value < 20 ? UiText.T("в хорошем состоянии", "in good condition")
                            : wear.Value <= 40 ? UiText.T("заметно изношена", "noticeably worn") : UiText.T("сильно изношена", "heavily worn");
                        r.Add(L(UiText.T("Износ " + n + " % — батарея " + band, "Wear " + n + "% — the battery is " + band),
                            wear.Value > 40 ? BatteryTone.Warn : BatteryTone.Normal));
                    }
                }
                r.Add(Has(u.CycleCount)
                    ? L(UiText.T("Циклов заряда: ", "Charge cycles: ") + u.CycleCount.Value.ToString(CultureInfo.CurrentCulture))
                    : L(UiText.T("Циклов заряда: ", "Charge cycles: ") + Missing(u.CycleCount), BatteryTone.Muted));
                if (Has(u.RateMw) && u.RateMw.Value < 0)
                    r.Add(L(UiText.T("Расход: ", "Drain: ") + W(u.RateMw.Value)));
                else if (Has(u.RateMw) && u.RateMw.Value > 0)
                    r.Add(L(UiText.T("Заряд идёт мощностью ", "Charging at ") + W(u.RateMw.Value)));
                var maker = new List<string>();
                if (Has(u.Manufacturer)) maker.Add(u.Manufacturer.Value);
                if (Has(u.DeviceName)) maker.Add(u.DeviceName.Value);
                if (Has(u.Chemistry)) maker.Add(Chemistry(u.Chemistry.Value));
                if (maker.Count > 0) r.Add(L(string.Join(" · ", maker), BatteryTone.Muted));
            }
            if (!string.IsNullOrEmpty(s.UnitsError))
                r.Add(L(UiText.T("Сведения о батарее: не удалось прочитать", "Battery details: could not be read"), BatteryTone.Muted));
            if (state == BatteryPowerState.Discharging)
                r.Add(Has(s.SecondsLeft)
                    ? L(UiText.T("Хватит примерно на ", "Enough for about ") + Duration(s.SecondsLeft.Value) + UiText.T(" (оценка Windows)", " (Windows estimate)"))
                    : L(UiText.T("Оставшееся время: ", "Time left: ") + Missing(s.SecondsLeft), BatteryTone.Muted));
            else if (state == BatteryPowerState.Charging)
                r.Add(Has(s.SecondsToFull)
                    ? L(UiText.T("До полного заряда: ", "Until fully charged: ") + Duration(s.SecondsToFull.Value))
                    : L(UiText.T("До полного заряда: ", "Until fully charged: ") + (s.SecondsToFull != null && s.SecondsToFull.Failed
                        ? Missing(s.SecondsToFull) : UiText.T("Windows не даёт оценку", "Windows gives no estimate")), BatteryTone.Muted));
            return r;
        }

        public static bool Present(BatterySnapshot s) { return s != null && s.SystemHasBattery; }

        /// <summary>Hours and minutes, at least one minute: 12000 gives "3 ч 20 мин", 20 gives "1 мин".</summary>
        public static string Duration(int sec)
        {
            int h = sec / 3600, m = sec % 3600 / 60;
            if (h > 0) return UiText.T(h + " ч " + m + " мин", h + " h " + m + " min");
            return UiText.T(Math.Max(1, m) + " мин", Math.Max(1, m) + " min");
        }

        /// <summary>-1 unknown (grey), 0 normal, 1 low on battery, 2 critical by the Windows flag.</summary>
        public static int TileLevel(BatterySnapshot s, int threshold)
        {
            if (s == null || !Has(s.ChargePct)) return -1;
            if (s.Critical) return 2;
            return !s.OnAc && threshold > 0 && s.ChargePct.Value <= threshold ? 1 : 0;
        }

        public static string TileHint(BatterySnapshot s, int threshold)
        {
            if (s == null) return UiText.T("Проверяем батарею", "Checking the battery");
            if (s.ChargePct != null && s.ChargePct.Failed) return UiText.T("Заряд не удалось прочитать", "Charge could not be read");
            if (!Has(s.ChargePct)) return UiText.T("Заряд неизвестен", "Charge unknown");
            BatteryPowerState state = State(s);
            string hint;
            switch (state)
            {
                case BatteryPowerState.Charging: hint = UiText.T("Заряжается", "Charging"); break;
                case BatteryPowerState.OnAcFull: hint = UiText.T("От сети, заряжена полностью", "On mains, fully charged"); break;
                case BatteryPowerState.OnAcIdle: hint = UiText.T("От сети, не заряжается", "On mains, not charging"); break;
                default: hint = UiText.T("Работает от батареи", "Running on battery"); break;
            }
            int level = TileLevel(s, threshold);
            if (level == 2) hint += UiText.T(" — критический заряд", " — critical charge") + (s.OnAc ? "" : UiText.T(", подключите зарядку", ", plug in the charger"));
            else if (level == 1) hint += UiText.T(" — низкий заряд, подключите зарядку", " — low charge, plug in the charger");
            if (state == BatteryPowerState.Discharging)
                hint += Has(s.SecondsLeft) ? UiText.T(" · осталось ", " · ") + Duration(s.SecondsLeft.Value) + UiText.T("", " left")
                    : UiText.T(" · оценка времени недоступна", " · no time estimate");
            else if (state == BatteryPowerState.Charging)
                hint += Has(s.SecondsToFull) ? UiText.T(" · до полного ", " · full in ") + Duration(s.SecondsToFull.Value)
                    : UiText.T(" · оценка времени недоступна", " · no time estimate");
            double? wear = TileWear(s);
            if (wear != null) hint += UiText.T(" · износ ", " · wear ") + Math.Round(wear.Value).ToString("0", CultureInfo.CurrentCulture) + UiText.T(" %", "%");
            return hint;
        }

        /// <summary>The first unit's wear, or the wear carried through light polls; null without a battery.</summary>
        public static double? TileWear(BatterySnapshot s)
        {
            if (s == null || !s.SystemHasBattery) return null;
            double? wear = s.Units.Count > 0 ? s.Units[0].WearPct : null;
            return wear ?? s.CarriedWearPct;
        }

        /// <summary>
        /// Before the first snapshot the Windows presence flag decides; a snapshot with a battery
        /// shows the tile, one without hides it, and one with unknown presence falls back to the flag.
        /// </summary>
        public static bool TileShown(DashboardSnapshot d)
        {
            if (d == null) return false;
            if (d.Battery == null) return d.BatteryExpected == true;
            if (d.Battery.SystemHasBattery) return true;
            return d.Battery.PresenceUnknown && d.BatteryExpected == true;
        }

        public static int LowThreshold()
        {
            return BatteryAlerts.Threshold(UserState.Get("BatteryNotify", ""));
        }
    }

    internal static class BatteryHistoryText
    {
        public static List<BatteryLine> Lines(BatteryHistorySummary h)
        {
            var r = new List<BatteryLine>();
            if (h == null) return r;
            if (!string.IsNullOrEmpty(h.Problem))
                r.Add(new BatteryLine { Text = UiText.T("История батареи: не удалось прочитать файл истории", "Battery history: could not read the history file"), Tone = BatteryTone.Warn });
            else if (h.Count == 0)
                r.Add(new BatteryLine { Text = UiText.T("История батареи появится через 10 минут", "Battery history will appear in 10 minutes"), Tone = BatteryTone.Muted });
            else
            {
                if (h.DayMin != null && h.DayMax != null)
                    r.Add(new BatteryLine { Text = UiText.T("За сутки заряд был от " + h.DayMin + " до " + h.DayMax + " %",
                        "Over the last day the charge ranged from " + h.DayMin + " to " + h.DayMax + "%") });
                var full = new List<string>();
                if (h.FullNow != null) full.Add(BatteryText.Wh(h.FullNow.Value) + UiText.T(" сейчас", " now"));
                if (h.FullWeekAgo != null) full.Add(BatteryText.Wh(h.FullWeekAgo.Value) + UiText.T(" неделю назад", " a week ago"));
                if (h.FullMonthAgo != null) full.Add(BatteryText.Wh(h.FullMonthAgo.Value) + UiText.T(" месяц назад", " a month ago"));
                if (full.Count > 0)
                    r.Add(new BatteryLine { Text = UiText.T("Ёмкость при полном заряде: ", "Full-charge capacity: ") + string.Join(" · ", full) });
            }
            // The storage note and a write failure share the last of the three slots.
            bool failed = !string.IsNullOrEmpty(BatteryHistory.LastWriteProblem);
            r.Add(new BatteryLine
            {
                Text = UiText.T("История хранится только на этом компьютере", "The history is kept only on this computer") +
                    (failed ? UiText.T(" · не удалось записать новую точку", " · could not save a new point") : ""),
                Tone = failed ? BatteryTone.Warn : BatteryTone.Muted,
            });
            return r;
        }
    }
}
