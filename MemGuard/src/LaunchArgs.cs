/*
 * Turns the command-line array into a LaunchIntent that says which launch path to take and what
 * the process should show. Classify checks the first argument against the known modes and produces
 * an error text for bad input. ParseIntent maps the result to a LaunchKind and extracts an
 * optional `--instance` key. The LaunchIntent constructor then works out the window and activation
 * flags from kind, mode, validity and resume surface.
 */
using System;
using System.Linq;

namespace CynoRen.MemGuard
{
    internal sealed class LaunchIntent
    {
        public LaunchKind Kind { get; private set; }

        public string LegacyMode { get; private set; }

        public string InstanceKey { get; private set; }

        public bool IsValid { get; private set; }

        public string ArgumentError { get; private set; }

        public ResumeSurface? SavedResumeSurface { get; private set; }

        public bool RequestsMainWindow { get; private set; }

        public bool RequestsActivation { get; private set; }

        internal LaunchIntent(LaunchKind kind, string mode,
                              string instance, bool valid, string error,
                              ResumeSurface? resume = null)
        {
            Kind = kind;
            // Classify returns null on error, so an invalid launch ends up with an empty
            // LegacyMode rather than null.
            LegacyMode = mode ?? "";
            InstanceKey = instance ?? "";
            IsValid = valid;
            ArgumentError = error;
            SavedResumeSurface = resume;
            // Among the CLI modes, only `/monitor` and `/tasks` act like a GUI launch.
            bool applyCli = kind == LaunchKind.LegacyCLI
                            && (mode == "/monitor" || mode == "/tasks");
            // An UpdateResume launch opens the window only with a Compact or Full resume surface.
            // ParseIntent always passes null here, so intents built by it never reach that branch.
            RequestsMainWindow = valid
                && (kind == LaunchKind.GuiDefault || applyCli
                    || (kind == LaunchKind.UpdateResume
                        && (resume == ResumeSurface.Compact
                            || resume == ResumeSurface.Full)));
            // Activation is stricter than showing the window: an update resume may show it but
            // never asks for focus.
            RequestsActivation = valid
                && (kind == LaunchKind.GuiDefault || applyCli);
        }
    }

    internal static class LaunchArgs
    {
        // допустимые режимы
        internal static readonly string[] Modes = { "/stop", "/version", "/install-base", "/render", "/render-series",
            "/dummy-hang", "/scenario-hung", "/once", "/selftest", "/purge",
            "/guard", "/monitor", "/tasks", "/startup" };

        // ---- починка /режим под MSYS2/Git Bash: путь вместо режима -> ошибка ----
        internal static string Classify(string[] args, out string error)
        {
            error = null;
            // Both a null and an empty array mean a plain GUI start, returned as the empty mode.
            if (args == null || args.Length == 0) return ""; // без параметра = монитор
            string m = args[0] ?? "";
            if (m.StartsWith("/", StringComparison.Ordinal))
            {
                string low = m.ToLowerInvariant();
                // `/startup` is accepted alone or as exactly `/startup --instance X`. Any other
                // argument count fails, while other modes ignore extra arguments.
                if (low == "/startup" && args.Length != 1 &&
                    (args.Length != 3 || args[1] != "--instance"))
                { error = "неизвестный аргумент / unknown argument"; return null; }
                if (Array.IndexOf(Modes, low) >= 0) return low;
                error = "неизвестный режим «" + m + "». Допустимо: " + string.Join(", ", Modes) + " / unknown mode";
                return null;
            }
            // Only reached when the argument does not start with '/', so a converted path such as
            // `C:/Program Files/Git/monitor` lands here.
            if (LooksLikePath(m))
            {
                error = "первый аргумент «" + m + "» похож на путь, а не на режим: "
                      + "вероятно, Git Bash (MSYS) подменил «/режим» на путь. "
                      + "Запустите с MSYS_NO_PATHCONV=1 или из PowerShell / first argument looks like a path (MSYS path conversion?)";
                return null;
            }
            // A bare `--instance X` with nothing else is a GUI start carrying an instance key.
            if (args.Length == 2 && m == "--instance") return "";
            error = "неизвестный аргумент «" + m + "» / unknown argument";
            return null;
        }

        internal static LaunchIntent ParseIntent(string[] args)
        {
            string error;
            string legacy = Classify(args, out error);
            string instance = "";
            if (args != null)
            {
                // Every `--instance` pair is scanned and the last one wins. The value keeps only
                // letters and digits, capped at 32, so `a-b_c` becomes `abc`.
                for (int i = 0; i + 1 < args.Length; i++)
                    if (args[i] == "--instance")
                        instance = new string((args[i + 1] ?? "")
                            .Where(char.IsLetterOrDigit).Take(32).ToArray());
            }
            // A null mode from a failed Classify falls through to LegacyCLI, with IsValid false.
            var kind = legacy == "" ? LaunchKind.GuiDefault
                : legacy == "/startup" ? LaunchKind.SessionStartup
                : legacy == "/guard" ? LaunchKind.UpdateResume
                : LaunchKind.LegacyCLI;
            return new LaunchIntent(kind, legacy, instance, error == null, error, null);
        }

        internal static bool LooksLikePath(string a)
        {
            if (string.IsNullOrEmpty(a)) return false;
            // Catches drive-letter forms like `C:` before the slash test, since `C:foo` has no
            // slash.
            if (a.Length >= 2 && char.IsLetter(a[0]) && a[1] == ':') return true;
            return a.IndexOf('\\') >= 0 || a.IndexOf('/') >= 0 || a.StartsWith("~", StringComparison.Ordinal);
        }
    }
}
