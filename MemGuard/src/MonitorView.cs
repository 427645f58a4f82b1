/*
 * Renders the PC metrics section of a dashboard, and builds its status line and spoken summary
 * from the latest MonitorReading that the shared feed delivers. Activate registers the view with
 * the feed and Deactivate releases it; OnFeed copies a new reading in only while the view is
 * active, reloads the temperature history at most once a minute and requests a repaint. Render
 * fixes one paint time and derives the header badge from WorstOf and Chip. It then draws the CPU
 * block, lays out BuildCards' cards in one or two columns, appends the temperature history, and
 * records the clickable period switches in hits. Most values are checked against their freshness
 * record, so a frozen reading is drawn muted and can hold the badge off "normal". PrepareRender
 * fills the reading and history synchronously for an offscreen run, and sets renderMode so
 * non-forced history reloads are skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Data;
using System.Drawing.Drawing2D;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Policy;
using System.Security;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Threading;
using System.Windows.Forms;

[assembly: AssemblyTitle("MemGuard")]
[assembly: AssemblyVersion("0.26.0.0")]

/// <summary>
/// Раздел «Показатели ПК»: температуры процессора и видеокарты, нагрузка на них, память
/// вместе с её списками, диск, сеть, время работы Windows и вентиляторы видеокарт.
///
/// Замеры здесь — от системных счётчиков и API. Датчик может перестать отвечать, и
/// каждый прочитанный замер помечается свежестью: линия «Обновлено» и бейдж сообщают,
/// какая часть таблицы устарела. Опрос идёт только пока раздел открыт.
/// </summary>
namespace CynoRen.MemGuard {
// ========================================================= ярус -- «Показатели ПК»

internal sealed class MonitorView : SectionView {
    /// <summary>
    /// Supplies the log directory for the temperature history and the commit warning threshold used
    /// to colour the memory card.
    /// </summary>
    readonly Config cfg;
    /// <summary>
    /// Latest reading taken from the feed, or from PrepareRender; null until the first one arrives,
    /// which Render and Summary treat as "still collecting".
    /// </summary>
    MonitorReading data;
    /// <summary>
    /// True between Activate and Deactivate; OnFeed ignores updates while it is false, and Polling
    /// reports false.
    /// </summary>
    bool active;
    /// <summary>
    /// Current scroll offset in pixels, kept within 0…(contentHeight − areaHeight) by Wheel.
    /// </summary>
    int scrollY;
    /// <summary>
    /// Both are recorded by Render so that Wheel can clamp the scroll against the last painted
    /// layout.
    /// </summary>
    int contentHeight, areaHeight;
    DateTime paintUtc;                               // один «сейчас» на всю отрисовку

    // --------------------------------------------------- история температур

    TempHistoryResult temps;                         // null, пока не пригодился
    /// <summary>
    /// Set only by PrepareRender; after that LoadTemps returns early unless forced, so the history
    /// loaded for the offscreen run stays in place.
    /// </summary>
    bool renderMode;

    /// <summary>
    /// Reports polling only when this view is open and the feed itself is polling; a closed view
    /// never counts as polling.
    /// </summary>
    public override bool Polling { get { return active && host.Feed.Polling; } }

    /// <summary>
    /// Subscribes to feed updates for the view's whole lifetime; OnFeed filters them by active, and
    /// Dispose removes the handler.
    /// </summary>
    public MonitorView(Dashboard host, Config cfg) : base(host) {
        this.cfg = cfg;
        host.Feed.Updated += OnFeed;
    }

    /// <summary>
    /// Runs on every feed update; it copies the new reading in, lets LoadTemps decide whether the
    /// history is due, and repaints.
    /// </summary>
    void OnFeed() {
        // A closed section keeps no reading of its own and schedules no repaint.
        if (!active) return;
        data = host.Feed.Data;
        // Non-forced, so the history file is read again only after 60 s or after a period change.
        LoadTemps(false);
        Invalidate();
    }

    public override void Activate() {
        if (active) return;
        active = true;
        // A reading that arrived while the section was closed is picked up at once, so the first
        // paint need not wait for the next update.
        if (host.Feed.Data != null) data = host.Feed.Data;      // появился, пока отдел закрыт
        host.Feed.Want(this, true);                             // другие видят, что я полю опрашиваю
        // Forced, because the cached history may be older than the minute that LoadTemps would
        // otherwise allow.
        LoadTemps(true);
    }

    public override void Deactivate() {
        if (!active) return;
        active = false;
        // Activate and Deactivate both return early on a repeated call, so Want and Drop stay
        // paired one to one.
        host.Feed.Drop(this);                                   // последний же и стопорит таймер
    }

    /// <summary>
    /// Deactivate runs first so the feed releases this view before the update handler is detached.
    /// </summary>
    public override void Dispose() {
        Deactivate();
        host.Feed.Updated -= OnFeed;
    }

    public override void Refresh() { host.Feed.Refresh(); }

    // ------------------------------------------------ история температур

    int TempPeriod {
        // Reads the chosen history span from user state and falls back to 0 for text that will not
        // parse, a negative number, or an index past HistoryStore.Spans; for example, with three
        // spans a stored "5" yields 0.
        get {
            int n;
            if (!Int32.TryParse(UserState.Get("TempPeriod", "0"), out n) || n < 0 ||
                n >= HistoryStore.Spans.Length) return 0;
            return n;
        }
        // Stored with the invariant culture so that the getter's TryParse reads the same digits
        // back.
        set { UserState.Set("TempPeriod", value.ToString(CultureInfo.InvariantCulture)); }
    }

    /// <summary>Перечитывается не чаще раза в минуту, если срок не менялся.</summary>
    void LoadTemps(bool force) {
        // In render mode, only the forced load inside PrepareRender or Click can replace the
        // history.
        if (renderMode && !force) return;            // снимок уже приготовлен PrepareRender
        int period = TempPeriod;
        // Reuses the cached result while the period is unchanged and it is under 60 s old; a
        // result computed 45 s ago for the same period is kept.
        if (!force && temps != null && temps.Period == period &&
            (DateTime.UtcNow - temps.ComputedUtc).TotalSeconds < 60.0) return;
        // Any failure while reading the log leaves temps null, which DrawTemps shows as the "no
        // data for this span yet" note.
        try { temps = TempHistoryStore.Load(cfg.Abs(cfg.LogDir), period, DateTime.UtcNow,
                                            TempHistoryStore.Buckets[period]); }
        catch (Exception) { temps = null; }
    }

    /// <summary>
    /// Handles only hit strings that begin with "tperiod:"; any other string returns false so the
    /// caller can try elsewhere.
    /// </summary>
    public override bool Click(string hit) {
        if (!hit.StartsWith("tperiod:", StringComparison.Ordinal)) return false;
        // The index follows the 8-character prefix ("tperiod:2" gives 2); an out-of-range value is
        // saved but read back as 0 by the TempPeriod getter.
        TempPeriod = Int32.Parse(hit.Substring(8), CultureInfo.InvariantCulture);
        // Forced reload, so the new span shows immediately instead of waiting for the 60-second
        // throttle.
        LoadTemps(true);
        Invalidate();
        return true;
    }

    /// <summary>
    /// The time shown is that of the reading, not of the repaint, so a stalled feed shows an old
    /// time; ReadMs is how long the reading took.
    /// </summary>
    public override string Status() {
        if (data != null)
            return "Обновлено " + data.Utc.ToLocalTime().ToString("HH:mm:ss", Ru)
                + " · замер " + data.ReadMs + " мс · ярусы 2 / 10 / 60 с, только пока раздел открыт · v" + "0.26.0";
        return "Собираю первый замер… · v" + "0.26.0";
    }

    /// <summary>Для громкого чтения: не обновление таблицы, а содержимое.</summary>
    public override string Summary() {
        // Captured once so a feed update during the build cannot mix two readings in one summary.
        MonitorReading m = data;
        // An empty string means there is nothing to say before the first reading.
        if (m == null) return "";
        DateTime now = DateTime.UtcNow;

        var sb = new StringBuilder();
        // Parts are joined with "; " and the summary ends with a single full stop; NaN values are
        // left out rather than spoken as zero.
        sb.AppendFormat(Ru, "Показатели ПК {0:HH:mm}: процессор {1}",
            m.Utc.ToLocalTime(), Pct(m.CpuPct));
        if (!Double.IsNaN(m.CpuTempC))
            sb.AppendFormat(Ru, ", {0:0} °C", m.CpuTempC);
        sb.Append("; " + PlatformText.Describe(m.Platform));

        // Each GPU adds load, plus temperature, memory and its busiest process where these are
        // known; top[0] is taken as the busiest entry.
        foreach (GpuReading g in m.Gpus) {
            sb.AppendFormat(Ru, "; {0}: {1}", g.Title, Pct(g.LoadPct));
            if (!Double.IsNaN(g.TempC))
                sb.AppendFormat(Ru, ", {0:0} °C", g.TempC);
            if (!Double.IsNaN(g.MemUsedGiB))
                sb.AppendFormat(Ru, ", память {0:0.0} ГиБ", g.MemUsedGiB);
            List<GpuProcUse> top;
            if (m.GpuTop.TryGetValue(g.Key, out top) && top != null && top.Count > 0)
                sb.AppendFormat(Ru, ", больше всех — {0} {1:0}%", top[0].Name, top[0].Pct);
        }

        // RAM used is total minus available; with 16 GiB total and 6 GiB available this reads
        // "10.0 of 16.0".
        if (m.MemOk) sb.AppendFormat(Ru,
            "; RAM занято {0:0.0} из {1:0.0} ГиБ, commit {2:0}%",
            m.Mem.TotalGiB - m.Mem.AvailGiB, m.Mem.TotalGiB, m.Mem.Pct);

        foreach (DiskReading d in m.Disks)
            sb.AppendFormat(Ru, "; {0} свободно {1:0} из {2:0} ГиБ",
                d.Name, d.FreeGiB, d.TotalGiB);

        // A disk with no health record gets only its verdict; otherwise its spare, wear and media
        // errors are spoken, with the growth since the first reading from Delta.
        if (m.Health != null)
            foreach (PhysicalDiskHealth d in m.Health.Disks)
                sb.AppendFormat(Ru, "; диск {0} ({1}, {2}): {3}", d.Number, d.Model, d.Bus,
                    d.Health == null
                        ? DiskHealthReader.Verdict(d)
                        : String.Format(Ru, "здоровье {0}, запас {1}%, износ {2}%, ошибки носителя {3} ({4})",
                            DiskHealthReader.Verdict(d), d.Health.SparePct, d.Health.UsedPct,
                            d.Health.MediaErrors, Delta(d.MediaDelta)));

        if (!Double.IsNaN(m.NetRxBps))
            sb.AppendFormat(Ru, "; сеть ↓ {0} ↑ {1}", Rate(m.NetRxBps), Rate(m.NetTxBps));

        // Uptime is always included, since it needs no sensor.
        sb.AppendFormat(Ru, "; Windows работает {0}", Uptime(m.Uptime));

        var staleKeys = m.Fresh.StaleKeys(now);      // в пересказе не должно быть устаревшего без предупреждения
        // Several keys can share one title, so Distinct names each frozen group only once.
        if (staleKeys.Count > 0)
            sb.Append("; застыло: " + String.Join(", ", staleKeys.Select(Freshness.Title).Distinct().ToArray()));
        sb.Append('.');
        return sb.ToString();
    }

    /// <summary>
    /// Rounds to a whole percent; NaN becomes the "no data" text instead of "NaN%".
    /// </summary>
    static string Pct(double v) {
        return Double.IsNaN(v) ? "нет данных" : v.ToString("0", Ru) + "%";
    }

    /// <summary>
    /// Zero or negative growth reads as "no growth"; 1500 becomes "+1 500 since first reading",
    /// with grouping from the Ru culture.
    /// </summary>
    static string Delta(long d) {
        return d <= 0 ? "без роста" : "+" + d.ToString("N0", Ru) + " с первого замера";
    }

    /// <summary>
    /// Below 1 MiB/s the rate is shown in KiB/s, with one decimal only under 10 KiB/s: 5000 B/s
    /// gives "4.9", 50000 gives "49", and 2097152 gives "2.0 МБ/с".
    /// </summary>
    public static string Rate(double bps) {
        if (Double.IsNaN(bps)) return "нет данных";
        if (bps < 1024.0 * 1024.0) {
            double kb = bps / 1024.0;
            return kb.ToString(bps < 1024.0 * 10 ? "0.0" : "0", Ru) + " КБ/с";
        }
        return (bps / (1024.0 * 1024.0)).ToString("0.0", Ru) + " МБ/с";
    }

    /// <summary>
    /// For one day or more, whole days come first and Hours holds only the remainder: 1 d 3 h 5 min
    /// gives "1 дн 3 ч 5 мин"; a shorter time gives "3 ч 5 мин".
    /// </summary>
    public static string Uptime(TimeSpan t) {
        if (t.TotalDays >= 1) return String.Format(Ru, "{0} дн {1} ч {2} мин", (int)t.TotalDays, t.Hours, t.Minutes);
        return String.Format(Ru, "{0} ч {1} мин", t.Hours, t.Minutes);
    }

    public override void Wheel(int delta) {
        // When the content fits in the area, max is 0 and scrolling has no effect.
        int max = Math.Max(0, contentHeight - areaHeight);
        // Only the sign of the wheel delta counts, so each notch moves one fixed step; a positive
        // delta scrolls up, and the result is clamped to 0…max.
        scrollY = Math.Max(0, Math.Min(max, scrollY - Math.Sign(delta) * D(48)));
        Invalidate();
    }

    // ------------------------------------------------ устаревшие замеры

    double StaleOf(MonitorReading m, string key) { return m.Fresh.Stale(key, paintUtc); }

    /// <summary>
    /// Uses the paint time rather than the current time, so the badge agrees with the muted values
    /// drawn in the same frame.
    /// </summary>
    int Worst(MonitorReading m, out int stale, out int failed, out string reason) {
        return WorstOf(m, paintUtc, out stale, out failed, out reason);
    }

    /// <summary>
    /// «Норма» не показывается, пока хоть один замер застыл или журнал здоровья диска
    /// не прочитан.
    ///
    /// <paramref name="include"/> — какие замеры учитывать.
    /// </summary>
    public static int WorstOf(MonitorReading m, DateTime now,
        out int stale, out int failed, out string reason)
    {
        // Counts every key; the second overload lets a caller leave some keys out.
        return WorstOf(m, now, key => true, out stale, out failed, out reason);
    }

    /// <summary>
    /// Walks every rated value (CPU temperature, each GPU, each volume's free space, platform, each
    /// disk's health), tracks the highest effective severity and how many others share it, then
    /// counts stale and failed keys for the badge.
    /// </summary>
    public static int WorstOf(MonitorReading m, DateTime now, Func<string, bool> include,
        out int stale, out int failed, out string reason)
    {
        // worst starts at −1, so a reading where every key is excluded returns −1, and Chip treats
        // that as normal when nothing is stale or failed.
        int worst = -1, same = 0;
        string why = "";
        // Local accumulator shared by all rated values; it closes over worst, why and same.
        Action<int, string, string> take = delegate(int s, string key, string text) {
            if (!include(key)) return;                       // оператор снял пометку — про это молчим
            // A value below warning on a stale key becomes −1 ("?"), while a stale warning or
            // alarm keeps its level.
            int eff = Effective(s, !Double.IsNaN(m.Fresh.Stale(key, now)));
            // A new maximum replaces the reason and resets the tie count; for effective levels 2,
            // 1, 2 the result is worst 2 with same 1, giving the reason "… и ещё 1".
            if (eff > worst) { worst = eff; why = text; same = 0; }
            else if (eff == worst && eff >= 1) same++;
        };
        // CPU temperature is rated against 85 and 95 °C, and GPUs below against 80 and 90 °C.
        take(SystemMonitor.Severity(m.CpuTempC, 85, 95), "cputemp",
             String.Format(Ru, "процессор {0:0} °C", m.CpuTempC));
        foreach (GpuReading g in m.Gpus)
            take(SystemMonitor.Severity(g.TempC, 80, 90), "gpu:" + g.Key,
                 String.Format(Ru, "{0} {1:0} °C", g.Nvidia ? "видеокарта NVIDIA" : "видеокарта", g.TempC));
        foreach (DiskReading d in m.Disks)
            if (d.TotalGiB > 0) {
                double free = 100.0 * d.FreeGiB / d.TotalGiB;
                take(SystemMonitor.FreeSeverity(free), "diskspace",
                     String.Format(Ru, "на {0} свободно {1:0}%", d.Name, free));
            }
        // The platform's severity is reported with a fixed overheating text.
        take(PlatformText.Severity(m.Platform), "platform", "частота снижена: перегрев");

        // Журнал здоровья снабдил каждый диск степенью; верхняя строка — наихудшая из них.
        // Не прочитанный журнал — это «?», не «норма».
        failed = 0;
        if (m.Health != null)
            foreach (PhysicalDiskHealth d in m.Health.Disks) {
                take(d.Severity, "health:" + d.Key, String.Format(Ru, "диск {0}: {1}", d.Number, DiskHealthReader.Verdict(d)));
                // A disk counts as failed only when its health record is missing, it has an error
                // text, and its key is included.
                if (d.Health == null && d.Error.Length > 0 && include("health:" + d.Key)) failed++;
            }
        // Excluded keys are filtered out here too, so the stale count matches the severities
        // above.
        List<string> stale_keys = m.Fresh.StaleKeys(now).Where(include).ToList();
        // Если застыли журналы отдельных дисков, общий ключ `health` не считается второй раз.
        if (stale_keys.Any(k => k.StartsWith("health:", StringComparison.Ordinal))) stale_keys.Remove("health");
        // For example, stale keys {"health", "health:1", "net"} become {"health:1", "net"}, so
        // stale is 2.
        stale = stale_keys.Count;
        // Reason priority: the worst warning or alarm text, otherwise the titles of stale keys,
        // otherwise the failed-journal note, otherwise empty.
        if (worst >= 1)
            reason = why + (same > 0 ? String.Format(Ru, " и ещё {0}", same) : "");
        else if (stale > 0)
            reason = String.Join(", ", stale_keys.Select(Freshness.Title).Distinct().ToArray());
        else if (failed > 0)
            reason = "журнал здоровья диска не прочитан";
        else
            reason = "";
        return worst;
    }

    /// <summary>
    /// «Норма» не лжёт из-за устаревшего замера: пока замер застыл, вместо нормы — «?».
    /// </summary>
    public static int Effective(int severity, bool stale) {
        // Effective(0, true) is −1 and Effective(2, true) is 2: a stale reading can hide "normal",
        // but an alarm is never lowered.
        if (severity < 1 && stale) return -1;
        return severity;
    }

    /// <summary>Огласовка бейджа:
    /// <c>-1</c> «нет данных», <c>0</c> норма, <c>1</c> внимание, <c>2</c> тревога.</summary>
    public static string Chip(int worst, int stale, int failed, out int tone) {
        // Order of precedence: alarm, warning, stale count, failed count, and only then normal, so
        // "Норма" appears only when nothing is stale or failed.
        if (worst >= 2) { tone = 2; return "Опасно"; }
        if (worst == 1) { tone = 1; return "Внимание"; }
        // Both the stale and the failed labels use tone −1, which callers map to the muted colour.
        tone = -1;
        if (stale > 0) return String.Format(Ru, "застыло: {0}", stale);
        if (failed > 0) return String.Format(Ru, "сбой чтения: {0}", failed);
        tone = 0;
        return "Норма";
    }

    /// <summary>Та же строчка, что у списка «устаревшее», но для одного замера карточки.</summary>
    static string StaleNote(double age) {
        // Appends to the age label that the last value read is being shown, so a muted value is
        // not mistaken for a live one.
        return Tiers.StaleLabel(age) + " — показано последнее прочитанное значение";
    }

    /// <summary>
    /// One text row of a card; Bold and Color are chosen per row by BuildCards and DisksCard.
    /// </summary>
    sealed class CardLine {
        public string Text = "";
        public Color Color;
        public bool Bold;
        /// <summary>
        /// DrawCard reserves extra height for a bar only when this is not NaN.
        /// </summary>
        public double Bar = Double.NaN;     // 0…1; NaN — полоски нет
        public Color BarColor;
    }

    /// <summary>
    /// A titled panel with an optional headline value and bar, wrapped text rows, and an optional
    /// pair of history graphs.
    /// </summary>
    sealed class Card {
        public string Title = "";
        public string Value = "";
        public Color ValueColor;
        public double Bar = Double.NaN;
        public Color BarColor;
        public List<CardLine> Lines = new List<CardLine>();
        public Spark Spark;
        /// <summary>
        /// The y-axis top passed to SparkRow; NaN makes the row scale to the largest measured
        /// value.
        /// </summary>
        public double SparkMax = 100;
        public Func<double, string> SparkLabel;
    }

    /// <summary>
    /// Builds the cards in a fixed order: memory when MemOk, then platform, one per GPU, disks,
    /// network, uptime and fans; the two-column layout in Render fills them in this order.
    /// </summary>
    List<Card> BuildCards(MonitorReading m) {
        var cards = new List<Card>();
        // Shorthand for a plain row with no bar.
        Func<string, Color, bool, CardLine> line = delegate(string t, Color c, bool bold) {
            return new CardLine { Text = t, Color = c, Bold = bold };
        };

        // Without a valid memory sample the memory card is left out entirely rather than shown
        // empty.
        if (m.MemOk) {
            Sample s = m.Mem;
            double age = StaleOf(m, "mem");
            bool stale = !Double.IsNaN(age);
            // Clamped at 0 so a sample where available exceeds total cannot give a negative usage.
            double used = Math.Max(0, s.TotalGiB - s.AvailGiB);
            // With 16 GiB total and 6 GiB available: used 10, value "63%", bar 0.625; a total of 0
            // gives 0% and an empty bar instead of a division by zero.
            var ram = new Card {
                Title = "Память",
                Value = (s.TotalGiB > 0 ? 100.0 * used / s.TotalGiB : 0).ToString("0", Ru) + "%",
                ValueColor = stale ? th.Muted : th.Text,
                Bar = s.TotalGiB > 0 ? used / s.TotalGiB : 0,
                BarColor = th.Muted,
            };
            ram.Lines.Add(line(String.Format(Ru, "Занято {0:0.0} из {1:0.0} ГиБ · свободно {2:0.0}",
                used, s.TotalGiB, s.AvailGiB), stale ? th.Muted : th.Text, false));
            // The commit line is coloured by level and made bold only when it is fresh and at or
            // above cfg.WarnPct; a stale line is always muted.
            ram.Lines.Add(line(String.Format(Ru, "Выделено программами (commit) {0:0.0} из {1:0.0} ГиБ ({2:0}%)",
                s.CommitGiB, s.LimitGiB, s.Pct),
                stale ? th.Muted : s.Pct >= cfg.WarnPct ? th.LevelColor(s.Pct, cfg) : th.Text,
                !stale && s.Pct >= cfg.WarnPct));
            // The standby cache line appears only when the memory lists were read.
            if (s.ListsKnown)
                ram.Lines.Add(line(String.Format(Ru,
                    "Кэш Windows {0:0.0} ГиБ — Windows отдаёт его программам сама",
                    s.StandbyGiB), th.Muted, false));
            if (stale) ram.Lines.Add(line(StaleNote(age), th.Muted, false));
            // The card shows the shared RAM history from the feed, not a history of its own.
            ram.Spark = host.Feed.Sparks.Ram;
            cards.Add(ram);
        }

        { PlatformReading p = m.Platform;                    // платформа ACPI — своя карточка
          // The platform card has its own freshness key, separate from CPU load.
          double age = StaleOf(m, "platform");
          bool stale = !Double.IsNaN(age);
          int sev = PlatformText.Severity(p);
          var card = new Card {
              Title = "Платформа ACPI",
              Value = p.HasFrequency ? p.CurrentGHz.ToString("0.0", Ru) + " ГГц" : "—",
              ValueColor = stale || !p.HasFrequency ? th.Muted : th.Text,
          };
          // The description turns to the warning colour and bold at severity 1 or more, unless the
          // reading is stale.
          card.Lines.Add(line(PlatformText.Describe(p), stale ? th.Muted : sev >= 1 ? th.WarnText : th.Text, !stale && sev >= 1));
          foreach (string d in PlatformText.Details(p)) card.Lines.Add(line(d, th.Muted, false));
          if (stale) card.Lines.Add(line(StaleNote(age), th.Muted, false));
          cards.Add(card); }

        { double ageProc = StaleOf(m, "gpuproc");
          // ageProc belongs to the separate GPU process reading; it is read once and applies to
          // every GPU card.
          foreach (GpuReading g in m.Gpus) {
            // Каждая видеокарта — своя карточка со своей свежестью замера.
            double age = StaleOf(m, "gpu:" + g.Key);
            bool stale = !Double.IsNaN(age);
            var card = new Card {
                Title = g.Title,
                Value = Double.IsNaN(g.LoadPct) ? "—" : g.LoadPct.ToString("0", Ru) + "%",
                ValueColor = stale ? th.Muted : th.Text,
                Bar = Double.IsNaN(g.LoadPct) ? Double.NaN : g.LoadPct / 100.0,
                BarColor = stale ? th.Muted : th.Accent,
            };
            if (g.Name.Length > 0) card.Lines.Add(line(g.Name, th.Muted, false));
            if (!Double.IsNaN(g.TempC))
                card.Lines.Add(line(String.Format(Ru, "Температура {0:0} °C", g.TempC),
                    stale ? th.Muted : SevColor(SystemMonitor.Severity(g.TempC, 80, 90)), !stale));
            else if (g.Nvidia && g.Note.Length == 0)
                card.Lines.Add(line("Температура: нет данных", th.Muted, false));
            if (!Double.IsNaN(g.MemUsedGiB)) {
                string val = g.SharedMemory
                    ? (g.MemTotalGiB > 0
                        ? String.Format(Ru, "Память (общая с ОЗУ) {0:0.0} из {1:0.0} ГиБ", g.MemUsedGiB, g.MemTotalGiB)
                        : String.Format(Ru, "Память (общая с ОЗУ) {0:0.0} ГиБ", g.MemUsedGiB))
                    : (g.MemTotalGiB > 0
                        ? String.Format(Ru, "Видеопамять {0:0.0} из {1:0.0} ГиБ", g.MemUsedGiB, g.MemTotalGiB)
                        : String.Format(Ru, "Видеопамять {0:0.0} ГиБ", g.MemUsedGiB));
                card.Lines.Add(line(val, stale ? th.Muted : th.Text, false));
            }
            if (!Double.IsNaN(g.PowerW))
                card.Lines.Add(line(String.Format(Ru, "Потребление {0:0} Вт", g.PowerW),
                    stale ? th.Muted : th.Text, false));
            if (g.Note.Length > 0) card.Lines.Add(line(g.Note, th.Muted, false));
            if (stale) card.Lines.Add(line(StaleNote(age), th.Muted, false));
            // Процессы — отдельный замер со своей свежестью.
            List<GpuProcUse> top;
            // known tells whether the process table has an entry for this GPU at all, which
            // differs from an entry that is empty.
            bool known = m.GpuTop.TryGetValue(g.Key, out top);
            // Four cases: process reading not yet made (its note or "every 10 s"), no entry or a
            // null list for this GPU (no data), an empty list (nobody notable), or the ranked
            // list.
            if (m.GpuProcs == null)
                card.Lines.Add(line(m.GpuProcNote.Length > 0
                    ? "Процессы: " + m.GpuProcNote
                    : "Процессы: замер раз в 10 с…", th.Muted, false));
            else if (!known || top == null)
                card.Lines.Add(line("Процессы: по этой видеокарте Windows и NVML их не отдают — нет данных", th.Muted, false));
            else if (top.Count == 0)
                card.Lines.Add(line("Процессы: никто заметно не нагружает (за 10 с)", th.Muted, false));
            else {
                card.Lines.Add(line("Больше всех нагружают (за 10 с):", th.Muted, false));
                // A name already beginning with "PID " is left as is; otherwise the PID is
                // appended in brackets. Percent uses one decimal under 10: 4.25 gives "4.3", 37.6
                // gives "38".
                foreach (GpuProcUse u in top)
                    card.Lines.Add(line(String.Format(Ru, "{0} — {2}% · {3}",
                        u.Name.StartsWith("PID ", StringComparison.Ordinal) ? u.Name : u.Name + " (" + u.Pid + ")",
                        u.Pid, u.Pct.ToString(u.Pct < 10 ? "0.0" : "0", Ru),
                        u.Nvml ? "NVML" : GpuEngine.EngineLabel(u.Engine)),
                        Double.IsNaN(ageProc) ? th.Text : th.Muted, false));
            }
            // Processes may be stale while the GPU itself is fresh, so their age is noted
            // separately.
            if (!Double.IsNaN(ageProc)) card.Lines.Add(line("Процессы: " + StaleNote(ageProc), th.Muted, false));
            // GPU history is looked up by the GPU's key, so each card shows its own graphs.
            card.Spark = host.Feed.Sparks.GpuOf(g.Key);
            cards.Add(card);
          }
        }

        { Card card = DisksCard(m, line);
          // Disk history is labelled as peak activity on the fixed 0…100 scale.
          card.Spark = host.Feed.Sparks.Disk;
          card.SparkLabel = delegate(double v) { return "активность, макс " + v.ToString("0", Ru) + "%"; };
          cards.Add(card); }

        { double age = StaleOf(m, "net");
          bool stale = !Double.IsNaN(age);
          // The network card has no headline value; its rates are shown as rows.
          var card = new Card { Title = "Сеть" };
          // A NaN receive rate means the counters are unavailable, so neither rows nor graphs are
          // added.
          if (Double.IsNaN(m.NetRxBps)) {
              card.Lines.Add(line("нет данных: счётчики сети Windows недоступны", th.Muted, false));
          } else {
              card.Lines.Add(line("Приём ↓ " + Rate(m.NetRxBps), stale ? th.Muted : th.Text, !stale));
              card.Lines.Add(line("Передача ↑ " + Rate(m.NetTxBps), stale ? th.Muted : th.Text, !stale));
              // NetAdapters is shown as the count of adapters summed.
              card.Lines.Add(line(String.Format(Ru, "Сумма по физическим адаптерам ({0}); VPN и виртуальные не считаются дважды", m.NetAdapters), th.Muted, false));
              if (stale) card.Lines.Add(line(StaleNote(age), th.Muted, false));
              card.Spark = host.Feed.Sparks.NetRx;
              // Network throughput has no fixed ceiling, so the graphs scale to the largest
              // measured rate.
              card.SparkMax = Double.NaN;
              card.SparkLabel = delegate(double v) { return "приём, макс " + Rate(v); };
          }
          cards.Add(card); }

        { var card = new Card { Title = "Время работы Windows", Value = Uptime(m.Uptime), ValueColor = th.Text };
          // Boot time is derived as the reading's local time minus uptime, so it shifts only if
          // either value does.
          card.Lines.Add(line("Включён " + (m.Utc.ToLocalTime() - m.Uptime).ToString("dd.MM.yyyy в HH:mm", Ru), th.Muted, false));
          cards.Add(card); }

        { var card = new Card { Title = "Вентиляторы" };
          // Only NVIDIA cards can add fan rows; the row is muted when that GPU's reading is stale.
          foreach (GpuReading g in m.Gpus.Where(x => x.Nvidia)) {
              if (!Double.IsNaN(g.FanPct))
                  card.Lines.Add(line(String.Format(Ru, "Видеокарта NVIDIA: {0:0}%", g.FanPct),
                      Double.IsNaN(StaleOf(m, "gpu:" + g.Key)) ? th.Text : th.Muted, true));
              else if (g.FanUnsupported)
                  card.Lines.Add(line("Видеокарта NVIDIA: драйвер не сообщает обороты", th.Muted, false));
          }
          // This closing row is always added, so the card is never empty.
          card.Lines.Add(line("Вентиляторы ноутбука Windows не сообщает — смотреть в Control Center.", th.Muted, false));
          cards.Add(card); }
        // The returned list is laid out by Render in this same order.
        return cards;
    }

    /// <summary>Карточка «Диски»: здоровье физических дисков и свободное место томов.</summary>
    Card DisksCard(MonitorReading m, Func<string, Color, bool, CardLine> line) {
        // The headline stays "—" in muted colour unless a health verdict replaces it below.
        var card = new Card { Title = "Диски", Value = "—", ValueColor = th.Muted };
        // Free space has a freshness key of its own, separate from the per-disk health journals.
        double spaceAge = StaleOf(m, "diskspace");       // свободное место — свой замер

        // Тома без физического диска — в хвост, без вердикта.
        var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Adds one volume row and records its name, so the final pass does not list it twice.
        Action<DiskReading> add = delegate(DiskReading d) {
            // 50 GiB free of 200 gives free 25% and bar 0.75 (the used fraction); a total of 0
            // gives free NaN and an empty bar.
            double free = d.TotalGiB > 0 ? 100.0 * d.FreeGiB / d.TotalGiB : Double.NaN;
            // The colour and bold follow the free-space severity only while the space reading is
            // fresh.
            int sev = SystemMonitor.FreeSeverity(free);
            bool stale = !Double.IsNaN(spaceAge);
            // Sizes use "0.#", so 120.0 shows as "120" and 120.45 as "120.5"; activity is added
            // only when known.
            card.Lines.Add(new CardLine {
                Text = String.Format(Ru, "{0}{1} — свободно {2:0.#} из {3:0.#} ГиБ ({4:0}%){5}", d.Name,
                    d.Label.Length > 0 ? " " + d.Label : "", d.FreeGiB, d.TotalGiB, free,
                    Double.IsNaN(d.ActivityPct) ? "" : String.Format(Ru, " · активность {0:0}%", d.ActivityPct)),
                Color = stale ? th.Muted : sev > 0 ? SevColor(sev) : th.Text,
                Bold = !stale && sev > 0,
                Bar = d.TotalGiB > 0 ? 1.0 - d.FreeGiB / d.TotalGiB : 0,
                BarColor = !stale && sev > 0 ? SevColor(sev) : th.Muted,
            });
            shown.Add(d.Name);
        };

        // Without any health reading, the card says whether journals are still being read or have
        // stopped answering, and all volumes go to the final pass.
        if (m.Health == null) {
            double age = StaleOf(m, "health");
            card.Lines.Add(line(Double.IsNaN(age) ? "Здоровье дисков: читаю журналы (раз в 60 с)…"
                : "Здоровье дисков: журнал не ответил — " + Tiers.StaleLabel(age), th.Muted, false));
        } else {
            card.Lines.Add(line("Вердикт — по журналам здоровья NVMe (раз в 60 с); свободное место — " +
                "в строках томов", th.Muted, false));
            // Each entry pairs a disk's severity with whether that finding is current (fresh and
            // not carried over); CardVerdict turns them into the headline.
            var findings = new List<KeyValuePair<int, bool>>();
            // Each physical disk gets a heading row, its verdict or health details, and then the
            // volume rows that belong to it.
            foreach (PhysicalDiskHealth d in m.Health.Disks) {
                double age2 = StaleOf(m, "health:" + d.Key);      // у каждого диска свой журнал
                bool stale = !Double.IsNaN(age2);
                int sev = d.Severity;
                // Disks without a health record add no finding, so they cannot change the
                // headline.
                if (d.Health != null) findings.Add(new KeyValuePair<int, bool>(sev, !stale && !d.Carried));
                // The disk's volumes are listed after its model and bus.
                string where = d.Volumes.Count > 0 ? " · " + string.Join(", ", d.Volumes.ToArray()) : "";
                card.Lines.Add(line(String.Format(Ru, "Диск {0} · {1} · {2}{3}", d.Number, d.Model, d.Bus, where),
                    th.Text, true));
                if (d.Health == null) {
                    card.Lines.Add(line(DiskHealthReader.Verdict(d), th.Muted, false));
                } else {
                    NvmeHealth h = d.Health;
                    // A stale journal shows its age; a carried-over value says that this reading
                    // failed and the previous one is shown.
                    string warn = stale ? " · " + Tiers.StaleLabel(age2)
                        : d.Carried ? " · этот замер не удался, показан прошлый" : "";
                    // Colour: muted when stale or carried, severity colour at 1 or more, otherwise
                    // the OK colour; bold only for a fresh, rated finding.
                    card.Lines.Add(line("здоровье: " + DiskHealthReader.Verdict(d) + warn, stale || d.Carried ? th.Muted : sev >= 1 ? SevColor(sev) : th.OkText, !stale && !(sev < 1)));
                    Color t = stale ? th.Muted : th.Text;
                    card.Lines.Add(line(String.Format(Ru, "{0} · запас {1}% (порог {2}%) · износ {3}% · {4:N0} ч работы",
                        Double.IsNaN(h.TempC) ? "температура — нет данных" : h.TempC.ToString("0", Ru) + " °C",
                        h.SparePct, h.SpareThresholdPct, h.UsedPct, h.PowerOnHours), t, false));
                    card.Lines.Add(line(String.Format(Ru,
                        "Ошибки носителя {0:N0} ({1}) · записей журнала ошибок {2:N0} ({3}) · аварийных выключений {4:N0}",
                        h.MediaErrors, Delta(d.MediaDelta), h.ErrorLogEntries, Delta(d.ErrorLogDelta), h.UnsafeShutdowns),
                        !stale && (d.MediaDelta > 0 || d.ErrorLogDelta > 0) ? th.WarnText : t, false));
                }
                // Volumes are matched to the disk by name, ignoring case, the same way the shown
                // set compares names.
                foreach (DiskReading v in m.Disks.Where(delegate(DiskReading x) {
                    return d.Volumes.Contains(x.Name, StringComparer.OrdinalIgnoreCase); })) add(v);
            }
            int tone;
            // A null verdict leaves the "—" headline; tone maps to the bad, warn, OK or muted
            // colour.
            string chip = DiskHealthReader.CardVerdict(findings, out tone);
            if (chip != null) { card.Value = chip; card.ValueColor = tone >= 2 ? th.BadText
                : tone == 1 ? th.WarnText : tone == 0 ? th.OkText : th.Muted; }
        }

        // Volumes not attached to any listed disk go last without a verdict, and so do all volumes
        // when health is unknown.
        foreach (DiskReading d in m.Disks.Where(delegate(DiskReading x) { return !shown.Contains(x.Name); }).ToList())
            add(d);

        // One stale note covers all free-space rows, since they share one reading.
        if (!Double.IsNaN(spaceAge)) card.Lines.Add(line("Свободное место: " + StaleNote(spaceAge), th.Muted, false));
        return card;
    }

    /// <summary>
    /// Returns the y at which the next card in the same column starts.
    /// </summary>
    int DrawCard(Graphics g, Card c, int x, int y, int w) {
        // inner is the text width left after the 12-pixel margins on both sides.
        int inner = w - D(24), start = y;
        // A first pass only measures each wrapped row, because the background must be filled at
        // its full height before any text is drawn over it.
        List<int> lh = c.Lines.Select(l => Wrapped2(g, l.Text, l.Bold ? fBold : fSmall, l.Color,
            0, 0, inner, false)).ToList();
        // Height is the header, plus the bar strip when present, plus each row with its gap and
        // optional bar, plus the graph row and a bottom margin.
        int h = D(12) + D(28) + (Double.IsNaN(c.Bar) ? 0 : D(14));   // шапка и полоса замера, если есть
        for (int i = 0; i < c.Lines.Count; i++)
            h += lh[i] + D(5) + (Double.IsNaN(c.Lines[i].Bar) ? 0 : D(9));
        // SparkRowHeight must match what SparkRow draws: the D(4) offset plus D(16)+D(26)+D(4)
        // equals D(16)+D(26)+D(8).
        if (c.Spark != null) h += SparkRowHeight();
        h += D(8);
        var rect = new Rectangle(x, y, w, h);
        // The rounded background is filled first; everything after is drawn on top of it.
        using (GraphicsPath p = Round(rect, D(8))) g.FillPath(BrushOf(th.Card), p);
        Text2(g, c.Title, fBold, th.Text, x + D(12), y + D(14));
        if (c.Value.Length > 0)
            Text2(g, c.Value, fHead, c.ValueColor, x + w - D(12) - Width2(g, c.Value, fHead), y + D(8));
        // Moves past the header by the same amount that the height calculation reserved.
        y += D(12) + D(28);
        if (!Double.IsNaN(c.Bar)) {
            FillBar(g, new Rectangle(x + D(12), y, inner, D(6)), c.Bar, c.BarColor);
            y += D(14);
        }
        for (int i = 0; i < c.Lines.Count; i++) {
            CardLine l = c.Lines[i];
            // Drawing uses the heights measured earlier, so positions match the reserved card
            // height.
            Wrapped2(g, l.Text, l.Bold ? fBold : fSmall, l.Color, x + D(12), y, inner, true);
            y += lh[i] + D(5);
            // A row's bar sits just under its text and takes D(9) more, as reserved above.
            if (!Double.IsNaN(l.Bar)) {                          // полоса дискового свободного места
                FillBar(g, new Rectangle(x + D(12), y - D(1), inner, D(4)), l.Bar, l.BarColor);
                y += D(9);
            }
        }
        if (c.Spark != null) SparkRow(g, c.Spark, x + D(12), y + D(4), inner, c.SparkMax, c.SparkLabel);
        // Adds D(18) as the gap before the next card.
        return start + h + D(18);
    }

    int SparkRowHeight() { return D(16) + D(26) + D(8); }     // подпись + график + отступ

    /// <summary>Две истории рядом: минута и час.</summary>
    int SparkRow(Graphics g, Spark s, int x, int y, int w, double max, Func<double, string> label) {
        // Uses its own current time, not paintUtc, to slice the history.
        DateTime now = DateTime.UtcNow;
        // Splits the width into two equal halves around a D(14) gap; the left half shows the
        // minute series, the right half the hour series.
        int gap = D(14), half = (w - gap) / 2, gh = D(26);
        // Each tier pairs a caption with its series, taken from the Spark's minute and hour views.
        var tiers = new[] { Tuple.Create("минута", s.Minute(now)), Tuple.Create("час", s.Hour(now)) };
        for (int k = 0; k < 2; k++) {
            int gx = x + k * (half + gap);
            double[] series = tiers[k].Item2;
            double hi = Spark.Max(series);
            // An all-NaN series shows "no data"; otherwise the caption shows the peak through
            // label, or as a percent when no label is given.
            string hint = tiers[k].Item1 + (Double.IsNaN(hi)
                ? " · нет данных" : " · " + (label != null ? label(hi)
                    : "макс " + hi.ToString("0", Ru) + "%"));
            // The caption is fitted to half the width, so long labels cannot spill into the
            // neighbouring graph.
            Text2(g, Fit(g, hint, fSmall, half, false), fSmall, th.Muted, gx, y);
            var rect = new Rectangle(gx, y + D(16), half, gh);
            // Без заданного максимума ось масштабируется под измеренное (минимум 1).
            double scaleMax = Double.IsNaN(max) ? Math.Max(1, hi * 1.15) : max;
            // The baseline is drawn even when the series is empty, so the graph area stays
            // visible.
            using (var frame = new Pen(th.Line, Math.Max(1f, this.k)))
                g.DrawLine(frame, rect.Left, rect.Bottom, rect.Right, rect.Bottom);
            Spark.Draw(g, rect, series, scaleMax, th.Accent, Math.Max(1.3f, 1.4f * this.k));
        }
        // Returns the y below the graph; Render adds its own gap after it.
        return y + D(16) + gh + D(4);
    }

    /// <summary>История температур процессора и видеокарты за выбранный оператором срок.</summary>
    int DrawTemps(Graphics g, int x, int y, int w) {
        // Read once so that the chart and its notes use the same result.
        TempHistoryResult h = temps;
        // chartH fixes the plot height; inner is the width for the wrapped notes.
        int inner = w - D(24), chartH = D(84);

        var notes = new List<Tuple<string, Color>>();
        // Missing or empty history gives one explanatory note and no lines; otherwise four or five
        // notes describe peaks, throttling, top processes and the start of the data.
        if (h == null || h.Samples == 0) {
            notes.Add(Tuple.Create(
                "Данных за этот срок пока нет: температура пишется в журнал раз в минуту " +
                "с запуска MemGuard 0.8.0.", th.Muted));
        } else {
            // CPU peak colour comes from its severity against 85/95, floored at 0 so a missing
            // rating does not pick the "no data" colour.
            notes.Add(Tuple.Create(Double.IsNaN(h.CpuPeak)
                ? "Процессор: температура не читалась" : String.Format(Ru,
                "Процессор: пик {0:0} °C · {1} · в среднем {2:0} °C",
                h.CpuPeak, When(h, h.CpuPeakUtc), h.CpuAvg),
                Double.IsNaN(h.CpuPeak) ? th.Muted : SevColor(Math.Max(0, SystemMonitor.Severity(h.CpuPeak, 85, 95)))));
            notes.Add(Tuple.Create(Double.IsNaN(h.GpuPeak)
                ? "Видеокарта: в эти минуты не читалась (NVML опрашивается только при открытых «Показателях» или мини-окне)"
                : String.Format(Ru, "Видеокарта: пик {0:0} °C · {1}", h.GpuPeak, When(h, h.GpuPeakUtc)),
                Double.IsNaN(h.GpuPeak) ? th.Muted : SevColor(Math.Max(0, SystemMonitor.Severity(h.GpuPeak, 80, 90)))));
            notes.Add(Tuple.Create(String.Format(Ru,
                "Ограничение частоты: перегрев — {0} мин, питание (подтверждено зоной ACPI) — {1} мин",
                h.ThermalMinutes, h.PowerMinutes),
                h.ThermalMinutes > 0 ? th.WarnText : th.Text));
            notes.Add(Tuple.Create(h.PeakTop.Count > 0
                ? "В пик больше всех работали: " + String.Join(", ", h.PeakTop.Select(
                    t => String.Format(Ru, "{0} {1:0}%", t.Key, t.Value)).ToArray())
                : "Кто работал в пик — неизвестно (нужны два замера подряд).", th.Muted));
            // When the first sample is more than 5 minutes after the span's start, the true start
            // of the data is noted.
            if (h.FirstUtc > h.FromUtc.AddMinutes(5))
                notes.Add(Tuple.Create(String.Format(Ru,
                    "Данные с {0:dd.MM HH:mm}", h.FirstUtc.ToLocalTime()), th.Muted));
        }
        // Notes are measured before drawing so the card background can be filled at full height
        // first.
        List<int> nh = notes.Select(l => Wrapped2(g, l.Item1, fSmall, l.Item2, 0, 0, inner, false)).ToList();

        // Total height is the header, chart, axis labels, notes with D(4) gaps and a bottom
        // margin.
        int need = D(40) + chartH + D(22) + nh.Sum() + notes.Count * D(4) + D(12);
        var box = new Rectangle(x, y, w, need);
        using (GraphicsPath p = Round(box, D(8))) g.FillPath(BrushOf(th.Card), p);

        Text2(g, "История температур", fBold, th.Text, x + D(12), y + D(12));

        // Переключатель срока — справа в шапке, под стать переключателям логов/панорамы.
        string[] labels = HistoryStore.Labels;
        // Segment widths are the label widths plus D(16) padding; together they set where the
        // switch starts from the right edge.
        int period = TempPeriod, tw = 0;
        int[] tws = labels.Select(l => (int)Width2(g, l, fSmall) + D(16)).ToArray();
        foreach (int ww in tws) tw += ww;
        // The switch is right-aligned, D(10) from the card edge.
        int tx = x + w - tw - D(10), ty = y + D(8);
        using (GraphicsPath pill = Round(new Rectangle(tx - D(2), ty - D(2), tw + D(4), D(24)), D(7)))
            g.FillPath(BrushOf(th.Track), pill);
        // Each segment is highlighted when current or hovered and recorded in hits with its period
        // index.
        for (int i = 0; i < labels.Length; i++) {
            var rect = new Rectangle(tx, ty, tws[i], D(20));
            // The hover key must have the same "mon:tperiod:" form as the hit string added below.
            bool cur = i == period, hv = hover == "mon:tperiod:" + i;
            if (cur || hv) using (GraphicsPath p = Round(rect, D(6))) g.FillPath(BrushOf(cur ? th.Card : th.Hover), p);
            Text2(g, labels[i], cur ? SmallBold : fSmall, cur ? th.Text : th.Muted, rect.X + D(8), rect.Y + D(3));
            hits.Add(new KeyValuePair<Rectangle, string>(rect, "mon:tperiod:" + i));
            tx += rect.Width;
        }

        // The plot stops D(40) short of the inner right edge, leaving room for the 85°/95° labels.
        Rectangle plot = new Rectangle(x + D(12), y + D(40), w - D(52), chartH);
        // The y-axis covers only 30…100 °C, so the usual range gets the full height.
        const double lo = 30, hi = 100;               // °C — рабочая область, не весь 0…100
        // Values are clamped to the range before mapping: 65 °C lands halfway up ((65−30)/70 =
        // 0.5), and 20 °C sits on the baseline.
        Func<double, float> yOf = v => plot.Bottom - (float)(
            (Math.Max(lo, Math.Min(hi, v)) - lo) / (hi - lo) * plot.Height);
        using (var axis = new Pen(th.Line, Math.Max(1f, k)))
            g.DrawLine(axis, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
        // Dashed reference lines at 85 and 95 °C, in the warn and bad colours, with a label to the
        // right of the plot.
        foreach (double level in new[] { 85.0, 95.0 })        // реперы 85/95 — зоны шкалы
            using (var dash = new Pen(Color.FromArgb(150, level >= 95 ? Theme.Bad : Theme.Warn), Math.Max(1f, k))) {
                dash.DashStyle = DashStyle.Dash;
                g.DrawLine(dash, plot.Left, yOf(level), plot.Right, yOf(level));
                Text2(g, level.ToString("0", Ru) + "°", fSmall, th.Muted, plot.Right + D(6), yOf(level) - D(8));
            }

        // Lines, axis dates and the legend are drawn only when there are samples.
        if (h != null && h.Samples > 0) {
            var frame = new RectangleF(plot.Left, plot.Top, plot.Width, plot.Height);
            // NaN — разрыв линии: где датчик не читался, туда линию не соединяют.
            Func<double[], double[]> vis = v => v.Select(t => Double.IsNaN(t) ? Double.NaN
                : Math.Max(0, Math.Min(hi, t) - lo)).ToArray();
            // Values are shifted by lo and capped at hi, then drawn on 0…70, so 120 °C becomes 70
            // and reaches the top; the GPU line is drawn first so the CPU line lies above it.
            Spark.Draw(g, frame, vis(h.Gpu), 0, hi - lo, Theme.Ok, Math.Max(1.3f, 1.5f * k), false);
            Spark.Draw(g, frame, vis(h.Cpu), 0, hi - lo, th.Accent, Math.Max(1.5f, 1.6f * k), false);

            // Краткие даты — чтобы ось X не была немой: старт выборки и «сейчас».
            string left = h.Period < 2
                ? h.FromUtc.ToLocalTime().ToString("HH:mm", Ru)
                : h.FromUtc.ToLocalTime().ToString("dd.MM HH:mm", Ru);
            // Spans below index 2 label the start with time only; longer spans include the date.
            Text2(g, left, fSmall, th.Muted, plot.Left, plot.Bottom + D(4));
            Text2(g, "сейчас", fSmall, th.Muted, plot.Right - Width2(g, "сейчас", fSmall), plot.Bottom + D(4));
            // The legend starts D(16) after the start label, with a dot and a name for each line.
            float lx = plot.Left + Width2(g, left, fSmall) + D(16);
            g.FillEllipse(BrushOf(th.Accent), lx, plot.Bottom + D(8), D(7), D(7));
            Text2(g, "процессор", fSmall, th.Muted, lx + D(10), plot.Bottom + D(4));
            lx += D(10) + Width2(g, "процессор", fSmall) + D(12);
            g.FillEllipse(BrushOf(Theme.Ok), lx, plot.Bottom + D(8), D(7), D(7));
            Text2(g, "видеокарта", fSmall, th.Muted, lx + D(10), plot.Bottom + D(4));
        }

        // Notes begin below the axis labels and legend.
        int ty2 = plot.Bottom + D(24);
        for (int i = 0; i < notes.Count; i++) {
            Wrapped2(g, notes[i].Item1, fSmall, notes[i].Item2, x + D(12), ty2, inner, true);
            ty2 += nh[i] + D(4);
        }
        // Returns the y after the card plus the standard D(18) gap.
        return y + need + D(18);
    }

    /// <summary>
    /// Matches the axis: time only for periods below 2, day and month as well for longer spans.
    /// </summary>
    static string When(TempHistoryResult h, DateTime utc) {
        return h.Period < 2
            ? utc.ToLocalTime().ToString("в HH:mm", Ru)
            : utc.ToLocalTime().ToString("dd.MM в HH:mm", Ru);
    }

    /// <summary>
    /// Draws the whole section within area, offset by scrollY, and records hit rectangles and the
    /// content height for scrolling.
    /// </summary>
    public override void Render(Graphics g, Rectangle area) {
        // StaleOf and Worst compare against this value, so a key cannot turn stale halfway through
        // the frame.
        paintUtc = DateTime.UtcNow;                       // один «сейчас» на всю отрисовку: не расходится внутри кадра
        int pad = D(16), x = area.Left + pad, w = area.Width - 2 * pad;
        areaHeight = area.Height;
        // Content is laid out from the top padding and shifted up by the scroll offset.
        int y = area.Top + pad - scrollY;
        // Marks where this frame's hit rectangles begin, so only those are pruned at the end.
        int hitsBefore = hits.Count;
        // Clipping keeps scrolled content from being painted outside the section.
        g.SetClip(area);

        // Captured once so that a feed update during painting cannot mix two readings.
        MonitorReading m = data;
        int stale0 = 0, failed0 = 0; string why = "";
        // With no reading, worst is −1 and the badge shows a "reading…" placeholder.
        int worst = m == null ? -1 : Worst(m, out stale0, out failed0, out why);
        int toneOut = -1;
        string chip = m == null ? "замер…" : Chip(worst, stale0, failed0, out toneOut);
        // Tones map to colours as in the disk card: 2 bad, 1 warn, 0 OK, anything else muted.
        Color chipTone = toneOut >= 2 ? th.BadText : toneOut == 1 ? th.WarnText : toneOut == 0 ? th.OkText : th.Muted;
        y = Header(g, x, y, w, "Показатели ПК", chip, chipTone, why);

        // Until the first reading only a placeholder line is drawn, with no cards or history.
        if (m == null) {
            PaintedForm.DrawText(g, "Собираю первый замер…", fText, th.Muted, x, y);
            y += D(30);
        } else {
            // CPU load and CPU temperature have separate freshness keys, so one may be muted while
            // the other is not.
            double ageCpu = StaleOf(m, "cpu"), ageCpuTemp = StaleOf(m, "cputemp");
            // A NaN load shows "…" and an empty bar.
            string cpu = Double.IsNaN(m.CpuPct) ? "…" : m.CpuPct.ToString("0", Ru) + "%";
            Size cs = PaintedForm.Measure(g, cpu, fBig);
            Text2(g, cpu, fBig, Double.IsNaN(ageCpu) ? th.Text : th.Muted, x - D(2), y + D(3));
            // The name and temperature start right of the big percent figure, whatever its
            // measured width.
            int col = x + cs.Width + D(12);
            string cpuName = "процессор"
                + (m.CpuName.Length > 0 ? " · " + m.CpuName : "")
                + " · " + m.Threads + " потоков"
                + (Double.IsNaN(ageCpu) ? "" : " · " + Tiers.StaleLabel(ageCpu));
            Text2(g, Fit(g, cpuName, fBold, x + w - col, false), fBold,
                Double.IsNaN(ageCpu) ? th.Text : th.Muted, col, y + D(6));
            // A missing temperature shows the monitor's own explanation instead of a number.
            string temp = !Double.IsNaN(m.CpuTempC)
                ? String.Format(Ru, "температура {0:0} °C · датчик ACPI", m.CpuTempC)
                    + (Double.IsNaN(ageCpuTemp) ? "" : " · " + Tiers.StaleLabel(ageCpuTemp))
                : m.CpuTempNote;
            // Muted when the temperature is missing or stale; otherwise coloured by severity
            // against 85/95.
            Text2(g, Fit(g, temp, fSmall, x + w - col, false), fSmall,
                Double.IsNaN(m.CpuTempC) || !Double.IsNaN(ageCpuTemp)
                    ? th.Muted : SevColor(SystemMonitor.Severity(m.CpuTempC, 85, 95)), col, y + D(28));
            y += cs.Height + D(10);
            FillBar(g, new Rectangle(x, y, w, D(10)),
                Double.IsNaN(m.CpuPct) ? 0 : m.CpuPct / 100.0,
                Double.IsNaN(ageCpu) ? th.Accent : th.Muted);
            y += D(10) + D(12);

            // История нагрузки процессора — та же форма, что у карточки «Память».
            y = SparkRow(g, host.Feed.Sparks.Cpu, x, y, w, 100, null) + D(14);

            // The cards are rebuilt on every paint from the current reading, so no card state is
            // kept between frames.
            List<Card> cards = BuildCards(m);
            // Two columns are used only when the width is at least D(640); otherwise each card
            // takes the full width.
            bool two = w >= D(640);
            int gap = D(14), half = two ? (w - gap) / 2 : w;
            int[] colY = { y, y };
            foreach (Card c in cards) {
                // Each card goes to the column whose bottom is higher, with ties going to the
                // left: if the left ends at 400 and the right at 380, the next card goes right.
                int col2 = two && colY[1] < colY[0] ? 1 : 0;
                colY[col2] = DrawCard(g, c, x + col2 * (half + gap), colY[col2], half);
            }
            // The history card spans both columns and starts below the taller one.
            y = Math.Max(colY[0], colY[1]);
            y = DrawTemps(g, x, y, w);
        }

        // y is already shifted by −scrollY, so the offset is added back: with top 0, pad 16,
        // scroll 100 and a final y of 900, the content height is 1016.
        contentHeight = y + scrollY + pad - area.Top;
        // The clip is removed so the scroll thumb is drawn without it.
        g.ResetClip();
        // Walks backwards so RemoveAt does not shift indexes still to be visited; only this
        // frame's entries are checked.
        for (int i = hits.Count - 1; i >= hitsBefore; i--) {
            Rectangle r = hits[i].Key;
            // Hit rectangles scrolled fully outside the area are dropped, so hidden switches
            // cannot be clicked.
            if (r.Bottom <= area.Top || r.Top >= area.Bottom) hits.RemoveAt(i);
        }
        ScrollThumb(g, area, contentHeight, scrollY);
    }

    /// <summary>
    /// Приготовить <c>Render</c> к беззвучному прогону: два замера подряд — с ними
    /// появляются проценты, — история температур выбранного срока и, по желанию,
    /// искусственно состарённый замер.
    /// </summary>
    public void PrepareRender(bool staleDemo) { PrepareRender(staleDemo, 0); }

    /// <param name="sampleSeconds">Сколько секунд накапливать ярусы графиков:
    /// <c>0</c> — только два замера подряд; иначе — ещё по замеру раз в две секунды.
    /// </param>
    public void PrepareRender(bool staleDemo, int sampleSeconds) {
        // Non-forced history reloads are skipped from now on, so the history loaded below stays
        // while the offscreen render runs.
        renderMode = true;
        active = true;
        // A separate monitor is opened and disposed here; the shared feed's own polling is not
        // used for this data.
        using (var mon = new SystemMonitor()) {
            mon.Open();
            // Waits a second so that the next read has a previous sample to compare with, as the
            // summary above requires.
            Thread.Sleep(1000);
            // Each reading is also fed into the shared graph tiers, so the graph rows have points
            // to draw.
            data = mon.Read(true);                         // второй замер заполнит диски и сеть
            host.Feed.Sparks.Feed(data);
            // One extra reading every 2 s: sampleSeconds 6 gives reads at s = 0, 2 and 4, about 6
            // s in total; 0 gives none.
            for (int s = 0; s < sampleSeconds; s += 2) {   // и свои ярусы — как при живом опросе
                Thread.Sleep(2000);
                data = mon.Read(false);
                host.Feed.Sparks.Feed(data);
            }
        }
        // Loaded directly, without the try in LoadTemps, so a failure here reaches the caller.
        temps = TempHistoryStore.Load(cfg.Abs(cfg.LogDir), TempPeriod, DateTime.UtcNow,
                                      TempHistoryStore.Buckets[TempPeriod]);
        // The demo backdates the freshness record by 40 s so that Render shows the muted values
        // and stale notes.
        if (staleDemo) {
            data.Fresh.Resume(DateTime.UtcNow.AddSeconds(-40));
            // Only keys the reading already knows are backdated: 10.0 for platform, GPU processes
            // and disk space, 2.0 for the rest.
            foreach (string k in new[] { "cpu", "mem", "net", "cputemp", "platform", "gpuproc", "diskspace" })
                if (data.Fresh.Known(k)) data.Fresh.Ok(k, k == "platform" || k == "gpuproc" || k == "diskspace" ? 10.0 : 2.0, DateTime.UtcNow.AddSeconds(-40));
        }
    }
}

}
