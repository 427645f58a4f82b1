/*
 * Decides whether a startup item is shielded from toggling and returns a localized reason, or an
 * empty string when it is not. Reason first tests fixed word lists against the name, display name
 * and path. It then checks the publisher, and then whether the executable that StartupPaths.Exe
 * extracts from the path lies under the Windows directory. Last comes the user's keep list from
 * ParseKeep, and the first match wins.
 */
namespace CynoRen.MemGuard
{
    // Что нельзя предлагать выключать: защита Windows, свои программы,
    // удалённый доступ, части Windows и список пользователя «не трогать».
    internal static class StartupProtect
    {
        static readonly string[] Ours = { "CynoRen", "MemGuard", "NetGuard",
            "ThermalGuard", "Мостик", "CynoRen-Next" };
        static readonly string[] Access = { "Tailscale", "OpenSSH", "sshd" };
        // Защита Windows проверяется первой и называется отдельно.
        static readonly string[] Security = { "SecurityHealth", "Windows Defender",
            "Microsoft Defender", "MsMpEng", "WinDefend" };

        // Вхождение без учёта регистра, в том числе внутри длинного имени.
        private static bool Has(string hay, string needle)
        {
            return !string.IsNullOrEmpty(hay)
                && hay.IndexOf(needle, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool Any(StartupItem it, System.Collections.Generic.IEnumerable<string> words)
        {
            foreach (string w in words)
            {
                if (w.Length == 0) continue;
                if (Has(it.Name, w) || Has(it.Display, w) || Has(it.Path, w)) return true;
            }
            return false;
        }

        // Почему элемент защищён; пустая строка — не защищён.
        public static string Reason(StartupItem it, string windir,
            System.Collections.Generic.IEnumerable<string> keep)
        {
            // Order decides the reason: an item under the Windows directory that also matches the
            // keep list is reported as part of Windows.
            if (Any(it, Security)) return UiText.T("защита Windows", "Windows security");
            // A scheduled task whose path contains that folder segment counts as one of the
            // program's own even when no word list matches.
            if (Any(it, Ours) || (it.Source == StartupSource.Task && Has(it.Name, "\\CynoRen")))
                return UiText.T("программа CynoRen", "CynoRen program");
            if (Any(it, Access)) return UiText.T("через неё работает доступ к компьютеру", "remote access to this computer depends on it");
            if (Has(it.Publisher, "Microsoft Corporation")) return UiText.T("часть Windows", "part of Windows");
            // Trimming and re-adding the backslash makes C:\Windows match C:\Windows\x.exe but not
            // C:\WindowsApps\x.exe.
            if (!string.IsNullOrEmpty(windir)
                && StartupPaths.Exe(it.Path).StartsWith(
                    windir.TrimEnd('\\') + "\\", System.StringComparison.OrdinalIgnoreCase))
                return UiText.T("часть Windows", "part of Windows");
            if (keep != null && Any(it, keep)) return UiText.T("в вашем списке «не трогать»", "in your keep list");
            return "";
        }

        public static string[] ParseKeep(string v)
        {
            // Splits on semicolons, trims, and drops blanks, so " a ; ;b" gives ["a","b"]; Any
            // also skips empty words.
            if (string.IsNullOrEmpty(v)) return new string[0];
            string[] parts = v.Split(';');
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
                System.Linq.Enumerable.Select(parts, x => x.Trim()), x => x.Length > 0));
        }
    }

    // Путь к исполняемому файлу из командной строки запуска.
    internal static class StartupPaths
    {
        public static string Exe(string command)
        {
            if (string.IsNullOrEmpty(command)) return "";
            // Environment variables are expanded first, so a %SystemRoot% path can still match
            // windir in Reason.
            string value = System.Environment.ExpandEnvironmentVariables(command.Trim());
            if (value.StartsWith("\""))
            {
                int end = value.IndexOf('"', 1);
                // With no closing quote, or an empty pair where end is 1, the value is returned
                // with its outer quotes trimmed.
                return end > 1 ? value.Substring(1, end - 1) : value.Trim('"');
            }
            // Путь без кавычек может содержать пробелы: режется по «.exe»,
            // иначе по первому пробелу.
            int exe = value.IndexOf(".exe", System.StringComparison.OrdinalIgnoreCase);
            // For example, C:\Program Files\App\app.exe /min gives C:\Program Files\App\app.exe. A
            // match at index 0 is ignored and falls through to the space rule.
            if (exe > 0) return value.Substring(0, exe + 4);
            int sp = value.IndexOf(' ');
            return sp > 0 ? value.Substring(0, sp) : value;
        }
    }
}
