/*
 * Decides whether a process family is protected by combining three sources: the system family set,
 * a built-in keep list, and user marks. User marks are kept as one semicolon-separated
 * "name=value" string under a single UserState key. Read parses that string again on every call,
 * and Set rewrites the whole string. Why checks the sources in a fixed order. ProcFacts bundles
 * process queries as delegates; Real wires them to live queries and caches services and windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoRen.MemGuard {
// Пользовательские отметки семейств процессов: «keep» — не трогать,
// «allow» — снять защиту, заданную по умолчанию.
internal static class FamilyMarks
{
    private const string Key = "FamilyMarks";

    /// <summary>
    /// Parses the stored string into a case-insensitive map, so a later duplicate name overwrites
    /// an earlier one. Parts with no '=' or with an empty name (eq &lt;= 0) are skipped. Values
    /// other than "keep" or "allow" are also dropped.
    /// </summary>
    private static Dictionary<string, string> Read()
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string raw = UserState.Get(Key, "");
        foreach (string part in raw.Split(';'))
        {
            int eq = part.LastIndexOf('=');
            if (eq <= 0) continue;
            string v = part.Substring(eq + 1).Trim();
            if (v == "keep" || v == "allow") d[part.Substring(0, eq).Trim()] = v;
        }
        return d;
    }

    /// <summary>
    /// A family counts as built-in only when it is in the system set and not on the default keep
    /// list.
    /// </summary>
    public static bool Builtin(string family) { return Config.SystemFamilies.Contains(family ?? "") && !DefaultKept(family); }
    public static string User(string family)
    { string v; return Read().TryGetValue(family ?? "", out v) ? v : null; }

    public static readonly string[] DefaultKeep = { "Codex", "Claude", "ChatGPT", "Проводник", "Ollama", "Llama", "Мостик", "llama-server.exe" };
    public static bool DefaultKept(string family)
    { return DefaultKeep.Contains(family ?? "", StringComparer.OrdinalIgnoreCase); }

    /// <summary>
    /// Rejects names containing ';' or '=' because they would break the stored format. Only the
    /// difference from the default is stored: keeping a default-kept family removes its mark.
    /// Releasing a default-kept family stores "allow" to override the default.
    /// </summary>
    public static bool Set(string family, bool keep)
    {
        if (string.IsNullOrEmpty(family) || Builtin(family) || family.IndexOf(';') >= 0 || family.IndexOf('=') >= 0)
            return false;
        var marks = Read();
        bool def = DefaultKept(family);
        if (keep) { if (def) marks.Remove(family); else marks[family] = "keep"; }
        else if (def) marks[family] = "allow"; else marks.Remove(family);
        return UserState.TrySet(Key, string.Join(";", marks.Select(kv => kv.Key + "=" + kv.Value)));
    }

    // null — семейство не защищено; иначе причина, по которой его не трогаем.
    public static bool Keep(string family) { return Why(family) != null; }
    /// <summary>
    /// Checked in order: built-in first, then an explicit user "keep", then the default list only
    /// when no mark exists. So an "allow" mark on a default family yields null.
    /// </summary>
    public static string Why(string family)
    {
        if (Builtin(family)) return "часть Windows";
        string mark = User(family);
        if (mark == "keep") return "помечено «Не трогать»";
        if (mark == null && DefaultKept(family)) return "помечено «Не трогать» (по умолчанию)";
        return null;
    }

}

// Сведения о службе, привязанные к pid её процесса.
internal sealed class ServiceInfo
{
    public string Name = "", Display = "";
    public bool AutoStart;
}

/// <summary>
/// Holds process queries as replaceable delegates, keyed by pid.
/// </summary>
internal sealed class ProcFacts
{
    public Func<uint, long, string> CommandLine;
    public Func<uint, long, int> Rights;
    public Func<Dictionary<uint, ServiceInfo>> Services;
    public Func<Dictionary<uint, int>> Windows;
    public bool SelfElevated;

    // Службы и окна запрашиваются лениво, при первом обращении.
    public static ProcFacts Real()
    {
        // Lazy runs each query on the first Services() or Windows() call and returns the same
        // dictionary afterwards for this instance. SelfElevated, by contrast, is computed once at
        // construction.
        var services = new Lazy<Dictionary<uint, ServiceInfo>>(ProcQuery.Services);
        var windows = new Lazy<Dictionary<uint, int>>(
            () => TaskScanner.TopWindows().ToDictionary(kv => kv.Key, kv => kv.Value.Count));
        return new ProcFacts {
            CommandLine = ProcQuery.CommandLine,
            Rights = ProcQuery.Rights,
            Services = () => services.Value,
            Windows = () => windows.Value,
            SelfElevated = ProcQuery.SelfElevated()
        };
    }
}
}
