namespace CynoRen.MemGuard;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Нет данных и нет прав — разные исходы, разные подписи.</summary>
internal sealed class PcField
{
  public string Label = "", Value = "", Note = "";
  public PcOutcome Outcome;
  public bool AdminOnly;
  /// <summary>Точный текст для буфера; null — значение без подписи исхода.</summary>
  public string? Copy;
  /// <summary>Пришло из Windows (WMI/реестра). Зашитые у MemGuard исходы — нет:
  /// «Windows не сообщает» о том, что сообщено нам же, — ложь.</summary>
  public bool FromWindows;

  /// <summary>
  /// These are compared after Trim and ToLowerInvariant, so every entry must stay lowercase or it
  /// will never match.
  /// </summary>
  static readonly string[] Placeholders = {
    "to be filled by o.e.m.", "system product name", "system manufacturer", "default string",
    "not applicable", "o.e.m.", "none", "undefined",
  };

  /// <summary>
  /// Blank and placeholder values both become NotProvided with an empty Value, so only real text
  /// ever reaches the display.
  /// </summary>
  public static PcField Of(string label, string value) => string.IsNullOrWhiteSpace(value) ||
      Placeholders.Contains(value.Trim().ToLowerInvariant())
      ? new() { Label = label, Outcome = PcOutcome.NotProvided }
      : new() { Label = label, Value = value.Trim() };

  /// <summary>Значение из Windows: плейсхолдер OEM — тоже «не сообщает», иначе поддельное SKU.</summary>
  public static PcField Win(string label, string value)
  {
    // Only the FromWindows flag differs from Of; PcText.Outcome reads it to choose between
    // "Windows does not report it" and "no data from the manufacturer".
    var f = Of(label, value);
    f.FromWindows = true;
    return f;
  }

  /// <summary>Исход без значения — источник есть, но не дал; зашитое, не из Windows.</summary>
  public static PcField Not(string label, PcOutcome o) => new() { Label = label, Outcome = o };

  public static PcField Admin(string label) => new()
  {
    Label = label, Outcome = PcOutcome.Denied, AdminOnly = true,
  };
}

internal sealed class PcGroup
{
  public string Id = "", Title = "";
  public readonly List<PcField> Fields = new();
  public PcGroupState State;
  public string? CopySummary;

  public PcGroup Add(PcField f) { Fields.Add(f); return this; }
  public PcGroup AddAll(IEnumerable<PcField> f) { Fields.AddRange(f); return this; }
}

/// <summary>Порядок групп и их названия.</summary>
internal static class PcGroups
{
  public static readonly string[] Ids =
  {
    "computer", "cpu", "memory", "board", "gpu", "display", "disk", "net",
    "devices", "system", "protection",
  };

  public static string Title(string id) => id switch
  {
    "computer" => UiText.T("Компьютер", "Computer"),
    "cpu" => UiText.T("Процессор", "Processor"),
    "memory" => UiText.T("Память", "Memory"),
    "board" => UiText.T("Плата и прошивка", "Motherboard and firmware"),
    "gpu" => UiText.T("Видеокарты", "Graphics"),
    "display" => UiText.T("Экраны", "Displays"),
    "disk" => UiText.T("Диски", "Drives"),
    "net" => UiText.T("Сеть", "Network"),
    "devices" => UiText.T("Звук, USB и подключённые устройства", "Sound, USB and connected devices"),
    "system" => UiText.T("Система", "System"),
    "protection" => UiText.T("Защита", "Protection"),
    _ => id,
  };
}

internal static class PcText
{
  const string NewLine = "\r\n";

