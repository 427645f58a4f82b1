/*
 * Keeps a rolling three-hour memory history per name and reports the one name that grew most.
 * Growth counts only when it is at least GrowthGiB above that name's lowest sample taken at least
 * MinMinutes earlier, and only if the allowed callback accepts the name. Observe is meant to be
 * called repeatedly with the current time. A name absent from a call loses its history. After a
 * finding, the winner's history is cut back to the current sample, so the same rise is not
 * reported again on the next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoRen.MemGuard
{
    internal sealed class GrowthWatch
    {
        internal const double GrowthGiB = 5.0, WindowHours = 3.0, MinMinutes = 30.0;
        readonly Dictionary<string, List<Sample>> history = new Dictionary<string, List<Sample>>(StringComparer.OrdinalIgnoreCase);

        internal Finding Observe(IEnumerable<KeyValuePair<string, double>> rows, DateTime now, Func<string, bool> allowed)
        {
            Finding best = null;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                // If a name appears twice in one call, only its first row is used.
                if (!seen.Add(row.Key)) continue;
                List<Sample> list;
                if (!history.TryGetValue(row.Key, out list)) history[row.Key] = list = new List<Sample>();
                list.RemoveAll(x => (now - x.At).TotalHours > WindowHours);
                list.Add(new Sample { At = now, GiB = row.Value });
                // Baseline is the lowest sample at least 30 minutes old, the earliest among ties.
                // Example: 2 GiB 60 min ago, 3 GiB 40 min ago, 8 GiB now gives growth 6 over 60
                // minutes, which qualifies.
                var baseline = list.Where(x => (now - x.At).TotalMinutes >= MinMinutes).OrderBy(x => x.GiB).ThenBy(x => x.At).FirstOrDefault();
                if (baseline == null || row.Value - baseline.GiB < GrowthGiB || !allowed(row.Key)) continue;
                if (best == null || row.Value - baseline.GiB > best.GrowthGiB)
                    best = new Finding { Name = row.Key, GrowthGiB = row.Value - baseline.GiB, NowGiB = row.Value, Minutes = (now - baseline.At).TotalMinutes };
            }
            foreach (var gone in history.Keys.Where(k => !seen.Contains(k)).ToList()) history.Remove(gone);
            if (best != null) history[best.Name].RemoveAll(x => x.At != now);
            return best;
        }

        /// <summary>
        /// Under 120 minutes, shows whole minutes (95 gives "95 min"). Otherwise shows hours with
        /// at most one decimal (150 gives "2.5 h"), using the decimal separator of the chosen
        /// culture.
        /// </summary>
        internal static string Period(double minutes)
        {
            return UiText.T("За ", "In ") + (minutes < 120
                ? Math.Round(minutes).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + UiText.T(" мин", " min")
                : (minutes / 60).ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo(UiText.T("ru-RU", "en-US"))) + UiText.T(" ч", " h"));
        }

        internal sealed class Finding { internal string Name; internal double GrowthGiB, NowGiB, Minutes; }
        sealed class Sample { internal DateTime At; internal double GiB; }
    }
}
