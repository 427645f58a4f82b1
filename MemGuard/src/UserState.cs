using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CynoRen.MemGuard
{
    internal enum UserStateReadQuality { Ok, Missing, ReadError }

    /// <summary>
    /// Small settings the windows remember (theme, section, sizes, marks...). A file that could not
    /// be read refuses every write, so a damaged profile is never overwritten with defaults.
    /// Memory changes only after the file took the change.
    /// </summary>
    internal static class UserState
    {
        static readonly object gate = new object();
        static Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
        static string path;

        public static UserStateReadQuality ReadQuality { get; private set; }

        /// <summary>Checked on Load; a refused path reads as ReadError.</summary>
        public static Func<string, bool> ProfilePathAllowed;

        public static void Load(string dir)
        {
            lock (gate)
            {
                path = Path.Combine(dir, "memguard-user.ini");
                values = new Dictionary<string, string>(StringComparer.Ordinal);
                try
                {
                    if (ProfilePathAllowed != null && !ProfilePathAllowed(path)) { ReadQuality = UserStateReadQuality.ReadError; return; }
                    if (!File.Exists(path)) { ReadQuality = UserStateReadQuality.Missing; return; }
                    values = Parse(File.ReadAllLines(path, Encoding.UTF8));
                    ReadQuality = UserStateReadQuality.Ok;
                }
                catch (Exception) { ReadQuality = UserStateReadQuality.ReadError; }
            }
        }

        static Dictionary<string, string> Parse(string[] lines)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in lines)
            {
                // Split at the first '=': values may hold '=' and ';' themselves.
                int eq = line.IndexOf('=');
                if (eq > 0) d[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return d;
        }

        public static string Get(string key, string def)
        {
            lock (gate) { string v; return values.TryGetValue(key, out v) ? v : def; }
        }

        public static void Set(string key, string value) { TrySet(key, value); }

        public static bool TrySet(string key, string value)
        {
            return TrySetMany(new Dictionary<string, string> { { key, value } });
        }

        /// <summary>All or nothing: when the save fails, nothing in memory changes.</summary>
        public static bool TrySetMany(IDictionary<string, string> changes)
        {
            lock (gate)
            {
                if (path == null || ReadQuality == UserStateReadQuality.ReadError) return false;
                var next = new Dictionary<string, string>(values, StringComparer.Ordinal);
                foreach (var kv in changes)
                    if (kv.Value == null) next.Remove(kv.Key); else next[kv.Key] = kv.Value;
                if (!Save(next)) return false;
                values = next;
                ReadQuality = UserStateReadQuality.Ok;
                return true;
            }
        }

        static bool Save(Dictionary<string, string> data)
        {
            try
            {
                var text = new StringBuilder();
                foreach (var kv in data) text.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, text.ToString(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>The stored cleanup intent, read again from disk rather than from memory.</summary>
        public static PurgeInstallIntent ReadCleanupIntent()
        {
            lock (gate)
            {
                try
                {
                    if (path == null || !File.Exists(path)) return null;
                    string raw;
                    return Parse(File.ReadAllLines(path, Encoding.UTF8)).TryGetValue(PurgeInstallIntent.Key, out raw)
                        ? PurgeInstallIntent.Parse(raw) : null;
                }
                catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Marks the stored intent "not_started" when it is still the expected, unresolved one;
        /// returns the saved intent, or null when nothing was saved.
        /// </summary>
        public static PurgeInstallIntent TrySetCleanupNotStarted(PurgeInstallIntent expected)
        {
            lock (gate)
            {
                PurgeInstallIntent stored = ReadCleanupIntent();
                if (stored == null || !stored.SameIdentity(expected) || !stored.Unresolved) return null;
                PurgeInstallIntent next = stored.WithState("not_started");
                return TrySet(PurgeInstallIntent.Key, next.Json()) ? next : null;
            }
        }
    }
}
