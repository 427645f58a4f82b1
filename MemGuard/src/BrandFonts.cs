/*
 * Loads three embedded Brygada 1918 font files and their licence text from assembly resources,
 * checks each against a SHA-256 constant, registers the fonts both in a GDI+ PrivateFontCollection
 * and with GDI as process-private memory fonts, and parses the Regular file's cmap into a set of
 * code points. Init must succeed first: until then cmap is null, so BrandHas accepts only blanks.
 * Runs splits text into pieces that one font can draw: the brand font, the first fallback face
 * whose cmap (read through GetFontData and cached per face and per code point) holds the point, or
 * an Unsupported piece shown as U+XXXX. Each miss is recorded once in Fallbacks. ProbeGdi and
 * InstalledCopies report which font bytes GDI really selects and whether a system copy exists, and
 * Shutdown releases everything under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

// Фирменный шрифт Brygada 1918: три начертания (Regular, SemiBold, Bold) из ресурсов
// сборки, сверка SHA-256, частная регистрация в GDI и проверяемое покрытие текста.

namespace CynoRen.MemGuard {
    /// <summary>Фирменный шрифт Brygada 1918 и проверяемое покрытие текста.</summary>
    internal static class BrandFonts {
        // ------------------------------------------------------------- resources

        public const string ResRegular = "MemGuard.Fonts.Brygada.Regular.ttf";
        public const string ResSemiBold = "MemGuard.Fonts.Brygada.SemiBold.ttf";
        public const string ResBold = "MemGuard.Fonts.Brygada.Bold.ttf";
        public const string ResOfl = "MemGuard.Fonts.Brygada.OFL.txt";

        /// <summary>
        /// Lowercase hex, compared ordinally with the output of Sha: Load throws on any mismatch,
        /// and ProbeGdi uses the three font hashes to label a selected font as embedded.
        /// </summary>
        public const string ShaRegular = "4d335a7315afbbd0f641fd51694ad27d29d012347b952c353eb51b00efd7fb20";
        public const string ShaBold = "ef13a35dc544d48a86ae945172ae073405a6f75428e6f6bfe4b954083afaae98";
        public const string ShaSemiBold = "6833da6722800d39b6d3305bca7c186b30e64e544303a9fd587f6ea40c4c7f48";
        public const string ShaOfl = "733ac89b598ee093fe094927a8e66a988423a61b745c62233a2b0d6e2a159e58";

        // Имена семейств, как их отдаёт PrivateFontCollection.
        public const string Family = "Brygada 1918";
        /// <summary>
        /// SemiBold is looked up as a separate family name, whereas Bold must appear as a style of
        /// the Regular family.
        /// </summary>
        public const string FamilySemiBold = "Brygada 1918 SemiBold";

        // ----------------------------------------------------------- GDI handles

        // Шрифты из памяти видны только этому процессу и не перечисляются системой.
        [DllImport("gdi32.dll")] private static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, out uint pcFonts);
        [DllImport("gdi32.dll")] private static extern bool RemoveFontMemResourceEx(IntPtr h);

        // ------------------------------------------------- native font metadata

        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern int GetTextFaceW(IntPtr dc, int count, StringBuilder face);
        [DllImport("gdi32.dll")] private static extern uint GetFontData(IntPtr dc, uint table, uint offset, byte[] buffer, uint length);

        // Тег таблицы для GetFontData: байты 'c','m','a','p' в порядке файла, начиная с младшего.
        private const uint CmapTag = 0x70616D63; // 'cmap'

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern uint GetGlyphIndicesW(IntPtr dc, string text, int count, [Out] ushort[] glyphs, uint flags);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr CreateFontW(int h, int w, int esc, int orient, int weight, uint italic, uint underline, uint strike, uint charset, uint outPrecision, uint clipPrecision, uint quality, uint pitch, string face);
        private const uint GGI_MARK_NONEXISTING_GLYPHS = 1;

        // Ключ участка, для которого нет ни одного шрифта.
        private const string NoFace = "\0none";

        /// <summary>
        /// Guards Init, Shutdown, both caches and Fallbacks. FaceCmap and FaceFor release it during
        /// their GDI work, so two threads may compute the same entry; the later write stores an
        /// equal result.
        /// </summary>
        private static readonly object sync = new object();
        private static readonly List<IntPtr> gdiHandles = new List<IntPtr>();
        /// <summary>
        /// Each buffer backs a font registered with both GDI+ and GDI, so it is freed only in
        /// Shutdown, after the handles are removed and the collection is disposed.
        /// </summary>
        private static readonly List<IntPtr> memory = new List<IntPtr>(); // AllocCoTaskMem
        private static PrivateFontCollection pfc;
        /// <summary>
        /// Null until Init succeeds; it then holds the code points that the Regular file maps to a
        /// non-zero glyph.
        /// </summary>
        private static HashSet<int> cmap;
        /// <summary>
        /// Empty unless Init failed, in which case it holds the exception type name and message.
        /// </summary>
        public static string Error = "";
        /// <summary>
        /// Ready becomes true only after every check in Init passes. Initialized is set before any
        /// work, so a failed Init is never retried, and Shutdown does not reset it.
        /// </summary>
        public static bool Ready;
        public static bool Initialized;
        public static string OflText = "";

        // Семейства, найденные после регистрации; Bold проверяется внутри Regular.
        public static FontFamily Regular;
        public static FontFamily SemiBold;
        /// <summary>
        /// Sum of the pcFonts counts over the three font files.
        /// </summary>
        public static uint GdiFontsAdded; // число, вернувшее AddFontMemResourceEx

        /// <summary>
        /// One "name=sha=length" entry per Load call, added before the hash check, so a mismatching
        /// resource is still listed.
        /// </summary>
        public static readonly List<string> Resources = new List<string>();
        /// <summary>
        /// Deduplicated "element|kind|text|face" lines written by Note.
        /// </summary>
        public static readonly List<string> Fallbacks = new List<string>();

        // ----------------------------------------------------------- cmap shaping

        // Резервная цепочка: выбирается первый шрифт, в cmap которого есть нужная точка.
        internal static readonly string[] FallbackFaces = new string[] {
            "Segoe UI", "Segoe UI Symbol", "Segoe UI Emoji", "Segoe UI Historic", "Nirmala UI",
            "Malgun Gothic", "Yu Gothic UI", "Microsoft YaHei UI", "Microsoft JhengHei UI", "SimSun-ExtB", "SimSun-ExtG",
        };

        /// <summary>
        /// Keys ignore case. A null value is cached as well, meaning the face was unavailable or
        /// unreadable, so it is not probed again.
        /// </summary>
        private static readonly Dictionary<string, HashSet<int>> faceCmaps = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Also caches null for points that no fallback face covers.
        /// </summary>
        private static readonly Dictionary<int, string> faceForPoint = new Dictionary<int, string>();

        // ----------------------------------------------------------- fonts bytes

        /// <summary>Регистрирует три начертания из ресурсов и разбирает cmap Regular. Повторный вызов ничего не делает.</summary>
        public static void Init() {
            lock (sync) {
                if (Initialized) return;
                Initialized = true;
                try {
                    Assembly asm = typeof(BrandFonts).Assembly;
                    // Loads run in order and the first failure stops the rest, so Resources lists
                    // only the resources reached.
                    byte[] r = Load(asm, ResRegular, ShaRegular);
                    byte[] s = Load(asm, ResSemiBold, ShaSemiBold);
                    byte[] b = Load(asm, ResBold, ShaBold);
                    byte[] oflBytes = Load(asm, ResOfl, ShaOfl);
                    OflText = Encoding.UTF8.GetString(oflBytes);
                    pfc = new PrivateFontCollection();
                    // GDI+ registration yields the FontFamily objects, while the GDI registration
                    // lets HFONT-based text find the same faces by name.
                    foreach (byte[] f in new byte[][] { r, s, b }) {
                        IntPtr p = Marshal.AllocCoTaskMem(f.Length);
                        Marshal.Copy(f, 0, p, f.Length);
                        memory.Add(p);
                        pfc.AddMemoryFont(p, f.Length);
                        uint added;
                        IntPtr h = AddFontMemResourceEx(p, (uint)f.Length, IntPtr.Zero, out added);
                        // A zero handle means GDI rejected the file. The throw lands in the catch,
                        // leaving Ready false, while the buffers and handles already added stay
                        // listed for Shutdown.
                        if (h == IntPtr.Zero) throw new InvalidOperationException("AddFontMemResourceEx: 0");
                        gdiHandles.Add(h);
                        GdiFontsAdded += added;
                    }
                    // Family names are matched exactly and case-sensitively.
                    Regular = pfc.Families.FirstOrDefault(f => f.Name == Family);
                    SemiBold = pfc.Families.FirstOrDefault(f => f.Name == FamilySemiBold);
                    if (Regular == null)
                        throw new InvalidOperationException("семейство «" + Family + "» не найдено: " + string.Join(", ", pfc.Families.Select(f => f.Name)));
                    if (!Regular.IsStyleAvailable(FontStyle.Bold))
                        throw new InvalidOperationException("Bold 700 не найден в «" + Family + "»");
                    if (SemiBold == null)
                        throw new InvalidOperationException("SemiBold 600 не найден: " + string.Join(", ", pfc.Families.Select(f => f.Name)));
                    // Only the Regular bytes are parsed, so coverage of the SemiBold and Bold
                    // files is not checked here.
                    cmap = ReadCmap(r);
                    Ready = true;
                } catch (Exception e) {
                    Ready = false;
                    Error = e.GetType().Name + ": " + e.Message;
                }
            }
        }

        // Ресурс сверяется с SHA-256 — битые байты отсекаются здесь же.
        private static byte[] Load(Assembly asm, string name, string sha) {
            // Manifest resource names are case-sensitive; a null stream means the name is absent.
            using (Stream s = asm.GetManifestResourceStream(name)) {
                if (s == null) throw new InvalidOperationException("нет ресурса " + name);
                MemoryStream ms = new MemoryStream();
                s.CopyTo(ms);
                byte[] bytes = ms.ToArray();
                string got = Sha(bytes);
                Resources.Add(name + "=" + got + "=" + bytes.Length.ToString(CultureInfo.InvariantCulture));
                if (got != sha) throw new InvalidOperationException("SHA ресурса " + name + " не совпал: " + got);
                return bytes;
            }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, two per hash byte; a byte 0x0A, for example,
        /// becomes "0a".
        /// </summary>
        public static string Sha(byte[] bytes) {
            using (SHA256 h = SHA256.Create())
                return string.Concat(h.ComputeHash(bytes).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        public static void Shutdown() {
            lock (sync) {
                // Release runs in the reverse order of creation: GDI handles first, then the
                // collection, and only then the memory beneath both.
                for (int i = gdiHandles.Count - 1; i >= 0; i--) RemoveFontMemResourceEx(gdiHandles[i]);
                gdiHandles.Clear();
                if (pfc != null) { pfc.Dispose(); pfc = null; }
                for (int i = memory.Count - 1; i >= 0; i--) Marshal.FreeCoTaskMem(memory[i]);
                memory.Clear();
                Ready = false;
            }
        }

        // --- cmap (sfnt, формат 12; при его отсутствии — формат 4) ---

        private static HashSet<int> ReadCmap(byte[] f) {
            // In the sfnt header, numTables sits at offset 4 and 16-byte table records start at 12
            // (tag, checksum, offset, length). For example, the second record is at 28 and its
            // table offset at 36. With no cmap, the result is empty and only blanks count as
            // brand.
            int n = U16(f, 4);
            int at = -1;
            for (int i = 0; i < n; i++) {
                int rec = 12 + i * 16;
                if (Encoding.ASCII.GetString(f, rec, 4) == "cmap") { at = (int)U32(f, rec + 8); break; }
            }
            if (at < 0) return new HashSet<int>();
            return ParseCmap(f, at);
        }

        // Разбор таблицы cmap с заданным смещением: формат 12, при его отсутствии — формат 4.
        private static HashSet<int> ParseCmap(byte[] f, int cmapAt) {
            HashSet<int> set = new HashSet<int>();
            // The cmap header holds a version and then numTables. Eight-byte encoding records
            // follow from offset 4: platform, encoding, and a subtable offset measured from the
            // start of cmap.
            int tables = U16(f, cmapAt + 2);
            int sub = -1;
            int fmt = 0;
            for (int t = 0; t < tables; t++) {
                int rec = cmapAt + 4 + t * 8;
                int platform = U16(f, rec), enc = U16(f, rec + 2);
                int at = cmapAt + (int)U32(f, rec + 4);
                // Subtables whose offset points past the end of the data are skipped.
                if (at + 2 > f.Length) continue;
                int fmtOfSub = U16(f, at);
                // Pairs (3,10), (0,4) and (0,6) cover the full repertoire; (3,1) and (0,3) cover
                // only the BMP.
                bool wide = (platform == 3 && enc == 10) || (platform == 0 && (enc == 4 || enc == 6));
                bool bmp = (platform == 3 && enc == 1) || (platform == 0 && enc == 3);
                // Полный cmap предпочтительнее BMP, даже если он стоит ниже в таблице:
                // символов из дополнительных плоскостей формат 4 не видит.
                if (wide && fmtOfSub == 12) { sub = at; fmt = 12; break; }
                // The fmt == 0 test keeps the first BMP format 4 subtable found, while a later
                // wide format 12 still replaces it.
                if (bmp && fmtOfSub == 4 && fmt == 0) { sub = at; fmt = 4; }
            }
            if (sub < 0) return set;
            if (fmt == 12) {
                // In format 12 the group count is at +12, and 12-byte groups (startChar, endChar,
                // startGlyph) start at +16. Each group maps code c to startGlyph + (c - first).
                // Example: first 0x41, last 0x43, glyph 0 maps 0x41 to glyph 0, which is skipped,
                // and adds 0x42 and 0x43. The 0x110000 bound keeps the result inside Unicode.
                long groups = U32(f, sub + 12);
                for (long i = 0; i < groups; i++) {
                    int g = sub + 16 + (int)i * 12;
                    long first = U32(f, g), last = U32(f, g + 4), glyph = U32(f, g + 8);
                    for (long c = first; c <= last && c < 0x110000; c++)
                        if (glyph + (c - first) != 0) set.Add((int)c);
                }
                return set;
            }
            // segCountX2 is at +6. endCode starts at +14, followed by a 2-byte pad, then
            // startCode, idDelta and idRangeOffset at seg*2 bytes each. With seg = 3: end =
            // sub+14, start = sub+22, delta = sub+28, rangeOff = sub+34.
            int seg = U16(f, sub + 6) / 2;
            int end = sub + 14, start = end + seg * 2 + 2, delta = start + seg * 2, rangeOff = delta + seg * 2;
            for (int i = 0; i < seg; i++) {
                int e = U16(f, end + i * 2), s = U16(f, start + i * 2);
                // idDelta is a signed 16-bit value, hence the cast through short.
                int d = (short)U16(f, delta + i * 2), ro = U16(f, rangeOff + i * 2);
                // 0xFFFF is skipped because it only marks the closing segment.
                for (int c = s; c <= e && c != 0xffff; c++) {
                    int glyph;
                    // Glyph = (c + idDelta) mod 65536. For example, c = 0x41 with d = -29 gives
                    // 0x24.
                    if (ro == 0) glyph = (c + d) & 0xffff;
                    else {
                        // idRangeOffset counts from the address of its own entry, so the glyph
                        // entry lies ro + 2*(c - s) bytes past rangeOff[i]. The delta is applied
                        // only to a non-zero entry.
                        int gi = rangeOff + i * 2 + ro + (c - s) * 2;
                        // A read past the end of the data counts as glyph 0, meaning the point is
                        // not mapped.
                        glyph = gi + 1 < f.Length ? U16(f, gi) : 0;
                        if (glyph != 0) glyph = (glyph + d) & 0xffff;
                    }
                    if (glyph != 0) set.Add(c);
                }
            }
            return set;
        }

        /// <summary>
        /// Both readers are big-endian, as sfnt data is. U32 returns a long, so values of 2^31 and
        /// above stay positive.
        /// </summary>
        private static int U16(byte[] b, int at) { return (b[at] << 8) | b[at + 1]; }
        private static long U32(byte[] b, int at) { return ((long)b[at] << 24) | ((long)b[at + 1] << 16) | ((long)b[at + 2] << 8) | b[at + 3]; }

        public static int CmapCount { get { return cmap == null ? 0 : cmap.Count; } }

        /// <summary>
        /// Null or empty text counts as covered. Otherwise, before Init succeeds, the result is
        /// false.
        /// </summary>
        public static bool Covers(string text) {
            if (string.IsNullOrEmpty(text)) return true;
            if (cmap == null) return false;
            return CodePoints(text).All(BrandHas);
        }

        public static string Escape(string text) {
            // Blanks are dropped, and X4 only sets a minimum width: "a b" gives "U+0061 U+0062",
            // and 0x1F600 gives "U+1F600".
            return string.Join(" ", CodePoints(text).Where(c => !Blank(c)).Select(c => "U+" + unchecked((uint)c).ToString("X4", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Make sets Face or Unsupported but never both; when neither is set, the run uses the
        /// brand font.
        /// </summary>
        public sealed class Run {
            public string Text = "";
            public string Face; // имя резервного шрифта или null — свой
            public bool Unsupported; // нет ни в одном шрифте — экранируется, не рисуется
            public bool Brand { get { return Face == null && !Unsupported; } }
            /// <summary>
            /// Unsupported runs are shown as their escaped code points instead of their text.
            /// </summary>
            public string Shown { get { return Unsupported ? BrandFonts.Escape(Text) : Text; } }
        }

        // Текст режется на участки так, чтобы весь участок рисовался одним шрифтом.
        // Пробелы принадлежат текущему участку. Отсутствующее в цепочке экранируется
        // как U+XXXX (Unsupported).
        public static List<Run> Runs(string text, string element) {
            List<Run> runs = new List<Run>();
            StringBuilder cur = new StringBuilder();
            // Run keys: "" for brand, NoFace for unsupported, otherwise the name of a fallback
            // face.
            string key = "";
            foreach (int c in CodePoints(text)) {
                string k;
                // A blank joins the current run, except after an unsupported run, where it takes
                // the brand key. So for "X Y", with X unsupported and Y brand, the result is a run
                // "X" followed by a brand run " Y".
                if (Blank(c)) k = key == NoFace ? "" : key;
                else if (c >= 0xD800 && c <= 0xDFFF) k = NoFace; // непарный суррогат — не код точки
                else if (BrandHas(c)) k = "";
                else k = FaceFor(c) ?? NoFace;
                // A run is closed only on a key change; the first code point never closes one
                // because cur is still empty.
                if (cur.Length > 0 && k != key) { runs.Add(Make(cur.ToString(), key)); cur.Clear(); }
                key = k;
                // char.ConvertFromUtf32 rejects surrogate values, so a lone surrogate is appended
                // as its own char.
                cur.Append(c >= 0xD800 && c <= 0xDFFF ? ((char)c).ToString() : char.ConvertFromUtf32(c));
            }
            if (cur.Length > 0) runs.Add(Make(cur.ToString(), key));
            // Each fallback or unsupported run is noted with its blanks trimmed; Note drops
            // repeats.
            foreach (Run r in runs) {
                // Пробелы по краям участка не значимы; показывается реальный текст.
                if (r.Unsupported) Note(element + "|unsupported|" + r.Text.Trim() + "|none");
                else if (r.Face != null) Note(element + "|cmap-miss|" + r.Text.Trim() + "|" + r.Face);
            }
            return runs;
        }

        private static Run Make(string text, string key) {
            if (key == "") return new Run { Text = text };
            if (key == NoFace) return new Run { Text = text, Unsupported = true };
            return new Run { Text = text, Face = key };
        }

        /// <summary>
        /// A valid surrogate pair becomes one code point, and an unpaired surrogate is kept as its
        /// raw value in 0xD800–0xDFFF for callers to test. Null gives an empty list. For example,
        /// "a😀" gives [0x61, 0x1F600].
        /// </summary>
        public static List<int> CodePoints(string text) {
            List<int> list = new List<int>();
            string s = text ?? "";
            for (int i = 0; i < s.Length; i++) {
                int c = s[i];
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) {
                    c = char.ConvertToUtf32(s[i], s[i + 1]);
                    i++;
                }
                list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// Control characters, space and no-break space always count as covered and never start a
        /// run of their own.
        /// </summary>
        private static bool Blank(int c) { return c <= 0x20 || c == 0xA0; }

        /// <summary>Покрытие собственного состава вшитой Brygada.</summary>
        public static bool BrandHas(int c) { return Blank(c) || (cmap != null && cmap.Contains(c)); }

        /// <summary>Уникальные точки, которых нет в собственном составе Brygada.</summary>
        public static string Missing(string text) {
            // Points are listed in order of first appearance. Each distinct lone surrogate adds a
            // U+FFFD, so the result can repeat U+FFFD.
            HashSet<int> seen = new HashSet<int>();
            StringBuilder sb = new StringBuilder();
            foreach (int c in CodePoints(text))
                if (!BrandHas(c) && seen.Add(c))
                    sb.Append(char.ConvertFromUtf32((c >= 0xD800 && c <= 0xDFFF) ? 0xFFFD : c));
            return sb.ToString();
        }

        /// <summary>
        /// The cache is checked under the lock, the GDI probe runs outside it, and the result, null
        /// included, is stored afterwards.
        /// </summary>
        private static HashSet<int> FaceCmap(string face) {
            lock (sync) {
                HashSet<int> cached;
                if (faceCmaps.TryGetValue(face, out cached)) return cached;
            }
            HashSet<int> set = null;
            IntPtr dc = CreateCompatibleDC(IntPtr.Zero), old = IntPtr.Zero, fh = IntPtr.Zero;
            try {
                // Height -32 asks for a 32-unit character height, with weight 400 and
                // DEFAULT_CHARSET (1).
                fh = CreateFontW(-32, 0, 0, 0, 400, 0, 0, 0, 1, 0, 0, 0, 0, face);
                if (fh != IntPtr.Zero) {
                    old = SelectObject(dc, fh);
                    StringBuilder sb = new StringBuilder(64);
                    GetTextFaceW(dc, 64, sb);
                    // When the face is not installed, GDI substitutes another font. Comparing the
                    // selected name with the request keeps a substitute's cmap from being credited
                    // to this face.
                    if (string.Equals(sb.ToString(), face, StringComparison.OrdinalIgnoreCase)) {
                        // A call with a null buffer returns the table size, or 0xFFFFFFFF when the
                        // font has no cmap. Tables of 16 MiB or more are rejected.
                        uint len = GetFontData(dc, CmapTag, 0, null, 0);
                        if (len != 0xFFFFFFFF && len > 4 && len < (1u << 24)) {
                            byte[] table = new byte[len];
                            if (GetFontData(dc, CmapTag, 0, table, len) == len)
                                set = ParseCmap(table, 0);
                        }
                    }
                }
            } catch (Exception) { set = null; }
            finally {
                // The previous object is selected back before the font is deleted, and the DC is
                // deleted last.
                if (old != IntPtr.Zero) SelectObject(dc, old);
                if (fh != IntPtr.Zero) DeleteObject(fh);
                DeleteDC(dc);
            }
            lock (sync) { faceCmaps[face] = set; }
            return set;
        }

        public static bool FaceHas(string face, int codePoint) {
            HashSet<int> set = FaceCmap(face);
            return set != null && set.Contains(codePoint);
        }

        /// <summary>
        /// Blanks are ignored, so text made only of blanks is not covered. Lone surrogates always
        /// fail.
        /// </summary>
        public static bool FaceCovers(string face, string text) {
            HashSet<int> set = FaceCmap(face);
            if (set == null) return false;
            List<int> pts = CodePoints(text).Where(c => !Blank(c)).ToList();
            return pts.Count > 0 && pts.All(c => c < 0xD800 || c > 0xDFFF ? set.Contains(c) : false);
        }

        public static string FaceFor(int codePoint) {
            lock (sync) {
                string cached;
                if (faceForPoint.TryGetValue(codePoint, out cached)) return cached;
            }
            // Faces are tried in FallbackFaces order, and each face's cmap is loaded only when
            // first needed. The first face that has the point wins, and null is cached when none
            // does.
            string face = codePoint >= 0xD800 && codePoint <= 0xDFFF ? null : FallbackFaces.FirstOrDefault(f => FaceHas(f, codePoint));
            lock (sync) { faceForPoint[codePoint] = face; }
            return face;
        }

        /// <summary>
        /// Unlike Runs, this requires a single face to cover every missing point; the first face
        /// found is noted, and a miss is noted with "none".
        /// </summary>
        public static string FallbackFace(string element, string text) {
            string missing = Missing(text);
            if (missing.Length == 0) return null;
            foreach (string face in FallbackFaces)
                if (FaceCovers(face, missing)) { Note(element + "|cmap-miss|" + missing + "|" + face); return face; }
            Note(element + "|cmap-miss|" + missing + "|none");
            return null;
        }

        private static void Note(string line) {
            lock (sync) if (!Fallbacks.Contains(line)) Fallbacks.Add(line);
        }

        // ------------------------------------------------------ diagnostics

        /// <summary>Что GDI дал на Font.ToHfont: имя и байты всего шрифта.</summary>
        public sealed class GdiFace {
            public string Role = "";
            public string Requested = "";
            public string Actual = "";
            public long Bytes;
            public string Sha = "";
            public string Verdict = ""; // embedded | other-bytes | unknown
        }

        /// <summary>
        /// ToHfont gives a GDI font. GetFontData with table 0 returns the whole font file, whose
        /// hash shows whether GDI selected embedded bytes or some other file.
        /// </summary>
        public static GdiFace ProbeGdi(string role, Font font) {
            GdiFace g = new GdiFace { Role = role, Requested = font.Name };
            IntPtr dc = CreateCompatibleDC(IntPtr.Zero);
            IntPtr fh = IntPtr.Zero, old = IntPtr.Zero;
            try {
                fh = font.ToHfont();
                old = SelectObject(dc, fh);
                StringBuilder sb = new StringBuilder(64);
                GetTextFaceW(dc, 64, sb);
                g.Actual = sb.ToString();
                uint len = GetFontData(dc, 0, 0, null, 0);
                // Files of 64 MiB or more, or ones that cannot be read, leave Sha empty.
                if (len != 0xFFFFFFFF && len > 0 && len < (1u << 26)) {
                    byte[] t = new byte[len];
                    if (GetFontData(dc, 0, 0, t, len) == len) {
                        g.Bytes = len;
                        g.Sha = Sha(t);
                    }
                }
                // A verdict of "unknown" means no bytes were hashed; a hash that matches none of
                // the three embedded files gives "other-bytes".
                g.Verdict = g.Sha == ShaRegular || g.Sha == ShaSemiBold || g.Sha == ShaBold ? "embedded"
                    : g.Sha.Length == 0 ? "unknown" : "other-bytes";
            } catch (Exception e) { g.Verdict = "error:" + e.GetType().Name; }
            finally {
                if (old != IntPtr.Zero) SelectObject(dc, old);
                if (fh != IntPtr.Zero) DeleteObject(fh);
                DeleteDC(dc);
            }
            return g;
        }

        /// <summary>Есть ли установленная копия Brygada в этой системе.</summary>
        public static List<string> InstalledCopies() {
            List<string> found = new List<string>();
            // Checks the machine-wide fonts folder and the per-user fonts folder under local
            // application data.
            string[] dirs = new string[] {
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft\\Windows\\Fonts")
            };
            foreach (string d in dirs)
                try {
                    // Errors are caught per folder, so an unreadable folder does not hide matches
                    // in the other. Only file names are returned.
                    if (Directory.Exists(d))
                        found.AddRange(Directory.GetFiles(d, "Brygada*").Select(Path.GetFileName));
                } catch (Exception) { /* диагностика */ }
            return found;
        }
    }
}
