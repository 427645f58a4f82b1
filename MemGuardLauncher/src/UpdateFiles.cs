/*
 * Provides the local-disk file primitives used by the update code: path validation, bounded reads,
 * SHA-256 hex digests, and writes that go through a temporary file before reaching their target.
 * PathOf gates every path that is opened, and each write path uses OpenPartial or WriteNew. Writes
 * are flushed to disk, re-read or checked, and only then moved or replaced onto the real name. So
 * an interrupted run leaves either the old file or a ".partial" file that a later call rewrites.
 * Bucket maps a canonical installation GUID to a stable rollout bucket from 0 to 9999.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace CynoRen.MemGuard
{
    // Windows path and file primitives shared by the update shell.
    internal static class UpdateFiles
    {
        internal const long MaxExe = 67108864;

        /// <summary>
        /// Opens the file exclusively with write-through, then checks that it has exactly one hard
        /// link before truncating it. That way a ".partial" name that is another link to an
        /// existing file is refused before its content is cleared. Any failure disposes the stream
        /// so the file is not left locked.
        /// </summary>
        internal static FileStream OpenPartial(string path)
        {
            FileStream stream = new FileStream(PathOf(path), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.WriteThrough);
            try
            {
                FileIdentity identity;
                if (!GetFileInformationByHandle(stream.SafeFileHandle, out identity) || identity.Links != 1)
                    throw new InvalidDataException("Partial-file aliases are refused");
                stream.SetLength(0);
                return stream;
            }
            catch { stream.Dispose(); throw; }
        }

        /// <summary>
        /// Sequential layout so the struct matches the Win32 BY_HANDLE_FILE_INFORMATION record;
        /// Links receives its hard-link count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileIdentity
        {
            internal uint Attributes;
            internal System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
            internal uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileIdentity information);

        /// <summary>
        /// Accepts only drive-letter absolute paths whose root is three characters, such as "C:\".
        /// For example, "C:x" has root "C:" and is refused, a "\\" UNC prefix is refused, and any
        /// ':' after index 2 is refused, which blocks stream names like "a.txt:s".
        /// </summary>
        internal static string PathOf(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) ||
                Path.GetPathRoot(path).Length != 3 || path.StartsWith(@"\\", StringComparison.Ordinal) ||
                path.IndexOf(':', 2) >= 0)
                throw new InvalidDataException("Нужен локальный абсолютный путь / Local absolute path required");
            string full = Path.GetFullPath(path);
            DriveType kind = new DriveInfo(Path.GetPathRoot(full)).DriveType;
            if (kind != DriveType.Fixed && kind != DriveType.Removable)
                throw new InvalidDataException("Сетевой или неизвестный диск запрещён / Local drive required");
            // Walks from the full path up through each parent until GetDirectoryName returns null
            // at the root, rejecting any reparse point. Components that do not exist yet are
            // skipped, so paths of files still to be created pass.
            for (string item = full; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            {
                try { if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Ссылки запрещены / Reparse point refused"); }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
            }
            return full;
        }

        internal static byte[] Read(string path, long max)
        {
            using (FileStream input = new FileStream(PathOf(path), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The size is checked before the buffer is allocated, so an oversized file never
                // causes a large allocation.
                if (input.Length > max) throw new InvalidDataException("Файл слишком велик / File too large");
                byte[] bytes = new byte[(int)input.Length];
                int offset = 0;
                while (offset < bytes.Length)
                {
                    int count = input.Read(bytes, offset, bytes.Length - offset);
                    // A zero read before the buffer is full means the file shrank after its length
                    // was taken.
                    if (count == 0) throw new EndOfStreamException();
                    offset += count;
                }
                return bytes;
            }
        }

        /// <summary>
        /// ORs the XOR of every byte pair and never exits early, so the running time depends only
        /// on the length and not on where the arrays differ.
        /// </summary>
        internal static bool Equal(byte[] left, byte[] right)
        {
            if (left.Length != right.Length) return false;
            int difference = 0;
            for (int index = 0; index < left.Length; index++) difference |= left[index] ^ right[index];
            return difference == 0;
        }

        /// <summary>
        /// Produces 64 lowercase hex characters, the exact form IsHash accepts.
        /// </summary>
        internal static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        internal static string HashFile(string path)
        {
            using (FileStream item = new FileStream(PathOf(path), FileMode.Open, FileAccess.Read, FileShare.Read))
                return HashStream(item);
        }

        internal static string HashStream(Stream input)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
        }

        internal static bool IsHash(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char letter in value)
                if ((letter < '0' || letter > '9') && (letter < 'a' || letter > 'f')) return false;
            return true;
        }

        /// <summary>
        /// The id is the first 16 hex characters of a validated digest.
        /// </summary>
        internal static string EvidenceId(string digest)
        {
            if (!IsHash(digest)) throw new InvalidDataException("Invalid evidence digest");
            return digest.Substring(0, 16);
        }

        internal static void WriteNew(string path, byte[] bytes)
        {
            // CreateNew makes this fail if the file already exists, and Flush(true) forces the
            // bytes to disk before the stream closes.
            using (FileStream output = new FileStream(PathOf(path), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
        }

        /// <summary>
        /// Makes writing the same evidence idempotent. An existing file with different content is a
        /// conflict, and so is a longer one, because Read refuses anything larger than the new
        /// bytes. An existing file with no leftover ".partial" is already complete, so nothing is
        /// written.
        /// </summary>
        internal static void WriteSame(string path, byte[] bytes)
        {
            path = PathOf(path);
            bool exists = File.Exists(path);
            if (exists && !Equal(Read(path, bytes.LongLength), bytes))
                throw new InvalidDataException("Conflicting retained evidence");
            string partial = PathOf(path + ".partial");
            if (exists && !File.Exists(partial)) return;
            using (FileStream output = OpenPartial(partial))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
            // Re-reading the flushed partial confirms what reached disk before it replaces or
            // becomes the real file.
            if (!Equal(Read(partial, bytes.LongLength), bytes)) throw new InvalidDataException("Retained evidence changed");
            if (exists) File.Replace(partial, path, null); else File.Move(partial, path);
        }

        /// <summary>
        /// An existing destination that passes UpdateStore.VerifyExe is kept. The exception is
        /// recovery mode with a leftover ".partial", which forces a rewrite. A failed check
        /// rethrows unless recoverCorruptIncoming is set, in which case the file is rewritten.
        /// </summary>
        internal static void CopyVerified(string source, string destination, UpdateManifest expected,
            bool recoverCorruptIncoming = false)
        {
            destination = PathOf(destination);
            bool exists = false;
            if (File.Exists(destination))
            {
                bool valid = true;
                try { UpdateStore.VerifyExe(destination, expected); }
                catch (InvalidDataException) { if (!recoverCorruptIncoming) throw; valid = false; }
                if (valid && !(recoverCorruptIncoming && File.Exists(destination + ".partial"))) return;
                using (FileStream item = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    FileIdentity identity;
                    // A destination with extra hard links is refused before File.Replace, so
                    // content reachable under another name is not swapped out.
                    if (!GetFileInformationByHandle(item.SafeFileHandle, out identity) || identity.Links != 1)
                        throw new InvalidDataException("Incoming-file aliases are refused");
                }
                exists = true;
            }
            string partial = PathOf(destination + ".partial");
            using (FileStream input = new FileStream(PathOf(source), FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream output = OpenPartial(partial))
            {
                // The size is checked up front and again while copying, so a source that changes
                // size mid-copy fails instead of producing a mismatched partial.
                if (input.Length != expected.Bytes) throw new InvalidDataException("Prepared file size changed");
                byte[] bytes = new byte[65536];
                long total = 0;
                int count;
                while ((count = input.Read(bytes, 0, bytes.Length)) > 0)
                {
                    total += count;
                    if (total > expected.Bytes) throw new InvalidDataException("Prepared file grew");
                    output.Write(bytes, 0, count);
                }
                if (total != expected.Bytes) throw new EndOfStreamException();
                output.Flush(true);
            }
            // The partial is checked by the same verifier as the destination before it replaces or
            // becomes the destination.
            UpdateStore.VerifyExe(partial, expected);
            if (exists) File.Replace(partial, destination, null); else File.Move(partial, destination);
        }

        internal static void Atomic(string path, byte[] bytes)
        {
            path = PathOf(path);
            // A "N"-format GUID suffix gives each call its own temporary name, so WriteNew's
            // CreateNew does not collide with earlier leftovers.
            string new_path = path + ".new-" + Guid.NewGuid().ToString("N");
            WriteNew(new_path, bytes);
            if (File.Exists(path)) File.Replace(new_path, path, path + ".old");
            else File.Move(new_path, path);
            SweepOldCopies(path);
        }

        /// <summary>
        /// Best-effort cleanup: IO and access errors, both per file and while enumerating, are
        /// swallowed so they never fail the write that just succeeded.
        /// </summary>
        private static void SweepOldCopies(string path)
        {
            try
            {
                foreach (string item in Directory.EnumerateFiles(Path.GetDirectoryName(path),
                    Path.GetFileName(path) + ".old-*"))
                {
                    try { File.Delete(item); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Only the lowercase hyphenated "D" form round-trips through ToString("D"), so uppercase
        /// or braced ids are refused and each installation has one spelling to hash.
        /// </summary>
        internal static int Bucket(string id)
        {
            Guid parsed;
            if (!Guid.TryParseExact(id, "D", out parsed) || parsed.ToString("D") != id)
                throw new InvalidDataException("Номер установки / Invalid installation ID");
            string digest = Hash(System.Text.Encoding.ASCII.GetBytes("MemGuard.Rollout.v1\n" + id));
            // The first 8 hex digits are read as a uint and taken modulo 10000. For example, a
            // digest starting "0000ffff" gives 65535 and bucket 5535.
            return (int)(uint.Parse(digest.Substring(0, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture) % 10000u);
        }
    }
}
