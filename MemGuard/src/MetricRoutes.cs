using System;

namespace CynoRen.MemGuard {

/// <summary>Соответствие страниц метрик и их текстовых ключей.</summary>
internal static class MetricRoutes {
    /// <summary>
    /// The order matches the numeric values of the page ids, since the key is looked up by casting
    /// the id to an index.
    /// </summary>
    private static readonly string[] ids = { "cpu", "ram", "gpu1", "gpu2", "temp", "disk" };
    /// <summary>Ключ страницы; для неизвестной — <c>""</c>.</summary>
    public static string Key(MetricPageId id) { return (int)id >= 0 && (int)id < ids.Length ? ids[(int)id] : ""; }
    public static bool TryParse(string key, out MetricPageId id) {
        int i = Array.IndexOf(ids, key);
        // An unknown key yields -1, which Key maps back to an empty string.
        id = i < 0 ? (MetricPageId)(-1) : (MetricPageId)i;
        return i >= 0;
    }
}

}
