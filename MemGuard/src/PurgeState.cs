/*
 * Reads the JSON state file that the cache purge task writes and turns it into a status line for
 * display. It also reports the copy's version when that version is not the literal below.
 * StatePath picks the file, Field pulls raw values by key, Time parses timestamps as UTC, and
 * Describe chains them through ordered checks. Nothing is cached, so each call rereads the file.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    // Состояние периодической очистки кэша. Задача очистки пишет purge-state.json,
    // здесь он читается только для показа.
    internal static class PurgeState
    {
        // Достаём значение top-level поля без полного JSON-парсера: формат пишем сами,
        // плоский и почти константный, вложенности нет (lean, без json-зависимостей).
        private static string Field(string text, string key)
        {
            // Only the first match of the quoted key followed by a colon counts, and a missing key
            // yields null.
            int p = text.IndexOf("\"" + key + "\":", StringComparison.Ordinal);
            if (p < 0)
            {
                return null;
            }
            // Skips the opening quote, the key, the closing quote and the colon to land on the
            // value: for "enabled":true} with p at 0 and a key length of 7, p becomes 10, on 't'.
            p += key.Length + 3;
            if (p < text.Length && text[p] == '"')
            {
                int close = text.IndexOf('"', p + 1);
                return close < 0 ? null : text.Substring(p + 1, close - p - 1);
            }
            int end = p;
            // Unquoted values run to the next comma or brace, so "true}" gives "true".
            while (end < text.Length && text[end] != ',' && text[end] != '}')
            {
                end++;
            }
            return text.Substring(p, end - p).Trim();
        }

        private static bool Time(string v, out DateTime t)
        {
            // Null becomes empty so parsing fails. The styles treat zone-less text as UTC and
            // return Kind Utc, which matches nowUtc in the subtraction below.
            return DateTime.TryParse(v ?? "", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t);
        }

        // Описание для вкладки «Состояние»: живёт ли task, когда шёл последний обход и
        // когда и сколько освободилось в прошлый раз.
        public static string Describe(Config cfg, DateTime nowUtc)
        {
            CultureInfo ru = CultureInfo.GetCultureInfo("ru-RU");
            string path = StatePath(cfg);
            string text;
            // Any read failure, including a missing file, is reported as the task not being
            // installed.
            try
            {
                text = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception)
            {
                return "Очистка кэша: не установлена — Командир запускает register-purge-task.ps1 от администратора.";
            }
            DateTime checkedAt;
            if (!Time(Field(text, "checked_utc"), out checkedAt))
            {
                return "Очистка кэша: файл состояния не читается.";
            }
            // Staleness is checked before the enabled flag: a timestamp 20 minutes behind nowUtc
            // reports silence even when the file says enabled.
            if ((nowUtc - checkedAt).TotalMinutes > 15)
            {
                return "Очистка кэша: задача молчит с "
                    + checkedAt.ToLocalTime().ToString("dd.MM HH:mm", ru);
            }
            // Only the exact unquoted text true counts as enabled.
            if (Field(text, "enabled") != "true")
            {
                return "Очистка кэша: выключена в настройках копии";
            }
            string line = "Очистка кэша: работает, проверка в " + checkedAt.ToLocalTime().ToString("HH:mm", ru);
            DateTime purged;
            if (Time(Field(text, "last_purge_utc"), out purged))
            {
                line += " · последняя очистка " + purged.ToLocalTime().ToString("dd.MM HH:mm", ru);
                double freed;
                // The amount is parsed with the invariant culture but shown with ru-RU, so 2.34
                // prints as "2,3".
                if (double.TryParse(Field(text, "last_freed_gib") ?? "", NumberStyles.Float,
                    CultureInfo.InvariantCulture, out freed))
                {
                    line += string.Format(ru, " (+{0:0.0} ГиБ свободно)", freed);
                }
            }
            else
            {
                line += " · очистка пока не требовалась";
            }
            return line;
        }

        // Файл состояния копии (purge/logs/), с запасным чтением legacy-места.
        public static string StatePath(Config cfg)
        {
            string path = Path.Combine(cfg.PurgeDir, "purge", "logs", "purge-state.json");
            // The fallback path is returned without checking that it exists, so callers handle the
            // read failure.
            if (!File.Exists(path))
            {
                path = Path.Combine(cfg.PurgeDir, "logs", "purge-state.json");
            }
            return path;
        }

        // Версия активной копии, если она отличается от версии приложения.
        public static string CopyVersion(Config cfg)
        {
            // A read failure, a missing field or a version equal to the literal all return null.
            try
            {
                string v = Field(File.ReadAllText(StatePath(cfg), Encoding.UTF8), "version");
                return v != null && v != "0.26.0" ? v : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
