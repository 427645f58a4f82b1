/*
 * Builds a memory-usage history for a chosen time window by scanning daily json-lines log files.
 * Lines yields raw lines file by file, the small parsers pull the timestamp, record kind and
 * fields out by string search, and Load folds "s" samples into per-bucket max and average plus
 * overall peak and average while counting warn and critical events. A second, narrower scan around
 * the peak time picks the nearest "top" record and takes up to three entries from its "fam" list.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Text.RegularExpressions;

namespace CynoRen.MemGuard {
/// Reads the rotated json-lines logs directly.
internal static class HistoryStore {
  /// <summary>
  /// Labels and Spans pair by index; Load picks a span through the clamped period index.
  /// </summary>
  public static readonly string[] Labels = { "Час", "6 ч", "Сутки", "Неделя" };
  public static readonly TimeSpan[] Spans = { TimeSpan.FromHours(1), TimeSpan.FromHours(6), TimeSpan.FromDays(1), TimeSpan.FromDays(7) };
  private static readonly Regex FamilyItem = new Regex("\\[\"((?:[^\"\\\\]|\\\\.)*)\",([0-9.]+),([0-9]+)\\]", RegexOptions.Compiled);

  /// Every line of the log files overlapping [fromUtc,toUtc].
  private static IEnumerable<string> Lines(string logDir, DateTime fromUtc, DateTime toUtc) {
    // Files are named by UTC calendar day, so a window crossing midnight opens two files.
    for (DateTime d = fromUtc.Date; d <= toUtc.Date; d = d.AddDays(1)) {
      var file = Path.Combine(logDir, "memguard-" + d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl");
      if (!File.Exists(file)) continue;
      List<string> all;
      try {
        all = new List<string>();
        // Sharing read-write and delete lets the log be read while its writer appends or rotates
        // it.
        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var sr = new StreamReader(fs, System.Text.Encoding.UTF8)) { string l; while ((l = sr.ReadLine()) != null) all.Add(l); }
      } catch (IOException) { continue; } // locked/rotated — skip, never crash
      // Lines are yielded only after the whole file is read, so the file is closed while the
      // caller works.
      foreach (var line in all) yield return line;
    }
  }

  private static bool TryTime(string line, out DateTime t) {
    t = DateTime.MinValue;
    // The 20-character timestamp sits at index 6, right after the opening prefix.
    if (line.Length < 34 || !line.StartsWith("{\"t\":\"", StringComparison.Ordinal)) return false;
    return DateTime.TryParseExact(line.Substring(6, 20), "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
      DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t);
  }
  private static string Kind(string line) {
    // The search starts at 26, past the timestamp, and returns the text up to the next quote.
    int k = line.IndexOf("\"k\":\"", 26, StringComparison.Ordinal); if (k < 0) return "";
    int e = line.IndexOf('"', k + 5); return e < 0 ? "" : line.Substring(k + 5, e - (k + 5));
  }
  private static string Str(string line, string key) {
    int k = line.IndexOf("\"" + key + "\":\"", StringComparison.Ordinal); if (k < 0) return null;
    // The offset skips the quote, key, quote, colon and quote, e.g. six characters for "ev".
    int s = k + key.Length + 4, e = line.IndexOf('"', s); return e < 0 ? null : line.Substring(s, e - s);
  }
  private static bool Num(string line, string key, out double v) {
    v = 0;
    // The leading comma keeps a key from matching text inside another value; exponents are not
    // scanned.
    int k = line.IndexOf(",\"" + key + "\":", StringComparison.Ordinal); if (k < 0) return false;
    int s = k + key.Length + 4, e = s;
    while (e < line.Length && (char.IsDigit(line[e]) || line[e] == '.' || line[e] == '-')) e++;
    return double.TryParse(line.Substring(s, e - s), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
  }

  public static HistoryResult Load(string logDir, int period, DateTime nowUtc, int buckets) {
    // Out-of-range periods clamp to the first or last span.
    var span = Spans[Math.Max(0, Math.Min(Spans.Length - 1, period))];
    var r = new HistoryResult { Period = period, FromUtc = nowUtc - span, ToUtc = nowUtc,
      ComputedUtc = DateTime.UtcNow, Max = new double[buckets], Avg = new double[buckets] };
    var sums = new double[buckets]; var counts = new int[buckets];
    for (int i = 0; i < buckets; i++) { r.Max[i] = double.NaN; r.Avg[i] = double.NaN; }
    // An hour over 60 buckets gives one-minute buckets, so a sample 30.5 minutes in lands in
    // bucket 30.
    double sum = 0; long tickSpan = Math.Max(1, span.Ticks / buckets);
    foreach (var line in Lines(logDir, r.FromUtc, r.ToUtc)) {
      DateTime t; if (!TryTime(line, out t) || t < r.FromUtc || t > r.ToUtc) continue;
      var kind = Kind(line);
      if (kind == "s") {
        double p; if (!Num(line, "p", out p)) continue;
        // Min puts a sample stamped exactly at ToUtc into the last bucket.
        int b = (int)Math.Min(buckets - 1, (t - r.FromUtc).Ticks / tickSpan);
        sums[b] += p; counts[b]++;
        if (double.IsNaN(r.Max[b]) || p > r.Max[b]) r.Max[b] = p;
        if (double.IsNaN(r.PeakPct) || p > r.PeakPct) { r.PeakPct = p; r.PeakUtc = t; }
        if (t < r.FirstUtc) r.FirstUtc = t;
        sum += p; r.Samples++;
      } else if (kind == "ev") {
        var ev = Str(line, "ev");
        if (ev == "warn") r.Warn++; else if (ev == "critical") r.Crit++;
      }
    }
    // Buckets without samples keep NaN in both arrays.
    for (int i = 0; i < buckets; i++) if (counts[i] > 0) r.Avg[i] = sums[i] / counts[i];
    // With no samples AvgPct is left unset and no attribution is attempted.
    if (r.Samples == 0) return r;
    r.AvgPct = sum / r.Samples;
    // Attribution, reconstructed rather than stored: the top snapshot nearest the peak.
    string best = null; double bestGap = double.MaxValue;
    foreach (var line in Lines(logDir, r.PeakUtc.AddMinutes(-3), r.PeakUtc.AddMinutes(3))) {
      DateTime t; if (!TryTime(line, out t) || Kind(line) != "top") continue;
      // Strict comparison keeps the earlier record when two are equally close.
      double gap = Math.Abs((t - r.PeakUtc).TotalSeconds); if (gap > 180 || gap >= bestGap) continue;
      bestGap = gap; best = line;
    }
    if (best != null) {
      int fam = best.IndexOf("\"fam\":", StringComparison.Ordinal);
      int end = fam < 0 ? -1 : best.IndexOf("]]", fam, StringComparison.Ordinal);
      // The slice runs from "fam": to the closing "]]", and the regex matches each name, number
      // and integer triple.
      if (fam >= 0 && end > fam) foreach (Match m in FamilyItem.Matches(best.Substring(fam, end - fam + 2))) {
        if (r.PeakTop.Count >= 3) break;
        r.PeakTop.Add(new KeyValuePair<string, double>(Regex.Unescape(m.Groups[1].Value), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)));
      }
    }
    return r;
  }
}
}
