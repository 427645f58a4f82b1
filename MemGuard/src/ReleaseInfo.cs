/*
 * Holds the build's version, its release date and release notes in Russian and English, and
 * formats them for display. ReadDate is the one place the date text is parsed;
 * HasValidReleaseDate, DateText and through it HeaderText all go through it, so a date that won't
 * parse shows as a dash instead of throwing. Notes are looked up by exact version string in a
 * table of Russian/English pairs, and HasNotesForVersion is the gate that NotesForVersion and
 * NotesText rely on, so an unknown or incomplete entry gives an empty string. The language is
 * chosen either by a code, where only "ru" means Russian, or by an English flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CynoRen.MemGuard
{
    /// <summary>
    /// Stateless apart from the read-only notes table, so every member can be called at any time
    /// and gives the same answer for the same input.
    /// </summary>
    internal static class ReleaseInfo
    {
        /// <summary>
        /// Kept as text and parsed on every use by ReadDate; anything that doesn't match the
        /// "yyyy-MM-dd" pattern exactly makes every date display fall back to the dash and
        /// HasValidReleaseDate false.
        /// </summary>
        public const string ReleaseDateIso = "2026-11-13";

        /// <summary>
        /// NotesText looks this string up as a key, so it must equal a VersionNotes key character
        /// for character for the current notes to appear.
        /// </summary>
        public static string Version
        {
            get { return "0.26.0"; }
        }

        /// <summary>
        /// Parses with the invariant culture and DateTimeStyles.None, so leading or trailing spaces
        /// are rejected and the result doesn't depend on the machine's regional settings. Returns
        /// false and leaves date at its default when the text doesn't match.
        /// </summary>
        private static bool ReadDate(out DateTime date)
        {
            return DateTime.TryParseExact(ReleaseDateIso, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        public static bool HasValidReleaseDate
        {
            // Only reports whether the text parses; the parsed value is discarded.
            get { DateTime d; return ReadDate(out d); }
        }

        /// <summary>
        /// Formats the release date for the given language code. Only "ru", in any letter case,
        /// selects Russian; "ru-RU", "en" or null all get the invariant format.
        /// </summary>
        public static string DateText(string language)
        {
            DateTime d;
            // A date that won't parse yields a dash placeholder instead of an exception, so a
            // header built from it still renders.
            if (!ReadDate(out d)) return "—";
            // Same test as HeaderText, so the header's leading word and its date format always
            // switch together.
            bool ru = string.Equals(language, "ru", StringComparison.OrdinalIgnoreCase);
            var culture = ru ? CultureInfo.GetCultureInfo("ru-RU") : CultureInfo.InvariantCulture;
            // Russian uses day.month.year with two-digit day and month; the other format prints
            // the day without a leading zero, then the abbreviated invariant month name and the
            // year. For day 5, "dd" gives "05" while "d" gives "5".
            return d.ToString(ru ? "dd.MM.yyyy" : "d MMM yyyy", culture);
        }

        /// <summary>
        /// True only when the version is non-blank, is present under an exact ordinal key (so
        /// "0.26" or " 0.26.0" miss), and its entry holds exactly two non-blank texts.
        /// </summary>
        public static bool HasNotesForVersion(string version)
        {
            string[] notes;
            // The blank check comes first because TryGetValue would throw on a null key; checking
            // the length and both texts here lets NotesForVersion index [0] and [1] without
            // further guards.
            return !string.IsNullOrWhiteSpace(version) &&
                VersionNotes.TryGetValue(version, out notes) &&
                notes.Length == 2 &&
                !string.IsNullOrWhiteSpace(notes[0]) &&
                !string.IsNullOrWhiteSpace(notes[1]);
        }

        /// <summary>
        /// Picks one half of a version's notes pair: index 0 is the Russian text and index 1 the
        /// English one.
        /// </summary>
        public static string NotesForVersion(string version, bool english)
        {
            // Anything HasNotesForVersion rejects gives "" rather than an exception, so callers
            // can simply test for an empty result.
            if (!HasNotesForVersion(version)) return "";
            return VersionNotes[version][english ? 1 : 0];
        }

        /// <summary>
        /// Notes of the running build: a missing or incomplete entry for Version gives an empty
        /// string.
        /// </summary>
        public static string NotesText(bool english)
        {
            return NotesForVersion(Version, english);
        }

        /// <summary>
        /// Builds "Version " or "Версия ", then the version, a middle dot and DateText's result;
        /// with a date that won't parse the tail is the dash.
        /// </summary>
        public static string HeaderText(string language)
        {
            bool ru = string.Equals(language, "ru", StringComparison.OrdinalIgnoreCase);
            return (ru ? "Версия " : "Version ") + Version + " · " + DateText(language);
        }

        private static readonly Dictionary<string, string[]> VersionNotes =
            new Dictionary<string, string[]>(StringComparer.Ordinal) {
                { "0.26.0", new[] {
                    "Ярлык MemGuard в меню «Пуск» снова показывает иконку программы, и у новой установки с сайта своя иконка у запускателя. Обновление проходит как обычно.",
                    "The MemGuard shortcut in the Start menu shows the app icon again, and a fresh install from the website gets a launcher with its own icon. Updating works as usual."} },
                { "0.25.0", new[] {
                    "Плашка и окно больше не открыты одновременно: нажатие на показатель плашки открывает окно сразу на нём, а наведение мыши ничего не раскрывает. В каждом разделе есть «← Назад»; вернуться можно и клавишей выхода, и стрелкой влево вместе с Альтом, и боковой кнопкой мыши «назад». Нижние ссылки переносятся на вторую строку и не обрезаются на узком окне. Под кольцом «Диск» написано, почему оно красное: мало места или здоровье диска. Без датчика температуры плашка не показывает «—°C».",
                    "The bar and the window are never open at the same time: clicking a bar value opens the window on that value, and hovering no longer expands anything. Every section has «← Back»; Esc, Alt+← and the mouse back button work too. The bottom links wrap to a second line instead of being cut off in a narrow window. Under the Disk ring it now says why it is red: low space or disk health. Without a temperature sensor the bar no longer shows «—°C»."} },
                { "0.24.0", new[] {
                    "Новый раздел «Автозагрузка» (ссылка внизу окна): какие программы запускаются вместе с Windows, кто их выпустил и включены ли они. Лишнее можно выключить одной кнопкой и так же вернуть — ничего не удаляется, Диспетчер задач покажет то же самое. Программы Windows, защиту и сам MemGuard раздел не трогает.",
                    "New «Startup» section (link at the bottom of the window): which programs start with Windows, who made them and whether they are on. Turn off what you do not need with one button and turn it back on the same way — nothing is removed, and Task Manager shows the same. Windows programs, security and MemGuard itself are left alone."} },
                { "0.23.0", new[] {
                    "На ноутбуке рядом с памятью, процессором и температурой появилась плитка «Батарея»: заряд в кольце, износ — тонкой дугой внутри, при наведении — заряжается ли батарея и сколько осталось. Значок и процент есть и в мини-окне. Нажмите на плитку, чтобы открыть подробности.",
                    "On a laptop, a «Battery» tile now sits next to memory, CPU and temperature: the charge is in the ring, wear is a thin inner arc, and hovering shows whether it is charging and how much time is left. The icon and percentage are in the mini window too. Click the tile to open the details."} },
                { "0.22.2", new[] {
                    "Если сохранить характеристики ПК не удалось, MemGuard точнее называет причину. На сервере со сторожем копия для поддержки теперь включает охлаждение, а в «Истории» видны тревоги сторожа.",
                    "If saving the PC specifications fails, MemGuard names the reason more precisely. On a server with the guard, the copy for support now includes cooling, and the guard's alerts appear in History."} },
                { "0.22.1", new[] {
                    "Окно находит данные сторожа об охлаждении, даже если сторож хранит свои записи в другой папке.",
                    "The window finds the guard's cooling data even when the guard keeps its records in another folder."} },
                { "0.22.0", new[] {
                    "В разделе «Температура» на сервере, где работает сторож, видно охлаждение: температура датчика платы, работают ли службы охлаждения и сколько секунд назад это проверено. Если служба охлаждения остановилась, сторож поднимет тревогу. Скорость вентиляторов на этой модели прочитать нельзя — так и написано, без нулей.",
                    "On a server with the MemGuard guard, the «Temperature» section now shows cooling: the ACPI zone temperature, whether the cooling services are running and how many seconds ago this was checked. If a cooling service stops, the guard raises an alert. Fan speed cannot be read on this model, and the section says so instead of showing zeros."} },
                { "0.21.2", new[] {
                    "Мелкие исправления «Характеристик ПК»: пока сведения собираются, кнопки «Скопировать» и «Сохранить» ждут; если сохранить не удалось — в глубокую папку или в облачную, — MemGuard точнее объясняет почему.",
                    "Small «PC specifications» fixes: while the details are being collected, the «Copy» and «Save» buttons wait; saving to a deep folder or to OneDrive explains more precisely what went wrong."} },
                { "0.21.1", new[] {
                    "На странице «Характеристики ПК» появилась кнопка «Сохранить в файл»: сведения сохраняются текстовым файлом в выбранную вами папку — так же без серийных номеров, адресов и имени пользователя. Если Windows долго не отвечает на запрос, страница честно советует перезагрузить компьютер.",
                    "The «PC specifications» page now has a «Save to file» button: the details are saved as a text file to a folder you choose — also without serial numbers, addresses or the user name. If Windows does not answer for a long time, the page honestly suggests restarting the computer."} },
                { "0.21.0", new[] {
                    "Новая страница «Характеристики ПК»: из чего состоит компьютер — процессор, память, плата, видеокарты, экраны, диски, сеть, устройства, система и защита. Можно найти нужное поле и скопировать сведения для поддержки — без серийных номеров, адресов и имени пользователя. MemGuard только читает и прав администратора не просит.",
                    "New «PC specifications» page: what the computer is made of — processor, memory, motherboard, graphics, displays, drives, network, devices, system and protection. You can search for a field and copy the details for support — without serial numbers, addresses or the user name. MemGuard only reads and does not ask for administrator rights."} },
                { "0.20.1", new[] {
                    "Мелкие исправления раздела «Батарея»: если новую точку истории не удалось записать, MemGuard скажет об этом; «что тратит заряд» реже показывает «ещё собираем» в бережном режиме; совет по сроку службы точнее, а в виртуальной машине вместо совета производителя — общий.",
                    "Small Battery section fixes: MemGuard now tells you if a new history point could not be saved; «what drains the battery» shows «still collecting» less often in battery saving mode; the lifespan tip is more precise, and a virtual machine gets the general tip instead of a maker-specific one."} },
                { "0.20.0", new[] {
                    "Что тратит заряд: когда ноутбук работает от батареи, раздел «Батарея» показывает до трёх программ, которые сильнее всего нагружают процессор и видеокарту. Это оценка по нагрузке, а не точные ватты. Закрыть лишнее можно в «Почему тормозит» — с теми же предупреждениями о несохранённом.\nНе вошло: полная страница «Характеристики ПК».",
                    "What drains the battery: on battery power, the Battery section shows up to three programs that load the CPU and GPU the most. It is an estimate from load, not exact watts. You can close what you don't need in «Why is it slow?» — with the same unsaved-work warnings.\nNot included: the full PC specifications page."} },
                { "0.19.0", new[] {
                    "Совет по сроку службы батареи: в разделе «Батарея» MemGuard подскажет, где у производителя вашего ноутбука включается ограничение заряда 80 % — так батарея служит дольше. MemGuard эту настройку сам не меняет.\nНе вошло: что тратит батарею и полная страница «Характеристики ПК».",
                    "Battery lifespan tip: the Battery section now tells you where your laptop maker's app turns on the 80% charge limit — it helps the battery last longer. MemGuard does not change this setting itself.\nNot included: what drains the battery and the full PC specifications page."} },
                { "0.18.0", new[] {
                    "Уведомления о батарее: MemGuard спокойно подскажет, когда заряд опустится до 20 % (или 10 % — как выберете), и один раз — когда износ батареи перейдёт 20 % и 40 %. Порог или «Выключены» — в разделе «Батарея».\nНе вошло: что тратит батарею, совет по сроку службы и полная страница «Характеристики ПК».",
                    "Battery notifications: MemGuard will calmly let you know when the charge drops to 20% (or 10% — your choice), and once when battery wear passes 20% and 40%. Choose the threshold or «Off» in the Battery section.\nNot included: what drains the battery, battery lifespan advice and the full PC specifications page."} },
                { "0.17.0", new[] {
                    "Бережный режим: от батареи MemGuard проверяет память втрое реже и реже собирает список программ — меньше тратит заряд. От сети всё сразу как прежде. В разделе «Батарея» видно, какой режим сейчас, и есть кнопка «Экономия заряда Windows» — она только открывает настройки Windows.\nНе вошло: что тратит батарею, уведомления о заряде и полная страница «Характеристики ПК».",
                    "Battery saving mode: on battery MemGuard checks memory three times less often and collects the program list less often, so it uses less charge. On AC power everything works as before right away. The Battery section shows the current mode and has a «Windows battery saver» button — it only opens Windows settings.\nNot included: what drains the battery, charge notifications and the full PC specifications page."} },
                { "0.16.0", new[] {
                    "В разделе «Батарея» появилась история: графики заряда за сутки и за неделю и как менялась полная ёмкость за неделю и за месяц. История хранится только на этом компьютере, не дольше 90 дней.\nНе вошло: что тратит батарею, уведомления о заряде и полная страница «Характеристики ПК».",
                    "The Battery section now has history: charge graphs for the last day and week and how full capacity changed over a week and a month. History is kept only on this computer, for up to 90 days.\nNot included: what drains the battery, charge notifications and the full PC specifications page."} },
                { "0.10.0.4", new[] {
                    "Блокировка по уму: снять нельзя только то, без чего не работает Windows. Steam, браузеры, редакторы и другие обычные программы снимаются с подтверждением.\nКарточка программы: нажмите на строку и увидите, что это за программа, сколько занимает, какие процессы входят, и кнопки «Снять задачу», «Не трогать» и «Открыть папку».\nПометку «Не трогать» теперь можно снять прямо в карточке.\nВнизу списка честно написано, сколько процессов Windows не даёт увидеть.\nНе вошло: тихий запуск, списки «Диск» и «Сеть», автообновление.",
                    "Sensible protection: only what Windows cannot run without is locked. Steam, browsers, editors and other ordinary programs can be ended after confirmation.\nProgram card: click a row to see what the program is, how much it uses, which processes belong to it, and the End task, Do not touch and Open folder buttons.\nThe Do not touch mark can now be removed right in the card.\nThe bottom of the list states how many processes Windows does not let us see.\nNot included: silent start, Disk and Network lists, automatic updates."} },
                { "0.10.0.3", new[] {
                    "Снятие задач: у каждой программы в списке кнопка «Снять». Подтверждение называет программу, сначала она получает просьбу закрыться, через 10 секунд снимается. Защищённые снять нельзя.\nСписок: сверху самые тяжёлые, ниже все остальные программы. В компактном окне — ссылка «Все программы».\nИсправлена длинная подсказка, которая ложилась полосой через весь экран поверх текста.\nПодписи колец теперь в две ровные строки: название и единица.\nНе вошло: тихий запуск, списки «Диск» и «Сеть», автообновление.",
                    "Ending tasks: every program in the list has an End task button. The confirmation names the program; it is asked to close first and is ended after 10 seconds. Protected programs cannot be ended.\nList: the heaviest programs on top, all the others below. The compact window has an All programs link.\nFixed a long tooltip that stretched across the whole screen over the text.\nRing captions now sit on two tidy lines: name and unit.\nNot included: silent start, Disk and Network lists, automatic updates."} },
                { "0.10.0.2", new[] {
                    "Плашка: заработало меню по правому клику, клик по плашке и кнопка «Свернуть в плашку» сворачивают раскрытую панель, крестик скрывает плашку, вернуть её можно из меню значка в трее. Раскрытая панель больше не просвечивает.\nТемпература: каждый датчик — отдельная плитка с цветом и шкалой, график показывает реальное время работы, шкала в целых градусах. Надпись о недоступных данных больше не наезжает на колонки.\nДве видеокарты: обе видны сразу, нажатие на карту показывает только её; список программ пока общий для всех карт.\nПодтверждение закрытия называет все программы.\nНовый баннер и страница наград BELVEVIO. Начисления ещё не запущены, поэтому пока без счётчика, входа и реферальной ссылки.\nНе вошло: тихий запуск, списки «Диск» и «Сеть», автообновление.",
                    "Bar: the right-click menu now works, clicking the bar or Collapse to bar folds the expanded panel, the cross hides the bar, and the tray icon menu brings it back. The expanded panel is no longer see-through.\nTemperature: each sensor is its own tile with a colour and a scale, the graph shows the real running time, and the scale uses whole degrees. The unavailable-data note no longer overlaps the columns.\nTwo graphics cards: both are visible at once, and clicking a card shows only that card; the program list is still shared by all cards.\nThe close confirmation names every program.\nNew banner and BELVEVIO rewards page. Crediting has not started, so there is no counter, sign-in or referral link yet.\nNot included: silent start, Disk and Network lists, automatic updates."} },
                { "0.10.0.1", new[] {
                    "Новая плашка: память, процессор и температура на виду, шесть показателей в раскрытии. Кнопки учитывают выбранную вкладку, сообщения об ошибках и тревогах стали точнее. Исправлена проверка номера версии при обновлении. Не вошло: тихий запуск при входе в Windows, списки программ на вкладках «Диск» и «Сеть», таблица подключений.",
                    "New bar: memory, CPU and temperature at a glance, with six indicators when expanded. Buttons now follow the selected tab, and error and alert messages are clearer. Fixed the version check during updates. Not included: quiet startup when signing in to Windows, app lists on the Disk and Network tabs, and the connections table."} },
                { "0.10.0", new[] {
                    "Новое главное окно: шесть показателей, графики и программы с наибольшей нагрузкой. Нажмите на кольцо, чтобы посмотреть нужный показатель. Повторный запуск поднимает уже открытое окно. Не вошло: тихий запуск при входе в Windows. Пока при входе откроется главное окно. На вкладках «Диск» и «Сеть» пока нет списка программ; таблица подключений тоже пока недоступна.",
                    "New main window: six indicators, charts, and the programs using the most resources. Select a ring to view an indicator. Launching MemGuard again brings the existing window to the front. Not included yet: quiet startup when you sign in to Windows. For now, the main window opens at sign-in. The Disk and Network tabs do not yet list individual programs, and the connections table is not yet available."} },
                { "0.15.0", new[] {
                    "У ноутбука появился раздел «Батарея»: заряд, расход, сколько ещё хватит, сколько батарея вмещает сейчас и по паспорту, износ и число циклов заряда. Всё, что производитель не сообщает, так и подписано. На компьютере без батареи раздела нет.\nНе вошло: история заряда, что тратит батарею, уведомления о заряде и полная страница «Характеристики ПК».",
                    "Laptops now have a Battery section: charge, power draw, time left, how much the battery holds now and when new, wear and the number of charge cycles. Anything the manufacturer does not report is labelled as such. Computers without a battery do not show the section.\nNot included: charge history, what drains the battery, charge notifications and the full PC specifications page."} },
                { "0.14.1", new[] {
                    "Исправления в автоматическом обновлении. Новых функций нет.",
                    "Fixes to automatic updates. No new features."} },
                { "0.14.0", new[] {
                    "Теперь MemGuard обновляется сам. Новая версия скачивается автоматически и устанавливается при следующем запуске программы.",
                    "MemGuard now updates itself. New versions download automatically and install the next time you start the program."} },
                { "0.13.1", new[] {
                    "Исправлена установка на учётке, которая всегда работает как администратор.",
                    "Fixed installation for accounts that always run as administrator."} },
                { "0.13.0", new[] {
                    "Кнопка биржи учитывает, по чьей ссылке скачана программа.",
                    "The exchange button now knows whose link the program was downloaded from."} },
                { "0.12.1", new[] {
                    "Кольца стоят ровно и по центру. Когда всё в порядке, кольцо полностью зелёное, значение видно по делениям, как на циферблате.\nПри первой нехватке памяти MemGuard предложит включить плановую очистку кэша. Права нужны один раз, запрос появится только после вашего нажатия.\nЕсли программа за несколько часов набрала много памяти, MemGuard предложит снять её. Решаете вы.\nПока идёт игра или показ на весь экран, уведомления молчат, потом приходит один итог. Нехватка памяти на пределе показывается сразу.\nВ списке программ Windows теперь видна та версия, которая работает.\nВ окне обновления номер версии записан коротко.\nРядом с журналом обновления больше не копятся лишние файлы.",
                    "The rings are evenly spaced and centered. When all is well, a ring is fully green, and the value shows on its dial marks.\nThe first time memory runs low, MemGuard offers scheduled cache cleanup. It needs permission once, and the prompt appears only after you press the button.\nIf a program keeps taking more memory for hours, MemGuard offers to close it. You decide.\nWhile a game or full-screen show is running, notifications stay silent and one summary follows. A critical memory shortage is still shown right away.\nThe Windows app list now shows the version that is actually running.\nThe update window shows the short version number.\nExtra files no longer pile up next to the update log."} },
                { "0.11.2", new[] {
                    "Файл с сайта теперь ставится сам: кнопка «Установить», своя папка в профиле, ярлык в меню «Пуск». Права администратора не нужны.\nАвтозапуск включается галочкой при установке и отключается в настройках Windows.\nУдалить программу можно обычным способом, через список программ Windows.",
                    "The file from the website now installs itself: an Install button, its own folder in your profile, a Start menu shortcut. No administrator rights are needed.\nAutostart is a checkbox during installation and can be turned off in Windows settings.\nYou can uninstall the program the usual way, from the Windows app list."} },
                { "0.9.4", new[] {
                    "Подсказка у значка в трее стала короче и понятнее.\nРазделы «Обновления» и «Настройки» помещаются целиком.\nЕсли настройку не удалось сохранить, сообщение видно сразу.\nПодсказки плиток больше не повторяются.",
                    "The tray icon tooltip is shorter and clearer.\nThe Updates and Settings sections now fit completely.\nIf a setting could not be saved, the message appears right away.\nTile tooltips no longer repeat themselves."} },
            };
    }
}
