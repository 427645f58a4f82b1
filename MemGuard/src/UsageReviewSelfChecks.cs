/*
 * Self-checks for the persistence of UsageDays and for PurgeStatus parsing. Each scenario builds
 * files in its own subdirectory of dir, calls Load and Observe, then inspects the disk. It reads
 * day sets back through DaysIn and compares byte-level hashes through Sha to prove a file was not
 * rewritten. It also counts files to detect set-aside ".corrupt-*" copies or leftovers. Every
 * scenario reports exactly one pass/fail result through the check callback, under a Russian label.
 * The scenarios cover recovery from the .bak copy, both copies corrupt, strict parser rejections,
 * a corrupt backup, install-id binding, a locked file, an absent file, a future schema and the
 * normal write path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CynoRen.MemGuard
{
    internal static class UsageReviewSelfChecks
    {
        /// <summary>
        /// Test files are written as UTF-8 without a byte order mark.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// This id is passed to every UsageDays instance and written as installId in the files. The
        /// identity checks use other values to provoke mismatches.
        /// </summary>
        private const string Id = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee";

        /// <summary>
        /// Shorthand for a file with the default first/last times, the shared Id and no extra keys.
        /// </summary>
        private static string File1(string days, long seq)
        {
            return File1(days, seq, "\"2026-10-01T08:00:00Z\"",
                "\"2026-10-02T09:00:00Z\"", "\"" + Id + "\"", "");
        }

        /// <summary>
        /// The arguments are raw JSON fragments, so callers can inject a wrong type (7 instead of a
        /// string) or an empty string (""). extra is inserted before the closing brace, so it must
        /// start with a comma.
        /// </summary>
        private static string File1(string days, long seq, string first,
            string last, string id, string extra)
        {
            return "{\"schemaVersion\":1,\"producer_mode\":\"desktop\","
                + "\"installId\":" + id + ",\"observedDays\":" + days
                + ",\"firstObservedUtc\":" + first
                + ",\"lastObservedUtc\":" + last
                + ",\"lastSequence\":" + seq
                + ",\"producerVersion\":\"0.9.1\"" + extra + "}";
        }

        /// <summary>
        /// Returns null unless the file parses as Valid for Id, so callers can distinguish a
        /// rejected file from an empty day set.
        /// </summary>
        private static HashSet<string> DaysIn(string path)
        {
            UsageDays.Snap s;
            string why;
            if (UsageDays.Parse(File.ReadAllText(path, Encoding.UTF8),
                Id, out s, out why) != UsageDays.Source.Valid) return null;
            return new HashSet<string>(s.Days);
        }

        /// <summary>
        /// Content hashes taken before and after a scenario prove that a file was left byte for
        /// byte unchanged.
        /// </summary>
        private static string Sha(string path)
        {
            return BrandFonts.Sha(File.ReadAllBytes(path));
        }

        public static void Run(Action<string, bool> check, string dir)
        {
            // ---- 1. Испорченный основной плюс полная копия: самолечение ----
            string one = Path.Combine(dir, "example");
            // Scenario 1: the main file is schema 1 but observedDays is a string, while the .bak
            // copy holds two valid days. Load is expected to report Recovered with Count 2.
            Directory.CreateDirectory(one);
            string file1 = Path.Combine(one, "usage-days.v1.json");
            string bak1 = file1 + ".bak";
            string broken = "{\"schemaVersion\":1,\"observedDays\":\"broken\"}";
            File.WriteAllText(file1, broken, Utf8);
            File.WriteAllText(bak1, File1(
                "[\"2026-10-01\",\"2026-10-02\"]", 2), Utf8);
            var ih = new UsageDays(one, Id, "0.9.1");
            ih.Load();
            bool ok = ih.State == UsageDays.Health.Recovered && ih.Count == 2;
            // Observe returns true only when a new day is actually stored. D3 is absent from the
            // recovered history, so it must be true.
            bool grew = ih.Observe(new DateTime(2026, 10, 3, 10, 0, 0,
                DateTimeKind.Utc));
            var want = new HashSet<string>(new[]
                { "2026-10-01", "2026-10-02", "2026-10-03" });
            var onFile1 = DaysIn(file1);
            var onBak1 = DaysIn(bak1);
            // The broken main file is expected to be moved aside as exactly one "…corrupt-*" file
            // that still holds the original bytes.
            var corrupt = Directory.GetFiles(one,
                "usage-days.v1.json.corrupt-*");
            check("0.9.1 ревью usage: основной с observedDays-строкой "
                + "некорректен, история из .bak; после D3 и основной, и .bak = "
                + "{D1, D2, D3}; испорченный отложен рядом, не перезаписан",
                ok && grew && onFile1 != null && onFile1.SetEquals(want)
                && onBak1 != null && onBak1.SetEquals(want)
                && corrupt.Length == 1
                && File.ReadAllText(corrupt[0], Encoding.UTF8) == broken
                && ih.Count == 3);

            // ---- 2. Оба файла испорчены: ни одной записи ----------------
            string two = Path.Combine(dir, "both");
            Directory.CreateDirectory(two);
            string file2 = Path.Combine(two, "usage-days.v1.json");
            string bak2 = file2 + ".bak";
            // Scenario 2: the main file is not JSON, and the backup holds a day in month 13. Both
            // must be rejected.
            File.WriteAllText(file2, "{broken", Utf8);
            File.WriteAllText(bak2, File1("[\"2026-13-40\"]", 1), Utf8);
            // The hashes are taken before Load so the final check can show that neither file was
            // rewritten.
            string b2 = Sha(file2);
            string a2 = Sha(bak2);
            var ex2 = new UsageDays(two, Id, "0.9.1");
            ex2.Load();
            // Both calls must return false. Two different days are used so that a stored first day
            // cannot pass as a duplicate on the second call.
            bool none = !ex2.Observe(new DateTime(2026, 10, 3, 10, 0, 0,
                DateTimeKind.Utc)) && !ex2.Observe(new DateTime(
                2026, 10, 4, 10, 0, 0, DateTimeKind.Utc));
            check("0.9.1 ревью usage: оба файла испорчены — ни одной записи "
                + "(основной и .bak байт в байт, лишних файлов нет), состояние "
                + "«не прочитать»",
                none && ex2.State == UsageDays.Health.Unreadable
                && Sha(file2) == b2 && Sha(bak2) == a2
                && Directory.GetFiles(two).Length == 2);

            // -------- 3. Строгий разбор: отклоняется каждый дефект ---------
            var bad = new Dictionary<string, string>();
            // Each entry differs from a valid file by a single defect. The key is the label
            // reported when the parser accepts that case.
            bad["дата 30 февраля"] = File1("[\"2026-02-30\"]", 1);
            bad["дата без нулей"] = File1("[\"2026-2-3\"]", 1);
            bad["повтор дня"] = File1("[\"2026-10-01\",\"2026-10-01\"]", 2);
            bad["обратный порядок"] = File1(
                "[\"2026-10-02\",\"2026-10-01\"]", 2);
            // Two days with lastSequence 1: the sequence may not be smaller than the number of
            // days.
            bad["sequence меньше числа дней"] = File1(
                "[\"2026-10-01\",\"2026-10-02\"]", 1);
            bad["sequence отрицательная"] = File1("[]", -1, "\"\"", "\"\"",
                "\"" + Id + "\"", "");
            bad["sequence строкой"] = File1("[\"2026-10-01\"]", 1)
                .Replace("\"lastSequence\":1", "\"lastSequence\":\"1\"");
            bad["sequence дробью"] = File1("[\"2026-10-01\"]", 1)
                .Replace("\"lastSequence\":1", "\"lastSequence\":1.5");
            bad["день числом"] = File1("[20261001]", 1);
            bad["installId не строка"] = File1(
                "[\"2026-10-01\"]", 1, "\"2026-10-01T08:00:00Z\"",
                "\"2026-10-01T08:00:00Z\"", "7", "");
            bad["время в неверном формате"] = File1("[\"2026-10-01\"]", 1,
                "\"вчера\"", "\"2026-10-01T08:00:00Z\"", "\"" + Id + "\"", "");
            // Empty days with a non-empty first time must be rejected. The goodParse check below
            // shows that empty days with both times "" and sequence 0 are accepted.
            bad["время при пустых днях"] = File1("[]", 0,
                "\"2026-10-01T08:00:00Z\"", "\"\"", "\"" + Id + "\"", "");
            // An unrecognised key makes the whole file invalid.
            bad["лишний ключ"] = File1("[\"2026-10-01\"]", 1,
                "\"2026-10-01T08:00:00Z\"", "\"2026-10-01T08:00:00Z\"",
                "\"" + Id + "\"", ",\"rewards\":5");
            bad["нет producer_mode"] = File1("[\"2026-10-01\"]", 1)
                .Replace("\"producer_mode\":\"desktop\",", "");
            bad["schemaVersion строкой"] = File1("[\"2026-10-01\"]", 1)
                .Replace("\"schemaVersion\":1", "\"schemaVersion\":\"1\"");
            bad["observedDays объектом"] = File1("{\"d\":\"2026-10-01\"}", 1);
            UsageDays.Snap snap;
            string why;
            var pass = new List<string>();
            // Collects the labels of cases that were not reported as Invalid. Any entry here fails
            // the check.
            foreach (var c in bad)
                if (UsageDays.Parse(c.Value, Id, out snap, out why)
                    != UsageDays.Source.Invalid)
                    pass.Add(c.Key);
            // The accepted cases are: lastSequence 5 above a day count of 2; an empty history;
            // schema 2 read as FutureSchema even with the other keys missing; and another
            // installId read as Foreign. snap is overwritten by each call, so the Count and
            // Sequence checks must follow the first Parse directly.
            bool goodParse = UsageDays.Parse(File1("[\"2026-10-01\","
                + "\"2026-10-02\"]", 5), Id, out snap, out why)
                    == UsageDays.Source.Valid
                && snap.Days.Count == 2 && snap.Sequence == 5
                && UsageDays.Parse(File1("[]", 0, "\"\"", "\"\"",
                    "\"" + Id + "\"", ""), Id, out snap, out why)
                    == UsageDays.Source.Valid
                && UsageDays.Parse("{\"schemaVersion\":2,"
                    + "\"observedDays\":[\"2026-10-01\"]}", Id, out snap,
                    out why) == UsageDays.Source.FutureSchema
                && UsageDays.Parse(File1("[\"2026-10-01\"]", 1,
                    "\"2026-10-01T08:00:00Z\"", "\"2026-10-01T08:00:00Z\"",
                    "\"11111111-2222-3333-4444-555555555555\"", ""), Id,
                    out snap, out why) == UsageDays.Source.Foreign;
            check("0.9.1 ревью usage: строгий разбор отклоняет "
                + bad.Count + " видов несоответствия, принимает корректный "
                + "файл и будущую схему только для чтения"
                + (pass.Count > 0 ? " · пропущено: "
                    + string.Join(", ", pass) : ""),
                pass.Count == 0 && goodParse);

            // ---- 4. Копия оказалась испорченной: копия отложена ----------
            string four = Path.Combine(dir, "badbak");
            Directory.CreateDirectory(four);
            string file4 = Path.Combine(four, "usage-days.v1.json");
            // Scenario 4: the main file is valid, and the backup has lastSequence as a string.
            File.WriteAllText(file4, File1("[\"2026-10-01\",\"2026-10-02\"]",
                2), Utf8);
            File.WriteAllText(file4 + ".bak", "{\"schemaVersion\":1,"
                + "\"observedDays\":[\"2026-10-01\"],\"lastSequence\":\"x\"}",
                Utf8);
            var ex4 = new UsageDays(four, Id, "0.9.1");
            ex4.Load();
            // After this write, the backup is expected to hold the previous main file {D1, D2}.
            // The main file must hold {D1, D2, D3}, and the bad backup must be set aside once as
            // "…bak.corrupt-*".
            bool grew4 = ex4.Observe(new DateTime(2026, 10, 3, 10, 0, 0,
                DateTimeKind.Utc));
            var onBak4 = DaysIn(file4 + ".bak");
            check("0.9.1 ревью usage: испорченная копия при корректном основном "
                + "— копия отложена, новая копия = прежний основной {D1, D2}, "
                + "основной {D1, D2, D3}",
                ex4.State == UsageDays.Health.Ok && grew4
                && DaysIn(file4).SetEquals(want)
                && onBak4 != null && onBak4.SetEquals(
                    new HashSet<string>(new[] { "2026-10-01", "2026-10-02" }))
                && Directory.GetFiles(four, "usage-days.v1.json.bak.corrupt-*")
                    .Length == 1);

            // ---- Спуск и привязка: номер, запись, новый номер --------
            var bad2 = new List<string>();
            // Three identity cases. "id-unknown" passes an empty install id. "record-unbound"
            // stores an empty installId in both files while the current id is Id. "id-changed"
            // stores Id while the current id differs. Each must stay read-only: no write, the
            // expected State, unchanged hashes and exactly two files.
            foreach (string mode in new[] { "id-unknown", "record-unbound",
                "id-changed" })
            {
                string d = Path.Combine(dir, "r1-" + mode);
                Directory.CreateDirectory(d);
                string f = Path.Combine(d, "usage-days.v1.json");
                string b = f + ".bak";
                // rec is a JSON fragment: either an empty string literal or the quoted Id.
                string rec = mode == "record-unbound" ? "\"\""
                    : "\"" + Id + "\"";
                File.WriteAllText(f, File1("[\"2026-10-01\",\"2026-10-02\"]",
                    2, "\"2026-10-01T08:00:00Z\"", "\"2026-10-02T09:00:00Z\"",
                    rec, ""), Utf8);
                File.WriteAllText(b, File1("[\"2026-10-01\"]", 1,
                    "\"2026-10-01T08:00:00Z\"", "\"2026-10-01T08:00:00Z\"",
                    rec, ""), Utf8);
                string fa = Sha(f);
                string fb = Sha(b);
                string use = mode == "id-unknown" ? ""
                    : mode == "record-unbound" ? Id
                    : "99999999-8888-7777-6666-555555555555";
                var u = new UsageDays(d, use, "0.9.1");
                u.Load();
                bool noneWritten = !u.Observe(new DateTime(2026, 10, 3, 10, 0, 0,
                    DateTimeKind.Utc)) && !u.Observe(new DateTime(2026, 10, 4,
                    10, 0, 0, DateTimeKind.Utc));
                UsageDays.Health want2 = mode == "id-unknown"
                    ? UsageDays.Health.IdentityUnknown
                    : UsageDays.Health.IdentityMismatch;
                // A failure records the mode together with the State actually reached, for the
                // check label.
                if (!noneWritten || u.State != want2 || Sha(f) != fa
                    || Sha(b) != fb || Directory.GetFiles(d).Length != 2)
                    bad2.Add(mode + ":" + u.State);
            }
            check("0.9.1 R1 usage: номер установки не прочитан, пустая "
                + "привязка записи при новом номере, сменившийся номер — "
                + "только просмотр, ни одной записи, байты истории и .bak "
                + "прежние" + (bad2.Count > 0 ? " · " + string.Join(", ", bad2)
                    : ""), bad2.Count == 0);

            // ---- Чтение ≠ отсутствию: ReadError/неизвестно, не 0 ----
            string r2 = Path.Combine(dir, "r2-locked");
            Directory.CreateDirectory(r2);
            string fr2 = Path.Combine(r2, "usage-days.v1.json");
            File.WriteAllText(fr2, File1("[\"2026-10-01\"]", 1,
                "\"2026-10-01T08:00:00Z\"", "\"2026-10-01T08:00:00Z\"",
                "\"" + Id + "\"", ""), Utf8);
            string hr2 = Sha(fr2);
            bool locked;
            UsageDays er;
            // FileShare.None keeps an exclusive handle, so the load inside the block cannot read
            // the file. It must end in ReadError with an unknown count and refuse to Observe,
            // instead of treating the history as empty.
            using (var hold = new FileStream(fr2, FileMode.Open,
                FileAccess.Read, FileShare.None))
            {
                er = new UsageDays(r2, Id, "0.9.1");
                er.Load();
                locked = er.State == UsageDays.Health.ReadError
                    && !er.CountKnown
                    && !er.Observe(new DateTime(2026, 10, 2, 9, 0, 0,
                        DateTimeKind.Utc));
            }
            // These checks run after the handle is released, proving that nothing was written or
            // set aside while the file was locked.
            locked &= Sha(fr2) == hr2
                && Directory.GetFiles(r2).Length == 1;
            // This directory is never created. A truly missing file must give Ok with a known
            // count of 0, unlike the locked case.
            var miss = new UsageDays(Path.Combine(dir, "r2-missing"), Id,
                "0.9.1");
            miss.Load();
            bool absent = miss.State == UsageDays.Health.Ok
                && miss.CountKnown && miss.Count == 0;
            string r2f = Path.Combine(dir, "r2-future");
            Directory.CreateDirectory(r2f);
            // A schema-2 file must give ReadOnlySchema with the count unknown.
            File.WriteAllText(Path.Combine(r2f, "usage-days.v1.json"),
                "{\"schemaVersion\":2}", Utf8);
            var fu = new UsageDays(r2f, Id, "0.9.1");
            fu.Load();
            bool future = fu.State == UsageDays.Health.ReadOnlySchema
                && !fu.CountKnown;
            // checked_utc lies two minutes before at. Only a JSON boolean false yields Off; a
            // missing key, the string "false" and the number 0 all stay Unknown.
            var at = new DateTime(2026, 11, 2, 9, 0, 0, DateTimeKind.Utc);
            bool qual = PurgeStatus.Parse("{\"checked_utc\":"
                + "\"2026-11-02T08:58:00Z\"}", at).State == PurgeView.Unknown
                && PurgeStatus.Parse("{\"checked_utc\":\"2026-11-02T08:58:00Z\""
                    + ",\"enabled\":\"false\"}", at).State == PurgeView.Unknown
                && PurgeStatus.Parse("{\"checked_utc\":\"2026-11-02T08:58:00Z\""
                    + ",\"enabled\":0}", at).State == PurgeView.Unknown
                && PurgeStatus.Parse("{\"checked_utc\":\"2026-11-02T08:58:00Z\""
                    + ",\"enabled\":false}", at).State == PurgeView.Off;
            check("0.9.1 R2: заблокированный файл — ReadError без записи, а не "
                + "пустая история; настоящего отсутствия — 0 с квалификацией; "
                + "будущая схема — «—»; Off только при bool false",
                locked && absent && future && qual);

            // ---- Обычный путь: день = записать + перечитать ----------
            string n = Path.Combine(dir, "normal");
            // Normal path in an empty directory: the first Observe writes D1, a later time on the
            // same day returns false, and the next day writes D2.
            Directory.CreateDirectory(n);
            string fn = Path.Combine(n, "usage-days.v1.json");
            var un = new UsageDays(n, Id, "0.9.1");
            un.Load();
            bool e0 = un.State == UsageDays.Health.Ok && un.Count == 0;
            bool w1 = un.Observe(new DateTime(2026, 10, 1, 9, 0, 0,
                DateTimeKind.Utc));
            bool w1b = un.Observe(new DateTime(2026, 10, 1, 18, 0, 0,
                DateTimeKind.Utc));
            bool w2 = un.Observe(new DateTime(2026, 10, 2, 9, 0, 0,
                DateTimeKind.Utc));
            // A second instance re-reads from disk to confirm what was persisted. The backup must
            // equal the main file as it was before the D2 write, that is {D1}. No corrupt copies
            // and no ".tmp" file may remain.
            var un2 = new UsageDays(n, Id, "0.9.1");
            un2.Load();
            check("0.9.1 ревью usage: обычный путь — новый день пишется один "
                + "раз, копия = предыдущий основной, перечитано то же, без "
                + "отложенных файлов",
                e0 && w1 && !w1b && w2
                && DaysIn(fn).SetEquals(new HashSet<string>(
                    new[] { "2026-10-01", "2026-10-02" }))
                && DaysIn(fn + ".bak").SetEquals(new HashSet<string>(
                    new[] { "2026-10-01" }))
                && un2.State == UsageDays.Health.Ok && un2.Count == 2
                && Directory.GetFiles(n, "*.corrupt-*").Length == 0
                && !File.Exists(fn + ".tmp"));
        }
    }
}
