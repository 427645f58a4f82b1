/*
 * Chooses between Russian and English interface text. T is the single switch, and English re-reads
 * CurrentUICulture on every call, so each result follows the culture at call time. Reason and
 * StatusReason turn Russian host phrases into English through a fixed set of regex and text
 * replacements. Reason falls back to a neutral pointer when any Cyrillic is left over. SkipReason
 * resolves host skip codes through the SkipReasons table and recurses once per «обслуживает»
 * wrapper. SkipSummary groups a plan's skipped items by that resolved text.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CynoRen.MemGuard
{
    internal static class UiText
    {
        /// <summary>
        /// Any SectionId not listed here yields an empty string.
        /// </summary>
        public static string SectionTitle(SectionId id)
        {
            switch (id)
            {
                case SectionId.Memory: return T("Память", "Memory");
                case SectionId.Why: return T("Почему тормозит", "Why is it slow?");
                case SectionId.Temperature: return T("Температура", "Temperature");
                case SectionId.Timeline: return T("Что происходило", "What happened");
                case SectionId.Updates: return T("Обновления", "Updates");
                case SectionId.Settings: return T("Настройки", "Settings");
                case SectionId.Battery: return T("Батарея", "Battery");
                case SectionId.Computer: return T("Характеристики ПК", "PC specifications");
                case SectionId.Startup: return T("Автозагрузка", "Startup programs");
                default: return "";
            }
        }

        public static string Overall(OverallState s)
        {
            switch (s)
            {
                case OverallState.Ok: return T("Всё в порядке", "Everything is fine");
                case OverallState.Improve:
                    return T("Есть что улучшить", "Something can be improved");
                case OverallState.Critical:
                    return T("Нужна ваша помощь", "Your attention is needed");
                // Every state other than the three listed, including values outside the enum,
                // falls through to the "checking" text.
                default: return T("Проверяем состояние", "Checking your computer");
            }
        }

        public static string Explain { get { return T("Объяснить программу", "Explain this app"); } }

        /// <summary>
        /// Причина состояния для показа. Русский текст хоста в английском
        /// интерфейсе переводится whitelist-заменой известных кусков (проценты,
        /// диск, температуры); если после замены остаются русские буквы,
        /// показывается нейтральная отсылка.
        /// </summary>
        public static string Reason(string ru)
        {
            // StatusReason runs first and already rewrites CPU/GPU prefixes and the exact
            // memory-stale forms. In the Russian interface, or for null or empty input, its result
            // is returned untouched, so null stays null here.
            string r = StatusReason(ru);
            if (!English || string.IsNullOrEmpty(r)) return r;
            // The "предела" and "порога" variants need separate patterns because they map to
            // "limit" and "threshold". For example, "выделено 92% — выше предела 90%" becomes
            // "committed 92% — above the 90% limit".
            r = Regex.Replace(r,
                "выделено ([0-9]+)% — выше предела ([0-9]+)%",
                "committed $1% — above the $2% limit");
            r = Regex.Replace(r,
                "выделено ([0-9]+)% — выше порога ([0-9]+)%",
                "committed $1% — above the $2% threshold");
            r = Regex.Replace(r,
                "выделено ([0-9]+)%; снимется, когда ([0-9]+) мин будет ниже ([0-9]+)%",
                "committed $1%; clears after $2 min below $3%");
            // The drive letter and the percentage are carried over: "на C: свободно 7%" becomes
            // "C: 7% free".
            r = Regex.Replace(r, "на ([A-Za-z]:) свободно ([0-9]+)%",
                "$1 $2% free");
            r = r.Replace("частота снижена: перегрев",
                "frequency reduced: overheating");
            // Куски хоста о застывшей памяти, температуре и видеокартах.
            r = Regex.Replace(r, "память застыло · ([0-9]+) (с|мин)",
                delegate(Match m)
                {
                    // Only "с" and "мин" can match the unit group, so "с" becomes " s" and
                    // anything else becomes " min".
                    return "memory stale · " + m.Groups[1].Value
                        + (m.Groups[2].Value == "с" ? " s" : " min");
                });
            // This runs after the memory pattern, so it only catches "застыло: N" fragments that
            // the more specific pattern left behind.
            r = Regex.Replace(r, "застыло: ([0-9]+)", "stale: $1");
            r = Regex.Replace(r, "процессор ([0-9]+) °C", "CPU $1 °C");
            // The NVIDIA replacement must run before the generic one; otherwise "видеокарта NVIDIA
            // X" would turn into "GPU NVIDIA X".
            r = r.Replace("видеокарта NVIDIA ", "NVIDIA GPU ")
                .Replace("видеокарта ", "GPU ");
            // For example, " и ещё 2" becomes " and 2 more".
            r = Regex.Replace(r, " и ещё ([0-9]+)", " and $1 more");
            // Страховка whitelist-подхода: непереведённый кусок не попадает
            // в английский текст, вместо него — нейтральная отсылка.
            if (Regex.IsMatch(r, "[А-Яа-яЁё]"))
                return "details in “Why is it slow?”";
            return r;
        }

        /// <summary>
        /// Из двуязычной строки хоста («русский / English») берёт часть на
        /// языке интерфейса. Строки без разделителя показываются как есть.
        /// </summary>
        public static string Pick(string bilingual)
        {
            // Null becomes an empty string, and an empty string is returned as is.
            if (string.IsNullOrEmpty(bilingual)) return bilingual ?? "";
            // The split is at the first " / " only, and the three separator characters are
            // skipped. "Норма / Normal" gives "Normal" in English and "Норма" in Russian. Any
            // later separators stay inside the English part.
            int i = bilingual.IndexOf(" / ", StringComparison.Ordinal);
            if (i < 0) return bilingual;
            return English ? bilingual.Substring(i + 3).Trim()
                : bilingual.Substring(0, i).Trim();
        }

        public static string Keep { get { return T("Оставить как есть", "Leave as is"); } }
        public static string Details { get { return T("Подробнее", "Details"); } }
        public static string Unsaved
        {
            get { return T("Несохранённые изменения могут потеряться",
                "Unsaved changes may be lost"); }
        }

        /// <summary>
        /// Известные причины пропуска: код хоста, русский текст, английский текст.
        /// </summary>
        private static readonly string[][] SkipReasons = new[]
        {
            new[] { "сам MemGuard", "сам MemGuard", "MemGuard itself" },
            new[] { "служба Windows (svchost) — через «Службы»",
                "служба Windows (svchost) — останавливается в «Службах»",
                "Windows service (svchost) — stop it in Services" },
            new[] { "процесс виртуальной машины",
                "процесс виртуальной машины", "virtual machine process" },
            new[] { "системный процесс Windows", "системный процесс Windows",
                "Windows system process" },
            new[] { "время запуска неизвестно",
                "время запуска неизвестно — нельзя убедиться, что это тот же процесс",
                "start time unknown — cannot confirm it is the same process" },
            new[] { "unverified", "время запуска неизвестно — нельзя убедиться, что это тот же процесс",
                "start time unknown — cannot confirm it is the same process" },
            new[] { "no-windows", "нет окон", "no windows" },
            new[] { "gone", "Программа уже закрылась", "The app has already closed" },
            new[] { "нужно для работы", "нужно для работы (защита MemGuard)",
                "needed for work (MemGuard protection)" },
            new[] { "часть Windows", "часть Windows, снимать нельзя", "part of Windows, cannot be ended" },
            new[] { "помечено «Не трогать»", "помечено «Не трогать»",
                "marked “Do not touch”" },
            new[] { "помечено «Не трогать» (по умолчанию)",
                "помечено «Не трогать» (по умолчанию)",
                "marked “Do not touch” (by default)" },
            new[] { "владелец WebView2 не определён", "владелец WebView2 не определён",
                "WebView2 owner is unknown" },
            new[] { "нужны права администратора", "нужны права администратора — MemGuard их не повышает",
                "administrator rights required — MemGuard does not elevate" },
        };

        /// <summary>
        /// Причина пропуска одного процесса: известный код — его текст,
        /// «обслуживает «…» — …» — с переведённым объяснением, иначе
        /// «причина неизвестна».
        /// </summary>
        public static string SkipReason(string source)
        {
            // Null or empty codes get the same "unknown" text as codes that are not recognised.
            if (string.IsNullOrEmpty(source)) return T("причина неизвестна", "reason unknown");
            // Codes are matched with exact ordinal equality against column 0, and the first match
            // wins. "unverified" and "время запуска неизвестно" deliberately resolve to the same
            // text.
            foreach (var pair in SkipReasons)
                if (pair[0] == source) return English ? pair[2] : pair[1];
            // The wrapped form is «обслуживает «name» — code». The inner code is resolved
            // recursively, so it must itself be a known code or another wrapper.
            const string serves = "обслуживает «";
            if (source.StartsWith(serves, StringComparison.Ordinal))
            {
                // The search for the closing "» — " starts after the prefix. Requiring cut >
                // serves.Length rejects an empty name. For example, "обслуживает «X» — no-windows"
                // gives name "X" and code "no-windows", which in English becomes "serves “X” — no
                // windows".
                int cut = source.IndexOf("» — ", serves.Length,
                    StringComparison.Ordinal);
                if (cut > serves.Length)
                {
                    string name = source.Substring(serves.Length, cut - serves.Length);
                    string why = source.Substring(cut + 4);
                    string part = SkipReason(why);
                    // The comparison uses the localized "unknown" text. If the inner code is
                    // unknown, the whole reason is reported as unknown rather than
                    // half-translated.
                    if (part != T("причина неизвестна", "reason unknown"))
                        return T(serves, "serves “") + name
                            + T("» — ", "” — ") + part;
                }
            }
            return T("причина неизвестна", "reason unknown");
        }

        /// <summary>
        /// Сводка пропуска плана: группы по причине с числами,
        /// например «нужны права администратора (1)».
        /// </summary>
        public static string SkipSummary(KillPlan plan)
        {
            if (plan == null) return "";
            // Only items with a non-null Skip are counted. Admin items are grouped under the
            // admin-rights text whatever their Skip says. Grouping by resolved text merges
            // different codes that share a text. GroupBy keeps first-appearance order, so two
            // admin items followed by one "gone" give "administrator rights required — MemGuard
            // does not elevate (2); The app has already closed (1)".
            var groups = plan.Items.Where(i => i.Skip != null)
                .GroupBy(i => SkipReason(i.Admin
                    ? "нужны права администратора"
                    : i.Skip));
            return string.Join("; ", groups.Select(g =>
                g.Key + " (" + g.Count().ToString(CultureInfo.CurrentCulture) + ")"));
        }

        /// <summary>
        /// Английский интерфейс: язык UI не русский.
        /// </summary>
        public static bool English
        {
            get
            {
                // Only culture names starting with "ru", in any case, select Russian. Every other
                // culture, including the invariant culture with its empty name, selects English.
                return !CultureInfo.CurrentUICulture.Name.StartsWith("ru",
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        public static string T(string ru, string en)
        {
            return English ? en : ru;
        }

        /// <summary>
        /// Ids 3, 1 and 0 have their own titles, and any other value falls through to the processes
        /// title.
        /// </summary>
        public static string Section(int id)
        {
            if (id == 3) return T("Сводка", "Overview");
            if (id == 1) return T("Показатели", "Performance");
            return id == 0 ? T("Память", "Memory") : T("Задачи", "Processes");
        }

        public static string Resource(string value)
        {
            if (value == "memory")
                return T("память", "memory");
            if (value == "cpu")
                return T("процессор", "CPU");
            if (value == "disk")
                return T("диск", "disk");
            // Values other than the four known resource codes are passed through unchanged.
            return value == "gpu" ? T("видеокарта", "GPU") : value;
        }

        public static string State(string value)
        {
            // Whole-string matches are tried first, and both "Опасно" and "На пределе" map to
            // "Critical". Otherwise only the stale and read-failure words are replaced inside the
            // string, and any other Russian text is kept.
            if (!English || string.IsNullOrEmpty(value)) return value;
            if (value == "Норма") return "Normal";
            if (value == "Внимание") return "Attention";
            if (value == "Опасно" || value == "На пределе") return "Critical";
            return value
                .Replace("застыло", "stale").Replace("Застыло", "Stale")
                .Replace("сбой чтения", "read failure")
                .Replace("Сбой чтения", "Read failure");
        }

        /// <summary>
        /// Причина состояния в текущем языке: переводятся причины процессора,
        /// видеокарты и застывшей памяти, остальное возвращается как есть.
        /// </summary>
        public static string StatusReason(string value)
        {
            if (!English || string.IsNullOrEmpty(value)) return value;
            // Order matters: the NVIDIA prefix has to be tested before the plain "видеокарта "
            // prefix, which it starts with.
            string[] prefixes = { "процессор ", "видеокарта NVIDIA ", "видеокарта " };
            string[] translated = { "CPU ", "NVIDIA GPU ", "GPU " };
            // Only the first matching prefix is rewritten, and the method returns right away. The
            // memory pattern below is therefore reached only when no prefix matched.
            for (int index = 0; index < prefixes.Length; index++)
            {
                if (!value.StartsWith(prefixes[index], StringComparison.Ordinal)) continue;
                // For example, "процессор 95 °C и ещё 2" becomes "CPU 95 °C and 2 more", and " ·
                // застыло: " becomes " · stale: ".
                return Regex.Replace(translated[index]
                    + value.Substring(prefixes[index].Length),
                    " и ещё ([0-9]+)", " and $1 more")
                    .Replace(" · застыло: ", " · stale: ");
            }
            // The pattern is anchored at both ends, so only a whole-string match is translated;
            // anything else comes back unchanged, in Russian. For example, "память застыло: 40 с"
            // becomes "memory stale: 40 s".
            return Regex.Replace(value,
                "^память застыло(?<separator> · |: )(?<age>[0-9]+) (?<unit>с|мин)$",
                delegate(Match match)
                {
                    return "memory stale" + match.Groups["separator"].Value
                        + match.Groups["age"].Value
                        + (match.Groups["unit"].Value == "с" ? " s" : " min");
                });
        }

        public static string ReceiptState(string value)
        {
            // Null, empty and "unknown" share one text. Any other unrecognised code is shown after
            // a prefix, so the raw value stays visible.
            if (value == "measuring") return T("измеряем", "measuring");
            if (value == "done") return T("готово", "ready");
            if (value == "unknown" || string.IsNullOrEmpty(value))
                return T("неизвестно", "unknown");
            return T("неизвестный статус: ", "unknown state: ") + value;
        }

        /// <summary>
        /// Mirrors ReceiptState: unrecognised outcome codes are appended to an "unknown result"
        /// prefix rather than hidden.
        /// </summary>
        public static string ReceiptResult(string value)
        {
            if (value == "done") return T("выполнено", "completed");
            if (value == "partial") return T("частично", "partial");
            if (value == "failed") return T("ошибка", "failed");
            if (value == "unknown" || string.IsNullOrEmpty(value))
                return T("неизвестно", "unknown");
            return T("неизвестный исход: ", "unknown result: ") + value;
        }
    }
}
