/*
 * Runs the self-install checks one after another in a scratch directory and reports each result to
 * the check callback as a pass flag and a message. A fresh ECDSA P-256 key signs a synthetic
 * release, and its parts are packed onto the program bytes. That one pack feeds the read,
 * rejection, install, staging and refusal cases, and each case writes into its own root so results
 * do not mix. FakeShell records each shell step as text, so checks can assert which steps ran and
 * can make one step fail. The last cases cover the launch decision table, the removal command,
 * error texts and the install window's phases and clickable regions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace CynoRen.MemGuard;

/// <summary>Проверки самоустановки: пакет и его границы, установка с журналом,
/// окно установки и удаление.</summary>
static class SelfInstallSelfChecks
{
    /// <summary>Фальшивая оболочка Windows: записывает, что делала бы, и умеет
    /// отказывать на выбранном шаге.</summary>
    sealed class FakeShell : ISelfShell
    {
        /// <summary>
        /// Each shell step appends one line here: an action word plus its argument, e.g. "shortcut
        /// " followed by the launcher path. Checks search this list by exact text or by prefix.
        /// </summary>
        internal readonly List<string> Calls = new List<string>();
        // Когда не пусто, оболочка отказывает на шаге, который начинается с этих
        // букв: так проверяется, что сбой оформления не ломает установку.
        internal string FailOn = "";

        /// <summary>
        /// Records the step first and only then may throw, so a failing step still appears in
        /// Calls.
        /// </summary>
        private void Note(string what)
        {
            Calls.Add(what);
            // The prefix test is ordinal, so FailOn "autostart" matches "autostart C:\..." but not
            // "unautostart". The length test keeps an empty FailOn from matching every step, since
            // every string starts with an empty one.
            if (what.StartsWith(FailOn, StringComparison.Ordinal) && FailOn.Length > 0)
                throw new IOException(what);
        }

        public void CreateShortcut(string launcher) { Note("shortcut " + launcher); }
        public void RemoveShortcut() { Note("unshortcut"); }
        public void SetAutostart(string launcher) { Note("autostart " + launcher); }
        public void RemoveAutostart() { Note("unautostart"); }
        /// <summary>
        /// Only the version goes into the recorded text, so checks on the entry compare against the
        /// display form, e.g. "entry 0.11.0" for release 0.11.0.0.
        /// </summary>
        public void WriteUninstallEntry(string launcher, string root, string version) { Note("entry " + version); }
        public void SyncUninstallVersion(string root, string version) { Note("sync " + version); }
        public void RemoveUninstallEntry() { Note("unentry"); }
        public void SyncShortcutIcon(string root) { Note("icon " + root); }
    }

    /// <summary>
    /// Takes the reporting callback and a writable scratch directory. The checks create files and
    /// folders under dir and leave them in place.
    /// </summary>
    internal static void Run(Action<bool, string> check, string dir)
    {
        // Версия для человека: нулевая четвёртая цифра не выводится.
        check(ReleaseVersion.Display("0.11.2.0") == "0.11.2" &&
              ReleaseVersion.Display("0.10.0.4") == "0.10.0.4" &&
              ReleaseVersion.Display("1.0.0") == "1.0.0", "установка: версия для человека без лишнего нуля");

        // Резервы, оставленные прерванными обновлениями, снимаются: рядом
        // с файлом остаётся одна прежняя копия.
        var copies = Path.Combine(dir, "atomic-copies");
        Directory.CreateDirectory(copies);
        var stateFile = Path.Combine(copies, "update-state.txt");
        // Two extra copies with a random ".old-" suffix are placed first. After five Atomic writes
        // of the bytes 0 to 4, only two files may remain: the file itself holding 4, and a single
        // .old copy holding the previous 3.
        File.WriteAllText(stateFile + ".old-" + Guid.NewGuid().ToString("N"), "old");
        File.WriteAllText(stateFile + ".old-" + Guid.NewGuid().ToString("N"), "old");
        for (var i = 0; i < 5; i++) UpdateFiles.Atomic(stateFile, new[] { (byte)i });
        // Names are sorted ordinally, so "update-state.txt" comes before "update-state.txt.old"
        // and the indexes below are fixed.
        var left = Directory.GetFiles(copies).Select(n => Path.GetFileName(n)).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        check(left.Length == 2 && left[0] == "update-state.txt" && left[1] == "update-state.txt.old" &&
              File.ReadAllBytes(stateFile)[0] == 4 && File.ReadAllBytes(stateFile + ".old")[0] == 3,
            "обновление: рядом с журналом одна прежняя копия, старые копии сняты");

        // The public blob of this P-256 key, base64-encoded, is the trust value passed to every
        // install and staging call below. The same key signs both test releases.
        using var key = new ECDsaCng(256);
        key.HashAlgorithm = CngAlgorithm.Sha256;
        var trust = Convert.ToBase64String(key.Key.Export(CngKeyBlobFormat.EccPublicBlob));
        var program = System.Text.Encoding.ASCII.GetBytes("synthetic program, never executed");
        var signed = UpdaterSelfChecks.TestBaseRelease(dir, "base", key, "0.11.0.0", 2, program);
        // Reads every named part from the signed release folder into a map keyed by part name.
        // Encode appends the parts to the program bytes, and the read-back must report the program
        // length and five parts.
        var parts = SelfPack.PartNames.ToDictionary(n => n, n => File.ReadAllBytes(Path.Combine(signed, n)));
        var packed = SelfPack.Encode(program, parts);
        var site = Path.Combine(dir, "MemGuard-site.exe");
        File.WriteAllBytes(site, packed);
        check(SelfPack.TryRead(site, out var pack) && pack.AppBytes == program.Length && pack.Parts.Count == 5,
            "установка: пакет читается целиком");

        var plain = Path.Combine(dir, "plain.exe");
        File.WriteAllBytes(plain, program);
        // A file without a pack yields false and a null pack rather than an exception.
        check(!SelfPack.TryRead(plain, out var none) && none == null, "установка: файл без пакета идёт прежним путём");

        // Границы: обрезанный хвост, посторонняя запись, неполный набор,
        // слишком большая запись. Неверный пакет отвергается исключением.
        Func<byte[], bool> refuses = bytes =>
        {
            // Each candidate goes to its own randomly named file. refuses is true only when
            // TryRead throws InvalidDataException: a plain return counts as acceptance, and any
            // other exception escapes the check.
            var path = Path.Combine(dir, "bad-" + Guid.NewGuid().ToString("N") + ".exe");
            File.WriteAllBytes(path, bytes);
            try { SelfPack.TryRead(path, out _); return false; }
            catch (InvalidDataException) { return true; }
        };
        // Drops the three bytes just before the final 32 and keeps those 32 unchanged. The end of
        // the file stays the same while the bytes before it are three short.
        var trunc = packed.Take(packed.Length - 32 - 3).Concat(packed.Skip(packed.Length - 32)).ToArray();
        check(refuses(trunc), "установка: обрезанный пакет — отказ");
        var extra = new Dictionary<string, byte[]>(parts);
        extra["evil.exe"] = new byte[] { 1 };
        check(refuses(SelfPack.Encode(program, extra)), "установка: посторонняя запись пакета — отказ");
        var missing = new Dictionary<string, byte[]>(parts);
        missing.Remove("manifest.sig");
        check(refuses(SelfPack.Encode(program, missing)), "установка: неполный пакет — отказ");
        var huge = new Dictionary<string, byte[]>(parts);
        // 1024 * 1024 + 1 is one byte past 1 MiB, and this single entry must be refused.
        huge["launcher.sig"] = new byte[1024 * 1024 + 1];
        check(refuses(SelfPack.Encode(program, huge)), "установка: слишком большая запись — отказ");

        // Установка: папка, журнал, доказательство, запись для системы.
        var shell = new FakeShell();
        var root = Path.Combine(dir, "root", "CynoRen", "MemGuard");
        var warn = SelfInstall.Install(site, pack, root, trust, "0.11.0.0", shell, true);
        var launcherPath = Path.Combine(root, "MemGuardLauncher.exe");
        var journal = UpdateJournal.Read(root);
        check(warn == "" && journal.Current == "0.11.0.0" && journal.Phase == "confirmed",
            "установка: журнал показывает проверенную версию");
        // The stored program must equal the original bytes exactly, so nothing of the appended
        // pack may be copied into the version folder.
        check(File.ReadAllBytes(Path.Combine(root, "versions", "0.11.0.0", "MemGuard.exe")).SequenceEqual(program),
            "установка: в папку версии попала программа без пакета");
        // The All condition allows only the evidence folder named from the current digest. Any
        // other ".self-" folder left behind fails the check.
        check(File.Exists(launcherPath) &&
            Directory.GetDirectories(root, ".self-*").All(d => Path.GetFileName(d) == ".self-" + UpdateFiles.EvidenceId(journal.CurrentDigest)) &&
            File.Exists(Path.Combine(root, ".self-" + UpdateFiles.EvidenceId(journal.CurrentDigest), "launcher.sig")),
            "установка: запускатель и подписанное доказательство сохранены, временной UUID-папки нет");
        check(shell.Calls.Contains("shortcut " + launcherPath) &&
            shell.Calls.Contains("autostart " + launcherPath) &&
            shell.Calls.Contains("entry 0.11.0"), "установка: ярлык, автозапуск и запись в списке программ");

        var quiet = new FakeShell();
        var rootNoAuto = Path.Combine(dir, "root-noauto", "CynoRen", "MemGuard");
        // False clears the autostart option. A separate root keeps this install apart from the
        // first one.
        SelfInstall.Install(site, pack, rootNoAuto, trust, "0.11.0.0", quiet, false);
        check(!quiet.Calls.Any(c => c.StartsWith("autostart", StringComparison.Ordinal)),
            "установка: снятая галочка не включает автозапуск");

        // Сбой автозапуска не ломает уже записанную установку.
        var bad = new FakeShell { FailOn = "autostart" };
        var rootFail = Path.Combine(dir, "root-fail", "CynoRen", "MemGuard");
        // The failing autostart step must become a non-empty warning returned by Install, while
        // the journal still names the installed version.
        var warnFail = SelfInstall.Install(site, pack, rootFail, trust, "0.11.0.0", bad, true);
        check(warnFail.Length > 0 && UpdateJournal.Read(rootFail).Current == "0.11.0.0",
            "установка: сбой автозапуска — предупреждение, установка цела");

        // Изменённая программа и чужая версия в пакете: установка не пишет ничего.
        var tampered = (byte[])packed.Clone();
        // Flipping the lowest bit of the first byte alters the program bytes. Install must then
        // throw InvalidDataException and leave rootBad with no current version and no version
        // folder.
        tampered[0] ^= 1;
        var tamperedFile = Path.Combine(dir, "tampered.exe");
        File.WriteAllBytes(tamperedFile, tampered);
        SelfPack.TryRead(tamperedFile, out var tamperedPack);
        var rootBad = Path.Combine(dir, "root-bad", "CynoRen", "MemGuard");
        var refused = false;
        try { SelfInstall.Install(tamperedFile, tamperedPack, rootBad, trust, "0.11.0.0", new FakeShell(), true); }
        catch (InvalidDataException) { refused = true; }
        check(refused && UpdateJournal.Read(rootBad).Current == "" &&
              !Directory.Exists(Path.Combine(rootBad, "versions", "0.11.0.0")),
            "установка: изменённая программа отвергнута до журнала");
        var rootVer = Path.Combine(dir, "root-ver", "CynoRen", "MemGuard");
        var wrong = false;
        try { SelfInstall.Install(site, pack, rootVer, trust, "0.12.0.0", new FakeShell(), true); }
        catch (InvalidDataException) { wrong = true; }
        check(wrong && UpdateJournal.Read(rootVer).Current == "", "установка: пакет другой версии отвергнут");

        // Принятое обновление приходит отдельной операцией. Текущая версия от
        // этого не меняется — ею станет только прошедшая пробу программа.
        var program2 = System.Text.Encoding.ASCII.GetBytes("synthetic program two, never executed");
        var signed2 = UpdaterSelfChecks.TestBaseRelease(dir, "next", key, "0.12.0.0", 3, program2);
        var parts2 = SelfPack.PartNames.ToDictionary(n => n, n => File.ReadAllBytes(Path.Combine(signed2, n)));
        var packed2 = SelfPack.Encode(program2, parts2);
        var packed2File = Path.Combine(dir, "MemGuard-next.exe");
        File.WriteAllBytes(packed2File, packed2);
        SelfPack.TryRead(packed2File, out var pack2);
        SelfInstall.StageUpdate(packed2File, pack2, root, trust);
        var after = UpdateJournal.Read(root);
        check(after.Current == "0.11.0.0" && after.Pending == "0.12.0.0" && after.Phase == "ready",
            "установка: новая версия ждёт пробы, прежняя остаётся текущей");

        // Выбор действия при запуске без аргументов.
        check(SelfInstall.Decide(false, false, true, false, "", "0.11.0.0", false, false) == SelfInstallChoice.None,
            "выбор: команда идёт прежним путём");
        // Compared with the Offer case further down, the first check clears the first argument and
        // this one sets the second. Each remaining case also differs from that one in one or two
        // arguments and expects its own choice.
        check(SelfInstall.Decide(true, true, true, false, "", "0.11.0.0", false, false) == SelfInstallChoice.None,
            "выбор: запуск из папки версии не предлагает установку");
        check(SelfInstall.Decide(true, false, false, false, "", "", false, false) == SelfInstallChoice.None,
            "выбор: сборка без пакета идёт прежним путём");
        check(SelfInstall.Decide(true, false, false, true, "", "", false, false) == SelfInstallChoice.Damaged,
            "выбор: испорченный пакет не запускается");
        check(SelfInstall.Decide(true, false, true, false, "", "0.11.0.0", true, false) == SelfInstallChoice.None,
            "выбор: испорченный журнал не перезаписывается");
        check(SelfInstall.Decide(true, false, true, false, "", "0.11.0.0", false, true) == SelfInstallChoice.NeedsUser,
            "выбор: запрещённый тип токена не допускает установку");
        check(SelfInstall.Decide(true, false, true, false, "", "0.11.0.0", false, false) == SelfInstallChoice.Offer,
            "выбор: первый запуск предлагает установку");
        check(SelfInstall.Decide(true, false, true, false, "0.11.0.0", "0.11.0.0", false, false) == SelfInstallChoice.OpenInstalled,
            "выбор: та же версия открывает установленную");
        check(SelfInstall.Decide(true, false, true, false, "0.12.0.0", "0.11.0.0", false, false) == SelfInstallChoice.OpenInstalled,
            "выбор: старый файл не понижает версию");
        check(SelfInstall.Decide(true, false, true, false, "0.11.0.0", "0.11.0.1", false, false) == SelfInstallChoice.OfferUpdate,
            "выбор: более новый файл предлагает обновление");

        // Команда удаления: с настройками удаляется всё, без них — только
        // версии; путь в команду попадает в кавычках.
        var guard = "C:\\Users\\u\\AppData\\Local\\CynoRen\\MemGuard";
        // The third argument keeps settings. False must produce rd /s /q on the whole quoted root,
        // while true must target only its versions subfolder.
        var full = SelfInstall.RemovalCommand(guard, guard, false);
        var keep = SelfInstall.RemovalCommand(guard, guard, true);
        check(full.Contains("rd /s /q \"" + guard + "\"") && keep.Contains(guard + "\\versions") &&
              !keep.Contains("rd /s /q \"" + guard + "\""), "удаление: с настройками и без них — разные команды");
        Func<string, string, bool> cmdRefuses = (r, e) =>
        {
            try { SelfInstall.RemovalCommand(r, e, false); return false; }
            catch (InvalidDataException) { return true; }
        };
        // The command must be refused for a general folder such as AppData\Local itself, for a
        // root that differs from the expected one, and for a path holding &, which the command
        // shell treats as a separator.
        check(cmdRefuses(@"C:\Users\u\AppData\Local", @"C:\Users\u\AppData\Local"), "удаление: чужая папка — отказ");
        check(cmdRefuses(@"C:\Other\CynoRen\MemGuard", guard), "удаление: папка не совпала — отказ");
        check(cmdRefuses(@"C:\Users\a&b\CynoRen\MemGuard", @"C:\Users\a&b\CynoRen\MemGuard"), "удаление: опасный символ в пути — отказ");

        // Удаление не выполняется, пока папка не совпала.
        var rm = new FakeShell();
        var refusedRm = false;
        // The mismatched folder must throw before any shell step, so the recorded call list stays
        // empty.
        try { SelfInstall.Uninstall(@"C:\Other", guard, rm, false); }
        catch (InvalidDataException) { refusedRm = true; }
        check(refusedRm && rm.Calls.Count == 0, "удаление: отказ по папке ничего не снимает");

        // Тексты ошибок: понятная причина и признак повтора.
        SelfInstall.Explain(new InvalidDataException("x"), out var retryBad);
        check(retryBad, "ошибка: подмена файла — повтор не предлагается");
        SelfInstall.Explain(new UnauthorizedAccessException(), out var retryDenied);
        check(!retryDenied, "ошибка: нет доступа — можно повторить");

        // Окно: три исхода установки, без повторного щелчка во время записи,
        // повтор и запуск без установки после сбоя.
        using var probeBmp = new Bitmap(600, 500);
        // Rendering goes to a 600×500 bitmap with font scale 1 and a 480×400 client area. hits
        // returns the names of the clickable regions laid out by that render.
        using (var g = Graphics.FromImage(probeBmp))
        {
            Func<InstallForm, IList<string>> hits = f =>
            {
                f.InitFonts(1);
                f.ClientSize = new Size(480, 400);
                f.Render(g, 480);
                return f.hits.Select(h => h.Value).ToList();
            };
            var runs = 0;
            Func<bool, string> runInstall = o => { runs++; return ""; };
            using (var f = new InstallForm(SelfInstallChoice.Offer, "0.11.0", "", runInstall))
            {
                var all = hits(f);
                check(all.Contains("primary") && all.Contains("secondary") && all.Contains("option") && f.Option,
                    "окно: галочка автозапуска включена, два действия");
                // Begin is called while the phase is already Working, so Started must stay 0: a
                // second click during installation does not start it again.
                f.Now = InstallForm.Phase.Working;
                f.Begin();
                check(f.Started == 0, "окно: повторный щелчок во время установки не запускает её снова");
                var during = hits(f);
                check(!during.Contains("secondary"), "окно: во время установки второго действия нет");
                // Each Finish case first sets the phase back to Working. An empty warning gives
                // Ready, a warning text gives Warning, InvalidDataException gives Refused and
                // denied access gives Failed with a message.
                f.Now = InstallForm.Phase.Working; f.Finish("", null);
                check(f.Now == InstallForm.Phase.Ready, "окно: успешное завершение снимает фазу установки, иначе окно не закроется");
                f.Now = InstallForm.Phase.Working; f.Finish("предупреждение", null);
                check(f.Now == InstallForm.Phase.Warning && f.Message == "предупреждение",
                    "окно: предупреждение показывается и не закрывает окно молча");
                f.Now = InstallForm.Phase.Working; f.Finish(null, new InvalidDataException("x"));
                check(f.Now == InstallForm.Phase.Refused, "окно: подмена файла не предлагает повтор");
                f.Now = InstallForm.Phase.Working; f.Finish(null, new UnauthorizedAccessException());
                check(f.Now == InstallForm.Phase.Failed && f.Message.Length > 0, "окно: нет доступа — понятная причина и повтор");
                f.Message = "x"; f.Now = InstallForm.Phase.Failed;
                check(hits(f).Contains("secondary"), "окно: после сбоя есть «Повторить» и запуск без установки");
            }
            // NeedsUser starts directly in Refused with an explanation and no second action.
            using (var f = new InstallForm(SelfInstallChoice.NeedsUser, "0.11.0", "", _ => ""))
                check(!hits(f).Contains("secondary") && f.Now == InstallForm.Phase.Refused && f.Message.Length > 0,
                    "окно: под администратором только объяснение");
            using (var f = new InstallForm(SelfInstallChoice.Damaged, "", "", _ => ""))
                check(!hits(f).Contains("secondary") && !hits(f).Contains("option"), "окно: испорченный файл нельзя запустить из окна");
            using (var f = new InstallForm(SelfInstallChoice.OfferUpdate, "0.11.0.1", "0.11.0.0", _ => ""))
                check(f.OptionText == null && f.Head.Contains("0.11.0.1") && f.Body.Contains("0.11.0") && !f.Body.Contains("0.11.0.0"),
                    "окно: обновление называет обе версии и не спрашивает про автозапуск");
            // This constructor builds the removal window. Its option starts unset, and the check
            // reads that as keeping settings.
            using (var f = new InstallForm("r", k => { }))
                check(!f.Option && f.OptionText != null && hits(f).Contains("primary"),
                    "окно: удаление по умолчанию оставляет настройки");
        }
    }
}
