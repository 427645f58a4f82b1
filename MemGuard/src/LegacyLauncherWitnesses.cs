/*
 * Holds a fixed list of entries, each pairing a hex digest key with a Base64 payload and a Base64
 * signature, and turns entries into LauncherWitness objects on demand. Select looks an entry up by
 * its digest. IsKnownL0 compares a hash against the Hash that each entry's Manifest reports.
 * SelectForRoot checks a launcher file on disk against those manifests through
 * UpdateStore.VerifyExe. SelfCheck checks the whole table's integrity and shape. No state changes
 * after type initialization, and each call decodes its entries again and builds new witness
 * objects rather than caching them.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace CynoRen.MemGuard {
    internal static class LegacyLauncherWitnesses {
        /// <summary>
        /// Counts every entry, including the first seven that SelfCheck pins to OriginalSeven.
        /// </summary>
        internal static int Count { get { return entries.Length; } }
        /// <summary>
        /// Stops at the first bad entry and puts a short reason in detail, so it reports only one
        /// problem per call. detail is set on every return path. Returns true only when every entry
        /// passes and the table holds exactly 27 entries.
        /// </summary>
        internal static bool SelfCheck(out string detail) {
            // Ordinal comparison means digests that differ only in letter case count as distinct
            // and would not be caught as duplicates.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Checks run in table order, so an early failure hides any later problem.
            for (int i = 0; i < entries.Length; i++) {
                var e = entries[i];
                // The index guard confines this check to the first OriginalSeven.Length slots;
                // later entries are never compared against that list. Each of those slots must
                // match by position, so inserting or reordering anything before index 7 fails
                // here. For example, moving the second entry to index 0 reports "original entry 0
                // changed".
                if (i < OriginalSeven.Length && e.Digest != OriginalSeven[i]) { detail = "original entry " + i + " changed"; return false; }
                // HashSet.Add returns false for a repeat, so the second occurrence of a digest is
                // the one reported, shown by its first 12 characters.
                if (!seen.Add(e.Digest)) { detail = "duplicate digest " + e.Digest.Substring(0, 12); return false; }
                // Any exception from Base64 decoding, from the LauncherWitness constructor or from
                // Manifest becomes a false result carrying its message, so SelfCheck itself does
                // not throw for a malformed entry.
                try {
                    // The entry's Raw and Signature strings are Base64-decoded into byte arrays
                    // before they are handed to LauncherWitness.
                    var w = new LauncherWitness(Convert.FromBase64String(e.Raw), Convert.FromBase64String(e.Signature));
                    // Manifest gets the same fixed string used in IsKnownL0 and SelectForRoot,
                    // plus this entry's own digest, so a payload is always read against the key it
                    // is stored under.
                    var m = w.Manifest("RUNTMSAAAABMIhD4QhKVgEGId728FMNzzrxrbPYkGcp+j5GWeKmaevgOwQ2oQxGVkLP77npEoPkS/VomMBXpy36V48/IXeuM", e.Digest);
                    // A manifest that reports zero or negative Bytes counts as empty and fails the
                    // check, even when it was read without an exception.
                    if (m.Bytes <= 0) { detail = "empty launcher " + e.Digest.Substring(0, 12); return false; }
                } catch (Exception ex) { detail = "entry " + e.Digest.Substring(0, 12) + ": " + ex.Message; return false; }
            }
            // On this path detail describes the size even when the count check below fails. With
            // 26 entries it reads "entries=26" and the method returns false.
            detail = "entries=" + entries.Length;
            // The expected total is fixed here, so appending an entry to the table also needs this
            // number raised, or SelfCheck fails.
            return entries.Length == 27;
        }
        /// <summary>
        /// Returns null when the digest is not in the table. SelectForRoot uses that null as a
        /// membership test.
        /// </summary>
        internal static LauncherWitness Select(string currentDigest) {
            // Linear scan using ordinal, case-sensitive string equality. If the digest repeated,
            // the first entry would win. Each call builds a new witness and does not call
            // Manifest, so nothing beyond decoding and construction is checked here.
            foreach (var e in entries) if (e.Digest == currentDigest) return new LauncherWitness(Convert.FromBase64String(e.Raw), Convert.FromBase64String(e.Signature));
            return null;
        }
        /// <summary>
        /// Matches against the Hash inside each entry's manifest, not against the entry's Digest
        /// key. It returns true at the first match and false when none match, and an empty table
        /// also gives false.
        /// </summary>
        internal static bool IsKnownL0(string hash) {
            foreach (var e in entries) {
                // Nothing here catches exceptions, so a malformed entry reached before a match
                // throws out of IsKnownL0 instead of returning false.
                var w = new LauncherWitness(Convert.FromBase64String(e.Raw), Convert.FromBase64String(e.Signature));
                // Ordinal equality, so the caller's hash must use the same letter case and format
                // as the manifest's Hash.
                if (w.Manifest("RUNTMSAAAABMIhD4QhKVgEGId728FMNzzrxrbPYkGcp+j5GWeKmaevgOwQ2oQxGVkLP77npEoPkS/VomMBXpy36V48/IXeuM", e.Digest).Hash == hash) return true;
            }
            return false;
        }
        /// <summary>
        /// Two steps. First, currentDigest must name an entry, otherwise it returns null. Then it
        /// returns the first witness in table order whose manifest size and hash
        /// UpdateStore.VerifyExe accepts for the launcher path. The returned witness need not be
        /// the entry named by currentDigest. Returns null when no manifest matches the launcher.
        /// </summary>
        internal static LauncherWitness SelectForRoot(string currentDigest, string launcher) {
            // The witness built by Select is thrown away; only whether it is null matters here.
            if (Select(currentDigest) == null) return null;
            // Entries are tried in table order, so when more than one manifest matches the same
            // launcher, the earliest entry wins.
            foreach (var e in entries) {
                var w = new LauncherWitness(Convert.FromBase64String(e.Raw), Convert.FromBase64String(e.Signature));
                // Manifest is called outside the try below, so any exception it throws escapes
                // SelectForRoot instead of skipping the entry.
                var m = w.Manifest("RUNTMSAAAABMIhD4QhKVgEGId728FMNzzrxrbPYkGcp+j5GWeKmaevgOwQ2oQxGVkLP77npEoPkS/VomMBXpy36V48/IXeuM", e.Digest);
                // Only the manifest's Bytes and Hash are copied into the UpdateManifest given to
                // VerifyExe. Returning from inside the try stops at the first entry that does not
                // throw.
                try { UpdateStore.VerifyExe(launcher, new UpdateManifest { Bytes = m.Bytes, Hash = m.Hash }); return w; }
                catch (InvalidDataException) { continue; }
            }
            return null;
        }
        /// <summary>
        /// Digests that the first seven table entries must carry, in this exact order. SelfCheck
        /// compares by position, so changing or reordering this list invalidates the table just as
        /// changing those entries would.
        /// </summary>
        internal static readonly string[] OriginalSeven = new string[] {
            "d6fed5619f421fbff3116b1c15e206a60d05183fd2dd6e606dfb47ccb460f3b9",
            "52b6c88649a0727114d0eaeea4e99b3e92ed0a7bf9b65642c3e3e0e1ea7897da",
            "189757a2072d7bc91ddfedf0ee9b9bf4a3a3cbe74fafc6604620207e46ebaa80",
            "7b6859ecf47b3fde449e11be8cad5ccfc472292e48b2c072f1e28d43578f3346",
            "ae5e56d1696975a46794725bcbe30b564e2b7a01769142563214a0cccaf3a8a5",
            "8957fedd382836df98a144b6f97359b7981d8ab3cf06b44034972e805e509dff",
            "9f053856cc1a839b44a0809472a0cfbad9bb8485a61e319c9f4209a1b6e6e0cc"
        };
        /// <summary>
        /// One table row. All three strings are fixed when the row is built and read only through
        /// the readonly fields below.
        /// </summary>
        private sealed class Entry {
            /// <summary>
            /// Lookup key, compared ordinally in Select, SelfCheck and OriginalSeven, and passed to
            /// Manifest alongside the payload.
            /// </summary>
            internal readonly string Digest;
            /// <summary>
            /// Base64 text that is decoded as the first LauncherWitness constructor argument.
            /// </summary>
            internal readonly string Raw;
            /// <summary>
            /// Base64 text that is decoded as the second LauncherWitness constructor argument.
            /// </summary>
            internal readonly string Signature;
            /// <summary>
            /// No validation happens here. Bad Base64 surfaces only when a method decodes the
            /// field.
            /// </summary>
            internal Entry(string digest, string raw, string signature) { Digest = digest; Raw = raw; Signature = signature; }
        }
        /// <summary>
        /// The first seven rows must match OriginalSeven in order, and new rows go after them.
        /// SelfCheck also expects 27 rows in total and no repeated digest, so adding or removing a
        /// row means updating that expected count.
        /// </summary>
        private static readonly Entry[] entries = new Entry[] {
            new Entry("d6fed5619f421fbff3116b1c15e206a60d05183fd2dd6e606dfb47ccb460f3b9",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PWQ2ZmVkNTYxOWY0MjFmYmZmMzExNmIxYzE1ZTIwNmE2MGQwNTE4M2ZkMmRkNmU2MDZkZmI0N2NjYjQ2MGYzYjkKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zMTc0NApzaGEyNTY9M2IwZWQ0MTQwMGNlMmQzNjE3Mzk4YmYyMzc5MGJjMDJjNzdiMmEyZjk0NmY2OTNkYTIzYWFlM2M1MmU4MzU2Ngo=",
"juyZrnViDtKP/7Wk/+aUBqSbxrkRFhADG9d76RrR+5hr6kf/6BSllc3jwwlgug2sZapjnqBPFD5weejs0nrHuA=="),
            new Entry("52b6c88649a0727114d0eaeea4e99b3e92ed0a7bf9b65642c3e3e0e1ea7897da",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTUyYjZjODg2NDlhMDcyNzExNGQwZWFlZWE0ZTk5YjNlOTJlZDBhN2JmOWI2NTY0MmMzZTNlMGUxZWE3ODk3ZGEKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zMTc0NApzaGEyNTY9Mzg5YWUyZmVkYWM3NzY2OWUxYzgwOWY5NGU1N2VmYzkzYzk4MWQwZDcxZjE1NDg4NzljYTA3NjY1OWFlYzY5OAo=",
"i46guWWR1Y/j7AZ3aqR29TAA0PBCAjzXmEHAp4cx9+Pb+NBStLMkDO6Xgaut6q6e7T05ShHtMUb1ifI9d3CEJw=="),
            new Entry("189757a2072d7bc91ddfedf0ee9b9bf4a3a3cbe74fafc6604620207e46ebaa80",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTE4OTc1N2EyMDcyZDdiYzkxZGRmZWRmMGVlOWI5YmY0YTNhM2NiZTc0ZmFmYzY2MDQ2MjAyMDdlNDZlYmFhODAKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zMTc0NApzaGEyNTY9YjVmODVhNGM5MzE0YjJiMmVhMjM5MmRlODc3Zjk0ZWFjZTg5MWQyNzE4YjE3NDk0M2FkOTg3Nzg5ZGVlNmRjNgo=",
"jIIGdj+V8Q2Sw8nfQ5K1kGtqZvLPYZxzDmKBtnrSU2+iag7Ie+WZfnDTiCR0qxSXi6xLasfuX94adTnez83xOQ=="),
            new Entry("7b6859ecf47b3fde449e11be8cad5ccfc472292e48b2c072f1e28d43578f3346",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTdiNjg1OWVjZjQ3YjNmZGU0NDllMTFiZThjYWQ1Y2NmYzQ3MjI5MmU0OGIyYzA3MmYxZTI4ZDQzNTc4ZjMzNDYKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zMjI1NgpzaGEyNTY9NmJhNWE1ZjcyMmVhYWQ4MDNlZDkxNTAxOGU1Mjc0ZmQwMDMwODY5MmQ1ZjEwZTBlYTIzYTUyNzExYWQ3ZGIxZAo=",
"EAVREZ7WL8gib+D1NVP/NED8z9/WtPn9EivNL8BXRaInLMe0X/Taesjc9hluRVBYBRRFk1bWH+MRn9K85/KA5g=="),
            new Entry("ae5e56d1696975a46794725bcbe30b564e2b7a01769142563214a0cccaf3a8a5",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PWFlNWU1NmQxNjk2OTc1YTQ2Nzk0NzI1YmNiZTMwYjU2NGUyYjdhMDE3NjkxNDI1NjMyMTRhMGNjY2FmM2E4YTUKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zMjI1NgpzaGEyNTY9MTRjNWJkYTdiMTA4ZTY1NGRiODQ5NTg1ZjBjYWQ3NWJkZjAwNzQwZjM1MTUwZGJhZGNkOTE2Y2E1MTg0MGYwYQo=",
"FS1SHxZKrt2aFTTK9yGvPyRWczd/fmv+ZUqiTBx5CvJnuN2PIgCnkRn1Lnrtoe1j7RqrmAwMZ/IORPZx9M9l6A=="),
            new Entry("8957fedd382836df98a144b6f97359b7981d8ab3cf06b44034972e805e509dff",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTg5NTdmZWRkMzgyODM2ZGY5OGExNDRiNmY5NzM1OWI3OTgxZDhhYjNjZjA2YjQ0MDM0OTcyZTgwNWU1MDlkZmYKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zMjI1NgpzaGEyNTY9MTRjNWJkYTdiMTA4ZTY1NGRiODQ5NTg1ZjBjYWQ3NWJkZjAwNzQwZjM1MTUwZGJhZGNkOTE2Y2E1MTg0MGYwYQo=",
"Zh6cZFABjIQ1uQD6k1hbcv2FeARsv7Ie66w5PMMPiK1MM5JAtHuikPhAAx87sor8KpZSzReWs0KNIL3MKznPLA=="),
            new Entry("9f053856cc1a839b44a0809472a0cfbad9bb8485a61e319c9f4209a1b6e6e0cc",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTlmMDUzODU2Y2MxYTgzOWI0NGEwODA5NDcyYTBjZmJhZDliYjg0ODVhNjFlMzE5YzlmNDIwOWExYjZlNmUwY2MKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0yNTA4OApzaGEyNTY9ZTVhZDRmMWFhZjZlYTBhODcxYWVlMDlkMzA1YWQ1ZGZlMjUwYjY1NDg2MmI1ZmNmODUzNzAwMDVjZmU0YTA3NAo=",
"65gHt6+mkxRV9PpjvAWxshDrnRPsMDMqITDgo/cuvjVEbNSX7987WV/LRVgidZeyazMCooduO/bFmCxrfAjoxw=="),
            new Entry("5f97086c57a018a1320594be50cef351863d43862bc9610e9dfd1e30a7b1e108",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTVmOTcwODZjNTdhMDE4YTEzMjA1OTRiZTUwY2VmMzUxODYzZDQzODYyYmM5NjEwZTlkZmQxZTMwYTdiMWUxMDgKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9MThkODJhMzRlNDA4NTViZDFhZTk4MDcyYjliYjYwMGU2YjFiYzE3MjkwNzA0MDRhNTA0OTY5ZGMyNzY0NGNjMgo=",
"0TYezkt+C+2/j4AjfZRCQRzIHAXooa9c0oJzNwom7V4maAg44jMRNdKkt5wj+AAOWWjEgA4cXDQsBFHCOyi9Bg=="),
            new Entry("74d00eee72e326dea5905c5f0c9bf8698ad90aefd304e5154b9573a97d676931",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTc0ZDAwZWVlNzJlMzI2ZGVhNTkwNWM1ZjBjOWJmODY5OGFkOTBhZWZkMzA0ZTUxNTRiOTU3M2E5N2Q2NzY5MzEKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"4q6OGbCUsneCw4tfgSO/OwVFO6pSpsDnJYztgXQUM0WpPUC9RrTrLt1aDxTm+wOhkEhL6r6vkH1+X00qEJly2g=="),
            new Entry("f899f1dd81bd86e3b06bd09c36857966196529642a59c3096a77bc294ada92a4",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PWY4OTlmMWRkODFiZDg2ZTNiMDZiZDA5YzM2ODU3OTY2MTk2NTI5NjQyYTU5YzMwOTZhNzdiYzI5NGFkYTkyYTQKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"QKXZprOIB5Du9Pxvhof1bFMYMBVfHDpzC0TrZARVfyp1kXifJpBpiq8SPJ595VWLxomJfoO+eNuYN079SMmQ1g=="),
            new Entry("539a4417bef0a8fdfd12572af0d25a719740cd4b40552e29f41c8c0887e067a8",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTUzOWE0NDE3YmVmMGE4ZmRmZDEyNTcyYWYwZDI1YTcxOTc0MGNkNGI0MDU1MmUyOWY0MWM4YzA4ODdlMDY3YTgKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"jsFp2hcTrfNYmTng8dsjkSrR3OwTjByYqIgF7w6WaOCz3IJjF66EiMbuMaLC3RanF72jDUIreekx7Sb88+ZAFQ=="),
            new Entry("2c5b92c5f88f3fec5b04b16c9d57501fcd5caaf154ef132bbe4e4011cb5fa4c3",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTJjNWI5MmM1Zjg4ZjNmZWM1YjA0YjE2YzlkNTc1MDFmY2Q1Y2FhZjE1NGVmMTMyYmJlNGU0MDExY2I1ZmE0YzMKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"erdHrxyAUTiERB9TN14/lL7/U0gSjFr3RbZoJDZKn2/ULClXfwZO5Ub8a0U+e6C0mToZMEuuV7zkJYfnso5/nw=="),
            new Entry("1239ee767ffd8ab04e802b454d8dfa0479c33de3915d7c7633a922994e4fad07",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTEyMzllZTc2N2ZmZDhhYjA0ZTgwMmI0NTRkOGRmYTA0NzljMzNkZTM5MTVkN2M3NjMzYTkyMjk5NGU0ZmFkMDcKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"RqEiC/wNvh+MmoDbc3+igcB5fBw94dIvrXBJet5PqvkbvyBFnd0lV+J6jufjZaJLmh0tN2la9/RVrnms7IP02g=="),
            new Entry("a15d669fcabc4b8d766e99e19daa73e03f62f9f65336ce02b61ad66b967e27ce",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PWExNWQ2NjlmY2FiYzRiOGQ3NjZlOTllMTlkYWE3M2UwM2Y2MmY5ZjY1MzM2Y2UwMmI2MWFkNjZiOTY3ZTI3Y2UKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"k+LMiUYVnkftS6iF4KowowoLwFJ3awTWd61WVPV9PVgIKqhnlvnNWApNE7gzRRBlGr95jeje6806xg7Icf0J9A=="),
            new Entry("83e645598be4aa793d289cdc70f5b81c5f4d100b5b26c73095600d44a2164565",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTgzZTY0NTU5OGJlNGFhNzkzZDI4OWNkYzcwZjViODFjNWY0ZDEwMGI1YjI2YzczMDk1NjAwZDQ0YTIxNjQ1NjUKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"9sTb4FWBpMwzmohZErZ0xabFZVR5yfGFfpR2KGnOGkAQEBRhobdiPYCul8TEnG385DQOU0pP00jGjy8xO/rl0Q=="),
            new Entry("cba65bec980c483c652e6c8cd9402e23a33cb797ae00c7bda1c26ceafc65c3ca",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PWNiYTY1YmVjOTgwYzQ4M2M2NTJlNmM4Y2Q5NDAyZTIzYTMzY2I3OTdhZTAwYzdiZGExYzI2Y2VhZmM2NWMzY2EKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"2zG2M9COPQPnc0TzlCSoqw5PO7j84BA8E4ozifSkpTmtikwZiNd3Zq6LAW+G1pDqjfFYSLZx2ESv2LgOQ6QWjw=="),
            new Entry("2dc4d3799aa5126009d059846941f67fdf33109b84b79afba3a7b795c0d5445c",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTJkYzRkMzc5OWFhNTEyNjAwOWQwNTk4NDY5NDFmNjdmZGYzMzEwOWI4NGI3OWFmYmEzYTdiNzk1YzBkNTQ0NWMKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"RPeU24ZwbWyG1IZCm2SfXenx29IdvZkwyR3jCAQ1l5FDq/1FIihyeKIdoU8BHiBptvb1NfE2lEjju9Waf06Yog=="),
            new Entry("cf8e853075b9399c7d62e2d5d97551cdfea9a13cc5948caa624212d4478cc9a8",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PWNmOGU4NTMwNzViOTM5OWM3ZDYyZTJkNWQ5NzU1MWNkZmVhOWExM2NjNTk0OGNhYTYyNDIxMmQ0NDc4Y2M5YTgKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"l2UR1aSzvvU4eVbQ01IWeKv8ulO92AfWVs39pdiW7wycD6yuq+icQ4Nqp57rdIyrZvXA3o/cyHGricQjwb0+Ag=="),
            new Entry("5d85b57e30e414ec2c88b7728173327de81870bd6b5a650f650cc1e0e9f8d7f4",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTVkODViNTdlMzBlNDE0ZWMyYzg4Yjc3MjgxNzMzMjdkZTgxODcwYmQ2YjVhNjUwZjY1MGNjMWUwZTlmOGQ3ZjQKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"i05mMNtWpQ/OlAI5WiDX69kToDRhQJxzwsmSSRS22QfRPQ5K7S9GmtZ5cp0y4Qph8/BBBbuI3svilZhLdNGmog=="),
            new Entry("d6b2915a47724b45d23a8390a9a2c12e13f5c7eefd337aec9f400ce6a6a6ded3",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PWQ2YjI5MTVhNDc3MjRiNDVkMjNhODM5MGE5YTJjMTJlMTNmNWM3ZWVmZDMzN2FlYzlmNDAwY2U2YTZhNmRlZDMKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"a+hFsFAIWJTSnSdEKAkR3noYFfIEkKP/pPiyZWVZhu1VMuZFWO9K0P59mIyZdzNHaUn6MNaI7KgV2oCUIBJdZg=="),
            new Entry("dfc88aec7eeb0dac82332727e3a9cc13f8d15de5d082d8d84fe1b1102726bbea",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PWRmYzg4YWVjN2VlYjBkYWM4MjMzMjcyN2UzYTljYzEzZjhkMTVkZTVkMDgyZDhkODRmZTFiMTEwMjcyNmJiZWEKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"/uFRNL5T9vjMJscwohXTd7wOBpbobVLGXlim8qaiwuYuLf99k4WNJSuC+uwPqpYEtN4Q/ospetWVYPFT73gR3w=="),
            new Entry("12c77f65dae99191ee5b6cec5bc7d89f8657fc050708baa3f901f38767acc08f",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTEyYzc3ZjY1ZGFlOTkxOTFlZTViNmNlYzViYzdkODlmODY1N2ZjMDUwNzA4YmFhM2Y5MDFmMzg3NjdhY2MwOGYKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"d0SRVO87SDhkRG34O3V4Lcj1P7kRJSyNZg3ieRTfG9ImpDeX39H8WyJYaNgeolCu3tI27EBjmiD30QSrcCwWuA=="),
            new Entry("07637d6243ffec9499d0054af3dbb0df33a03335b664975e524c52aef223ae4e",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTA3NjM3ZDYyNDNmZmVjOTQ5OWQwMDU0YWYzZGJiMGRmMzNhMDMzMzViNjY0OTc1ZTUyNGM1MmFlZjIyM2FlNGUKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"82ZCwy5viJP8UY/OsUvJtFKLRpcsuaaLn87MiR4E+ktVeF95EQ5+/HPAVBZk83K3Zo5ZQd9ItuCplHvmup10Dg=="),
            new Entry("2c8aa90671b11f68b8b296a05f72928ddd3859c2a01479f837afcee14d9f2ca7",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTJjOGFhOTA2NzFiMTFmNjhiOGIyOTZhMDVmNzI5MjhkZGQzODU5YzJhMDE0NzlmODM3YWZjZWUxNGQ5ZjJjYTcKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"vhFqNYPnHe9uDPPErtuqGYoidqLkdbQgXbAAeUxOtLHZps+fu0XzfC6qjoMyI1+kouiqvUiFSjLAIcvYxCNjcg=="),
            new Entry("158a0bb5c93422b8b108db3ded05f891e937afeb58bfd0252c4e51e4b3be9029",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTE1OGEwYmI1YzkzNDIyYjhiMTA4ZGIzZGVkMDVmODkxZTkzN2FmZWI1OGJmZDAyNTJjNGU1MWU0YjNiZTkwMjkKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"bqsLHFUv+OsnBfc5x5hYX/tM/SPkCnWnr7s766wNIkbADyn8vDrQ/bg9VlETXjKharDyoLfVZ0oRUB1ZAYOD5w=="),
            new Entry("8962325e97ff807f2c24797b4509c66e58a5de01eaa9626db8709ca645115b4d",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTg5NjIzMjVlOTdmZjgwN2YyYzI0Nzk3YjQ1MDljNjZlNThhNWRlMDFlYWE5NjI2ZGI4NzA5Y2E2NDUxMTViNGQKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"pgIRh0tjvHU/SY2MYqmqskfIeLi9anTbflqVvl/e3wur6Pi42HLpBUvOE9kGa5/np6wgW2ieWmgLf/7zAudacQ=="),
            new Entry("8813d75c642f598077778d3a273284aa4538fb2657975a45ecbb2d43492ddce3",
"TUVNR1VBUkQtTEFVTkNIRVItMQphcHBfbWFuaWZlc3Rfc2hhMjU2PTg4MTNkNzVjNjQyZjU5ODA3Nzc3OGQzYTI3MzI4NGFhNDUzOGZiMjY1Nzk3NWE0NWVjYmIyZDQzNDkyZGRjZTMKZmlsZT1NZW1HdWFyZExhdW5jaGVyLmV4ZQpieXRlcz0zNjM1MgpzaGEyNTY9NmJlZmE0MGJhNjUyMDZmNGNlYzA1M2ViMzA4YjgwOWMzMDUyNDFlNWNjNGM5ZmI0ZmNmYzVkZDAxYjgxNWNmYgo=",
"s4PIxsNLa3uXBh3dvOPSYzGN4nwbXuY6mp1RYpIm0cM+K8FJ+yjVpAVwk7c+71+xqOM59vGI+UVWn3/UPqdhHQ==")
        };
    }
}
