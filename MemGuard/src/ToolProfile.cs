/*
 * Sets up an isolated state folder for the tool modes (self-test, rendering, the hung scenario and
 * fixture runs) and leaves ordinary launches on their usual data path. Prepare checks the
 * arguments and the MEMGUARD_TOOL_ROOT variable; its first tool call fixes the working path, the
 * installed data folder, the bound scope and Root for the rest of the process, and later calls
 * must match them. Full and Within give the case-insensitive path comparisons every check relies
 * on, and NoAliases rejects reparse points and multiply-linked files. Allows is handed to
 * UserState as its path filter, and UserState is then loaded from the chosen folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CynoRen.MemGuard
{
internal static class ToolProfile
{
    // Working and installed copies bind to one lexical launch scope. Later
    // launches/fixture calls may validate their own resources, but cannot
    // rebind allowlists to an unrelated location in the same process.
    static string working, installed, boundScope;
    /// <summary>
    /// Set once, by the first tool-mode Prepare; while it is null Allows refuses every path.
    /// </summary>
    internal static string Root { get; private set; }
    /// <summary>
    /// The --state-dir value from the latest tool-mode Prepare, or null when none was given;
    /// fixture runs load user state from here instead of Root.
    /// </summary>
    internal static string FixtureRoot { get; private set; }

    /// <summary>
    /// Laid out to match the Win32 BY_HANDLE_FILE_INFORMATION record so GetFileInformationByHandle
    /// can fill it; only Links is read here.
    /// </summary>
    struct FileIdentity
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Creation;
        public System.Runtime.InteropServices.ComTypes.FILETIME Access;
        public System.Runtime.InteropServices.ComTypes.FILETIME Write;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandle(
        Microsoft.Win32.SafeHandles.SafeFileHandle handle, out FileIdentity info);
    /// <summary>
    /// Trailing separators are trimmed so "C:\t\" and "C:\t" compare equal in Within.
    /// </summary>
    static string Full(string p)
    {
        return Path.GetFullPath(p)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
    /// <summary>
    /// Equal, or a child after a separator: with root "C:\t", "C:\t\x" is within but "C:\tx" is
    /// not. Case is ignored, and both sides are expected to have gone through Full.
    /// </summary>
    static bool Within(string p, string root)
    {
        return string.Equals(p, root, StringComparison.OrdinalIgnoreCase) ||
            p.StartsWith(root + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
    }

    internal static bool NoAliases(string p)
    {
        try {
            string full = Full(p), cur = full;
            // Walks from the path up through each parent until GetDirectoryName returns null at
            // the root. Parts that don't exist yet are skipped, so a folder still to be created
            // can pass.
            while (!string.IsNullOrEmpty(cur))
            {
                if (Directory.Exists(cur) || File.Exists(cur))
                    if ((File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0)
                        return false;
                cur = Path.GetDirectoryName(cur);
            }
            // An existing file must have exactly one hard link. Any exception, including a failed
            // open, counts as an alias.
            if (File.Exists(full))
            using (var fs = File.Open(full, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete)) {
                FileIdentity info;
                if (!GetFileInformationByHandle(fs.SafeFileHandle, out info) ||
                    info.Links != 1u) return false;
            }
            return true;
        } catch (Exception) { return false; }
    }
    /// <summary>
    /// Accepts only paths inside the bound scope that are not inside the working or installed data
    /// folder and have no aliases, and only after Prepare has bound a scope.
    /// </summary>
    internal static bool Allows(string profile)
    {
        string full;
        try { full = Full(profile); }
        catch (Exception) { return false; }
        if (Root != null && Within(full, boundScope) &&
            !Within(full, working) && !Within(full, installed))
            return NoAliases(full);
        return false;
    }
    internal static string Prepare(string[] args, string ordinary)
    {
        string verb = args.Length == 0 ? "" : args[0].ToLowerInvariant();
        bool fixture = FixtureRender.Wants(args);
        // Any other verb gets the ordinary path back, with no checks and no state changes.
        if (!fixture && verb != "/selftest" && verb != "/render" &&
            verb != "/scenario-hung") return ordinary;
        // ins is the same data folder under which ReferralTicket.StorePath keeps its file.
        string work = Full(ordinary), ins = Full(Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "CynoRen", "MemGuard", "data"));
        string requestedBound =
            Environment.GetEnvironmentVariable("MEMGUARD_TOOL_ROOT");
        string bound, root;
        if (Root == null) {
            // A fixture must name its root explicitly. The other tool modes fall back to a fresh
            // GUID folder under the temp path, and that folder is then its own bound scope.
            if (fixture &&
                string.IsNullOrWhiteSpace(requestedBound))
                throw new InvalidDataException(
                    "Fixture requires a qualified MEMGUARD_TOOL_ROOT");
            root = Full(Path.Combine(
                string.IsNullOrWhiteSpace(requestedBound) ? Path.GetTempPath() :
                    requestedBound,
                "MemGuard-tools", Guid.NewGuid().ToString("N")));
            bound = string.IsNullOrWhiteSpace(requestedBound) ? root :
                Full(requestedBound);
        } else {
            // The paths computed now must equal the ones bound first; an unset variable keeps the
            // earlier scope rather than counting as a change.
            if (!string.Equals(work, working, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(ins, installed, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(requestedBound) &&
                 !string.Equals(Full(requestedBound), boundScope,
                     StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException(
                    "Tool profile scope cannot be rebound in this process");
            bound = boundScope;
            root = Root;
        }
        // Overlap is tested both ways, so the bound scope may lie neither inside nor around the
        // working or installed folder. root may not exist yet; NoAliases then checks only its
        // existing parents.
        if (Within(bound, work) || Within(work, bound) ||
            Within(bound, ins) || Within(ins, bound) ||
            !NoAliases(bound) || !NoAliases(root))
            throw new InvalidDataException("Unsafe tool root");
        string state = null;
        // Starts at 1 to skip the verb and stops one short of the end, so a flag in the last
        // position has no value and is not checked. If --state-dir repeats, the last one wins.
        for (int i = 1; i + 1 < args.Length; i++)
        {
            if (args[i] == "--state-dir")
                state = Full(args[i + 1]);
            if (new[]{"--state-dir","--out","--out-dir","--trace","--log","--font-report","--render"}
                .Contains(args[i])) {
                string target = Full(args[i + 1]);
                if (!Within(target, bound) || Within(target, work) ||
                    Within(work, target) || Within(target, ins) ||
                    Within(ins, target) || !NoAliases(target))
                    throw new InvalidDataException(
                        "Tool output/state must stay in its qualified root and have no aliases");
            }
        }
        if (fixture && state == null)
            throw new InvalidDataException("Fixture requires --state-dir");
        if (Root == null) {
            // Only the first tool call creates the folder and records the scope; later calls reuse
            // it after matching.
            Directory.CreateDirectory(root);
            working = work; installed = ins; boundScope = bound; Root = root;
            // Points temp files from this process and its children into the isolated root (TMPDIR
            // is what Mono reads off Windows, once, at its first temp lookup, which the checks
            // above already made; so the tool modes take their state folder from Root).
            Environment.SetEnvironmentVariable("TMP", Root);
            Environment.SetEnvironmentVariable("TEMP", Root);
            Environment.SetEnvironmentVariable("TMPDIR", Root);
        }
        // Replaced on every tool call, so a call without --state-dir leaves it null.
        FixtureRoot = state;
        // The filter is in place before Load runs, and a read error ends the tool run instead of
        // going on with unread state.
        UserState.ProfilePathAllowed = Allows;
        UserState.Load(fixture ? FixtureRoot : Root);
        if (UserState.ReadQuality == UserStateReadQuality.ReadError)
            throw new InvalidDataException("Tool profile could not be read");
        // Returns Root even for fixtures, whose user state comes from FixtureRoot.
        return Root;
    }
}
}
