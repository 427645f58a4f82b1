/*
 * Takes a referral code from the file name the program was started under, keeps the first code
 * found in a small text file under local application data, and reads it back on demand.
 * FromFileName accepts only the referral naming pattern and gives null otherwise. Capture runs it
 * on the executable's name and writes the code once, through a temporary file and a move, so a
 * store already in place is never replaced. Read applies the same code rule to the stored text.
 * SelfCheck runs these paths and ProductLinks.ExchangeFor through a pass/fail callback.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace CynoRen.MemGuard
{
    internal static class ReferralTicket
    {
        /// <summary>
        /// The prefix and ".exe" match in any case, but the captured code is case-sensitive ASCII
        /// letters, digits, '_' and '-', 4 to 32 long. The optional " (1)" or "(2)" part allows a
        /// copy suffix before the extension, and the end anchor rejects anything after ".exe", such
        /// as ".exe.txt".
        /// </summary>
        private static readonly Regex Name = new Regex(
            @"^(?i:MemGuard-ref-)([A-Za-z0-9_-]{4,32})(?: ?\(\d+\))?(?i:\.exe)$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// The code alphabet on its own, shared by FromFileName and Read so a stored code and a
        /// file-name code obey one rule.
        /// </summary>
        private static readonly Regex Code = new Regex("^[A-Za-z0-9_-]{4,32}$",
            RegexOptions.CultureInvariant);

        internal static string FromFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            var m = Name.Match(fileName);
            // The captured group is matched again against Code on its own, and the self-check
            // expects a Kelvin sign inside the code to give null.
            if (!m.Success || !Code.IsMatch(m.Groups[1].Value)) return null;
            return m.Groups[1].Value;
        }

        internal static string StorePath()
        {
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                @"CynoRen\MemGuard\data\referral.txt");
        }

        internal static void Capture(string exePath, string store)
        {
            Capture(exePath, store, null);
        }

        internal static void Capture(string exePath, string store, Action prepared)
        {
            string temp = null;
            try
            {
                string code = FromFileName(Path.GetFileName(exePath));
                // First code wins: once the store exists nothing is written, which the
                // self-check's second Capture relies on. A plain name such as MemGuard.exe gives
                // no code and no file.
                if (code == null || File.Exists(store)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(store));
                // A unique name beside the store keeps the later move inside one folder and lets
                // CreateNew fail rather than reuse another writer's file.
                temp = store + ".tmp-" + Guid.NewGuid().ToString("N");
                using (var f = new FileStream(temp, FileMode.CreateNew,
                           FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = new UTF8Encoding(false).GetBytes(code);
                    f.Write(bytes, 0, bytes.Length);
                    // Flush(true) asks for the bytes to reach the disk before the file appears
                    // under the store name.
                    f.Flush(true);
                }
                // Runs after the write and before the move, while only the temporary file exists.
                if (prepared != null) prepared();
                // The two-argument File.Move does not overwrite: if the store appeared in the
                // meantime it throws IOException, which is swallowed, and the finally block
                // deletes this temporary file.
                File.Move(temp, store);
                // Cleared so the finally block leaves the moved file alone.
                temp = null;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            finally
            {
                if (temp != null)
                {
                    try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }

        internal static string Read(string store)
        {
            try
            {
                if (!File.Exists(store)) return null;
                // Only surrounding whitespace is trimmed; any other character outside the code
                // alphabet, as in "x y&z=1", makes the result null.
                string code = File.ReadAllText(store).Trim();
                return Code.IsMatch(code) ? code : null;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// check receives a description and whether it held. The file checks work in a fresh folder
        /// under the temp path, so the real store is untouched, and the folder is deleted
        /// afterwards with failures ignored.
        /// </summary>
        internal static void SelfCheck(Action<string, bool> check)
        {
            check("0.13 referral code is read only from the licensed file name",
                FromFileName("MemGuard-ref-AbC12345.exe") == "AbC12345" &&
                FromFileName("memguard-ref-AbC12345 (1).exe") == "AbC12345" &&
                FromFileName("MemGuard-ref-AbC12345(2).exe") == "AbC12345" &&
                FromFileName("MemGuard-ref-Ab\u212A123.exe") == null &&
                FromFileName("MemGuard.exe") == null &&
                FromFileName("MemGuard-site.exe") == null &&
                FromFileName("MemGuard-ref-a.exe") == null &&
                FromFileName("MemGuard-ref-../x.exe") == null &&
                FromFileName("MemGuard-ref-a%20bcd.exe") == null &&
                FromFileName("MemGuard-ref-abcd.exe.txt") == null &&
                FromFileName(null) == null);
            check("0.13 exchange link carries the code only when there is one",
                ProductLinks.ExchangeFor(null) == ProductLinks.Exchange &&
                ProductLinks.ExchangeFor("") == ProductLinks.Exchange &&
                ProductLinks.ExchangeFor("AbC12345") ==
                    "https://cynoren.example/register?ref=AbC12345");

            string dir = Path.Combine(Path.GetTempPath(),
                "mg-ref-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The store sits one folder below dir, so Capture's CreateDirectory has to create
                // it.
                string store = Path.Combine(dir, @"data\referral.txt");
                Capture(@"C:\x\MemGuard.exe", store);
                bool none = !File.Exists(store) && Read(store) == null;
                Capture(@"C:\x\MemGuard-ref-First123.exe", store);
                Capture(@"C:\x\MemGuard-ref-Second123.exe", store);
                check("0.13 referral code is stored once and the first one wins",
                    none && Read(store) == "First123");
                File.WriteAllText(store, "x y&z=1");
                check("0.13 a damaged referral file gives no code", Read(store) == null);
            }
            finally
            {
                try { Directory.Delete(dir, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