  public static string Outcome(PcField f) => f.Outcome switch
  {
    PcOutcome.NotProvided => f.FromWindows
      ? UiText.T("Windows не сообщает", "Windows does not report it")
      : UiText.T("нет данных у производителя", "no data from the manufacturer"),
    PcOutcome.NoDevice => UiText.T("такого устройства нет", "no such device"),
    PcOutcome.Denied => f.AdminOnly
      ? UiText.T("Windows не дала прочитать — нужны права администратора",
        "Windows did not allow reading it — administrator rights are needed")
      : UiText.T("Windows не дала прочитать", "Windows did not allow reading it"),
    PcOutcome.Failed => UiText.T("не удалось прочитать", "could not be read"),
    _ => f.Value + (f.Note.Length > 0 ? " · " + f.Note : ""),
  };

  public static string Line(PcField f) => f.Label + ": " + Outcome(f);

  /// <summary>Состояние пустой группы — по тому, что с ней случилось на самом деле.</summary>
  public static string GroupStatus(PcGroup g) => g.State switch
  {
    PcGroupState.Collecting => UiText.T("Собираем данные…", "Collecting data…"),
    PcGroupState.TimedOut => UiText.T("Не удалось прочитать вовремя — нажмите «Обновить»",
      "Could not be read in time — press «Refresh»"),
    PcGroupState.Failed => UiText.T("Не удалось прочитать — нажмите «Обновить»",
      "Could not be read — press «Refresh»"),
    PcGroupState.Stuck => UiText.T("Windows не отвечает — попробуйте после перезагрузки компьютера",
      "Windows is not responding — try again after restarting the computer"),
    _ when g.Fields.Count == 0 => UiText.T("такого устройства нет", "no such device"),
    _ => "",
  };

  /// <summary>Подсказка про права — одна строка на группу, не в каждом поле:
  /// одна и та же строка пять раз рядом — это визуальный шум.</summary>
  public static string AdminHint(PcGroup g) => g.Fields.Any(f => f.Outcome == PcOutcome.Denied && f.AdminOnly)
    ? UiText.T("Ничего делать не нужно: MemGuard прав администратора не просит",
      "Nothing to do: MemGuard does not ask for administrator rights")
    : "";

