using System;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace CynoRen.MemGuard
{
    // Элемент автозагрузки: запись Run, папка автозагрузки, задача
    // планировщика или служба.
    internal sealed class StartupItem
    {
        public StartupSource Source;
        public string Name = "";
        public string Display = "";
        public string Publisher = "";
        public string Path = "";
        public StartupState State;
        // Для выключенных: время выключения из значения StartupApproved
        // (FILETIME с пятого байта, см. StartupApproved.Parse); иначе null.
        public Nullable<DateTime> OffSince;

        // Только для служб: был ли запуск отложенным, чтобы при включении
        // вернуть отложенный запуск, а не обычный автоматический.
        public bool Delayed;

        // Причина защиты; непустая — элемент не переключается ни в одну сторону.
        public string Protect = "";
        /// <summary>
        /// Any non-empty reason blocks the item in both directions.
        /// </summary>
        public bool Protected { get { return Protect.Length > 0; } }

        // Планировщик уже отказал в доступе к этой задаче.
        public bool TaskDenied;
        // Незащищённый элемент с известным состоянием из пользовательского Run,
        // пользовательской папки автозагрузки или задача, в доступе к которой
        // не отказано.
        public bool UserCanChange
        {
            get
            {
                // An Unknown state is never toggled, because its value cannot be written back in a
                // form that is understood.
                if (Protected || State == StartupState.Unknown) return false;
                if (Source == StartupSource.UserRun
                    || Source == StartupSource.UserFolder) return true;
                // Machine-level Run entries and machine folders return false here, as do services;
                // For can still build commands for them.
                return Source == StartupSource.Task && !TaskDenied;
            }
        }

        // Ключ элемента при перестройке списка: одно имя может встречаться
        // в разных источниках.
        public string Key { get { return Source.ToString() + "|" + Name; } }
    }

    // Итог попытки переключения: состояние до и после и записанные значения.
    internal sealed class StartupResult
    {
        public StartupOutcome Outcome;
        public StartupState Before = StartupState.Unknown;
        public StartupState After = StartupState.Unknown;
        public string Why = "";
        public string OldHex = "", NewHex = "";
    }

    // Значение StartupApproved: первый байт 02/06 — включено, 03/07 — выключено;
    // у выключенного с пятого байта записано время выключения в FILETIME.
    internal static class StartupApproved
    {
        // Отсутствие значения — включено; непонятное значение — Unknown,
        // такое не трогают.
        public static StartupState Parse(byte[] value, out Nullable<DateTime> offSince)
        {
            offSince = null;
            // A missing value means on; an empty array means Unknown.
            if (value == null) return StartupState.On;
            if (value.Length < 1) return StartupState.Unknown;
            byte code = value[0];
            if (code == 0x02 || code == 0x06) return StartupState.On;
            if (code == 0x03 || code == 0x07)
            {
                // Время выключения берётся, только если оно правдоподобно.
                if (value.Length >= 12)
                {
                    long ft = BitConverter.ToInt64(value, 4);
                    // Positive values below the FILETIME of DateTime.MaxValue are accepted; the
                    // catch covers a conversion that still throws.
                    if (ft > 0 && ft < DateTime.MaxValue.ToFileTimeUtc())
                        try { offSince = DateTime.FromFileTimeUtc(ft).ToLocalTime(); }
                        catch (ArgumentOutOfRangeException) { }
                }
                return StartupState.Off;
            }
            return StartupState.Unknown;
        }

        public static byte[] Build(bool on, DateTime utcNow)
        {
            var v = new byte[12];
            // The enabled value is 02 followed by 11 zero bytes, with no time written.
            if (on) { v[0] = 0x02; return v; }
            v[0] = 0x03;
            // Bytes 4 to 11 hold the UTC FILETIME in little-endian order; Parse reads them back as
            // the time switched off.
            Array.Copy(BitConverter.GetBytes(utcNow.ToFileTimeUtc()), 0, v, 4, 8);
            return v;
        }

        public static string Hex(byte[] v)
        {
            if (v == null) return "";
            var b = new StringBuilder(v.Length * 2);
            foreach (byte x in v) b.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return b.ToString();
        }
    }

    // Команда PowerShell для переключения элемента. Имя приходит из мест, куда
    // может писать любая программа, поэтому оно всегда в одинарных кавычках,
    // а подозрительные имена отклоняются.
    internal static class StartupCommand
    {
        // Потолок длины имени.
        public const int MaxName = 260;

        // Пустое или слишком длинное имя, управляющие символы и типографские
        // одинарные кавычки, которые PowerShell считает кавычками.
        public static bool Unusual(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > MaxName) return true;
            foreach (char c in s)
                if (c <' ' || c == 127 || (c >= 128 && c <= 159)
                    || c == '\u2028' || c == '\u2029' || (c >= 0x2018 && c <= 0x201B))
                    return true;
            return false;
        }

        public static string Quote(string s)
        {
            // Inside PowerShell single quotes the only escape is a doubled quote, so 'a''b' stands
            // for a'b.
            return "'" + s.Replace("'", "''") + "'";
        }

        // Раздел StartupApproved для записей уровня машины; для остальных источников — null.
        private static string ApprovedKey(StartupSource src)
        {
            string a = ApprovedRoot;
            switch (src)
            {
                case StartupSource.MachineRun: return a + "Run";
                case StartupSource.MachineRun32: return a + "Run32";
                case StartupSource.MachineFolder: return a + "StartupFolder";
                default: return null;
            }
        }

        public static string For(StartupItem it, bool on)
        {
            return For(it, on, DateTime.UtcNow);
        }

        public static string For(StartupItem it, bool on, DateTime utcNow)
        {
            // Every command starts with this check, so a null item or an unusual name never
            // becomes a command.
            if (it == null || Unusual(it.Name)) return null;
            // Службы с двойной кавычкой в имени не переключаются.
            if (it.Source == StartupSource.Service && it.Name.IndexOf('"') >= 0) return null;
            // Квадратные скобки, звёздочка и вопрос — маски в именах задач.
            if (it.Source == StartupSource.Task
                && it.Name.IndexOfAny(new[] { '[', ']', '*', '?' }) >= 0) return null;
            // Раздел создаётся, если его нет; значение записывается двоичным.
            string key = ApprovedKey(it.Source);
            if (key != null)
                return "if (-not (Test-Path -LiteralPath " + Quote(key) + ")) "
                    + "{ New-Item -Path " + Quote(key) + " | Out-Null }; Set-ItemProperty "
                    + "-LiteralPath " + Quote(key) + " -Name " + Quote(it.Name) + " -Type Binary -Value ([byte[]]("
                    + string.Join(",", StartupApproved.Build(on, utcNow).Select(
                        b => b.ToString(CultureInfo.InvariantCulture))) + "))";
            if (it.Source == StartupSource.Task)
            {
                // Путь задачи и её имя передаются отдельно.
                int cut = it.Name.LastIndexOf('\\');
                // "\A\B" splits into the path "\A\" and the name "B"; a name with no backslash
                // goes to the root "\".
                string path = cut >= 0 ? it.Name.Substring(0, cut + 1) : "\\";
                string leaf = cut >= 0 ? it.Name.Substring(cut + 1) : it.Name;
                if (leaf.Length == 0) return null;
                return (on ? "Enable-ScheduledTask" : "Disable-ScheduledTask")
                    + " -TaskPath " + Quote(path) + " -TaskName " + Quote(leaf);
            }
            if (it.Source != StartupSource.Service) return null;
            // Включение возвращает автоматический (или отложенный) запуск,
            // выключение ставит запуск вручную.
            string val = on ? (it.Delayed ? "delayed-auto" : "auto") : "demand";
            // "start= " needs the space after the equals sign for sc.exe to parse the value.
            return "sc.exe config " + Quote(it.Name) + " start= " + val;
        }

        internal static string ApprovedRoot =
            @"HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    }
}
