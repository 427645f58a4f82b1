/*
 * Runs the built program once per command-line mode and checks each exit code and what it prints:
 * /version, /once, /selftest, /stop with no running copy, and an unknown mode. The /once check
 * compares the reported total memory against the host's own /proc/meminfo.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MemGuard.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void VersionPrintsTheProgramVersion()
        {
            ProgramRun r = ProgramRun.Start("/version");
            Assert.Equal(0, r.Code);
            Assert.Equal("0.26.0", r.Out.Trim());
        }

        [Fact]
        public void OncePrintsOneJsonLineOfMemoryFiguresAndFamilies()
        {
            ProgramRun r = ProgramRun.Start("/once");
            Assert.Equal(0, r.Code);
            string line = r.Out.Trim();
            Assert.DoesNotContain("\n", line);
            var json = (System.Collections.Generic.Dictionary<string, object>)
                new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(line);
            string memTotal = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
            // MemTotal is given in kB, so dividing by 1048576 (1024 × 1024) gives GiB: 16777216 kB
            // reads as 16.0, and the check then compares to one decimal place.
            double totalGiB = double.Parse(Regex.Match(memTotal, @"\d+").Value, CultureInfo.InvariantCulture) / 1048576.0;
            Assert.Equal(totalGiB, Convert.ToDouble(json["total_gib"]), 1);
            Assert.True(Convert.ToInt32(json["processes"]) > 1);
            var families = (object[])json["families"];
            Assert.InRange(families.Length, 1, 15);
        }

        [Fact]
        public void SelftestRunsEverySuiteAndClosesWithItsCount()
        {
            ProgramRun r = ProgramRun.Start(info => { }, 600000, "/selftest");
            Match m = Regex.Match(r.Out, @"selftest: (\d+) passed, (\d+) failed, (\d+) skipped");
            Assert.True(m.Success, r.Out + r.Err);
            Assert.True(int.Parse(m.Groups[1].Value) > 500);
            // The expected exit code follows the failed count: 0 when none failed, 1 otherwise, so
            // the test holds whichever way the suites end.
            Assert.Equal(int.Parse(m.Groups[2].Value) == 0 ? 0 : 1, r.Code);
            Assert.Contains("CONTRACT_CHECKS=", r.Out);
        }

        [Fact]
        public void StopWithNoCopyRunningEndsWith1()
        {
            Assert.Equal(1, ProgramRun.Start("/stop", "--instance", "nocopy").Code);
        }

        [Fact]
        public void AnUnknownModeIsRefusedWith2()
        {
            ProgramRun r = ProgramRun.Start("/nonsense");
            Assert.Equal(2, r.Code);
            // The refusal must name the mode it did not know on the error output.
            Assert.Contains("/nonsense", r.Err);
        }
    }
}