  /// <summary>Поиск по паспорту: по подписи поля и по тексту его значения или исхода.</summary>
  public static bool Matches(PcField f, string query) => string.IsNullOrWhiteSpace(query)
    || f.Label.IndexOf(query.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0
    || Outcome(f).IndexOf(query.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0;

  /// <summary>Текст для буфера: группы по порядку, поле — строкой.</summary>
  public static string Copy(IList<PcGroup> groups, string version)
  {
    var s = new StringBuilder();
    s.Append("MemGuard ").Append(version).Append(" — ").Append(UiText.T("характеристики ПК", "PC specifications"))
      .Append(NewLine);
    foreach (var g in groups)
    {
      s.Append(NewLine).Append('[').Append(g.Title).Append("]").Append(NewLine);
      // Any group that is not Done copies only its status text and skips its fields, so partial
      // results of a group still being collected or timed out never reach the clipboard.
      if (g.State != PcGroupState.Done) s.Append(GroupStatus(g)).Append(NewLine);
      else if (g.CopySummary != null) s.Append(g.CopySummary).Append(NewLine);
      else if (g.Fields.Count == 0) s.Append(GroupStatus(g)).Append(NewLine);
      else
        foreach (var f in g.Fields)
        {
          // An empty Copy leaves the line out of the buffer entirely, while null falls back to
          // Line(f). Empty and null are therefore distinct rules and must not be merged.
          if (f.Copy == "") continue;   // сознательно вне буфера
          s.Append(f.Copy is { } scrubbed ? f.Label + ": " + scrubbed : Line(f)).Append(NewLine);
        }
    }

    return s.ToString();
  }

  /// <summary>Секция «Охлаждение» для буфера и файла; пусто, если плитка скрыта.
  /// Замороженная плитка показывает время своего снимка.</summary>
  public static string CoolingSection(CoolingView? view, DateTime nowUtc)
  {
    if (view == null || !view.Visible) return "";
    // A frozen tile uses its own snapshot time so that ages computed in CoolingText match what the
    // tile shows. A DateTime.MinValue snapshot is treated as having no time and falls back to now.
    var tnow = view.Frozen && view.AtUtc != DateTime.MinValue ? view.AtUtc : nowUtc;
    return NewLine + "[" + UiText.T("Охлаждение", "Cooling") + "]" + NewLine
      + string.Join(NewLine, CoolingText.Lines(view, tnow).ToArray()) + NewLine;
  }

  /// <summary>Текст наружу: строки с приватными сведениями выпадают, и в конце
  /// об этом сказано.</summary>
  public static string SafeCopy(string text, string userName)
  {
    // Splitting on NewLine alone assumes the text was built with "\r\n", as Copy and
    // CoolingSection do. A bare "\n" would keep several lines together, and one private detail
    // would then drop all of them.
    var lines = text.Split(new[] { NewLine }, StringSplitOptions.None);
    var kept = lines.Where(l => PrivacyProblems(l, userName, null).Count == 0).ToList();
    // The notice is added only when at least one line was removed, and it is added once no matter
    // how many lines were dropped.
    if (kept.Count < lines.Length)
      kept.Add(UiText.T("Часть сведений скрыта для приватности.", "Some details are hidden for privacy."));
    return string.Join(NewLine, kept.ToArray());
  }

  /// <summary>Имя файла для сохранения: короткое, с датой.</summary>
  public static string SaveName(DateTime local) => UiText.T("MemGuard — характеристики ПК — ", "MemGuard — PC specs — ") +
    local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".txt";

  /// <summary>Что в тексте нельзя наружу: серийные номера, MAC, IP-адреса, SSID.
  /// Имя учётки не ловит ни одна шаблонная подстрока — ищется дословно.</summary>
  static readonly Regex Mac = new(@"\b([0-9A-Fa-f]{2}[:-]){5}[0-9A-Fa-f]{2}\b");

  // Границы обязательны: без них правило ищет адреса и внутри серийников и MAC.
  static readonly Regex Ipv4 = new(
    @"(?<![\d.])(25[0-5]|2[0-4]\d|1?\d?\d)(\.(25[0-5]|2[0-4]\d|1?\d?\d)){3}(?![\d.])");

  /// <summary>
  /// This pattern also matches any run of three or more colon-separated hex groups, such as
  /// "12:30:45". Such lines count as IPv6 and are dropped.
  /// </summary>
  static readonly Regex Ipv6 = new(
    @"\b[0-9A-Fa-f]{1,4}(:[0-9A-Fa-f]{0,4}){2,7}\b");

  /// <summary>
  /// The word boundary comes only before the prefix, so "Serial", "SerialNumber" and "серийный" all
  /// match. Any line whose label names a serial is therefore removed, whatever its value.
  /// </summary>
  static readonly Regex Serial = new(@"(?i)\b(serial|s/n|серийн)");

  public static List<string> PrivacyProblems(string text, string userName,
    IEnumerable<string>? forbidden)
  {
    var bad = new List<string>();
    // Every rule is checked and each match adds its own tag, so a single line can report several
    // problems. SafeCopy only looks at whether the list is non-empty.
    if (Serial.IsMatch(text)) bad.Add("serial");
    if (Mac.IsMatch(text)) bad.Add("mac");
    if (Ipv4.IsMatch(text)) bad.Add("ipv4");
    if (Ipv6.IsMatch(text)) bad.Add("ipv6");
    if (Regex.IsMatch(text, @"(?i)\b(ssid|bssid)\b")) bad.Add("ssid");
    // Names shorter than three characters are skipped, because a one- or two-letter match would
    // drop ordinary lines throughout the text.
    if (!string.IsNullOrEmpty(userName) && userName.Length >= 3 &&
        text.IndexOf(userName, StringComparison.OrdinalIgnoreCase) >= 0)
      bad.Add("user");
    if (forbidden != null)
      foreach (var f in forbidden)
        if (!string.IsNullOrEmpty(f) &&
            text.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)
          bad.Add("forbidden");
    return bad;
  }

  /// <summary>Ёмкость памяти в гигабайтах: до 100 — с одним знаком после запятой,
  /// больше — целым числом.</summary>
  public static string Gb(double bytes)
  {
    // 1 << 30 is 2^30, so capacities are binary gigabytes: 17179869184 bytes gives "16 GB", and
    // 8589934592 bytes gives "8 GB". From 100 GB upward the fraction is dropped, so 137438953472
    // bytes prints "128 GB".
    var gb = bytes / (1 << 30);
    return gb.ToString(bytes >= (1 << 30) * 100.0 ? "0" : "0.#", CultureInfo.CurrentCulture)
      + UiText.T(" ГБ", " GB");
  }

  public static string Size(double bytes)
  {
    // Drive sizes use decimal units, unlike Gb: 512110190592 bytes is below 1 TB and prints "512
    // GB", while 2000398934016 bytes prints "2 TB".
    var tb = bytes / 1_000_000_000_000.0;
    return tb >= 1
      ? tb.ToString("0.#", CultureInfo.CurrentCulture) + UiText.T(" ТБ", " TB")
      : (bytes / 1_000_000_000.0).ToString("0", CultureInfo.CurrentCulture) + UiText.T(" ГБ", " GB");
  }

  /// <summary>Типы памяти SMBIOS семейства LPDDR: LPDDR, LPDDR2, LPDDR3, LPDDR4, LPDDR5.</summary>
  static readonly int[] LpTypes = { 27, 28, 29, 30, 35 };

  /// <summary>Память распаяна на плате: все модули LPDDR либо тип не назван,
  /// а форм-фактор и расположение указывают на каналы, а не на слоты DIMM.</summary>
  public static bool Soldered(IList<PcMemModule> m) =>
    m.Count > 0 && (
    // Все модули — LPDDR-тип.
    m.All(x => LpTypes.Contains(x.Type)) ||
    // Есть модуль обычного типа — память съёмная.
    !m.Any(x => x.Type > 2 && !LpTypes.Contains(x.Type)) &&
    (m.All(x => x.FormFactor == 0 || x.FormFactor == 12) &&
    // Тип не назван: решает расположение — контроллер или канал, но не DIMM.
    m.All(x => x.Locator.IndexOf("DIMM", StringComparison.OrdinalIgnoreCase) < 0 &&
               (x.Locator.IndexOf("Controller", StringComparison.OrdinalIgnoreCase) >= 0 ||
                x.Locator.IndexOf("Channel", StringComparison.OrdinalIgnoreCase) >= 0))));

  public static void Memory(PcGroup g, ulong installedKb, double visibleBytes,
    IList<PcMemModule> modules, int slots, bool slotsKnown)
  {
    g.Add(installedKb > 0 ? PcField.Of(UiText.T("Установлено", "Installed"), Gb(installedKb * 1024.0)) :
      PcField.Not(UiText.T("Установлено", "Installed"), PcOutcome.NotProvided));
    g.Add(visibleBytes > 0 ? PcField.Of(UiText.T("Доступно Windows", "Usable by Windows"), Gb(visibleBytes)) :
      PcField.Not(UiText.T("Доступно Windows", "Usable by Windows"), PcOutcome.NotProvided));
    // An empty module list gives false from Soldered, so the slot line can still depend on
    // slotsKnown.
    var solder = Soldered(modules);
    // Распаянная память с одинаковым объёмом на каждой части — это каналы, не модули.
    if (modules.Count > 0 && solder && modules.Select(x => x.Bytes).Distinct().Count() == 1)
      g.Add(PcField.Of(UiText.T("Модули", "Modules"),
        modules.Count.ToString(CultureInfo.CurrentCulture) + " × " + Gb(modules[0].Bytes) + " " +
          UiText.T("(каналы)", "(channels)")));
    var i = 0;
    foreach (var m in modules)
    {
      i++;
      var bits = new List<string> { Gb(m.Bytes) };
      // Рабочая скорость может отличаться от паспортной — тогда показываются обе.
      if (m.Speed > 0 && m.Configured > 0 && m.Configured != m.Speed)
        bits.Add(UiText.T("скорость по паспорту ", "rated speed ") +
          m.Speed.ToString(CultureInfo.CurrentCulture) + UiText.T(", сейчас ", ", now ") +
          m.Configured.ToString(CultureInfo.CurrentCulture) + UiText.T(" МТ/с", " MT/s"));
      else if (m.Speed > 0 || m.Configured > 0)
        bits.Add(UiText.T("скорость ", "speed ") + Math.Max(m.Speed, m.Configured).ToString(CultureInfo.CurrentCulture) + UiText.T(" МТ/с", " MT/s"));
      if (m.Maker.Length > 0) bits.Add(m.Maker);
      // When a module has no locator, its 1-based position in the list is used, so the labels stay
      // distinct.
      var loc = m.Locator.Length > 0 ? m.Locator : i.ToString(CultureInfo.CurrentCulture);
      g.Add(PcField.Of((solder ? UiText.T("Канал ", "Channel ") : UiText.T("Модуль ", "Module ")) + loc, string.Join(" · ", bits)));
    }

    if (modules.Count == 0) g.Add(PcField.Not(UiText.T("Модули", "Modules"), PcOutcome.NotProvided));
    var slotLabel = UiText.T("Слоты (всего / свободно)", "Slots (total / free)");
    // Slots are not reported for soldered memory, even if a count is known. Free slots are clamped
    // at 0 when more modules are listed than slots.
    if (solder || !slotsKnown || slots <= 0) g.Add(PcField.Not(slotLabel, PcOutcome.NotProvided));
    else g.Add(PcField.Of(slotLabel,
      slots.ToString(CultureInfo.CurrentCulture) + " / " +
      Math.Max(0, slots - modules.Count).ToString(CultureInfo.CurrentCulture)));
  }

  public static PcField BaseClock(int mhz)
  {
    var label = UiText.T("Частота", "Clock speed");
    if (mhz <= 0) return PcField.Not(label, PcOutcome.NotProvided);
    // For example, 2400 MHz prints "2.4 GHz (base)" and 3150 MHz prints "3.15 GHz".
    var f = PcField.Of(label, (mhz / 1000.0).ToString("0.0#", CultureInfo.CurrentCulture) +
                              UiText.T(" ГГц (базовая)", " GHz (base)"));
    f.Note = UiText.T("турбо — нет данных у производителя", "boost — no data from the manufacturer");
    return f;
  }

  /// <summary>Тип корпуса → «ноутбук», «планшет», «настольный», «моноблок» или «сервер»
  /// (SMBIOS Chassis Types); неизвестный — null.</summary>
  public static string? Chassis(int[] types)
  {
    if (types == null || types.Length == 0) return null;
    // The first type that matches a known category wins, so the order of the array decides the
    // result when a machine reports several types.
    foreach (var t in types)
    {
      if (t is 8 or 9 or 10 or 14 or 31 or 32) return UiText.T("ноутбук", "laptop");
      if (t == 30) return UiText.T("планшет", "tablet");
      if (t is 3 or 4 or 5 or 6 or 7 or 15 or 16 or 35 or 36) return UiText.T("настольный", "desktop");
      if (t == 13) return UiText.T("моноблок", "all-in-one");
      if (t is 17 or 23 or 28) return UiText.T("сервер", "server");
    }

    return null;
  }

  public static string? Bus(int bus) => bus switch
  {
    17 => "NVMe", 11 => "SATA", 7 => "USB", 3 => "ATA", 8 => "RAID",
    12 => "SD", 13 => "MMC", 10 => "SAS", 6 => "Fibre Channel",
    9 => "iSCSI", 14 or 15 => UiText.T("виртуальный", "virtual"), 16 => UiText.T("пространство хранения", "Storage Spaces"),
    18 => "SCM", 19 => "UFS", _ => null,
  };

  public static string? Media(int media) => media switch
  {
    4 => "SSD", 5 => "SCM", 3 => "HDD", _ => null,
  };

  public static string? Health(int h) => h switch
  {
    0 => UiText.T("исправен", "healthy"), 1 => UiText.T("есть предупреждение", "warning"), 2 => UiText.T("неисправен", "unhealthy"), _ => null,
  };

  /// <summary>Стандарт Wi-Fi по типу PHY.</summary>
  public static string? WifiStandard(int phy) => phy switch
  {
    4 => "802.11a", 5 => "802.11b", 6 => "802.11g", 7 => "Wi-Fi 4 (802.11n)",
    8 => "Wi-Fi 5 (802.11ac)", 9 => "802.11ad", 10 => "Wi-Fi 6 (802.11ax)",
    11 => "Wi-Fi 7 (802.11be)", _ => null,
  };

  /// <summary>Диапазон по номеру канала; для 802.11ax/be не определяется.</summary>
  public static string? WifiBand(int channel, int phy)
  {
    // On 802.11ax and 802.11be a channel number alone does not identify the band, so no band is
    // shown rather than a guess.
    if (phy is 10 or 11) return null;   // в AX/BE канал перекрывает диапазоны
    if (channel is >= 1 and <= 14) return UiText.T("2,4 ГГц", "2.4 GHz");
    if (channel is >= 32 and <= 177) return UiText.T("5 ГГц", "5 GHz");
    return null;
  }

  /// <summary>Состояние HDR по битовым флагам; 0 — не поддерживается.</summary>
  public static int Hdr(uint value) =>
    (value & 0b1) == 0 ? 0 :
    (value & 0b10) == 0 || (value & 0b100) != 0 ? 1 : 2;

  /// <summary>Защитник Windows: включён, выключен или работает не основным
  /// (пассивный режим, EDR).</summary>
  public static string? Defender(bool? enabled, string? mode)
  {
    var m = (mode ?? "").ToLowerInvariant();
    // Passive or EDR mode takes precedence over the enabled flag, because Defender can report
    // itself as enabled while another antivirus does the main work.
    if (m.Contains("passive") || m.Contains("edr"))
      return UiText.T("не основной — работает другой антивирус", "not the main one — another antivirus is running");
    // A null enabled value with no mode gives null, so the caller decides how to show the missing
    // value.
    return enabled is { } e ? e ? UiText.T("включён", "on") : UiText.T("выключен", "off") : null;
  }

  /// <summary>Скорость текущего подключения в Мбит/с или Гбит/с.</summary>
  public static string? Speed(ulong bitsPerSecond)
  {
    if (bitsPerSecond == 0) return null;
    var mbit = bitsPerSecond / 1_000_000.0;
    // For example, 866700000 bit/s prints "867 Mbit/s" and 2500000000 bit/s prints "2.5 Gbit/s".
    return mbit >= 1000
      ? (mbit / 1000).ToString("0.#", CultureInfo.CurrentCulture) + UiText.T(" Гбит/с", " Gbit/s")
      : mbit.ToString("0", CultureInfo.CurrentCulture) + UiText.T(" Мбит/с", " Mbit/s");
  }

  public static string Date(DateTime d) => d.ToString("d", CultureInfo.CurrentCulture);

  /// <summary>С какого момента Windows включена.</summary>
  public static string Uptime(TimeSpan t)
  {
    // Past one day, minutes are dropped: 1 day 5 hours 40 minutes prints "1 d 5 h".
    if (t.TotalDays >= 1) return ((int)t.TotalDays).ToString(CultureInfo.CurrentCulture) +
      UiText.T(" д ", " d ") + t.Hours.ToString(CultureInfo.CurrentCulture) + UiText.T(" ч", " h");
    return t.Hours.ToString(CultureInfo.CurrentCulture) + UiText.T(" ч ", " h ") + t.Minutes.ToString(CultureInfo.CurrentCulture) +
      UiText.T(" мин", " min");
  }
}

/// <summary>Безопасная запись файла: временный в той же папке и замена только после успешного
/// сохранения оставляют предыдущий паспорт целым при ошибке.</summary>
internal static class PcFile
{
  /// <summary>null — записано; иначе причина ошибки человеческими словами.</summary>
  public static string? Write(string path, string text)
  {
    var tmp = TempPath(path);
    try
    {
      // UTF8Encoding(true) writes a byte order mark so that editors detect UTF-8 and display the
      // Cyrillic text correctly.
      File.WriteAllText(tmp, text, new UTF8Encoding(true));
      // File.Replace подменяет файл целиком, без резервной копии. Без этого ошибка
      // посреди записи портит прежний паспорт.
      if (File.Exists(path))
        File.Replace(tmp, path, null);
      else
      {
        // File.Move fails when the target exists. That only happens if another process created the
        // file after the Exists check.
        try { File.Move(tmp, path); }
        // Файл появился между проверкой и переносом — тогда он заменяется.
        catch (IOException) when (File.Exists(path)) { File.Replace(tmp, path, null); }
      }
      return null;
    }
    catch (Exception e)
    {
      // Временный файл не остаётся в папке.
      try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
      return Reason(e, path);
    }
  }

  /// <summary>Имя рядом, а не в TEMP: перенос между томами File.Replace запрещает.</summary>
  internal static string TempPath(string path)
  {
    var dir = Path.GetDirectoryName(path) ?? "";
    // Six hex characters of a new Guid make collisions with other temporary files in the same
    // folder unlikely. The "~mg" prefix marks the file as belonging to MemGuard.
    return Path.Combine(dir, "~mg" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".tmp");
  }

  /// <summary>
  /// With no path known, an access error is always reported as a folder problem.
  /// </summary>
  public static string Reason(Exception e) => Reason(e, null);

  /// <summary>Причина ошибки записи в человеческих словах.</summary>
  public static string Reason(Exception e, string? path) => e switch
  {
    System.IO.PathTooLongException =>
      UiText.T("слишком длинный путь — выберите папку ближе к диску", "the path is too long — choose a folder closer to the drive root"),
    // Отказ из-за файла только для чтения отличается от отказа в доступе к папке.
    UnauthorizedAccessException or SecurityException =>
      ReadOnlyFile(path)
        ? UiText.T("этот файл только для чтения — выберите другое имя", "this file is read-only — choose another name")
        : UiText.T("нет доступа к этой папке — выберите другую", "no access to this folder — choose another one"),
    DirectoryNotFoundException => UiText.T("папка не найдена", "the folder was not found"),
    // Остальное — по коду HRESULT: нехватка места и занятый файл.
    _ => Marshal.GetHRForException(e) switch
    {
      -2147024784 or -2147024857 or -2147023601 =>
        UiText.T("на диске не хватает места", "there is not enough space on the drive"),
      -2147024864 or -2147024863 or -2147023721 or -2147023720 or -2147023719 =>
        UiText.T("файл занят другой программой — закройте его и попробуйте ещё раз", "the file is in use by another app — close it and try again"),
      _ => UiText.T("Windows не дала записать файл", "Windows did not allow writing the file"),
    },
  };

  static bool ReadOnlyFile(string? path)
  {
    try
    {
      // Any error while checking, such as the file being missing or access being denied, counts as
      // "not read-only", and the message falls back to the folder-access wording.
      return path != null && File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
    }
    catch (Exception)
    {
      return false;
    }
  }
}

internal sealed class PcMemModule
{
  public double Bytes;
  public int Speed;
  public int Configured;
  public int FormFactor;
  public int Type;
  public string Maker = "";
  public string Locator = "";
}
