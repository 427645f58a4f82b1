/*
 * Tracks how fresh each data source is. Tickers call Ok with a source key and its period. Stale
 * reports the age of a key's last success only once more than three periods have passed since that
 * success or since Resume, whichever is later. StaleLabel turns that age into a short tag, and
 * Title maps keys to display names. Clone copies both dictionaries, and Forget drops keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CynoRen.MemGuard {
  // «Ещё идёт» и «устарело» — два разных статуса; у каждого источника свой период.
  internal static class Tiers {
    /// <summary>
    /// Periods in seconds.
    /// </summary>
    public const double Fast = 2.0, Medium = 10.0, Slow = 60.0;
    // «Устарело» по последнему УДАЧНОМУ отсчёту, не по попытке. Порог — три периода.
    public const int StalePeriods = 3;

    /// <summary>
    /// With period 2 and a last success at t=0, at t=7 the wait of 7 exceeds 6, so 7 is returned.
    /// After Resume at t=5, t=7 gives NaN, and t=12 gives 12.
    /// </summary>
    public static double StaleSeconds(DateTime lastOkUtc, DateTime activeSinceUtc, double periodSec, DateTime nowUtc) {
      // MinValue means the source never succeeded; NaN means «not stale».
      if (lastOkUtc == DateTime.MinValue || periodSec <= 0) return double.NaN;
      // Срок считается от последнего отсчёта или от возобновления, что позже.
      var since = lastOkUtc > activeSinceUtc ? lastOkUtc : activeSinceUtc;
      if ((nowUtc - since).TotalSeconds <= StalePeriods * periodSec) return double.NaN;
      // Устарело считается от ПОСЛЕДНЕГО ОТСЧЁТА, не от начала простоя.
      return Math.Max(0, (nowUtc - lastOkUtc).TotalSeconds);
    }

    public static bool Due(DateTime dueUtc, DateTime nowUtc) {
      // Due when the moment has passed or is at most 500 ms away.
      return (dueUtc - nowUtc).TotalMilliseconds <= 500;
    }

    /// <summary>
    /// 90 s gives «застыло · 90 с»; 150 s gives «застыло · 2 мин», because the minutes are
    /// truncated.
    /// </summary>
    public static string StaleLabel(double ageSec) {
      if (double.IsNaN(ageSec)) return "";
      // От двух минут — в минутах.
      return ageSec < 120 ? "застыло · " + ((int)ageSec).ToString(CultureInfo.InvariantCulture) + " с"
        : "застыло · " + ((int)(ageSec / Slow)).ToString(CultureInfo.InvariantCulture) + " мин";
    }
  }

  // Тикеры только записывают время последнего удачного отсчёта по ключу источника.
  sealed class Freshness {
    /// <summary>
    /// Keys compare ordinally; lastOk and period always get the same keys through Ok and lose them
    /// together in Forget.
    /// </summary>
    readonly Dictionary<string, DateTime> lastOk = new Dictionary<string, DateTime>(StringComparer.Ordinal);
    readonly Dictionary<string, double> period = new Dictionary<string, double>(StringComparer.Ordinal);
    /// <summary>
    /// Until Resume is called, stale time is counted from construction.
    /// </summary>
    public DateTime ActiveSince = DateTime.UtcNow;

    public void Ok(string key, double periodSec, DateTime nowUtc) { lastOk[key] = nowUtc; period[key] = periodSec; }

    public Freshness Clone() {
      var c = new Freshness { ActiveSince = ActiveSince };
      foreach (var kv in lastOk) c.lastOk[kv.Key] = kv.Value;
      foreach (var kv in period) c.period[kv.Key] = kv.Value;
      return c;
    }
    public DateTime LastOk(string key) { DateTime t; return lastOk.TryGetValue(key, out t) ? t : DateTime.MinValue; }
    public void Resume(DateTime nowUtc) { ActiveSince = nowUtc; }
    public bool Known(string key) { return lastOk.ContainsKey(key); }
    /// <summary>
    /// True only when the stored time equals t exactly.
    /// </summary>
    public bool ReadAt(string key, DateTime t) { DateTime v; return lastOk.TryGetValue(key, out v) && v == t; }

    public double Stale(string key, DateTime nowUtc) {
      DateTime last; double p;
      if (!lastOk.TryGetValue(key, out last) || !period.TryGetValue(key, out p)) return double.NaN;
      return Tiers.StaleSeconds(last, ActiveSince, p, nowUtc);
    }

    public List<string> StaleKeys(DateTime nowUtc) {
      // Only keys that have succeeded at least once can be reported.
      return lastOk.Keys.Where(k => !double.IsNaN(Stale(k, nowUtc))).ToList();
    }

    public static string Title(string key) {
      switch (key) {
        case "cpu": return "загрузка процессора";
        case "cputemp": return "температура процессора";
        case "mem": return "память";
        case "net": return "сеть";
        case "diskact": return "активность дисков";
        case "diskspace": return "место на дисках";
        case "platform": return "частота и ограничение";
        case "health": return "здоровье дисков";
        case "gpuproc": case "gpu": return "видеокарта по процессам";
      }
      if (key.StartsWith("gpu:", StringComparison.Ordinal)) return "видеокарта";
      // The key part between the 7-character prefix and the first '|' is the disk name, e.g.
      // health:D|1 gives «здоровье диска D».
      if (key.StartsWith("health:", StringComparison.Ordinal)) return "здоровье диска " + key.Substring(7).Split('|')[0];
      return key;
    }

    public void Forget(Func<string, bool> gone) {
      // The keys are copied with ToList before removal, so the dictionary is not changed while it
      // is being enumerated.
      foreach (var k in lastOk.Keys.Where(gone).ToList()) { lastOk.Remove(k); period.Remove(k); }
    }
  }
}
