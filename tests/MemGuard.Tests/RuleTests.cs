/*
 * Checks the rules behind the command-line jobs by calling the program's own classes with inputs
 * built in memory and fixed UTC clocks, then comparing the events, states and refusals they
 * return. The alarm, family, parsing, version and receipt tests work only on values held in
 * memory. The purge-install test reads MemGuard.exe from the test output folder, and the tool-root
 * test starts it through ProgramRun to check the refusals it prints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CynoRen.MemGuard;
using Xunit;

namespace MemGuard.Tests
{
    /// <summary>The rules the command-line jobs rest on, through the program's own classes.</summary>
    public class RuleTests
    {
        [Fact]
        public void AlarmLevelsOpenOneEpisodeAndClearOnlyAfterTheQuietTime()
        {
            // Warn at 85, critical at 92, clear below 80, with 10 quiet minutes before a clear.
            var alarm = new AlarmState(new Config { WarnPct = 85, CritPct = 92, ClearPct = 80, ClearMinutes = 10 });
            DateTime t = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // 86 reaches warn and opens the first episode.
            Assert.Equal(new[] { "warn" }, alarm.Update(86, t));
            // 95 passes 92 and reports both critical and a critical signal.
            Assert.Equal(new[] { "critical", "critical-signal" }, alarm.Update(95, t.AddMinutes(1)));
            // Falling back to 86 lowers nothing; the level stays Critical.
            Assert.Empty(alarm.Update(86, t.AddMinutes(2)));
            Assert.Equal(Level.Critical, alarm.Current);
            // The readings of 70, 82 and 70 give no event; clear first appears at 16 minutes,
            // eleven minutes after 82, the last reading at or above 80.
            Assert.Empty(alarm.Update(70, t.AddMinutes(3)));
            Assert.Empty(alarm.Update(82, t.AddMinutes(5)));
            Assert.Empty(alarm.Update(70, t.AddMinutes(6)));
            Assert.Equal(new[] { "clear" }, alarm.Update(70, t.AddMinutes(16)));
            // A new crossing after the clear opens episode 2.
            Assert.Equal(new[] { "critical", "critical-signal" }, alarm.Update(93, t.AddMinutes(17)));
            Assert.Equal(2, alarm.Episode);

            // Thresholds out of order refuse the whole memguard.ini, whatever the key order.
            string ini = Path.GetTempFileName();
            try
            {
                // CritPct 88 lies below WarnPct 90, and the keys are given in reverse order.
                File.WriteAllText(ini, "CritPct=88\nWarnPct=90\n");
                Assert.Throws<InvalidDataException>(() => Config.Load(Path.GetTempPath(), ini));
            }
            finally { File.Delete(ini); }
        }

        [Fact]
        public void FamiliesFollowTheLaunchRootButNameOnlyTheProcessItself()
        {
            var procs = new Dictionary<uint, Probe.Proc>();
            Func<uint, uint, string, long, Probe.Proc> add = (pid, parent, name, created) =>
                procs[pid] = new Probe.Proc { Pid = pid, Parent = parent, Name = name, Created = created };
            // node.exe is created after code.exe and is its child, so its family is named "VS
            // Code".
            add(10, 1, "code.exe", 100);
            Probe.Proc helper = add(11, 10, "node.exe", 200);
            // A node started under bash.exe keeps its own name, "node".
            Probe.Proc shellNode = add(21, 20, "node.exe", 200);
            add(20, 1, "bash.exe", 100);
            // Its parent chrome.exe is created later (300 > 100), so the link is ignored and the
            // family comes from python.exe itself.
            Probe.Proc orphan = add(31, 30, "python.exe", 100);
            add(30, 1, "chrome.exe", 300);          // created after its "child": the PID was reused
            // 41 and 42 are each other's parent; FamilyOf must stop and fall back to the process's
            // own name.
            Probe.Proc loop = add(41, 42, "app.exe", 0);
            add(42, 41, "tool.exe", 0);
            Assert.Equal("VS Code", Probe.FamilyOf(helper, procs));
            Assert.Equal("node", Probe.FamilyOf(shellNode, procs));
            Assert.Equal("Python", Probe.FamilyOf(orphan, procs));
            Assert.Equal("app.exe", Probe.FamilyOf(loop, procs));
        }

        [Fact]
        public void LaunchIntentSortsModesAndRefusesStrayArguments()
        {
            LaunchIntent startup = LaunchArgs.ParseIntent(new[] { "/startup", "--instance", "a-b" });
            Assert.True(startup.IsValid);
            Assert.Equal(LaunchKind.WindowsStartup, startup.Kind);
            Assert.False(startup.RequestsMainWindow);
            // The dash in "a-b" is dropped from the instance key.
            Assert.Equal("ab", startup.InstanceKey);
            // Modes match without regard to case and are stored in lower case.
            LaunchIntent tasks = LaunchArgs.ParseIntent(new[] { "/TASKS" });
            Assert.Equal("/tasks", tasks.LegacyMode);
            Assert.True(tasks.RequestsMainWindow && tasks.RequestsActivation);
            Assert.False(LaunchArgs.ParseIntent(new[] { "/once" }).RequestsMainWindow);
            Assert.True(LaunchArgs.ParseIntent(new[] { "--instance", "x" }).RequestsActivation);
            // An extra word after /startup, a path, a bare word and /install-self are each refused
            // with an error and open no window.
            foreach (string[] bad in new[] { new[] { "/startup", "x" }, new[] { "C:/Program Files/Git/once" },
                new[] { "once" }, new[] { "/install-self" } })
            {
                LaunchIntent intent = LaunchArgs.ParseIntent(bad);
                Assert.False(intent.IsValid);
                Assert.NotNull(intent.ArgumentError);
                Assert.False(intent.RequestsMainWindow);
            }
        }

        [Fact]
        public void ReleaseVersionsAndManifestNumbersHaveOneCanonicalForm()
        {
            string canonical;
            Assert.True(ReleaseVersion.TryNormalize("0.26.0", out canonical));
            Assert.Equal("0.26.0.0", canonical);
            Assert.Equal("0.26.0", ReleaseVersion.Display(canonical));
            Assert.Equal("1.2.3.4", ReleaseVersion.Display(ReleaseVersion.Normalize("1.2.3.4")));
            // A version is refused for two parts, a leading zero, a trailing space, a part above
            // 65535, or a minus sign.
            foreach (string bad in new[] { "1.2", "1.02.3", "1.2.3 ", "65536.0.0", "-1.2.3" })
                Assert.False(ReleaseVersion.TryNormalize(bad, out canonical), bad);
            Assert.Equal(7, UpdateManifest.Number("7"));
            // Only plain digits are accepted: a leading zero, a sign, a space or an empty string
            // each throw.
            foreach (string bad in new[] { "007", "+7", "-7", " 7", "" })
                Assert.Throws<InvalidDataException>(() => UpdateManifest.Number(bad));
            // Size and signature length are refused before the signature check is tried.
            byte[] raw = UpdateManifest.Encode("0.26.0", 1, 100, 1, new string('a', 64));
            // An empty manifest and one of 2049 bytes are refused on size, and the encoded
            // manifest is refused for a 63-byte signature.
            Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse(new byte[0], new byte[64], UpdateTrust.PublicKey));
            Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse(new byte[2049], new byte[64], UpdateTrust.PublicKey));
            Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse(raw, new byte[63], UpdateTrust.PublicKey));
        }

        [Fact]
        public void AnUpdateTrialIsAdmittedOnlyForAGuidTokenAndOneWindowMode()
        {
            string token = Guid.NewGuid().ToString("N");
            // No mode with a non-GUID token, a hyphenated "D" GUID, /once, and two modes are all
            // refused with the same message.
            foreach (var entry in new[] { Tuple.Create(new string[0], "bad"),
                Tuple.Create(new string[0], Guid.NewGuid().ToString("D")),
                Tuple.Create(new[] { "/once" }, token), Tuple.Create(new[] { "/monitor", "/tasks" }, token) })
                Assert.Equal("Invalid trial entry",
                    Assert.Throws<InvalidDataException>(() => Program.AdmitTrial(entry.Item1, entry.Item2)).Message);
            // A good entry passes that check; here the store off Windows then refuses it.
            Exception later = Record.Exception(() => Program.AdmitTrial(new[] { "/monitor" }, token));
            // The good entry has to fail for some other reason, shown by a different message.
            Assert.NotEqual("Invalid trial entry", later.Message);
        }

        // A receipt overlaps the next action while its own is running; one that never got its end
        // stops overlapping once it is given up, 330 s after it began.
        [Fact]
        public void AReceiptWithNoEndOverlapsTheNextActionOnlyUntilItIsGivenUp()
        {
            DateTime now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            // The clock lambda captures now, so reassigning now advances the module's clock.
            var receipts = new ReceiptModule(null, () => now, 15);
            // Builds a snapshot at the current now with the given commit and a 64 GiB limit.
            Func<double, Snapshot> before = commit => new Snapshot { At = now, S = new Sample { Utc = now, CommitGiB = commit, LimitGiB = 64 } };
            Func<string, string> state = id => receipts.Recent(10).Find(x => x.ActionId == id).State;
            receipts.Begin("a", "Chrome", before(20));
            now = now.AddSeconds(60);
            receipts.Begin("b", "Telegram", before(19));
            // b begins 60 s after a, while a has no end and is not yet given up, so b's state is
            // unknown.
            Assert.Equal("unknown", state("b"));
            now = now.AddMinutes(10);
            // c begins 660 s after a, past the 330 s give-up, so it is measuring.
            receipts.Begin("c", "Explorer", before(18));
            Assert.Equal("measuring", state("c"));
        }

        // The scheduled-cleanup card lets the install begin only for this exact release: the built
        // exe's file version must be the program's, and the installer must ship beside it.
        [Fact]
        public void CleanupInstallQualifiesTheBuiltExeWithTheInstallerBesideIt()
        {
            string script = Path.Combine(Path.GetDirectoryName(ProgramRun.Exe), "register-purge-task.ps1");
            // The second path points into a "none" folder under temp; the script is looked for
            // beside the built exe.
            PurgeInstallRead read = new PurgeInstallRuntime(ProgramRun.Exe, Path.Combine(Path.GetTempPath(), "none", "MemGuard.exe"),
                Program.Version, new[] { script }).Read(false);
            Assert.True(read.HasQualifiedTarget(read.Source.Sha256, Program.Version));
            Assert.Equal(PurgeScriptQuality.Readable, read.Script);
            Assert.True(read.InstallerSourceMatches);
        }

        [Fact]
        public void ToolRunsStayInsideTheirQualifiedRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "memguard-root-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                Action<System.Diagnostics.ProcessStartInfo> inRoot = i => i.EnvironmentVariables["MEMGUARD_TOOL_ROOT"] = root;
                // --out points outside the root, so the run is refused with code 2.
                ProgramRun outside = ProgramRun.Start(inRoot, 120000, "/selftest", "--out", Path.Combine(Path.GetTempPath(), "x.txt"));
                Assert.Equal(2, outside.Code);
                Assert.Contains("Tool profile: Tool output/state must stay in its qualified root", outside.Err);
                // A fixture inside the root still needs --state-dir.
                ProgramRun noState = ProgramRun.Start(inRoot, 120000, "/render", "--fixture", Path.Combine(root, "f.json"));
                Assert.Equal(2, noState.Code);
                Assert.Contains("Fixture requires --state-dir", noState.Err);
                // A root set to the parent of the test output folder is refused as unsafe.
                ProgramRun overData = ProgramRun.Start(i => i.EnvironmentVariables["MEMGUARD_TOOL_ROOT"] =
                    Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..")), 120000, "/selftest");
                Assert.Equal(2, overData.Code);
                Assert.Contains("Unsafe tool root", overData.Err);
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
