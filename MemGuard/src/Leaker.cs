using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace CynoRen.MemGuard
{
    /// <summary>
    /// Узкое правило: не «жрёт много», а конкретная утечка по отпечатку.
    /// Закрывается только процесс с именем файла Exe, который одновременно и
    /// по возрасту, и по памяти превышает потолок, и лежит по пути, подходящему
    /// под шаблон.
    /// </summary>
    internal sealed class Leaker
    {
        /// <summary>
        /// Системное, VM, сетевое, охлаждение, сам страж и раннер.
        /// Сравнение по точному имени файла; префикс vmmem (vmmemWSL и т. п.)
        /// покрывается и StartsWith ниже. Вдобавок Denied отсекает семейства
        /// из Config.NeverTouch.
        /// </summary>
        public static readonly HashSet<string> DenyNames = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            // пул и простой системы
            "system", "idle", "registry", "secure system", "memory compression",
            // ядро Windows
            "smss.exe", "csrss.exe", "wininit.exe", "winlogon.exe",
            "services.exe", "lsass.exe", "lsaiso.exe", "svchost.exe",
            "dwm.exe", "explorer.exe", "fontdrvhost.exe", "msmpeng.exe",
            // виртуализация
            "vmwp.exe", "vmcompute.exe", "vmms.exe", "vmmem", "vmmemwsl",
            "multipassd.exe",
            // сеть
            "sshd.exe", "tailscaled.exe", "tailscale-ipn.exe",
            "winrm.exe", "wsmprovhost.exe",
            // охлаждение GPU
            "gcuservice.exe", "gcubridge.exe",
            // сам страж и раннер
            "memguard.exe", "runner.listener.exe", "runner.worker.exe"
        };

        public string Exe = "";        // точное имя файла, без пути, не *
        public string PathLike = "";   // обязателен; * ? в любом месте; должен кончаться на \Exe
        public int MaxAgeMin = 60;
        public double MaxPrivateMB = 1536; // крупнее любого законного пика
        public string[] Keep = new string[0];

        public static bool Denied(string exe, string family)
        {
            // A null name becomes empty and so matches nothing by itself; the vmmem prefix also
            // covers variants not listed by name.
            string e = (exe ?? "").ToLowerInvariant();
            return DenyNames.Contains(e) || e.StartsWith("vmmem")
                || Config.NeverTouch.Contains(family ?? "");
        }

        // Минимально: Exe|ШаблонПути|ВозрастМин|ПамятьМБ[|Службы]
        public static List<Leaker> ParseList(string v)
        {
            List<Leaker> list = new List<Leaker>();
            // Empty entries between or after semicolons are skipped, so a trailing ; is harmless.
            foreach (string part in v.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0))
            {
                string[] p = part.Split('|');
                if (p.Length < 4)
                    throw new InvalidDataException("GuardLeakers: нужно Exe|ШаблонПути|ВозрастМин|ПамятьМБ[|Службы]: " + part);
                string exe = p[0].Trim();
                string pathLike = p[1].Trim();
                if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    || exe.Contains("\\") || exe.Contains("*"))
                    throw new InvalidDataException("GuardLeakers: имя — точное имя файла .exe без пути и звёздочек: " + exe);
                // Шаблон обязателен и должен кончаться на конкретный файл
                // (\Exe) — иначе «любой процесс».
                if (pathLike.Length < 4 || !pathLike.Contains("\\")
                    || pathLike.Trim(new char[] { '*', '\\', '?' }).Length == 0
                    || !pathLike.EndsWith("\\" + exe, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("GuardLeakers: шаблон пути обязателен и должен кончаться на \\" + exe + ": " + pathLike);
                // The family is empty here, so only the name list and the vmmem prefix are checked
                // at parse time; NeverTouch families are caught later, when a process is matched.
                if (Denied(exe, ""))
                    throw new InvalidDataException("GuardLeakers: " + exe + " закрывать запрещено (система, VM, связь, охлаждение, CI)");
                // Invariant culture so "1536.5" parses the same whatever the machine locale.
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                list.Add(new Leaker
                {
                    Exe = exe,
                    PathLike = pathLike,
                    MaxAgeMin = Math.Max(1, int.Parse(p[2].Trim(), inv)),
                    MaxPrivateMB = Math.Max(64, double.Parse(p[3].Trim(), inv)),
                    Keep = p.Length > 4
                        ? p[4].Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray()
                        : new string[0]
                });
            }
            return list;
        }

        public bool PathMatches(string path)
        {
            // An empty path, for example from a process whose image path could not be read, never
            // matches.
            if (string.IsNullOrEmpty(path) || PathLike.Length == 0) return false;
            // Regex.Escape turns * into \* and ? into \?, so only those two are swapped back for
            // .* and .; every other character, backslashes and dots included, matches literally.
            // Anchored both ends, so "C:\Apps\*\foo.exe" matches "C:\apps\x\y\foo.exe" but not
            // "D:\C:\Apps\x\foo.exe".
            string pattern = "^" + Regex.Escape(PathLike)
                .Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(path, pattern, RegexOptions.IgnoreCase);
        }
    }
}
