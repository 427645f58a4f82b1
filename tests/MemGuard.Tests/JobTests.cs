/*
 * Runs the program's command-line jobs and its uninstall dialog end to end, checking exit codes,
 * standard output and the files left on disk. Jobs that need their own memguard.ini copy the built
 * executable and its companion files into a fresh temp folder with Copy, then start that copy
 * through RunCopy. Other jobs start the test build directly. Each test that makes a temp folder
 * deletes it in finally. Two tests call Program.Main in the test process instead, and one of them
 * resets the static instance name it changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CynoRen.MemGuard;
using Xunit;

namespace MemGuard.Tests
{
    /// <summary>The command-line jobs, each run from the program's start as its user runs it.</summary>
    public class JobTests
    {
        private static string NewDir()
        {
            // The GUID in "N" format (32 hex digits, no dashes) gives each test its own folder, so
            // runs do not share files.
            string dir = Path.Combine(Path.GetTempPath(), "memguard-jobs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // A copy of MemGuard.exe in its own folder, with the given memguard.ini beside it.
        private static void Copy(string dir, string ini)
        {
            foreach (string f in new[] { "MemGuard.exe", "MemGuard.exe.config", "libmemguard-win32.so" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(dir, f));
            File.WriteAllText(Path.Combine(dir, "memguard.ini"), ini);
        }

        private static ProgramRun RunCopy(string dir, params string[] args)
        {
            // The start arguments name ProgramRun.Exe; swapping in the copy's path makes the
            // started process the copy, with the ini written by Copy beside it.
            return ProgramRun.Start(info => info.Arguments = info.Arguments.Replace(ProgramRun.Exe,
                Path.Combine(dir, "MemGuard.exe")), 120000, args);
        }

        [Fact]
        public void OnceWritesItsLineToOutAsUtf8WithoutBom()
        {
            string dir = NewDir();
            try
            {
                string file = Path.Combine(dir, "once.json");
                ProgramRun r = ProgramRun.Start("/once", "--out", file);
                Assert.Equal(0, r.Code);
                // With --out the JSON line goes only to the file, so standard output stays empty.
                Assert.Equal("", r.Out);
                byte[] bytes = File.ReadAllBytes(file);
                // A first byte of '{' rather than 0xEF shows the file starts without a UTF-8 byte
                // order mark.
                Assert.Equal((byte)'{', bytes[0]);
                Assert.Single(Encoding.UTF8.GetString(bytes).TrimEnd('\n').Split('\n'));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void PurgeDryRunReportsWithoutPurgingAndAutoStaysSilent()
        {
            string dir = NewDir();
            try
            {
                // With these limits in the ini, the test expects the report to show conditions_met
                // as true.
                Copy(dir, "PurgeEnabled=1\nPurgeMaxFreeGiB=100000\nPurgeMinStandbyGiB=-1\n");
                ProgramRun r = RunCopy(dir, "/purge", "--dry-run");
                Assert.Equal(0, r.Code);
                Assert.StartsWith("{\"mode\":\"dry-run\",", r.Out);
                Assert.Contains("\"enabled\":true", r.Out);
                Assert.Contains("\"conditions_met\":true", r.Out);
                ProgramRun auto = RunCopy(dir, "/purge", "--dry-run", "--auto");
                Assert.Equal(0, auto.Code);
                // With --auto the same dry run succeeds but prints nothing.
                Assert.Equal("", auto.Out);
                // Directory.GetFiles throws when logs is missing, so this requires the folder to
                // exist yet hold no file.
                Assert.Empty(Directory.GetFiles(Path.Combine(dir, "logs")));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void GuardDryRunMeasuresAndLogsButKeepsNoState()
        {
            // The test build run directly ends this job with 3; the copy below, given
            // GuardEnabled=1, succeeds.
            Assert.Equal(3, ProgramRun.Start("/guard", "--dry-run").Code);
            string dir = NewDir();
            try
            {
                Copy(dir, "GuardEnabled=1\n");
                ProgramRun r = RunCopy(dir, "/guard", "--dry-run");
                Assert.Equal(0, r.Code);
                Assert.Contains("\"mode\":\"guard\",\"dry\":true,\"ok\":true", r.Out);
                string logs = Path.Combine(dir, "logs");
                // The dry run leaves exactly one guard log but no guard-state.tsv.
                Assert.Single(Directory.GetFiles(logs, "guard-*.jsonl"));
                Assert.False(File.Exists(Path.Combine(logs, "guard-state.tsv")));
            }
            finally { Directory.Delete(dir, true); }
        }

        // Off Windows the scenario stops at its first step: there is no cmd.exe to start the dummy.
        [Fact]
        public void ScenarioHungStopsWhereItStartsTheDummyThroughCmd()
        {
            string root = NewDir();
            try
            {
                string file = Path.Combine(root, "scenario.txt");
                ProgramRun r = ProgramRun.Start(info => info.EnvironmentVariables["MEMGUARD_TOOL_ROOT"] = root,
                    120000, "/scenario-hung", "--out", file);
                byte[] bytes = File.ReadAllBytes(file);
                // 0xEF would open a UTF-8 byte order mark; the report must begin without one.
                Assert.NotEqual(0xEF, bytes[0]);
                string[] lines = Encoding.UTF8.GetString(bytes).TrimEnd('\n').Split('\n');
                Assert.Equal(1, r.Code);
                // The report holds exactly the error line and the closing SCENARIO FAIL line.
                Assert.Equal(2, lines.Length);
                Assert.StartsWith("ошибка сценария: Win32Exception: ApplicationName='cmd.exe', CommandLine='/c start", lines[0]);
                Assert.Equal("SCENARIO FAIL", lines[1]);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void InstallBaseChecksItsArgumentsThenRefusesAnUnsignedRelease()
        {
            // Exit 2 marks bad arguments: no release at all, --install-root without a release, an
            // extra positional argument, and a root starting with '-'.
            Assert.Equal(2, ProgramRun.Start("/install-base").Code);
            Assert.Equal(2, ProgramRun.Start("/install-base", "--install-root", "x").Code);
            Assert.Equal(2, ProgramRun.Start("/install-base", "rel", "extra").Code);
            Assert.Equal(2, ProgramRun.Start("/install-base", "rel", "--install-root", "-x").Code);
            string dir = NewDir();
            try
            {
                // An empty folder passes the argument checks as a release, but it holds no signed
                // release, so the job ends with 3.
                Assert.Equal(3, ProgramRun.Start("/install-base", dir, "--install-root", Path.Combine(dir, "root")).Code);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void InstallSelfRefusesAFullFolderAndABuildWithNoPack()
        {
            string dir = NewDir();
            try
            {
                File.WriteAllText(Path.Combine(dir, "x"), "x");
                // The root already holds a file, so installing into it is refused with 2.
                Assert.Equal(2, ProgramRun.Start("/install-self", "--install-root", dir).Code);
                string empty = Path.Combine(dir, "empty");
                // A root that does not exist ends with 3, and the next check shows the folder was
                // not created.
                Assert.Equal(3, ProgramRun.Start("/install-self", "--install-root", empty).Code);
                Assert.False(Directory.Exists(empty));
            }
            finally { Directory.Delete(dir, true); }
        }

        // The dialog's "Uninstall" is refused before any side effect: the root here is no
        // ...\CynoRen\MemGuard path. The dialog is driven from a timer on its own thread and closed.
        [Fact]
        public void UninstallRefusesARootThatIsNoCynoRenMemGuardFolder()
        {
            int code = -1;
            InstallForm.Phase seen = InstallForm.Phase.Ready;
            // The WinForms timer is created on this STA thread before Main, so its ticks run in
            // the message loop that the dialog shown by Main pumps.
            var thread = new Thread(() =>
            {
                using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    timer.Tick += delegate
                    {
                        InstallForm form = Application.OpenForms.OfType<InstallForm>().FirstOrDefault();
                        // A tick that finds no form yet, or a form still Working, waits for the
                        // next tick 100 ms later.
                        if (form == null || form.Now == InstallForm.Phase.Working) return;
                        if (form.Started == 0) { form.Begin(); return; }   // as a click on "Uninstall"
                        // On a later tick after Begin, the phase the dialog settled in is recorded
                        // before closing it.
                        seen = form.Now;
                        form.Close();
                    };
                    timer.Start();
                    code = Program.Main(new[] { "/uninstall" });
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The 60000 ms bound makes a hung dialog fail the test instead of blocking it.
            Assert.True(thread.Join(60000));
            Assert.Equal(0, code);
            Assert.Equal(InstallForm.Phase.Refused, seen);
        }

        [Fact]
        public void AnUpdateTrialWithABadTokenEndsWith8BeforeTheJobRuns()
        {
            // The bad trial token is refused at start, before /version can print, so the exit is 8
            // and standard output stays empty.
            ProgramRun r = ProgramRun.Start(info => info.EnvironmentVariables["MEMGUARD_UPDATE_TRIAL"] = "bad",
                120000, "/version");
            Assert.Equal(8, r.Code);
            Assert.Equal("", r.Out);
        }

        [Fact]
        public void InstanceKeepsAtMost32LettersAndDigits()
        {
            // Main sets Program.Instance for the whole test process, so finally resets it to empty
            // for later tests.
            try
            {
                Assert.Equal(0, Program.Main(new[] { "/version", "--instance", "ab-c_d" + new string('x', 40) }));
                // Only letters and digits are kept: "ab-c_d" plus 40 x gives "abcd" plus 40 x, 44
                // characters, which is cut to 32, so "abcd" plus 28 x.
                Assert.Equal(@"Local\CynoRen.MemGuard.Stop.abcd" + new string('x', 28), Program.Name("Stop"));
            }
            finally { Program.Instance = ""; }
        }
    }
}
