/*
 * Decides which installed version of the app to start and checks its signed update descriptors
 * before trusting it. UpdateManifest and LauncherManifest parse fixed-line text descriptors,
 * verify an ECDSA P-256 signature over the exact bytes, and accept only bytes identical to their
 * own re-encoding. Run holds a "launch" mutex for the whole attempt and takes a "state" mutex
 * around each journal read and write. It marks a pending version as "trial" with a fresh token,
 * starts it with that token in its environment, and polls until the journal shows it current, the
 * child exits, or time runs out. Recover, BeforeCreateFailure and Unknown then settle the journal
 * and may start the confirmed version, and integer codes report the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace CynoRen.MemGuard {

/// <summary>
/// Keeps the triggering exception as its inner cause and always uses the same fixed bilingual
/// message.
/// </summary>
internal sealed class UpdateContextUnavailableException : InvalidOperationException {
    internal UpdateContextUnavailableException(Exception cause)
        : base("Контекст обновления требует сверки / Update context requires review", cause) { }
}

internal static class UpdateTrust {
    /// <summary>
    /// Base64 text that VerifySignature imports as a CNG ECC public key blob.
    /// </summary>
    internal const string PublicKey =
        "RUNTMSAAAABMIhD4QhKVgEGId728FMNzzrxrbPYkGcp+j5GWeKmaevgOwQ2oQxGVkLP77npEoPkS/VomMBXpy36V48/IXeuM";
    internal const string PublicBase =
        "https://updates.example/";
    /// <summary>
    /// The Local\ prefix places the mutex in the current session's namespace, and SingletonBusy
    /// probes it to tell whether the app already holds it.
    /// </summary>
    internal const string SingletonMutex = @"Local\CynoRen.MemGuard.Single";
    /// <summary>
    /// Per-user base directory under local application data, rebuilt on every read.
    /// </summary>
    internal static string Root {
        get {
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "CynoRen", "MemGuard");
        }
    }
}

internal static class ReleaseVersion {
    internal static bool TryNormalize(string text, out string canonical) {
        canonical = null;
        Version parsed;
        if (!Version.TryParse(text, out parsed)
            || parsed.Build < 0 || parsed.Major > 65535 || parsed.Minor > 65535
            || parsed.Build > 65535 || parsed.Revision > 65535) return false;
        // Round-trips with as many fields as were given, so a three-part input is compared as
        // three parts.
        int fields = parsed.Revision < 0 ? 3 : 4;
        if (parsed.ToString(fields) != text) return false;
        canonical = new Version(parsed.Major, parsed.Minor, parsed.Build,
            parsed.Revision < 0 ? 0 : parsed.Revision).ToString(4);
        return true;
    }
    internal static string Display(string canonical) {
        Version value = Version.Parse(canonical);
        return value.Revision <= 0 ? value.ToString(3) : value.ToString(4);
    }
    /// <summary>
    /// Throwing form of TryNormalize, used where a bad version must stop encoding.
    /// </summary>
    internal static string Normalize(string text) {
        string canonical;
        if (!TryNormalize(text, out canonical)) throw new InvalidDataException("Неканоническая версия / Invalid version");
        return canonical;
    }
}

internal sealed class UpdateManifest {
    /// <summary>
    /// No byte-order mark, and throwing on invalid bytes makes malformed UTF-8 fail decoding
    /// instead of being replaced silently.
    /// </summary>
    internal static readonly System.Text.UTF8Encoding Utf8 =
        new System.Text.UTF8Encoding(false, true);
    internal string Version;
    internal string Hash;
    /// <summary>
    /// Set in Parse from UpdateFiles.Hash over the signed raw bytes.
    /// </summary>
    internal string Digest;
    internal long Sequence;
    internal long Bytes;
    internal int Rollout;
    internal byte[] Raw;
    internal byte[] Signature;

    internal static byte[] Encode(string version, long sequence, int rollout, long bytes, string hash) {
        version = ReleaseVersion.Normalize(version);
        return Utf8.GetBytes("MEMGUARD-UPDATE-1\nversion=" + version +
            "\nsequence=" + sequence.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            "\nrollout=" + rollout.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            "\nfile=MemGuard.exe\nbytes=" + bytes.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            "\nsha256=" + hash + "\n");
    }
    /// <summary>
    /// Passes UpdateFiles.Read the size limits that Parse enforces, 2048 bytes for the manifest and
    /// 64 for the signature.
    /// </summary>
    internal static UpdateManifest Read(string dir, string publicKey) {
        byte[] raw = UpdateFiles.Read(Path.Combine(dir, "manifest.txt"), 2048);
        byte[] sig = UpdateFiles.Read(Path.Combine(dir, "manifest.sig"), 64);
        return Parse(raw, sig, publicKey);
    }
    internal static UpdateManifest Parse(byte[] raw, byte[] sig, string publicKey) {
        if (raw == null || sig == null || raw.Length == 0 || raw.Length > 2048)
            throw new InvalidDataException("Размер манифеста / Invalid manifest size");
        // The signature is checked before any text is decoded, so unsigned bytes never reach the
        // line parser.
        VerifySignature(raw, sig, publicKey);
        char[] delimiters = { '\n' };
        string[] lines = Utf8.GetString(raw).Split(delimiters);
        // Seven newline-terminated lines split into exactly eight elements, and the file line is
        // fixed.
        if (lines.Length != 8 || lines[0] != "MEMGUARD-UPDATE-1" || lines[7] != ""
            || lines[4] != "file=MemGuard.exe")
            throw new InvalidDataException("Формат манифеста / Invalid manifest format");
        UpdateManifest manifest = new UpdateManifest();
        manifest.Version = Field(lines[1], "version=");
        string canonicalVersion;
        // The version must already be in its canonical four-field form, because Encode would
        // otherwise rebuild different bytes and the comparison below would reject them.
        if (!ReleaseVersion.TryNormalize(manifest.Version, out canonicalVersion)
            || canonicalVersion != manifest.Version)
            throw new InvalidDataException("Неканоническая версия / Invalid version");
        manifest.Sequence = Number(Field(lines[2], "sequence="));
        manifest.Rollout = (int)Number(Field(lines[3], "rollout="));
        manifest.Bytes = Number(Field(lines[5], "bytes="));
        manifest.Hash = Field(lines[6], "sha256=");
        // Rollout must be exactly 5 or 100, and the size must be from 1 byte to 64 MiB (67108864 =
        // 64 × 1024 × 1024).
        if (lines[7] != "" || manifest.Sequence < 1 ||
            (manifest.Rollout != 5 && manifest.Rollout != 100) ||
            manifest.Bytes < 1 || manifest.Bytes > 67108864 || !UpdateFiles.IsHash(manifest.Hash))
            throw new InvalidDataException("Поля манифеста / Invalid manifest fields");
        manifest.Raw = raw;
        manifest.Signature = sig;
        manifest.Digest = UpdateFiles.Hash(raw);
        // Re-encodes the parsed fields and compares them byte for byte. Any representation that
        // does not match the canonical form exactly is refused, so one set of fields has only one
        // valid signed encoding.
        if (!UpdateFiles.Equal(raw, Encode(manifest.Version, manifest.Sequence, manifest.Rollout,
                manifest.Bytes, manifest.Hash)))
            throw new InvalidDataException("Неканонический манифест / Noncanonical manifest");
        return manifest;
    }
    internal static void VerifySignature(byte[] raw, byte[] sig, string publicKey) {
        // A 64-byte signature is the two 32-byte halves that ECDsaCng.VerifyData expects for a
        // 256-bit key.
        if (sig.Length != 64 || string.IsNullOrEmpty(publicKey))
            throw new InvalidDataException("Ключ подписи не настроен / Update signing key not configured");
        using (System.Security.Cryptography.CngKey key =
               System.Security.Cryptography.CngKey.Import(Convert.FromBase64String(publicKey),
                   System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob))
        using (System.Security.Cryptography.ECDsaCng ecdsa = new System.Security.Cryptography.ECDsaCng(key)) {
            // Refuses keys of any size other than 256 bits before verification.
            if (ecdsa.KeySize != 256) throw new InvalidDataException("Требуется ECDSA P-256");
            // Must be set before VerifyData so the data is hashed with SHA-256.
            ecdsa.HashAlgorithm = System.Security.Cryptography.CngAlgorithm.Sha256;
            if (!ecdsa.VerifyData(raw, sig))
                throw new InvalidDataException("Неверная подпись / Invalid update signature");
        }
    }
    /// <summary>
    /// Uses an ordinal prefix match and returns the remainder untouched, spaces included.
    /// </summary>
    internal static string Field(string s, string prefix) {
        if (!s.StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidDataException("Поле манифеста");
        return s.Substring(prefix.Length);
    }
    internal static long Number(string s) {
        long n;
        // NumberStyles.None allows digits only, with no sign, whitespace or separators, and values
        // too large for a long fail TryParse. Printing the value back rejects leading zeros, so
        // "007" parses to 7 but 7 prints as "7" and is refused.
        if (!Int64.TryParse(s, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out n) ||
            n.ToString(System.Globalization.CultureInfo.InvariantCulture) != s) throw new InvalidDataException("Число манифеста");
        return n;
    }
}
/// <summary>
/// Describes the launcher executable and ties it to one app manifest digest.
/// </summary>
internal sealed class LauncherManifest {
    internal const string FileName = "MemGuardLauncher.exe";
    internal long Bytes;
    internal string Hash;

    /// <summary>
    /// Five newline-terminated lines, so a split yields six elements with an empty last one.
    /// </summary>
    internal static byte[] Encode(string appDigest, long bytes, string hash) {
        return UpdateManifest.Utf8.GetBytes(
            "MEMGUARD-LAUNCHER-1\napp_manifest_sha256=" + appDigest +
            "\nfile=MemGuardLauncher.exe\nbytes=" + bytes.ToString(
                System.Globalization.CultureInfo.InvariantCulture) +
            "\nsha256=" + hash + "\n");
    }
    /// <summary>
    /// After parsing, checks the launcher file on disk against the signed size and hash. It does
    /// this through VerifyExe with a throwaway UpdateManifest that carries only Bytes and Hash.
    /// </summary>
    internal static LauncherManifest Read(string dir, string key, string appDigest) {
        byte[] raw = UpdateFiles.Read(Path.Combine(dir, "launcher.manifest"), 1024);
        byte[] signature = UpdateFiles.Read(Path.Combine(dir, "launcher.sig"), 64);
        LauncherManifest manifest = Parse(raw, signature, key, appDigest);
        string file = Path.Combine(dir, FileName);
        UpdateStore.VerifyExe(file, new UpdateManifest {
            Bytes = manifest.Bytes, Hash = manifest.Hash });
        return manifest;
    }
    internal static LauncherManifest Parse(byte[] raw, byte[] signature, string key, string appDigest) {
        // Size limits are 1024 bytes for the descriptor and exactly 64 for the signature, and both
        // are checked before the signature is verified.
        if (raw == null || raw.Length == 0 || raw.Length > 1024 || signature == null || signature.Length != 64)
            throw new InvalidDataException("Invalid launcher evidence size");
        UpdateManifest.VerifySignature(raw, signature, key);
        char[] delimiters = { '\n' };
        string[] lines = UpdateManifest.Utf8.GetString(raw).Split(delimiters);
        // Requiring the caller's appDigest on line two makes the descriptor valid only for the
        // matching app manifest.
        if (lines.Length != 6 || lines[0] != "MEMGUARD-LAUNCHER-1" ||
            lines[1] != "app_manifest_sha256=" + appDigest ||
            lines[2] != "file=MemGuardLauncher.exe" || lines[5] != "")
            throw new InvalidDataException("Манифест запускателя / Invalid launcher manifest");
        LauncherManifest result = new LauncherManifest {
            Bytes = UpdateManifest.Number(UpdateManifest.Field(lines[3], "bytes=")),
            Hash = UpdateManifest.Field(lines[4], "sha256=") };
        // The launcher file must be from 1 byte to 1 MiB, and the bytes must equal their canonical
        // re-encoding.
        if (result.Bytes < 1 || result.Bytes > 1048576 || !UpdateFiles.IsHash(result.Hash) ||
            !UpdateFiles.Equal(raw, Encode(appDigest, result.Bytes, result.Hash)))
            throw new InvalidDataException("Поля запускателя / Invalid launcher fields");
        return result;
    }
}
/// <summary>
/// Holds a signed launcher descriptor together with its signature for later checks.
/// </summary>
internal sealed class LauncherWitness {
    private readonly byte[] raw;
    private readonly byte[] signature;
    internal LauncherWitness(byte[] raw, byte[] signature) {
        // Clones on entry, and the Copy methods below clone again on exit, so no caller shares the
        // stored arrays.
        this.raw = (byte[])raw.Clone();
        this.signature = (byte[])signature.Clone();
    }
    internal byte[] CopyRaw() { return (byte[])raw.Clone(); }
    internal byte[] CopySignature() { return (byte[])signature.Clone(); }
    /// <summary>
    /// Checks only the shape of line two and does no signature check. Manifest and Verify run the
    /// full Parse.
    /// </summary>
    internal string DescriptorDigest {
        get {
            char[] delimiters = { '\n' };
            string[] lines = UpdateManifest.Utf8.GetString(raw).Split(delimiters);
            if (lines.Length != 6 || !lines[1].StartsWith("app_manifest_sha256=", StringComparison.Ordinal) ||
                !UpdateFiles.IsHash(lines[1].Substring("app_manifest_sha256=".Length)))
                throw new InvalidDataException("Invalid launcher witness binding");
            return lines[1].Substring("app_manifest_sha256=".Length);
        }
    }
    internal LauncherManifest Manifest(string key, string appDigest) {
        return LauncherManifest.Parse(raw, signature, key, appDigest);
    }
    /// <summary>
    /// Runs the full signed parse and then checks the given file's size and hash.
    /// </summary>
    internal LauncherManifest Verify(string key, string appDigest, string file) {
        LauncherManifest manifest = Manifest(key, appDigest);
        UpdateStore.VerifyExe(file, new UpdateManifest { Bytes = manifest.Bytes, Hash = manifest.Hash });
        return manifest;
    }
}
internal static class MemGuardLauncher {
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(IntPtr process, uint exitCode);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
    /// <summary>
    /// Defaults to TerminateProcess but can be replaced, and Recover calls it with exit code 8.
    /// </summary>
    internal static Func<IntPtr, uint, bool> StopChild = TerminateProcess;
    /// <summary>
    /// The single accepted argument, stored by Main and forwarded by Start as the child's command
    /// line.
    /// </summary>
    private static string Passthrough = "";

    [STAThread]
    private static int Main(string[] args) {
        // Exit codes are 0 for a started or confirmed run, 2 for bad arguments, 3 for an
        // unexpected error, 4 when no version is installed, 5 when admission is refused, 6 when
        // the state is busy or has changed, and 7 when the outcome is unknown.
        if (!UserTokenAdmission.CurrentIsAllowed()) return 5;
        // At most one argument, and only from the fixed set.
        if (args.Length > 1 || (args.Length == 1 && args[0] != "/startup" && args[0] != "/monitor" &&
                args[0] != "/tasks" && args[0] != "/uninstall")) return 2;
        Passthrough = args.Length == 1 ? args[0] : "";
        // A /startup launch waits 30 seconds before touching the store.
        if (Passthrough == "/startup") Thread.Sleep(30000);
        try {
            UpdateStore store = new UpdateStore(UpdateTrust.Root, "",
                UpdateTrust.PublicKey, UpdateStore.ExistingInstallationId(UpdateTrust.Root),
                "0.0.0.0");
            // 130000 is the largest timeout Run accepts.
            return Run(store, 130000, UpdateTrust.SingletonMutex);
        } catch { return 3; }
    }
    /// <summary>
    /// Tries to take the app's singleton mutex without waiting, and returns true only if another
    /// owner holds it. An abandoned mutex passes ownership to this thread, so it counts as acquired
    /// and is released in the finally.
    /// </summary>
    private static bool SingletonBusy(string name) {
        using (Mutex probe = new Mutex(false, name)) {
            bool entered = false;
            try {
                try { entered = probe.WaitOne(0); } catch (AbandonedMutexException) { entered = true; }
                return !entered;
            } finally { if (entered) probe.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// A trial counts as confirmed once the journal's current version and digest equal the trial's
    /// pending pair.
    /// </summary>
    private static bool Confirmed(UpdateJournal now, UpdateJournal trial) {
        return now.Current == trial.Pending && now.CurrentDigest == trial.PendingDigest;
    }
    /// <summary>
    /// Matches on the pending pair and the token, so a journal that a later attempt has re-tokened
    /// is not overwritten.
    /// </summary>
    private static bool SameTrial(UpdateJournal now, UpdateJournal trial) {
        return (now.Phase == "trial" || now.Phase == "unknown")
            && now.Pending == trial.Pending && now.PendingDigest == trial.PendingDigest
            && now.Token == trial.Token;
    }
    private static bool Exited(IntPtr handle, int milliseconds) {
        // Result 0 means the process has ended and 258 means the wait timed out. Any other result
        // throws with the last Win32 error.
        uint result = WaitForSingleObject(handle, (uint)milliseconds);
        if (result == 0) return true;
        if (result == 258) return false;
        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),
            "Child exit could not be proven");
    }
    /// <summary>
    /// Last-resort settlement that swallows every error and returns either 0 or 7. Under the state
    /// mutex it reports 0 if the trial has been confirmed. Otherwise it tags this trial as unknown,
    /// or tags a rollback that matches this attempt, with startup_unknown.
    /// </summary>
    private static int Unknown(UpdateStore store, UpdateJournal trial) {
        try {
            using (Mutex state = store.Lock("state")) {
                try {
                    UpdateJournal now = UpdateJournal.Read(store.Root);
                    if (Confirmed(now, trial)) {
                        store.Installed(now.Current, now.CurrentDigest);
                        return 0;
                    }
                    // Saves only when the phase or reason would actually change.
                    if (SameTrial(now, trial) && (now.Phase != "unknown" || now.Reason != "startup_unknown")) {
                        now.Phase = "unknown";
                        now.Reason = "startup_unknown";
                        store.Save(now);
                    }
                    // Tags a rollback only when it has the same current version, digest and
                    // MaxSequence as this attempt.
                    if (now.Phase == "rolled_back" &&
                        now.Current == trial.Current && now.CurrentDigest == trial.CurrentDigest &&
                        now.MaxSequence == trial.MaxSequence && now.Reason != "startup_unknown") {
                        now.Reason = "startup_unknown";
                        store.Save(now);
                    }
                } finally { state.ReleaseMutex(); }
            }
        } catch { }
        return 7;
    }
    internal static int Run(UpdateStore store, int timeoutMs, string singletonName) {
        // Accepts timeouts from 100 ms to 130000 ms.
        if (timeoutMs < 100 || timeoutMs > 130000) throw new ArgumentOutOfRangeException("timeoutMs");
        if (string.IsNullOrEmpty(singletonName)) throw new ArgumentException("singletonName");
        // The launch mutex stays held until every return path below has finished, including
        // waiting on the child.
        using (Mutex launch = store.Lock("launch")) {
            try {
                UpdateJournal trial;
                using (Mutex state = store.Lock("state")) {
                    try {
                        trial = UpdateJournal.Read(store.Root);
                        if (trial.Current == "") return 4;
                        // Checks the current version up front, and a failure here escapes Run, so
                        // Main returns 3.
                        store.Installed(trial.Current, trial.CurrentDigest);
                        // A leftover trial from an earlier run. If the app is running, that
                        // trial's child may still be alive, so the journal is marked unknown and
                        // nothing is started (6). If the app is not running, the trial never
                        // confirmed, so it is rolled back and the current version is started.
                        if (trial.Phase == "trial" || trial.Phase == "unknown") {
                            if (SingletonBusy(singletonName)) {
                                if (trial.Phase != "unknown") {
                                    trial.Phase = "unknown";
                                    trial.Reason = "startup_unknown";
                                    store.Save(trial);
                                }
                                return 6;
                            }
                            store.Installed(trial.Current, trial.CurrentDigest);
                            trial.Phase = "rolled_back";
                            trial.Reason = "startup_unconfirmed";
                            trial.Pending = "";
                            trial.PendingDigest = "";
                            trial.Token = "";
                            store.Save(trial);
                            return StartConfirmed(store, trial);
                        }
                        // With nothing pending, or on /uninstall, the confirmed version is
                        // started. A startup_unknown reason is cleared only when the app is not
                        // running, and otherwise the run returns 7.
                        if (trial.Pending == "" || Passthrough == "/uninstall") {
                            if (trial.Reason == "startup_unknown") {
                                if (SingletonBusy(singletonName)) return 7;
                                trial.Reason = "startup_unconfirmed";
                                store.Save(trial);
                            }
                            return StartConfirmed(store, trial);
                        }
                        // While the app is already running, no trial is attempted.
                        if (SingletonBusy(singletonName)) return StartConfirmed(store, trial);
                        // A temporary failure keeps the pending version for a later launch, and
                        // data, I/O or cryptographic errors drop it as pending_rejected. Anything
                        // else is rethrown.
                        try {
                            store.Installed(trial.Pending, trial.PendingDigest);
                        } catch (Exception failure) {
                            if (Temporary(failure)) return StartConfirmed(store, trial);
                            if (failure is InvalidDataException || failure is IOException ||
                                failure is System.Security.Cryptography.CryptographicException) {
                                trial.Phase = "rolled_back";
                                trial.Reason = "pending_rejected";
                                trial.Pending = "";
                                trial.PendingDigest = "";
                                trial.Token = "";
                                store.Save(trial);
                                return StartConfirmed(store, trial);
                            }
                            throw;
                        }
                        // The trial and its fresh token are saved before the state mutex is
                        // released and the child starts, so Confirmed and SameTrial can match this
                        // attempt later.
                        trial.Phase = "trial";
                        trial.Reason = "";
                        trial.Token = Guid.NewGuid().ToString("N");
                        store.Save(trial);
                    } finally { state.ReleaseMutex(); }
                }
                Process child = null;
                IntPtr handle = IntPtr.Zero;
                try {
                    try {
                        // Starts outside the state mutex. Access errors count as temporary, other
                        // I/O errors are classified by Temporary, and data and crypto errors
                        // reject the pending version. A Win32Exception goes to Recover with no
                        // child.
                        child = Start(store, trial.Pending, trial.PendingDigest, trial.Token);
                    } catch (InvalidDataException) {
                        return BeforeCreateFailure(store, trial, false);
                    } catch (UnauthorizedAccessException) {
                        return BeforeCreateFailure(store, trial, true);
                    } catch (IOException failure) {
                        return BeforeCreateFailure(store, trial, Temporary(failure));
                    } catch (System.Security.Cryptography.CryptographicException) {
                        return BeforeCreateFailure(store, trial, false);
                    } catch (System.ComponentModel.Win32Exception) {
                        return Recover(store, trial, null, IntPtr.Zero, timeoutMs, singletonName);
                    }
                    // A null process gives nothing to wait on, so the outcome is treated as
                    // unknown.
                    if (child == null) return Unknown(store, trial);
                    handle = child.Handle;
                    Stopwatch elapsed = Stopwatch.StartNew();
                    // Each pass checks for confirmation under the state mutex and then waits up to
                    // 100 ms for exit, capped at the remaining time. For example, with a 130000 ms
                    // timeout and 129950 ms elapsed, the wait is 50 ms. Both a timeout and an exit
                    // lead to Recover.
                    while (elapsed.ElapsedMilliseconds < timeoutMs) {
                        using (Mutex state = store.Lock("state")) {
                            try {
                                UpdateJournal now = UpdateJournal.Read(store.Root);
                                if (Confirmed(now, trial)) {
                                    store.Installed(now.Current, now.CurrentDigest);
                                    return 0;
                                }
                            } finally { state.ReleaseMutex(); }
                        }
                        if (Exited(handle, (int)Math.Min(100L, Math.Max(0L, timeoutMs -
                                elapsed.ElapsedMilliseconds)))) break;
                    }
                    return Recover(store, trial, child, handle, timeoutMs, singletonName);
                } catch { return Unknown(store, trial); }
                finally { if (child != null) child.Dispose(); }
            } finally { launch.ReleaseMutex(); }
        }
    }
    private static bool Temporary(Exception failure) {
        // && binds tighter than ||. A missing file or directory counts as permanent, while other
        // IOExceptions and access denial count as temporary.
        return failure is IOException && !(failure is InvalidDataException ||
            failure is FileNotFoundException || failure is DirectoryNotFoundException) ||
            failure is UnauthorizedAccessException;
    }
    /// <summary>
    /// Acts only if the journal still holds this same trial, and otherwise returns 6. A temporary
    /// failure returns the journal to "ready" with a fresh token and keeps the pending version. A
    /// permanent one rolls back and clears the pending version, and in both cases the current
    /// version is then started.
    /// </summary>
    private static int BeforeCreateFailure(UpdateStore store, UpdateJournal trial, bool temporary) {
        using (Mutex state = store.Lock("state")) {
            try {
                UpdateJournal now = UpdateJournal.Read(store.Root);
                if (!SameTrial(now, trial)) return 6;
                now.Phase = temporary ? "ready" : "rolled_back";
                now.Reason = temporary ? "" : "pending_rejected";
                now.Token = temporary ? Guid.NewGuid().ToString("N") : "";
                if (!temporary) { now.Pending = ""; now.PendingDigest = ""; }
                store.Save(now);
                return StartConfirmed(store, now);
            } finally { state.ReleaseMutex(); }
        }
    }
    private static int Recover(UpdateStore store, UpdateJournal trial, Process child, IntPtr handle,
            int timeoutMs, string singletonName) {
        // Returns 0 as soon as the store resolves the trial as confirmed.
        if (store.ResolveUnconfirmedTrial(trial.Token, trial.Pending, trial.PendingDigest)
                == TrialDisposition.Confirmed) return 0;
        if (child != null) {
            if (handle == IntPtr.Zero) return Unknown(store, trial);
            // A running child is stopped with exit code 8. Recover then waits up to min(10000,
            // timeoutMs) for it to end, which is 10 s for a 130000 ms timeout and 500 ms for a 500
            // ms timeout. If the exit is not proven, the result is unknown.
            if (!Exited(handle, 0)) {
                if (!StopChild(handle, 8) && !Exited(handle, 0)) return Unknown(store, trial);
                if (!Exited(handle, Math.Min(10000, timeoutMs))) return Unknown(store, trial);
            }
        }
        using (Mutex state = store.Lock("state")) {
            try {
                UpdateJournal now = UpdateJournal.Read(store.Root);
                if (Confirmed(now, trial)) {
                    store.Installed(now.Current, now.CurrentDigest);
                    return 0;
                }
                // Starts anything only if the journal shows a rollback to this attempt's current
                // version and digest. Any other state returns 7.
                if (now.Phase != "rolled_back" || now.Current != trial.Current ||
                    now.CurrentDigest != trial.CurrentDigest) return 7;
                // If the app is still running, the reason is recorded as startup_unknown instead
                // of starting a second instance.
                if (SingletonBusy(singletonName)) {
                    now.Reason = "startup_unknown";
                    store.Save(now);
                    return 7;
                }
                return StartConfirmed(store, now);
            } finally { state.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// Starts the current version with no trial token and disposes the Process object at once
    /// without waiting for it.
    /// </summary>
    private static int StartConfirmed(UpdateStore store, UpdateJournal journal) {
        if (journal.Current == "") return 4;
        using (Start(store, journal.Current, journal.CurrentDigest, "")) return 0;
    }
    private static Process Start(UpdateStore store, string version, string digest, string token) {
        UpdateManifest manifest = store.Installed(version, digest);
        string file = Path.Combine(store.DirectoryFor(version), "MemGuard.exe");
        // FileShare.Read allows no other handle to write or delete the file. The process is
        // started while the stream is still open, so the checked bytes are the ones being
        // launched.
        using (FileStream input = new FileStream(UpdateFiles.PathOf(file),
                FileMode.Open, FileAccess.Read, FileShare.Read)) {
            if (input.Length != manifest.Bytes || UpdateFiles.HashStream(input) != manifest.Hash)
                throw new InvalidDataException("Executable changed before start");
            ProcessStartInfo info = new ProcessStartInfo(file) {
                UseShellExecute = false, WorkingDirectory = store.DirectoryFor(version),
                CreateNoWindow = true,
                Arguments = Passthrough };
            // Removes any inherited trial variable so that a confirmed start never carries a stale
            // token. Only a trial start sets it.
            info.EnvironmentVariables.Remove("MEMGUARD_UPDATE_TRIAL");
            if (token != "") info.EnvironmentVariables["MEMGUARD_UPDATE_TRIAL"] = token;
            return Process.Start(info);
        }
    }
}
}
